using System;
using System.IO;
using Xunit;

public class SongEncTests
{
    [Fact]
    public void OpensEveryPartOfTheHeader()
    {
        SongFileWriter writer = SongFileWriter.Sample();
        using (SongEnc song = writer.Open())
        {
            SongMetadata expected = writer.Metadata;
            SongMetadata read = song.songMetadata;
            // The version is read even when the rest of the header is not.
            Assert.Equal(SongEnc.ExpectedVersion, song.version);
            Assert.Equal(
                new object[] { expected.chartName, expected.metadataCache0, expected.metadataCache1, expected.metadataCache2, expected.metadataCache3, expected.metadataCache4, expected.metadataCache5, expected.loadingPhrase, expected.iconName },
                new object[] { read.chartName, read.metadataCache0, read.metadataCache1, read.metadataCache2, read.metadataCache3, read.metadataCache4, read.metadataCache5, read.loadingPhrase, read.iconName });
            // The writer stores the intensities in a mixed order (8, 0, 3, 1, …). This checks that
            // each byte lands in its own field and that -1 and -2 keep their sign.
            Assert.Equal(
                new sbyte[] { 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, -1, -2 },
                new sbyte[] { read.intensities0, read.intensities1, read.intensities2, read.intensities3, read.intensities4, read.intensities5, read.intensities6, read.intensities7, read.intensities8, read.intensities9, read.intensities10, read.intensities11 });
            Assert.Equal(new[] { 12000, 7, 3, 180000 }, new[] { read.previewStart, read.playlistTrack, read.albumTrack, read.songLength });
            Assert.Equal(expected.songHash, read.songHash);
            Assert.Equal(writer.Chart, song.midiData);
            Assert.Equal(SongArtworks.ALBUM_ART | SongArtworks.BACKGROUND, song.availableSongArtworkType);
            // Sample writes BackgroundIndex 0 and AlbumArtIndex 1.
            Assert.Equal(new[] { 0, 1 }, new[] { song.SongBackgroundSizeIndex, song.SongAlbumArtSizeIndex });
            // The sizes are those of the deflated artworks, as stored, not of the PNGs.
            Assert.Equal(new[] { (ulong)SongFileWriter.Deflate(writer.Artworks[0]).Length, (ulong)SongFileWriter.Deflate(writer.Artworks[1]).Length }, song.SongArtworkSizes);
            // Each entry is a 32-byte prefix (track type, IV1, IV2 and length, 8 bytes each) plus
            // its 74 or 9 plain bytes. The cipher is cut back to the plain length.
            Assert.Equal(new ulong[] { 32 + 74, 32 + 9 }, song.AudioFileSizes);
            Assert.Equal(2, song.AudioEntries.Length);
        }
        using (SongEnc song = new SongFileWriter().Open())
        {
            // With no entries the array is empty, not null.
            Assert.Empty(song.AudioEntries);
        }
    }

    [Fact]
    public void OtherVersionLeavesMetadataUnread()
    {
        SongFileWriter writer = SongFileWriter.Sample();
        writer.Version = SongEnc.ExpectedVersion + 1;
        using (SongEnc song = writer.Open())
        {
            Assert.Equal(SongEnc.ExpectedVersion + 1, song.version);
            // For another version the metadata stays default and AudioEntries stays null, so
            // callers check the version before reading either.
            Assert.Null(song.songMetadata.chartName);
            Assert.Null(song.AudioEntries);
        }
    }

    [Fact]
    public void RefusesSizesPastTheirBounds()
    {
        // The file's view is a whole number of pages, so the sizes overrun it by more than one.
        Assert.Equal("Header size exceeds file size", Refusal<InvalidDataException>(writer => writer.HeaderLengthExtra = 1 << 20).Message);
        // One entry more than written makes the header claim more size fields than it holds.
        Assert.Equal("Entry count exceeds header size", Refusal<InvalidDataException>(writer => writer.AudioCountExtra = 1).Message);
        Assert.Equal("Chart size exceeds file size", Refusal<InvalidDataException>(writer => writer.ChartLengthExtra = 1 << 20).Message);
        // An entry claiming one byte more than it carries is refused through the size argument.
        Assert.Equal("size", Refusal<ArgumentException>(writer => writer.AudioLengthExtra = 1).ParamName);
        // With one entry left, its stored length is 74 + (long.MaxValue - 74) = long.MaxValue. The
        // size check must refuse even that extreme.
        Assert.Equal("size", Refusal<ArgumentException>(writer => { writer.AudioEntries.RemoveAt(1); writer.AudioLengthExtra = long.MaxValue - 74; }).ParamName);
    }

    [Fact]
    public void RefusesMetadataStringLengthsOutsideTheHeader()
    {
        // The chart name's length stands just after the 4-byte version.
        Refusal<ArgumentOutOfRangeException>(writer => writer.EditHeader = header => BitConverter.TryWriteBytes(new Span<byte>(header, 4, 4), -1));
        // A length of -1 and one as long as the whole header both fall outside it.
        Refusal<ArgumentOutOfRangeException>(writer => writer.EditHeader = header => BitConverter.TryWriteBytes(new Span<byte>(header, 4, 4), header.Length));
    }

    static T Refusal<T>(Action<SongFileWriter> spoil) where T : Exception
    {
        SongFileWriter writer = SongFileWriter.Sample();
        spoil(writer);
        // The refusal comes from the constructor, so Open never returns a song here.
        return Assert.Throws<T>(() => writer.Open());
    }
}
