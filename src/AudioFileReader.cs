/*
 * Exposes a byte range of a memory-mapped file to the Bass audio library as a user-file stream,
 * and decrypts the range on the fly when it is an encrypted entry. readAudioFile maps the range,
 * parses the 32-byte entry header when the entry is encrypted, and stores read, seek, length and
 * close delegates in a callback context pinned by a GCHandle. CreateBassStreamFromAudioFile passes
 * static callbacks and that handle to Bass, and each static callback recovers the context and
 * forwards to the instance delegate. All reads and seeks share audioFileNextByteIndex as the
 * stream cursor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

internal partial class AudioFileReader : IAudioFileReader, IDisposable
{
    /// <summary>
    /// Moves the cursor for Bass. Offsets 0 through audioFileSize inclusive are accepted, so a seek
    /// to the exact end is allowed; any other offset returns false and leaves the cursor where it
    /// was.
    /// </summary>
    private bool BassSeekCallback(long offset, IntPtr userInstance)
    {
        if (offset > this.audioFileSize || offset < 0L)
        {
            return false;
        }
        this.audioFileNextByteIndex = offset;
        return true;
    }

    /// <summary>
    /// Maps the whole file read-only and wraps it as an unencrypted reader over bytes 0 to its
    /// length. A failure while opening or mapping the file returns null, but a failure inside
    /// readAudioFile still throws.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "AudioFileEntry will take ownership of the MemoryMappedViewAccessor")]
    public static AudioFileReader readUnEncAudioFileFromPath(string filename)
    {
        MemoryMappedFile memoryMappedFile;
        FileInfo fileInfo;
        try
        {
            memoryMappedFile = MemoryMappedFile.CreateFromFile(File.OpenRead(filename), null, 0L, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            fileInfo = new FileInfo(filename);
        }
        catch
        {
            return null;
        }
        return AudioFileReader.readAudioFile(memoryMappedFile, 0L, fileInfo.Length, false);
    }

    /// <summary>
    /// Marks the context so that the following Dispose also frees the mapped view and the GCHandle.
    /// On an already disposed reader it does nothing.
    /// </summary>
    public void ReleaseAudioFileAndDispose()
    {
        if (this.bassCallbackContext == null)
        {
            return;
        }
        this.bassCallbackContext.releaseAudioFile = true;
        this.Dispose();
    }

    /// <summary>
    /// XORs up to length bytes from the cursor into Bass's buffer, using the key block of each
    /// byte's 16-byte block, and returns 0 at the end of data. Example: cursor 40, length 20, size
    /// 100 gives count 20. The first key covers bytes 32 to 47, so xorKeyIndex starts at 8; after 8
    /// bytes the cursor reaches 48 and a new key block is derived.
    /// </summary>
    private unsafe int BassReadCallbackEncrypted(IntPtr buffer, int length, IntPtr userInstance)
    {
        if (this.audioFileNextByteIndex >= this.audioFileSize)
        {
            return 0;
        }
        uint count = (uint)length;
        // Clamps the request to the bytes left; checked arithmetic throws instead of wrapping on
        // overflow.
        if (checked(this.audioFileNextByteIndex + count) > this.audioFileSize)
        {
            count = checked((uint)(this.audioFileSize - this.audioFileNextByteIndex));
        }
        byte* output = (byte*)buffer.ToPointer();
        byte* xorKey = stackalloc byte[16];
        this.getXorKeyTo16ByteBlock(xorKey);
        long xorKeyIndex = this.audioFileNextByteIndex & 15L;
        long i = 0L;
        while (i < count)
        {
            // The key is refreshed only after the cursor has reached the new block boundary. This
            // order matters because getXorKeyTo16ByteBlock derives the key from the cursor.
            if (xorKeyIndex == 16L)
            {
                xorKeyIndex = 0L;
                this.getXorKeyTo16ByteBlock(xorKey);
            }
            // audioFileAccessorPtr already points past the 32-byte header, so the cursor indexes
            // payload bytes directly.
            output[i] = (byte)(*((byte*)this.audioFileAccessorPtr + this.audioFileNextByteIndex) ^ xorKey[xorKeyIndex]);
            i += 1L;
            xorKeyIndex += 1L;
            this.audioFileNextByteIndex += 1L;
        }
        return (int)count;
    }

    /// <summary>
    /// Always ends the Bass stream. It frees the pointer, view, GCHandle and context only when
    /// releaseAudioFile is set; the context is then nulled, so later calls return at once.
    /// audioFile is set only for unencrypted readers, so an encrypted reader leaves the shared file
    /// to its owner.
    /// </summary>
    public void Dispose()
    {
        if (this.bassCallbackContext == null)
        {
            return;
        }
        this.ReleaseBassStream();
        if (!this.bassCallbackContext.releaseAudioFile)
        {
            return;
        }
        this.audioFileAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
        this.audioFileAccessor.SafeMemoryMappedViewHandle.Close();
        this.audioFileAccessor.Dispose();
        if (this.audioFile != null)
        {
            this.audioFile.Dispose();
        }
        this.BassUserInstance.Free();
        this.bassCallbackContext = null;
        GC.Collect();
    }

    /// <summary>
    /// Fills buffer with the 16 key bytes for the cursor's block, computed by aes_cfb from the
    /// previous 16 stored bytes, or from the IV for the first block. Example: cursor 40 gives ((40
    /// &gt;&gt; 4) - 1) &lt;&lt; 4 = 16, so bytes 16 to 31 are used; cursor 5 gives -16 and selects
    /// the IV.
    /// </summary>
    private unsafe void getXorKeyTo16ByteBlock(byte* buffer)
    {
        long previousBlockOffset = (this.audioFileNextByteIndex >> 4) - 1L << 4;
        if (previousBlockOffset < 0L)
        {
            // The IV holds SngFileXorKeyIV2 in its first eight bytes and SngFileXorKeyIV1 in its
            // last eight.
            byte* iv = stackalloc byte[16];
            *(ulong*)iv = this.SngFileXorKeyIV2;
            *(ulong*)(iv + 8) = this.SngFileXorKeyIV1;
            this.aes_cfb.getXorKeyCFB(iv, buffer);
            return;
        }
        this.aes_cfb.getXorKeyCFB((byte*)this.audioFileAccessorPtr + previousBlockOffset, buffer);
    }

    /// <summary>
    /// Opens the Bass decoding stream once; while a handle exists, further calls return. For
    /// encrypted readers aes_cfb is created here, so reads cannot run before this call.
    /// </summary>
    public void CreateBassStreamFromAudioFile()
    {
        if (this.BassStreamHandle != 0)
        {
            return;
        }
        if (this.isAudioFileEncrypted)
        {
            this.aes_cfb = new AES_CFB();
            this.aes_cfb.init();
        }
        BassStreamFlags flags = BassStreamFlags.BASS_ASYNCFILE | BassStreamFlags.BASS_STREAM_DECODE | BassStreamFlags.BASS_STREAM_PRESCAN;
        BassFileProcedures fileProcedures = new BassFileProcedures
        {
            ʲʵʵʷʻʻʺʽʶʽˀ = new BassCloseProc(AudioFileReader.BassCloseCallbackStatic),
            ʻʾʺʸʾʹʿʳʴʸʽ = new BassLengthProc(AudioFileReader.BassLengthCallbackStatic),
            ʿʿʻˁʳˀʽʷʸʶʸ = new BassReadProc(AudioFileReader.BassReadCallbackStatic),
            ʻʿʹʿʾʲʳʵʾʽʷ = new BassSeekProc(AudioFileReader.BassSeekCallbackStatic)
        };
        IntPtr userInstance = GCHandle.ToIntPtr(this.BassUserInstance);
        int handle = Bass.ʾʴʵʵʴʿʾʷʴʲˀ(BassFlags.STREAMFILE_NOBUFFER, flags, fileProcedures, userInstance);
        // A zero handle means Bass failed, and the exception carries Bass's error code.
        if (handle == 0)
        {
            throw new BassException(Bass.ˁʼʿʶʳˀʼʾʳˁʲ());
        }
        this.BassStreamHandle = handle;
    }

    /// <summary>
    /// Pinned by BassUserInstance and passed to Bass as user data. It holds the delegates the
    /// static callbacks forward to and the flag that decides whether Dispose frees the mapping.
    /// </summary>
    private AudioFileReader.BassCallbackContext bassCallbackContext;

    private GCHandle BassUserInstance;

    private MemoryMappedViewAccessor audioFileAccessor;

    private int BassStreamHandle;

    private MemoryMappedFile audioFile;

    /// <summary>
    /// Base address for reads; for encrypted entries it is advanced past the 32-byte header.
    /// </summary>
    private IntPtr audioFileAccessorPtr;

    private bool isAudioFileEncrypted;

    private BassFileProcedures BassFileProcs;

    /// <summary>
    /// Payload byte count: the header's size field for encrypted entries, the mapped size
    /// otherwise.
    /// </summary>
    private long audioFileSize;

    private long audioFileNextByteIndex;

    private AES_CFB aes_cfb;

    private ulong SngFileXorKeyIV1;

    private ulong SngFileXorKeyIV2;

    /// <summary>
    /// Throws while the track type is still -1, which holds for every unencrypted reader.
    /// </summary>
    public int SafeGetAudioFileTrackType
    {
        get
        {
            if (this.AudioFileTrackType < 0)
            {
                throw new InvalidOperationException();
            }
            return this.AudioFileTrackType;
        }
    }

    /// <summary>
    /// Static entry points marked for AOT so native code can call them. Each one casts the GCHandle
    /// target to the context and forwards to the matching delegate.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(BassReadProc))]
    public static int BassReadCallbackStatic(IntPtr buffer, int length, IntPtr userInstance)
    {
        return ((AudioFileReader.BassCallbackContext)GCHandle.FromIntPtr(userInstance).Target).BassFileProcs.ʿʿʻˁʳˀʽʷʸʶʸ(buffer, length, userInstance);
    }

    private int AudioFileTrackType = -1;

    /// <summary>
    /// Encrypted entries need at least 32 bytes. They start with four 8-byte fields: track type,
    /// IV1, IV2, and payload size with its top bit cleared; the payload must fit in the rest of the
    /// range. On any error the reader and its mapping are disposed and the exception is rethrown.
    /// The outer catch's second dispose returns early because the context is already null.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "No longer needed when we remove Factory since AudioFileEntry holds ownership")]
    public static unsafe AudioFileReader readAudioFile(MemoryMappedFile audioFile, long offset, long size, bool isEncrypted)
    {
        if (isEncrypted && size < 32L)
        {
            throw new ArgumentException("size too small", "size");
        }
        AudioFileReader audioFileReader = new AudioFileReader(audioFile, offset, size, isEncrypted);
        try
        {
            byte* viewPointer = null;
            audioFileReader.audioFileAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref viewPointer);
            // Adding PointerOffset moves from the view's aligned start to the requested offset.
            audioFileReader.audioFileAccessorPtr = (IntPtr)(viewPointer + audioFileReader.audioFileAccessor.PointerOffset);
            try
            {
                audioFileReader.isAudioFileEncrypted = isEncrypted;
                BassFileProcedures fileProcedures = new BassFileProcedures();
                fileProcedures.ʲʵʵʷʻʻʺʽʶʽˀ = new BassCloseProc(audioFileReader.BassCloseCallback);
                fileProcedures.ʻʾʺʸʾʹʿʳʴʸʽ = new BassLengthProc(audioFileReader.BassLengthCallback);
                BassReadProc readProc;
                if (!isEncrypted)
                {
                    readProc = new BassReadProc(audioFileReader.BassReadCallback);
                }
                else
                {
                    readProc = new BassReadProc(audioFileReader.BassReadCallbackEncrypted);
                }
                fileProcedures.ʿʿʻˁʳˀʽʷʸʶʸ = readProc;
                fileProcedures.ʻʿʹʿʾʲʳʵʾʽʷ = new BassSeekProc(audioFileReader.BassSeekCallback);
                audioFileReader.BassFileProcs = fileProcedures;
                // Copied into the context because the static callbacks reach the delegates only
                // through it.
                audioFileReader.bassCallbackContext.BassFileProcs = audioFileReader.BassFileProcs;
                if (isEncrypted)
                {
                    IntPtr entryHeader = audioFileReader.audioFileAccessorPtr;
                    audioFileReader.AudioFileTrackType = (int)*(long*)entryHeader;
                    audioFileReader.SngFileXorKeyIV1 = *(ulong*)(entryHeader + 8);
                    audioFileReader.SngFileXorKeyIV2 = *(ulong*)(entryHeader + 16);
                    audioFileReader.audioFileSize = *(long*)(entryHeader + 24) & long.MaxValue;
                    audioFileReader.audioFileAccessorPtr += 32;
                    if (audioFileReader.audioFileSize > size - 32L)
                    {
                        throw new ArgumentException("size too small", "size");
                    }
                }
                else
                {
                    audioFileReader.audioFileSize = size;
                    audioFileReader.audioFile = audioFile;
                }
                return audioFileReader;
            }
            catch
            {
                audioFileReader.ReleaseAudioFileAndDispose();
                throw;
            }
        }
        catch
        {
            audioFileReader.ReleaseAudioFileAndDispose();
            throw;
        }
    }

    /// <summary>
    /// Frees the stream handle if there is one. For an unencrypted reader it also makes the next
    /// Dispose release the mapping; encrypted readers keep theirs until ReleaseAudioFileAndDispose.
    /// </summary>
    public void ReleaseBassStream()
    {
        if (!this.isAudioFileEncrypted)
        {
            this.bassCallbackContext.releaseAudioFile = true;
        }
        if (this.BassStreamHandle != 0)
        {
            Bass.ʳʵʶʽˀʼʹʺʶˁʴ(this.BassStreamHandle);
            BassChannel.ʺʼʹʾʷʿʸʳˀʵʶ(this.BassStreamHandle, 0);
            this.BassStreamHandle = 0;
        }
    }

    /// <summary>
    /// Allocates the context and its GCHandle and maps [offset, offset + size) read-only; Dispose
    /// releases the view.
    /// </summary>
    private AudioFileReader(MemoryMappedFile audioFile, long offset, long size, bool unused)
    {
        this.bassCallbackContext = new AudioFileReader.BassCallbackContext();
        this.BassUserInstance = GCHandle.Alloc(this.bassCallbackContext);
        this.audioFileAccessor = audioFile.CreateViewAccessor(offset, size, MemoryMappedFileAccess.Read);
    }

    /// <summary>
    /// Example: cursor 90, size 100, length 64 gives count 10, which is copied with
    /// CopyBlockUnaligned; the cursor ends at 100, so the next call returns 0. Counts below 8 are
    /// copied byte by byte.
    /// </summary>
    private unsafe int BassReadCallback(IntPtr buffer, int length, IntPtr userInstance)
    {
        if (this.audioFileNextByteIndex >= this.audioFileSize)
        {
            return 0;
        }
        int count = length;
        if (checked(this.audioFileNextByteIndex + count) > this.audioFileSize)
        {
            count = checked((int)(this.audioFileSize - this.audioFileNextByteIndex));
        }
        byte* output = (byte*)buffer.ToPointer();
        byte* input = (byte*)this.audioFileAccessorPtr + this.audioFileNextByteIndex;
        if (count == 1)
        {
            *output = *input;
        }
        else if (count < 8)
        {
            for (int i = 0; i < count; i++)
            {
                output[i] = input[i];
            }
        }
        else
        {
            Unsafe.CopyBlockUnaligned(output, input, (uint)count);
        }
        this.audioFileNextByteIndex = checked(this.audioFileNextByteIndex + count);
        return count;
    }

    [AOT.MonoPInvokeCallback(typeof(BassSeekProc))]
    public static bool BassSeekCallbackStatic(long offset, IntPtr userInstance)
    {
        return ((AudioFileReader.BassCallbackContext)GCHandle.FromIntPtr(userInstance).Target).BassFileProcs.ʻʿʹʿʾʲʳʵʾʽʷ(offset, userInstance);
    }

    /// <summary>
    /// Payload size, excluding the encrypted header.
    /// </summary>
    private long BassLengthCallback(IntPtr userInstance)
    {
        return this.audioFileSize;
    }

    private void BassCloseCallback(IntPtr userInstance)
    {
    }

    [AOT.MonoPInvokeCallback(typeof(BassCloseProc))]
    public static void BassCloseCallbackStatic(IntPtr userInstance)
    {
        ((AudioFileReader.BassCallbackContext)GCHandle.FromIntPtr(userInstance).Target).BassFileProcs.ʲʵʵʷʻʻʺʽʶʽˀ(userInstance);
    }

    /// <summary>
    /// Throws before CreateBassStreamFromAudioFile and after ReleaseBassStream.
    /// </summary>
    public int SafeBassStreamHandle
    {
        get
        {
            if (this.BassStreamHandle == 0)
            {
                throw new InvalidOperationException();
            }
            return this.BassStreamHandle;
        }
    }

    [AOT.MonoPInvokeCallback(typeof(BassLengthProc))]
    public static long BassLengthCallbackStatic(IntPtr userInstance)
    {
        return ((AudioFileReader.BassCallbackContext)GCHandle.FromIntPtr(userInstance).Target).BassFileProcs.ʻʾʺʸʾʹʿʳʴʸʽ(userInstance);
    }

    private class BassCallbackContext
    {
        public BassFileProcedures BassFileProcs;

        public bool releaseAudioFile;
    }
}
