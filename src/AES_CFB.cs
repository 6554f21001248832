using System;
using System.Security.Cryptography;

public class AES_CFB
{
    private Aes aes;

    public void init()
    {
        byte[] key = new byte[16];
        Obfuscation.GetAesCfbKey(key);
        this.aes = Aes.Create();
        this.aes.Key = key;
    }

    /// <summary>
    /// AES-encrypts the 16 bytes at block into output: the keystream for the block after it.
    /// </summary>
    public unsafe void getXorKeyCFB(byte* block, byte* output)
    {
        this.aes.EncryptEcb(new ReadOnlySpan<byte>(block, 16), new Span<byte>(output, 16), PaddingMode.None);
    }
}
