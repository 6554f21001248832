/*
 * Parses a fixed-length binary header by checking a three-byte signature and a zero reserved byte,
 * then reading channel, depth and compression bytes through a shared cursor. Any mismatch yields a
 * default Header whose IsValid is false.
 */
using System.Linq;

public static class HeaderReader
{
    private static readonly byte[] Magic = { 80, 83, 0 }; // "PS\0"

    public struct Header
    {
        public byte Reserved;
        public byte Channels;
        public byte Depth;
        public byte Compression;
        public bool IsValid;
    }

    public static Header Parse(byte[] data)
    {
        // Input of any other length, shorter or longer, is rejected outright.
        if (data.Length == 8)
        {
            Header header = new Header();
            // Each read advances this cursor, so the fields must be read in this order.
            int position = 0;
            byte[] magic = new byte[3];
            Obfuscation.memcpy(data, ref position, magic, (uint)magic.Length);
            if (magic.SequenceEqual(Magic))
            {
                header.Reserved = Obfuscation.readByte(data, ref position);
                if (header.Reserved == 0)
                {
                    header.Channels = Obfuscation.readByte(data, ref position);
                    header.Depth = Obfuscation.readByte(data, ref position);
                    header.Compression = Obfuscation.readByte(data, ref position);
                    header.IsValid = true;
                    return header;
                }
            }
        }
        // Every rejection path returns all-zero fields with IsValid false.
        return default;
    }
}
