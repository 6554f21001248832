// A plain stand-in for the BASS audio library and its .NET wrapper, which are not to be had here.
// It holds only the members AudioFileReader calls, under the names it calls them. A stream reads
// the whole file through the read procedure when it is made; nothing is decoded or played.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

public delegate void BassCloseProc(IntPtr user);

public delegate long BassLengthProc(IntPtr user);

public delegate int BassReadProc(IntPtr buffer, int length, IntPtr user);

public delegate bool BassSeekProc(long offset, IntPtr user);

public class BassFileProcedures
{
    public BassCloseProc ʲʵʵʷʻʻʺʽʶʽˀ;

    public BassLengthProc ʻʾʺʸʾʹʿʳʴʸʽ;

    public BassReadProc ʿʿʻˁʳˀʽʷʸʶʸ;

    public BassSeekProc ʻʿʹʿʾʲʳʵʾʽʷ;
}

public enum BassFlags
{
    STREAMFILE_NOBUFFER = 0
}

[Flags]
public enum BassStreamFlags
{
    BASS_STREAM_PRESCAN = 0x20000,
    BASS_STREAM_DECODE = 0x200000,
    BASS_ASYNCFILE = 0x40000000
}

public class BassException : Exception
{
    public BassException(int errorCode) : base("BASS error " + errorCode)
    {
    }
}

public static class Bass
{
    public const int BASS_OK = 0;

    public const int BASS_ERROR_HANDLE = 5;

    public const int BASS_ERROR_FILEFORM = 41;

    internal class Stream
    {
        public BassFileProcedures Procedures;

        public IntPtr User;

        public byte[] Data;
    }

    internal static readonly Dictionary<int, Stream> Streams = new Dictionary<int, Stream>();

    internal static int lastError;

    private static int lastHandle;

    /// <summary>
    /// Makes a decode stream from the file procedures: returns its handle, or 0 with the error set.
    /// </summary>
    public static int ʾʴʵʵʴʿʾʷʴʲˀ(BassFlags system, BassStreamFlags flags, BassFileProcedures procedures, IntPtr user)
    {
        byte[] data = new byte[procedures.ʻʾʺʸʾʹʿʳʴʸʽ(user)];
        GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            int total = 0;
            int read = 1;
            while (total < data.Length && read > 0)
            {
                read = procedures.ʿʿʻˁʳˀʽʷʸʶʸ(pinned.AddrOfPinnedObject() + total, data.Length - total, user);
                total += Math.Max(read, 0);
            }
            Array.Resize(ref data, total);
        }
        finally
        {
            pinned.Free();
        }
        string magic = Encoding.ASCII.GetString(data, 0, Math.Min(4, data.Length));
        if (magic != "OggS" && magic != "RIFF")
        {
            lastError = BASS_ERROR_FILEFORM;
            return 0;
        }
        lock (Streams)
        {
            int handle = ++lastHandle;
            Streams[handle] = new Stream { Procedures = procedures, User = user, Data = data };
            lastError = BASS_OK;
            return handle;
        }
    }

    public static int ˁʼʿʶʳˀʼʾʳˁʲ()
    {
        return lastError;
    }

    /// <summary>
    /// Frees a stream: its close procedure is called and the handle forgotten.
    /// </summary>
    public static bool ʳʵʶʽˀʼʹʺʶˁʴ(int handle)
    {
        Stream stream = BassChannel.Find(handle);
        if (stream == null)
        {
            return false;
        }
        lock (Streams)
        {
            Streams.Remove(handle);
        }
        stream.Procedures.ʲʵʵʷʻʻʺʽʶʽˀ(stream.User);
        return true;
    }
}

public static class BassChannel
{
    internal static Bass.Stream Find(int handle)
    {
        lock (Bass.Streams)
        {
            Bass.Stream stream;
            Bass.lastError = Bass.Streams.TryGetValue(handle, out stream) ? Bass.BASS_OK : Bass.BASS_ERROR_HANDLE;
            return stream;
        }
    }

    /// <summary>
    /// Answers true for a live stream, and false with BASS_ERROR_HANDLE for any other handle.
    /// </summary>
    public static bool ʺʼʹʾʷʿʸʳˀʵʶ(int handle, int value)
    {
        return Find(handle) != null;
    }

    /// <summary>
    /// The stream's data, as BASS gives a decode stream's: here the bytes read, since nothing is
    /// decoded. Null for a handle that is not a live stream.
    /// </summary>
    public static byte[] GetData(int handle)
    {
        Bass.Stream stream = Find(handle);
        return stream == null ? null : stream.Data;
    }
}
