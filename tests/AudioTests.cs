using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class AudioTests
{
    [Fact]
    public void EachEntryStreamsBackItsPlainBytes()
    {
        SongFileWriter writer = SongFileWriter.Sample();
        using (SongEnc song = writer.Open())
        {
            for (int i = 0; i < 2; i++)
            {
                IAudioFileReader entry = song.AudioEntries[i];
                entry.CreateBassStreamFromAudioFile();
                Assert.Equal(writer.AudioEntries[i].Key, entry.SafeGetAudioFileTrackType);
                // The 74-byte entry ends partway through an AES block and the 9-byte one is under
                // a block. The stream must stop at the stored length, not the padded one.
                Assert.Equal(writer.AudioEntries[i].Value, BassChannel.GetData(entry.SafeBassStreamHandle));
                entry.ReleaseBassStream();
                Assert.Throws<InvalidOperationException>(() => entry.SafeBassStreamHandle);
            }
        }
    }

    [Fact]
    public void EntryThatIsNoAudioFileIsRefused()
    {
        SongFileWriter writer = new SongFileWriter();
        // Forty zero bytes decrypt without error but are no audio format, so stream creation
        // throws BassException.
        writer.AudioEntries.Add(new KeyValuePair<long, byte[]>(1, new byte[40]));
        using (SongEnc song = writer.Open())
        {
            Assert.Throws<BassException>(() => song.AudioEntries[0].CreateBassStreamFromAudioFile());
        }
    }

    [Fact]
    public void LooseFileStreamsBackItsBytes()
    {
        byte[] audio = SongFileWriter.Audio(5000);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, audio);
        AudioFileReader reader = AudioFileReader.readUnEncAudioFileFromPath(path);
        // The file is gone before the stream is made, so the reader must already hold the bytes.
        File.Delete(path);
        reader.CreateBassStreamFromAudioFile();
        Assert.Equal(audio, BassChannel.GetData(reader.SafeBassStreamHandle));
        reader.ReleaseAudioFileAndDispose();
        // A missing path gives null, not an exception.
        Assert.Null(AudioFileReader.readUnEncAudioFileFromPath(path));
    }
}
