using System.IO;
using System.IO.Compression;

public static class InflateByteArray
{
    /// <summary>
    /// Expects raw deflate data with no zlib or gzip header, since DeflateStream reads only the
    /// bare deflate format. Returns a new array holding the whole output.
    /// </summary>
    public static byte[] inflateByteArray(byte[] deflatedByteArray)
    {
        MemoryStream memStreamIn = new MemoryStream(deflatedByteArray);
        MemoryStream memStreamOut = new MemoryStream();

        using (DeflateStream deflateStream = new DeflateStream(memStreamIn, CompressionMode.Decompress))
        {
            deflateStream.CopyTo(memStreamOut);
        }

        return memStreamOut.ToArray();
    }
}
