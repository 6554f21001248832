using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public static partial class Obfuscation
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint reverseFourBytes(uint num)
    {
        // First swaps the bytes within each 16-bit half, then swaps the halves. For example,
        // 0x11223344 becomes 0x44332211.
        num = (num << 8) & 0xFF00FF00 | (num >> 8) & 0x00FF00FF;
        return (num << 16) | (num >> 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong reverseEightBytes(ulong num)
    {
        // Each 32-bit half is reversed and the halves trade places, which reverses all eight
        // bytes.
        return ((ulong) reverseFourBytes((uint) num) << 32) | (ulong) reverseFourBytes((uint) (num >> 32));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long readInt64(this byte[] byteArray, int offset)
    {
        return (long) readUInt64(byteArray, offset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int readInt32(this byte[] byteArray, int offset)
    {
        return (int) readUInt32(byteArray, offset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static sbyte readSignedByte(this byte[] byteArray, int offset)
    {
        return (sbyte) byteArray[offset];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong readUInt64(this byte[] byteArray, int offset)
    {
        // Casting offset to uint turns a negative offset into a large value, so the single
        // comparison rejects both negative offsets and reads past the end.
        if ((ulong) (uint) offset + 8 > (ulong) byteArray.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // Reads unaligned in machine byte order, with no byte swap.
        return Unsafe.As<byte, ulong>(ref byteArray[offset]);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint readUInt32(this byte[] byteArray, int offset)
    {
        if ((ulong) (uint) offset + 4 > (ulong) byteArray.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        return Unsafe.As<byte, uint>(ref byteArray[offset]);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int memcpy(this byte[] byteArray, int offset, byte[] dst, uint count)
    {
        // The widening to ulong keeps offset plus count from overflowing int.
        if (offset < 0 || (ulong) offset + count > (ulong) byteArray.Length || count > (uint) dst.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        Unsafe.CopyBlockUnaligned(ref dst[0], ref byteArray[offset], count);
        
        return (int) count;
    }

    public static int typedMemcpy<T>(this byte[] byteArray, int offset, T[] dst, uint count) where T : unmanaged
    {
        // Checks the byte span as the size of T times count in ulong, so a large count cannot wrap
        // before the length check.
        if (offset < 0 || count > (uint) dst.Length ||
            (ulong) offset + (ulong) Unsafe.SizeOf<T>() * count > (ulong) byteArray.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        int byteCount = Unsafe.SizeOf<T>() * (int) count;
        // The array data references take no index, so a count of zero copies nothing, even from an
        // empty array or at the end of byteArray.
        ref byte dstPointer = ref Unsafe.As<T, byte>(ref MemoryMarshal.GetArrayDataReference(dst));

        Unsafe.CopyBlockUnaligned(ref dstPointer, ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(byteArray), offset), (uint) byteCount);

        return byteCount;
    }
}

public static partial class Obfuscation
{
    /// <summary>
    /// These overloads read at ptr and advance it by the number of bytes read. ptr is left
    /// unchanged if the read throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long readInt64(this byte[] byteArray, ref int ptr)
    {
        long output = readInt64(byteArray, ptr);
        ptr += 8;
        return output;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int readInt32(this byte[] byteArray, ref int ptr)
    {
        int output = readInt32(byteArray, ptr);
        ptr += 4;
        return output;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static sbyte readSignedByte(this byte[] byteArray, ref int ptr)
    {
        // Only the array's own index check guards this, and it throws IndexOutOfRangeException
        // rather than ArgumentOutOfRangeException.
        return (sbyte) byteArray[ptr++];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint readUInt32(this byte[] byteArray, ref int ptr)
    {
        uint output = readUInt32(byteArray, ptr);
        ptr += 4;
        return output;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte readByte(this byte[] byteArray, ref int ptr)
    {
        return byteArray[ptr++];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void memcpy(this byte[] byteArray, ref int ptr, byte[] dst, uint count)
    {
        // Advances ptr by the byte count returned, which is count.
        ptr += byteArray.memcpy(ptr, dst, count);
    }

    public static void typedMemcpy<T>(this byte[] byteArray, ref int ptr, T[] dst, uint count) where T : unmanaged
    {
        // Advances ptr by the size of T times count, not by count.
        ptr += byteArray.typedMemcpy(ptr, dst, count);
    }
}
