using System;
using System.Text;
using Unity.Collections;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        // With no song path there is nothing to open, so exit code 1 marks wrong usage.
        if (args.Length == 0)
        {
            Console.WriteLine("usage: dotnet run --project example -- SONG.sng [LOOSE_AUDIO_FILE]");
            return 1;
        }

        SongEnc song = new SongEnc(args[0]);
        SongMetadata metadata = song.songMetadata;
        Console.WriteLine("chart name: " + metadata.chartName);
        Console.WriteLine("metadata: " + string.Join(" | ", metadata.metadataCache0, metadata.metadataCache1, metadata.metadataCache2, metadata.metadataCache3, metadata.metadataCache4, metadata.metadataCache5, metadata.loadingPhrase, metadata.iconName));
        Console.WriteLine("song length: " + metadata.songLength + ", preview start: " + metadata.previewStart);
        Console.WriteLine("hash: " + HexHashing.ToHexString(metadata.songHash));
        Console.WriteLine("chart: " + song.midiData.Length + " bytes");

        foreach (SongArtworks artwork in new[] { SongArtworks.ALBUM_ART, SongArtworks.BACKGROUND })
        {
            if (song.isSongArtworkAvailable(artwork))
            {
                Texture2D texture = song.getSongArtwork(artwork);
                // The buffer must hold exactly width × height pixels. Without a target size,
                // DecodeArtworkToColors refuses a buffer of any other length.
                NativeArray<Color32> colors = new NativeArray<Color32>(texture.width * texture.height, Allocator.Temp);
                song.DecodeArtworkToColors(artwork, colors);
                Color32 first = colors[0];
                Console.WriteLine(artwork + ": " + texture.width + "x" + texture.height + ", first pixel rgba(" + first.r + ", " + first.g + ", " + first.b + ", " + first.a + ")");
                // Allocator.Temp memory is not freed by the collector, so it is disposed here
                // before the next artwork.
                colors.Dispose();
            }
        }

        foreach (IAudioFileReader entry in song.AudioEntries)
        {
            entry.CreateBassStreamFromAudioFile();
            PrintStream("audio entry, track type " + entry.SafeGetAudioFileTrackType, entry.SafeBassStreamHandle);
            // Each entry's stream is released before the next one opens, so only one stream is
            // held at a time.
            entry.ReleaseBassStream();
        }
        song.Dispose();

        if (args.Length > 1)
        {
            // Gives null rather than throwing when the path cannot be read.
            AudioFileReader loose = AudioFileReader.readUnEncAudioFileFromPath(args[1]);
            if (loose == null)
            {
                Console.WriteLine("cannot open " + args[1]);
                return 1;
            }
            loose.CreateBassStreamFromAudioFile();
            PrintStream("loose audio file", loose.SafeBassStreamHandle);
            loose.ReleaseAudioFileAndDispose();
        }
        return 0;
    }

    static void PrintStream(string name, int handle)
    {
        byte[] data = BassChannel.GetData(handle);
        // GetString reads four bytes, so data shorter than four bytes throws here.
        Console.WriteLine(name + ": stream " + handle + ", " + data.Length + " bytes, starts " + Encoding.ASCII.GetString(data, 0, 4));
    }
}
