using System;
using System.Security.Cryptography;

public class AES_CFB
{
    private ICryptoTransform encryptor;

    private readonly byte[] blockBuffer = new byte[16];

    private readonly byte[] outputBuffer = new byte[16];

    public void init()
    {
        byte[] key = new byte[16];
        Obfuscation.GetAesCfbKey(key);
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            this.encryptor = aes.CreateEncryptor();
        }
    }

    /// <summary>
    /// AES-encrypts the 16 bytes at block into output: the keystream for the block after it. One
    /// encryptor serves every block, since the read callback calls this once every 16 bytes.
    /// </summary>
    public unsafe void getXorKeyCFB(byte* block, byte* output)
    {
        new ReadOnlySpan<byte>(block, 16).CopyTo(this.blockBuffer);
        this.encryptor.TransformBlock(this.blockBuffer, 0, 16, this.outputBuffer, 0);
        this.outputBuffer.CopyTo(new Span<byte>(output, 16));
    }
}
