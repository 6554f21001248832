using System;
using Xunit;

public class SmallPartsTests
{
    [Fact]
    public void RoundRobinPoolGivesItemsInTurn()
    {
        PoolItem first = new PoolItem();
        PoolItem second = new PoolItem();
        RoundRobinPool pool = new RoundRobinPool();
        pool.Add(first);
        pool.Add(second);
        Assert.Same(first, pool.Next());
        Assert.Same(second, pool.Next());
        // After the last item the pool wraps back to the first.
        Assert.Same(first, pool.Next());
    }

    [Fact]
    public void HeaderReaderAcceptsOnlyAValidHeader()
    {
        // A valid header is exactly eight bytes: 80 and 83, two zero bytes, then channels, depth,
        // compression and one more byte.
        HeaderReader.Header header = HeaderReader.Parse(new byte[] { 80, 83, 0, 0, 2, 16, 1, 0 });
        Assert.True(header.IsValid);
        Assert.Equal(new byte[] { 2, 16, 1 }, new[] { header.Channels, header.Depth, header.Compression });
        // Any deviation gives the default header rather than a partial one: another second byte, a
        // nonzero fourth byte, or a length of 7 or 9.
        Assert.Equal(default(HeaderReader.Header), HeaderReader.Parse(new byte[] { 80, 84, 0, 0, 2, 16, 1, 0 }));
        Assert.Equal(default(HeaderReader.Header), HeaderReader.Parse(new byte[] { 80, 83, 0, 1, 2, 16, 1, 0 }));
        Assert.Equal(default(HeaderReader.Header), HeaderReader.Parse(new byte[] { 80, 83, 0, 0, 2, 16, 1 }));
        Assert.Equal(default(HeaderReader.Header), HeaderReader.Parse(new byte[] { 80, 83, 0, 0, 2, 16, 1, 0, 0 }));
    }

    [Fact]
    public void HexHashingWritesTwoUppercaseDigitsAByte()
    {
        Assert.Equal("0AFF00", HexHashing.ToHexString(new byte[] { 0x0A, 0xFF, 0x00 }));
    }

    [Fact]
    public void ObfuscationReversesBytesAndRefusesOffsetsOutside()
    {
        // The byte order is reversed, so 01 … 08 becomes 08 … 01.
        Assert.Equal(0x0807060504030201UL, Obfuscation.reverseEightBytes(0x0102030405060708UL));
        byte[] data = new byte[8];
        Assert.Equal(0UL, data.readUInt64(0));
        // A read must fit whole: eight bytes from offset 1, or four from offset 5, would end at 9,
        // past the 8-byte array.
        Assert.Throws<ArgumentOutOfRangeException>(() => data.readUInt64(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => data.readUInt64(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => data.readUInt32(5));
        Assert.Throws<ArgumentOutOfRangeException>(() => data.readUInt32(-1));
        // A 4-byte copy at offset 6 would reach byte 10, past the array.
        Assert.Throws<ArgumentOutOfRangeException>(() => data.memcpy(6, new byte[4], 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => data.memcpy(-1, new byte[4], 4));
    }
}
