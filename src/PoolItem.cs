/// <summary>
/// It holds no state, so the pool tests tell items apart by reference with Assert.Same.
/// </summary>
public class PoolItem
{
}
