/*
 * Opens a song container read-only as a memory-mapped file and exposes its parts. The constructor
 * decrypts the header size, inflates the header and then the chart, and records where the artwork
 * blocks start. Each audio entry after those blocks becomes an encrypted AudioFileReader that
 * shares the mapping. Artwork is decoded on request: summing the sizes of earlier blocks locates
 * it, and it is then inflated.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

public class SongEnc : IDisposable
{
    /// <summary>
    /// Releases every audio reader, including its view, before disposing the mapped file they
    /// share. A second call does nothing because both fields are nulled.
    /// </summary>
    public void Dispose()
    {
        if (this.AudioEntries != null)
        {
            for (int i = 0; i < this.AudioEntries.Length; i++)
            {
                if (this.AudioEntries[i] != null)
                {
                    this.AudioEntries[i].ReleaseAudioFileAndDispose();
                }
            }
            this.AudioEntries = null;
        }
        if (this.sngFile != null)
        {
            this.sngFile.Dispose();
            this.sngFile = null;
            Debug.Log("Disposed of memorymapped file");
        }
    }

    /// <summary>
    /// Returns null unless every requested flag is available, and ALBUM_ART takes precedence over
    /// BACKGROUND. The block offset is songArtworkFileOffset plus the sizes of all earlier blocks.
    /// Example: sizes {100, 200, 50} and index 2 give offset base + 300 and size 50. The block is
    /// deflate-compressed.
    /// </summary>
    public Texture2D getSongArtwork(SongArtworks value)
    {
        if ((this.availableSongArtworkType & value) == value)
        {
            ulong artworkOffset = this.songArtworkFileOffset;
            ulong artworkSize = 0UL;
            int artworkSizeIndex = 0;
            if ((value & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
            {
                artworkSizeIndex = this.SongAlbumArtSizeIndex;
            }
            else if ((value & SongArtworks.BACKGROUND) != SongArtworks.NONE)
            {
                artworkSizeIndex = this.SongBackgroundSizeIndex;
            }
            for (int i = 0; i < this.SongArtworksCount; i++)
            {
                artworkSize = this.SongArtworkSizes[i];
                if (i == artworkSizeIndex)
                {
                    break;
                }
                artworkOffset += artworkSize;
            }
            using (MemoryMappedViewStream memoryMappedViewStream = this.sngFile.CreateViewStream((long)artworkOffset, (long)artworkSize, MemoryMappedFileAccess.Read))
            {
                MemoryStream memoryStream = new MemoryStream();
                using (DeflateStream deflateStream = new DeflateStream(memoryMappedViewStream, CompressionMode.Decompress))
                {
                    deflateStream.CopyTo(memoryStream);
                }
                return GlobalVariables.imageDataToTexture(memoryStream.ToArray(), false);
            }
        }
        return null;
    }

    /// <summary>
    /// Copies count bytes from offset ptr of the view into dst, then advances ptr by count. It
    /// rejects a negative ptr, a count larger than dst, and any range past the view's capacity.
    /// </summary>
    public unsafe void readMemoryMappedFile(MemoryMappedViewAccessor memoryMappedViewAccessor, byte[] dst, uint count, ref long ptr)
    {
        if (ptr < 0L || count > (uint)dst.Length || ptr > memoryMappedViewAccessor.Capacity || (long)count > memoryMappedViewAccessor.Capacity - ptr)
        {
            throw new ArgumentOutOfRangeException("count");
        }
        byte* viewPointer = null;
        memoryMappedViewAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref viewPointer);
        Unsafe.CopyBlockUnaligned(ref dst[0], ref Unsafe.AsRef<byte>(viewPointer + ptr), count);
        memoryMappedViewAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
        ptr += count;
    }

    /// <summary>
    /// Uses the same lookup as getSongArtwork and differs only in the second argument to
    /// imageDataToTexture.
    /// </summary>
    public Texture2D getAlbumArt(SongArtworks value)
    {
        if ((this.availableSongArtworkType & value) == value)
        {
            ulong artworkOffset = this.songArtworkFileOffset;
            ulong artworkSize = 0UL;
            int artworkSizeIndex = 0;
            if ((value & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
            {
                artworkSizeIndex = this.SongAlbumArtSizeIndex;
            }
            else if ((value & SongArtworks.BACKGROUND) != SongArtworks.NONE)
            {
                artworkSizeIndex = this.SongBackgroundSizeIndex;
            }
            for (int i = 0; i < this.SongArtworksCount; i++)
            {
                artworkSize = this.SongArtworkSizes[i];
                if (i == artworkSizeIndex)
                {
                    break;
                }
                artworkOffset += artworkSize;
            }
            using (MemoryMappedViewStream memoryMappedViewStream = this.sngFile.CreateViewStream((long)artworkOffset, (long)artworkSize, MemoryMappedFileAccess.Read))
            {
                MemoryStream memoryStream = new MemoryStream();
                using (DeflateStream deflateStream = new DeflateStream(memoryMappedViewStream, CompressionMode.Decompress))
                {
                    deflateStream.CopyTo(memoryStream);
                }
                return GlobalVariables.imageDataToTexture(memoryStream.ToArray(), true);
            }
        }
        return null;
    }

    /// <summary>
    /// Decodes the artwork through SLImage into colors, passing width and height on. If a requested
    /// flag is unavailable, colors is left untouched.
    /// </summary>
    public void DecodeArtworkToColors(SongArtworks artwork, NativeArray<Color32> colors, int width = -1, int height = -1)
    {
        if ((this.availableSongArtworkType & artwork) == artwork)
        {
            ulong artworkOffset = this.songArtworkFileOffset;
            ulong artworkSize = 0UL;
            int artworkSizeIndex = 0;
            if ((artwork & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
            {
                artworkSizeIndex = this.SongAlbumArtSizeIndex;
            }
            else if ((artwork & SongArtworks.BACKGROUND) != SongArtworks.NONE)
            {
                artworkSizeIndex = this.SongBackgroundSizeIndex;
            }
            for (int i = 0; i < this.SongArtworksCount; i++)
            {
                artworkSize = this.SongArtworkSizes[i];
                if (i == artworkSizeIndex)
                {
                    break;
                }
                artworkOffset += artworkSize;
            }
            using (MemoryMappedViewStream memoryMappedViewStream = this.sngFile.CreateViewStream((long)artworkOffset, (long)artworkSize, MemoryMappedFileAccess.Read))
            {
                MemoryStream memoryStream = new MemoryStream();
                using (DeflateStream deflateStream = new DeflateStream(memoryMappedViewStream, CompressionMode.Decompress))
                {
                    deflateStream.CopyTo(memoryStream);
                }
                using (SLImage slimage = new SLImage(memoryStream.ToArray()))
                {
                    slimage.ˁʾˁʸʴʴʹʻˀʷʵ(width, height);
                    slimage.ʼʿʼʶʸʴʶʷʶˀʲ(colors);
                }
            }
        }
    }

    /// <summary>
    /// True when any requested flag is available, unlike the artwork getters, which require all of
    /// them.
    /// </summary>
    public bool isSongArtworkAvailable(SongArtworks value)
    {
        return (this.availableSongArtworkType & value) != SongArtworks.NONE;
    }

    /// <summary>
    /// Same release order as Dispose: the audio readers first, then the shared mapped file.
    /// </summary>
    public void DisposeAudioAndMappedFile()
    {
        if (this.AudioEntries != null)
        {
            for (int i = 0; i < this.AudioEntries.Length; i++)
            {
                if (this.AudioEntries[i] != null)
                {
                    this.AudioEntries[i].ReleaseAudioFileAndDispose();
                }
            }
            this.AudioEntries = null;
        }
        if (this.sngFile != null)
        {
            this.sngFile.Dispose();
            this.sngFile = null;
            Debug.Log("");
        }
    }

    /// <summary>
    /// True when more than one requested flag is available, e.g. ALBUM_ART | BACKGROUND with both
    /// present.
    /// </summary>
    public bool HasSeveralArtworkFlags(SongArtworks value)
    {
        return BitOperations.PopCount((uint)(this.availableSongArtworkType & value)) > 1;
    }

    /// <summary>
    /// Layout, back to back: an 8-byte key stored byte-reversed, an 8-byte header size decrypted
    /// with that key, the compressed header, the compressed chart, the artwork blocks and the audio
    /// entries. On any exception the partial object is disposed and the exception is rethrown.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "AudioFileEntry will have ownership, so will be disposed by AudioFileEntry")]
    public unsafe SongEnc(string filePath)
    {
        try
        {
            this.sngFile = MemoryMappedFile.CreateFromFile(File.OpenRead(filePath), null, 0L, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            using (MemoryMappedViewAccessor memoryMappedViewAccessor = this.sngFile.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.Read))
            {
                long position = 0L;
                ulong headerKey = Obfuscation.reverseEightBytes(memoryMappedViewAccessor.ReadUInt64(position));
                position += Unsafe.SizeOf<ulong>();
                ulong headerSize = Obfuscation2.decryptWithKey(memoryMappedViewAccessor.ReadUInt64(position), headerKey);
                position += Unsafe.SizeOf<ulong>();
                this.songMetadata = new SongMetadata();
                // Checked before allocating, so a corrupt size cannot ask for more than the rest
                // of the file.
                if (headerSize > (ulong)(memoryMappedViewAccessor.Capacity - position))
                {
                    throw new InvalidDataException("Header size exceeds file size");
                }
                byte[] header = new byte[headerSize];
                this.readMemoryMappedFile(memoryMappedViewAccessor, header, (uint)headerSize, ref position);
                header = InflateByteArray.inflateByteArray(header);
                int headerPosition = 0;
                this.version = Obfuscation.readUInt32(header, ref headerPosition);
                // On a version mismatch the constructor returns with AudioEntries still null,
                // while sngFile stays open until Dispose.
                if (this.version != SongEnc.ExpectedVersion)
                {
                    return;
                }
                this.songMetadata.unserialize(header, ref headerPosition);
                long chartSize = Obfuscation.readInt64(header, ref headerPosition);
                int audioEntryCount = Obfuscation.readInt32(header, ref headerPosition);
                this.availableSongArtworkType = (SongArtworks)Obfuscation.readByte(header, ref headerPosition);
                this.SongArtworksCount = Obfuscation.readInt32(header, ref headerPosition);
                // An index is present in the header only when its flag is set; otherwise it stays
                // 0.
                if ((this.availableSongArtworkType & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
                {
                    this.SongAlbumArtSizeIndex = Obfuscation.readInt32(header, ref headerPosition);
                }
                if ((this.availableSongArtworkType & SongArtworks.BACKGROUND) != SongArtworks.NONE)
                {
                    this.SongBackgroundSizeIndex = Obfuscation.readInt32(header, ref headerPosition);
                }
                // Checks that the three ulong arrays read next fit in what is left of the header:
                // one size per artwork and two values per audio entry. Long arithmetic keeps the
                // sum from overflowing.
                if (this.SongArtworksCount < 0 || audioEntryCount < 0 || (this.SongArtworksCount + 2L * audioEntryCount) * 8L > header.Length - headerPosition)
                {
                    throw new InvalidDataException("Entry count exceeds header size");
                }
                this.SongArtworkSizes = new ulong[this.SongArtworksCount];
                if (this.SongArtworksCount > 0)
                {
                    Obfuscation.typedMemcpy<ulong>(header, ref headerPosition, this.SongArtworkSizes, (uint)this.SongArtworksCount);
                }
                this.unusedBuffer = new ulong[audioEntryCount];
                Obfuscation.typedMemcpy<ulong>(header, ref headerPosition, this.unusedBuffer, (uint)audioEntryCount);
                this.AudioFileSizes = new ulong[audioEntryCount];
                Obfuscation.typedMemcpy<ulong>(header, ref headerPosition, this.AudioFileSizes, (uint)audioEntryCount);
                if (chartSize < 0L || chartSize > memoryMappedViewAccessor.Capacity - position)
                {
                    throw new InvalidDataException("Chart size exceeds file size");
                }
                this.midiData = new byte[chartSize];
                this.readMemoryMappedFile(memoryMappedViewAccessor, this.midiData, (uint)chartSize, ref position);
                this.midiData = InflateByteArray.inflateByteArray(this.midiData);
                // The artwork blocks follow the chart directly; skipping their sizes brings
                // position to the first audio entry.
                this.songArtworkFileOffset = (uint)position;
                for (int i = 0; i < this.SongArtworksCount; i++)
                {
                    position += (long)this.SongArtworkSizes[i];
                }
                this.AudioEntries = new AudioFileReader[audioEntryCount];
                for (int i = 0; i < audioEntryCount; i++)
                {
                    ulong audioFileSize = this.AudioFileSizes[i];
                    // Each entry is a separate encrypted range; the checked casts throw on sizes
                    // beyond long.
                    this.AudioEntries[i] = AudioFileReader.readAudioFile(this.sngFile, position, checked((long)audioFileSize), true);
                    position = checked(position + (long)audioFileSize);
                }
            }
        }
        catch
        {
            this.Dispose();
            throw;
        }
    }

    public bool HasArtwork(SongArtworks value)
    {
        return (this.availableSongArtworkType & value) != SongArtworks.NONE;
    }

    public const uint ExpectedVersion = 20210228U;

    public MemoryMappedFile sngFile;

    public SongMetadata songMetadata;

    public byte[] midiData;

    public ulong[] unusedBuffer;

    public ulong[] AudioFileSizes;

    public byte[] PaddingBytes;

    /// <summary>
    /// Null before construction finishes, after a version mismatch, and after disposal.
    /// </summary>
    public IAudioFileReader[] AudioEntries;

    public uint version;

    public SongArtworks availableSongArtworkType;

    /// <summary>
    /// Compressed sizes of the artwork blocks, in file order.
    /// </summary>
    public ulong[] SongArtworkSizes;

    public int SongAlbumArtSizeIndex;

    public int SongBackgroundSizeIndex;

    /// <summary>
    /// File offset of the first artwork block.
    /// </summary>
    private uint songArtworkFileOffset;

    private int SongArtworksCount;
}
