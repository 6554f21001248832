public static class Obfuscation2
{
    public static ulong decryptWithKey(ulong value, ulong key)
    {
        // XOR undoes itself, so this same call both hides and recovers a value under one key.
        return value ^ key;
    }
}
