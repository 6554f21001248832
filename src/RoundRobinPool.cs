/*
 * Hands out pooled items in turn, wrapping back to the first.
 */
using System.Collections.Generic;

public class RoundRobinPool
{
    public void Add(PoolItem item)
    {
        this.Items.Add(item);
    }

    public RoundRobinPool()
    {
        this.Items = new List<PoolItem>();
        this.currentIndex = -1;
    }

    /// <summary>
    /// The first call returns item 0; an empty pool throws DivideByZeroException.
    /// </summary>
    public PoolItem Next()
    {
        this.currentIndex = (this.currentIndex + 1) % this.Items.Count;
        return this.Items[this.currentIndex];
    }

    public List<PoolItem> Items;

    private int currentIndex;
}
