using System;
using System.Text;

/// <summary>
/// One song entry, read field by field from a binary buffer in a fixed order.
/// </summary>
public class SongMetadata
{
    public string chartName;
    public string metadataCache0;
    public string metadataCache1;
    public string metadataCache2;
    public string metadataCache3;
    public string metadataCache5;
    public string metadataCache4;
    public string loadingPhrase;

    public sbyte intensities8;
    public sbyte intensities0;
    public sbyte intensities3;
    public sbyte intensities1;
    public sbyte intensities2;
    public sbyte intensities6;
    public sbyte intensities9;
    public sbyte intensities7;
    public sbyte intensities4;
    public sbyte intensities5;
    public sbyte intensities10;
    public sbyte intensities11;

    public int previewStart;
    public string iconName;

    public int playlistTrack;
    public int albumTrack;

    public int songLength;

    public byte[] songHash;

    /// <summary>
    /// Scratch space shared by every instance and call. It only ever grows, to fit the longest
    /// string read so far.
    /// </summary>
    static byte[] buffer = new byte[64];

    /// <summary>
    /// Reads from ptr and leaves ptr just past the entry. The field order here is the buffer's
    /// layout, so reordering any line misreads every later field. The intensities are read in the
    /// stored order, not in index order.
    /// </summary>
    public void unserialize(byte[] byteArray, ref int ptr)
    {
        chartName = sizedReadASCIIString(byteArray, ref ptr);
        metadataCache0 = sizedReadASCIIString(byteArray, ref ptr);
        metadataCache1 = sizedReadASCIIString(byteArray, ref ptr);
        metadataCache2 = sizedReadASCIIString(byteArray, ref ptr);
        metadataCache3 = sizedReadASCIIString(byteArray, ref ptr);
        metadataCache5 = sizedReadASCIIString(byteArray, ref ptr);
        metadataCache4 = sizedReadASCIIString(byteArray, ref ptr);
        loadingPhrase = sizedReadASCIIString(byteArray, ref ptr);

        intensities8 = byteArray.readSignedByte(ref ptr);
        intensities0 = byteArray.readSignedByte(ref ptr);
        intensities3 = byteArray.readSignedByte(ref ptr);
        intensities1 = byteArray.readSignedByte(ref ptr);
        intensities2 = byteArray.readSignedByte(ref ptr);
        intensities6 = byteArray.readSignedByte(ref ptr);
        intensities9 = byteArray.readSignedByte(ref ptr);
        intensities7 = byteArray.readSignedByte(ref ptr);
        intensities4 = byteArray.readSignedByte(ref ptr);
        intensities5 = byteArray.readSignedByte(ref ptr);
        intensities10 = byteArray.readSignedByte(ref ptr);
        intensities11 = byteArray.readSignedByte(ref ptr);

        previewStart = byteArray.readInt32(ref ptr);
        iconName = sizedReadASCIIString(byteArray, ref ptr);

        playlistTrack = byteArray.readInt32(ref ptr);
        albumTrack = byteArray.readInt32(ref ptr);

        songLength = byteArray.readInt32(ref ptr);

        // The hash is a fixed 16 bytes with no length prefix.
        songHash = new byte[16];
        byteArray.memcpy(ref ptr, songHash, 16);
    }

    /// <summary>
    /// Reads a 4-byte length, then that many bytes as ASCII. A length of 0 yields an empty string.
    /// </summary>
    static string sizedReadASCIIString(byte[] byteArray, ref int ptr)
    {
        int length = byteArray.readInt32(ref ptr);

        // Runs after the length is consumed, so the check is against the bytes still left after
        // the prefix. A negative length or one that overruns the buffer throws.
        if (length < 0 || length > byteArray.Length - ptr)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        if (length > buffer.Length)
        {
            buffer = new byte[length];
        }

        byteArray.memcpy(ref ptr, buffer, (uint) length);

        // Only the first length bytes are decoded, because the shared buffer may be longer.
        return Encoding.ASCII.GetString(buffer, 0, length);
    }
}
