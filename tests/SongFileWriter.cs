using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>
/// Writes a song file in the layout SongEnc reads. The fields ending in Extra, and EditHeader,
/// spoil one part of the file for the tests of its refusals.
/// </summary>
public class SongFileWriter
{
    /// <summary>
    /// Any key works: it is stored byte-reversed at the file's start and XORed into the header
    /// length.
    /// </summary>
    public ulong Key = 0x0123456789ABCDEF;
    public uint Version = SongEnc.ExpectedVersion;
    public SongMetadata Metadata = SampleMetadata();
    public byte[] Chart = { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 1, 0, 2, 1, 0xE0 };
    public List<byte[]> Artworks = new List<byte[]>();
    /// <summary>
    /// -1 means absent: no flag bit is set and no index is written.
    /// </summary>
    public int AlbumArtIndex = -1;
    public int BackgroundIndex = -1;
    public List<KeyValuePair<long, byte[]>> AudioEntries = new List<KeyValuePair<long, byte[]>>();
    public long HeaderLengthExtra;
    public long ChartLengthExtra;
    public int AudioCountExtra;
    public long AudioLengthExtra;
    public Action<byte[]> EditHeader;

    /// <summary>
    /// Two artworks of different sizes with the album art second, and two audio entries: one
    /// several AES blocks long ending in a partial block, one shorter than a block.
    /// </summary>
    public static SongFileWriter Sample()
    {
        SongFileWriter writer = new SongFileWriter();
        writer.Artworks.Add(Png(5, 4));
        writer.Artworks.Add(Png(3, 2));
        writer.BackgroundIndex = 0;
        writer.AlbumArtIndex = 1;
        writer.AudioEntries.Add(new KeyValuePair<long, byte[]>(3, Audio(74)));
        writer.AudioEntries.Add(new KeyValuePair<long, byte[]>(5, Audio(9)));
        return writer;
    }

    public static byte[] Audio(int length)
    {
        byte[] audio = new byte[length];
        for (int i = 0; i < length; i++)
        {
            audio[i] = (byte)(i * 7 + 1);
        }
        // A length under four throws here. The counting pattern i * 7 + 1 behind the tag makes
        // shifted or swapped bytes show.
        System.Text.Encoding.ASCII.GetBytes("OggS").CopyTo(audio, 0);
        return audio;
    }

    public static SongMetadata SampleMetadata()
    {
        return new SongMetadata
        {
            chartName = "Chart", metadataCache0 = "Artist", metadataCache1 = "Album", metadataCache2 = "Genre",
            metadataCache3 = "Year", metadataCache5 = "Charter", metadataCache4 = "Source", loadingPhrase = "Phrase",
            intensities0 = 10, intensities1 = 11, intensities2 = 12, intensities3 = 13, intensities4 = 14, intensities5 = 15,
            intensities6 = 16, intensities7 = 17, intensities8 = 18, intensities9 = 19, intensities10 = -1, intensities11 = -2,
            previewStart = 12000, iconName = "Icon", playlistTrack = 7, albumTrack = 3, songLength = 180000,
            songHash = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0xA, 0xB, 0xC, 0xD, 0xE, 0xFF }
        };
    }

    public static byte[] Png(int width, int height)
    {
        using (Image<Rgba32> image = new Image<Rgba32>(width, height))
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    image[x, y] = PixelAt(x, y);
                }
            }
            MemoryStream stream = new MemoryStream();
            image.SaveAsPng(stream);
            return stream.ToArray();
        }
    }

    public static Rgba32 PixelAt(int x, int y)
    {
        // Each channel varies differently with x and y, so a flipped or transposed decode fails
        // the comparison. For widths up to 7, 40 * x stays under 256.
        return new Rgba32((byte)(40 * x), (byte)(50 * y), (byte)(x + y), (byte)(255 - x));
    }

    public static byte[] Deflate(byte[] data)
    {
        MemoryStream output = new MemoryStream();
        using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
        {
            deflate.Write(data, 0, data.Length);
        }
        return output.ToArray();
    }

    public byte[] ToBytes()
    {
        byte[] chart = Deflate(this.Chart);
        List<byte[]> artworks = this.Artworks.ConvertAll(Deflate);
        List<byte[]> entries = this.AudioEntries.ConvertAll(entry => this.Encrypt(entry.Key, entry.Value));

        BinaryWriter header = new BinaryWriter(new MemoryStream());
        header.Write(this.Version);
        SongMetadata m = this.Metadata;
        // metadataCache5 is written before metadataCache4, and the reader must follow this order.
        foreach (string text in new[] { m.chartName, m.metadataCache0, m.metadataCache1, m.metadataCache2, m.metadataCache3, m.metadataCache5, m.metadataCache4, m.loadingPhrase })
        {
            WriteString(header, text);
        }
        // This order is the one the reader expects, not the numeric one.
        foreach (sbyte intensity in new[] { m.intensities8, m.intensities0, m.intensities3, m.intensities1, m.intensities2, m.intensities6, m.intensities9, m.intensities7, m.intensities4, m.intensities5, m.intensities10, m.intensities11 })
        {
            header.Write(intensity);
        }
        header.Write(m.previewStart);
        WriteString(header, m.iconName);
        header.Write(m.playlistTrack);
        header.Write(m.albumTrack);
        header.Write(m.songLength);
        header.Write(m.songHash);
        // The Extra fields change only the stored counts and lengths, never the data written.
        header.Write(chart.Length + this.ChartLengthExtra);
        header.Write(entries.Count + this.AudioCountExtra);
        // A flags byte comes first, then the artwork count, then the album-art index before the
        // background index, each only if its flag is set.
        header.Write((byte)((this.AlbumArtIndex >= 0 ? SongArtworks.ALBUM_ART : 0) | (this.BackgroundIndex >= 0 ? SongArtworks.BACKGROUND : 0)));
        header.Write(artworks.Count);
        if (this.AlbumArtIndex >= 0)
        {
            header.Write(this.AlbumArtIndex);
        }
        if (this.BackgroundIndex >= 0)
        {
            header.Write(this.BackgroundIndex);
        }
        artworks.ForEach(artwork => header.Write((ulong)artwork.Length));
        // One zero ulong per entry precedes the entry sizes.
        entries.ForEach(entry => header.Write(0UL));
        entries.ForEach(entry => header.Write((ulong)entry.Length));
        byte[] plainHeader = ((MemoryStream)header.BaseStream).ToArray();
        // Edits land on the plain header before deflating, so they can use fixed offsets.
        if (this.EditHeader != null)
        {
            this.EditHeader(plainHeader);
        }
        byte[] deflatedHeader = Deflate(plainHeader);

        BinaryWriter file = new BinaryWriter(new MemoryStream());
        // Two 8-byte values open the file: the key byte-reversed, then the deflated header length
        // XORed with the key.
        file.Write(Obfuscation.reverseEightBytes(this.Key));
        file.Write(Obfuscation2.decryptWithKey((ulong)(deflatedHeader.Length + this.HeaderLengthExtra), this.Key));
        file.Write(deflatedHeader);
        file.Write(chart);
        // The body is chart, artworks, then entries, with no inline sizes. The reader finds each
        // part through the header's lengths.
        artworks.ForEach(file.Write);
        entries.ForEach(file.Write);
        return ((MemoryStream)file.BaseStream).ToArray();
    }

    public string WriteTemp()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, this.ToBytes());
        return path;
    }

    /// <summary>
    /// Opens the song from a temporary file, removed at once: the mapping keeps its bytes.
    /// </summary>
    public SongEnc Open()
    {
        string path = this.WriteTemp();
        try
        {
            return new SongEnc(path);
        }
        finally
        {
            // This also runs when the constructor throws, so refused files are removed too.
            File.Delete(path);
        }
    }

    static void WriteString(BinaryWriter writer, string text)
    {
        // The length is a character count. ASCII writes one byte per character, so it matches the
        // bytes written.
        writer.Write(text.Length);
        writer.Write(System.Text.Encoding.ASCII.GetBytes(text));
    }

    /// <summary>
    /// An entry: track type, IV1, IV2, length, then the bytes in AES-128-CFB, IV2's bytes first.
    /// </summary>
    byte[] Encrypt(long trackType, byte[] plain)
    {
        // IV1 depends on the track type, so entries of different types get different IVs.
        ulong iv1 = 0x1122334455667788UL + (ulong)trackType;
        ulong iv2 = 0x99AABBCCDDEEFF00UL;
        byte[] iv = new byte[16];
        BitConverter.TryWriteBytes(new Span<byte>(iv, 0, 8), iv2);
        BitConverter.TryWriteBytes(new Span<byte>(iv, 8, 8), iv1);
        byte[] key = new byte[16];
        Obfuscation.GetAesCfbKey(key);
        // Rounds up to whole 16-byte blocks: 74 becomes 80 and 9 becomes 16, filled with zeros.
        byte[] padded = new byte[(plain.Length + 15) / 16 * 16];
        plain.CopyTo(padded, 0);
        byte[] cipher;
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            cipher = aes.EncryptCfb(padded, iv, PaddingMode.None, 128);
        }

        BinaryWriter entry = new BinaryWriter(new MemoryStream());
        entry.Write(trackType);
        entry.Write(iv1);
        entry.Write(iv2);
        entry.Write(plain.Length + this.AudioLengthExtra);
        // Only the first plain.Length cipher bytes are kept; the padding's cipher bytes are
        // dropped.
        entry.Write(cipher, 0, plain.Length);
        return ((MemoryStream)entry.BaseStream).ToArray();
    }
}
