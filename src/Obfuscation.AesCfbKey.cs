using System.Runtime.CompilerServices;
using System;

public static partial class Obfuscation
{
    public static void SwapBits(ref ulong val1, ref ulong val2)
    {
        // The pass count comes from the low six bits of val1 XOR val2, so it ranges from 1 to 64
        // and depends on both inputs.
        for (int i = 0; i <= (int) ((val1 ^ val2) & 63); i++)
        {
            ulong bits1 = val1 & (0b1111ul << i);
            ulong bits2 = val2 & (0b1111ul << i);

            val1 = val1 ^ (0b1111ul << i);
            val2 = val2 ^ (0b1111ul << i);

            val1 = val1 | bits2;
            val2 = val2 | bits1;
        }
    }

    public static ulong GenerateConstant(int value)
    {
        // Only the low 32 bits of value shifted left by 19 are used as the divisor. If those bits
        // are zero, the division throws DivideByZeroException.
        ulong key = 0xFFFFFFFFFFFFFFFF / (uint) (value << 19);

        // Alternate bytes are split apart and moved one bit in opposite directions before being
        // recombined.
        ulong highBits = key & 0xFF00FF00FF00FF00;
        ulong lowBits = key & 0x00FF00FF00FF00FF;

        highBits >>= 1;
        lowBits <<= 1;

        return LcgStep(highBits ^ lowBits);
    }

    public static ulong LcgStep(ulong value)
    {
        return ((value * 0x19660D) + 0x3C6EF35F);
    }

    /// <summary>
    /// Writes value in machine byte order at ptr and advances ptr by the size of T. buffer must
    /// have room for that many bytes past ptr.
    /// </summary>
    public static void typedArrayWrite<T>(Span<byte> buffer, T value, ref int ptr)
    {
        Unsafe.WriteUnaligned(ref buffer[ptr], value);

        ptr += Unsafe.SizeOf<T>();
    }

    public static void WriteKeyBytes(ulong val1, ulong val2, Span<byte> buffer)
    {
        int ptr = 0;

        typedArrayWrite(buffer, val1, ref ptr);
        typedArrayWrite(buffer, val2, ref ptr);
    }

    /// <summary>
    /// buffer needs at least 16 bytes: val1 fills bytes 0 to 7 and val2 fills bytes 8 to 15. The
    /// same fixed inputs give the same key on every call.
    /// </summary>
    public static void GetAesCfbKey(Span<byte> buffer)
    {
        ulong val1 = GenerateConstant(5);
        ulong val2 = GenerateConstant(11);

        SwapBits(ref val1, ref val2);

        WriteKeyBytes(val1, val2, buffer);
    }
}
