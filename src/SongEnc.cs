using System;
using System.Collections.Generic;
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

    public Texture2D getSongArtwork(SongArtworks value)
    {
        if ((this.availableSongArtworkType & value) == value)
        {
            ulong num = this.songArtworkFileOffset;
            ulong num2 = 0UL;
            int num3 = 0;
            if ((value & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
            {
                num3 = this.SongAlbumArtSizeIndex;
            }
            else if ((value & SongArtworks.BACKGROUND) != SongArtworks.NONE)
            {
                num3 = this.SongBackgroundSizeIndex;
            }
            for (int i = 0; i < this.SongArtworksCount; i++)
            {
                num2 = this.SongArtworkSizes[i];
                if (i == num3)
                {
                    break;
                }
                num += num2;
            }
            MemoryStream memoryStream;
            Texture2D result;
            using (MemoryMappedViewStream memoryMappedViewStream = this.sngFile.CreateViewStream((long)num, (long)num2, MemoryMappedFileAccess.Read))
            {
                memoryStream = new MemoryStream();
                using (DeflateStream deflateStream = new DeflateStream(memoryMappedViewStream, CompressionMode.Decompress))
                {
                    deflateStream.CopyTo(memoryStream);
                }
                result = GlobalVariables.imageDataToTexture(memoryStream.ToArray(), false);
            }
            return result;
        }
        return null;
    }

    public unsafe void readMemoryMappedFile(MemoryMappedViewAccessor memoryMappedViewAccessor, byte[] dst, uint count, ref long ptr)
    {
        if (ptr < 0L || count > (uint)dst.Length || ptr > memoryMappedViewAccessor.Capacity || (long)count > memoryMappedViewAccessor.Capacity - ptr)
        {
            throw new ArgumentOutOfRangeException("count");
        }
        byte* ptr2 = null;
        memoryMappedViewAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr2);
        Unsafe.CopyBlockUnaligned(ref dst[0], ref Unsafe.AsRef<byte>(ptr2 + ptr), count);
        memoryMappedViewAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
        ptr += (int)count;
    }

    public Texture2D getAlbumArt(SongArtworks value)
    {
        if ((this.availableSongArtworkType & value) == value)
        {
            ulong num = this.songArtworkFileOffset;
            ulong num2 = 0UL;
            int num3 = 0;
            if ((value & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
            {
                num3 = this.SongAlbumArtSizeIndex;
            }
            else if ((value & SongArtworks.BACKGROUND) != SongArtworks.NONE)
            {
                num3 = this.SongBackgroundSizeIndex;
            }
            for (int i = 0; i < this.SongArtworksCount; i++)
            {
                num2 = this.SongArtworkSizes[i];
                if (i == num3)
                {
                    break;
                }
                num += num2;
            }
            MemoryStream memoryStream;
            Texture2D result;
            using (MemoryMappedViewStream memoryMappedViewStream = this.sngFile.CreateViewStream((long)num, (long)num2, MemoryMappedFileAccess.Read))
            {
                memoryStream = new MemoryStream();
                using (DeflateStream deflateStream = new DeflateStream(memoryMappedViewStream, CompressionMode.Decompress))
                {
                    deflateStream.CopyTo(memoryStream);
                }
                result = GlobalVariables.imageDataToTexture(memoryStream.ToArray(), true);
            }
            return result;
        }
        return null;
    }

    public void DecodeArtworkToColors(SongArtworks artwork, NativeArray<Color32> colors, int width = -1, int height = -1)
    {
        if ((this.availableSongArtworkType & artwork) == artwork)
        {
            ulong num = this.songArtworkFileOffset;
            ulong num2 = 0UL;
            int num3 = 0;
            if ((artwork & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
            {
                num3 = this.SongAlbumArtSizeIndex;
            }
            else if ((artwork & SongArtworks.BACKGROUND) != SongArtworks.NONE)
            {
                num3 = this.SongBackgroundSizeIndex;
            }
            for (int num4 = 0; num4 < this.SongArtworksCount; num4++)
            {
                num2 = this.SongArtworkSizes[num4];
                if (num4 == num3)
                {
                    break;
                }
                num += num2;
            }
            using (MemoryMappedViewStream memoryMappedViewStream = this.sngFile.CreateViewStream((long)num, (long)num2, MemoryMappedFileAccess.Read))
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

    public bool isSongArtworkAvailable(SongArtworks value)
    {
        return (this.availableSongArtworkType & value) != SongArtworks.NONE;
    }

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

    public bool HasSeveralArtworkFlags(SongArtworks value)
    {
        return BitOperations.PopCount((uint)(this.availableSongArtworkType & value)) > 1;
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "AudioFileEntry will have ownership, so will be disposed by AudioFileEntry")]
    public unsafe SongEnc(string filePath)
    {
        try
        {
            this.sngFile = MemoryMappedFile.CreateFromFile(File.OpenRead(filePath), null, 0L, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            using (MemoryMappedViewAccessor memoryMappedViewAccessor = this.sngFile.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.Read))
            {
                long num = 0L;
                ulong num3 = Obfuscation.reverseEightBytes(memoryMappedViewAccessor.ReadUInt64(num));
                num += (long)Unsafe.SizeOf<ulong>();
                ulong num4 = Obfuscation2.decryptWithKey(memoryMappedViewAccessor.ReadUInt64(num), num3);
                num += (long)Unsafe.SizeOf<ulong>();
                this.songMetadata = new SongMetadata();
                if (num4 > (ulong)(memoryMappedViewAccessor.Capacity - num))
                {
                    throw new InvalidDataException("Header size exceeds file size");
                }
                byte[] array = new byte[num4];
                this.readMemoryMappedFile(memoryMappedViewAccessor, array, (uint)num4, ref num);
                array = InflateByteArray.inflateByteArray(array);
                int num5 = 0;
                this.version = Obfuscation.readUInt32(array, ref num5);
                if (this.version != SongEnc.ExpectedVersion)
                {
                    return;
                }
                this.songMetadata.unserialize(array, ref num5);
                long num6 = Obfuscation.readInt64(array, ref num5);
                int num7 = Obfuscation.readInt32(array, ref num5);
                this.availableSongArtworkType = (SongArtworks)Obfuscation.readByte(array, ref num5);
                this.SongArtworksCount = Obfuscation.readInt32(array, ref num5);
                if ((this.availableSongArtworkType & SongArtworks.ALBUM_ART) != SongArtworks.NONE)
                {
                    this.SongAlbumArtSizeIndex = Obfuscation.readInt32(array, ref num5);
                }
                if ((this.availableSongArtworkType & SongArtworks.BACKGROUND) != SongArtworks.NONE)
                {
                    this.SongBackgroundSizeIndex = Obfuscation.readInt32(array, ref num5);
                }
                if (this.SongArtworksCount < 0 || num7 < 0 || ((long)this.SongArtworksCount + 2L * (long)num7) * 8L > (long)(array.Length - num5))
                {
                    throw new InvalidDataException("Entry count exceeds header size");
                }
                this.SongArtworkSizes = new ulong[this.SongArtworksCount];
                if (this.SongArtworksCount > 0)
                {
                    Obfuscation.typedMemcpy<ulong>(array, ref num5, this.SongArtworkSizes, (uint)this.SongArtworksCount);
                }
                this.unusedBuffer = new ulong[num7];
                Obfuscation.typedMemcpy<ulong>(array, ref num5, this.unusedBuffer, (uint)num7);
                this.AudioFileSizes = new ulong[num7];
                Obfuscation.typedMemcpy<ulong>(array, ref num5, this.AudioFileSizes, (uint)num7);
                if (num6 < 0L || num6 > memoryMappedViewAccessor.Capacity - num)
                {
                    throw new InvalidDataException("Chart size exceeds file size");
                }
                this.midiData = new byte[num6];
                this.readMemoryMappedFile(memoryMappedViewAccessor, this.midiData, (uint)num6, ref num);
                this.midiData = InflateByteArray.inflateByteArray(this.midiData);
                this.songArtworkFileOffset = (uint)num;
                for (int i = 0; i < this.SongArtworksCount; i++)
                {
                    num += (long)this.SongArtworkSizes[i];
                }
                this.AudioEntries = new AudioFileReader[num7];
                for (int i = 0; i < num7; i++)
                {
                    ulong num8 = this.AudioFileSizes[i];
                    this.AudioEntries[i] = AudioFileReader.readAudioFile(this.sngFile, num, checked((long)num8), true);
                    num = checked(num + (long)num8);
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

    public IAudioFileReader[] AudioEntries;

    public uint version;

    public SongArtworks availableSongArtworkType;

    public ulong[] SongArtworkSizes;

    public int SongAlbumArtSizeIndex;

    public int SongBackgroundSizeIndex;

    private uint songArtworkFileOffset;

    private int SongArtworksCount;
}
