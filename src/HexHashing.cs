public static class HexHashing
{
    /// <summary>
    /// Two uppercase hex digits per byte, for example {0x0A, 0xFF} gives "0AFF". An empty array
    /// gives "".
    /// </summary>
    public static string ToHexString(byte[] bytes)
    {
        string hex = "";

        foreach (byte b in bytes)
        {
            hex += string.Format("{0:X2}", b);
        }

        return hex;
    }
}
