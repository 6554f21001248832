using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using Xunit;

public class ArtworkTests
{
    [Fact]
    public void EachFlagGivesItsOwnImage()
    {
        using (SongEnc song = SongFileWriter.Sample().Open())
        {
            // Both lookups must map a flag to its image through the header's index, not through
            // the order of the artworks in the file.
            foreach (Func<SongArtworks, Texture2D> read in new Func<SongArtworks, Texture2D>[] { song.getSongArtwork, song.getAlbumArt })
            {
                Texture2D albumArt = read(SongArtworks.ALBUM_ART);
                Texture2D background = read(SongArtworks.BACKGROUND);
                // Sample stores the 5x4 background first and the 3x2 album art second. A lookup by
                // file order would swap these sizes.
                Assert.Equal(new[] { 3, 2, 5, 4 }, new[] { albumArt.width, albumArt.height, background.width, background.height });
            }
        }
        // A background alone, not first: only its own flag finds it.
        SongFileWriter writer = new SongFileWriter();
        writer.Artworks.Add(SongFileWriter.Png(3, 2));
        writer.Artworks.Add(SongFileWriter.Png(7, 6));
        // Only the background flag is set, so the image at index 0 belongs to no flag.
        writer.BackgroundIndex = 1;
        writer.AudioEntries.Add(new KeyValuePair<long, byte[]>(1, SongFileWriter.Audio(20)));
        using (SongEnc song = writer.Open())
        {
            Assert.Equal(7, song.getSongArtwork(SongArtworks.BACKGROUND).width);
            Assert.Equal(7, song.getAlbumArt(SongArtworks.BACKGROUND).width);
            // Without the album-art flag the lookup gives null, even though an image sits
            // unclaimed at index 0.
            Assert.Null(song.getSongArtwork(SongArtworks.ALBUM_ART));
            Assert.Null(song.getAlbumArt(SongArtworks.ALBUM_ART));
        }
    }

    [Fact]
    public void DecodesExactPixelsAndResizes()
    {
        using (SongEnc song = SongFileWriter.Sample().Open())
        {
            NativeArray<Color32> colors = new NativeArray<Color32>(5 * 4, Allocator.Temp);
            song.DecodeArtworkToColors(SongArtworks.BACKGROUND, colors);
            for (int i = 0; i < colors.Length; i++)
            {
                // Pixels come out row by row from the top row: index i is x = i % 5, y = i / 5.
                SixLabors.ImageSharp.PixelFormats.Rgba32 expected = SongFileWriter.PixelAt(i % 5, i / 5);
                Assert.Equal(new[] { expected.R, expected.G, expected.B, expected.A }, new[] { colors[i].r, colors[i].g, colors[i].b, colors[i].a });
            }
            NativeArray<Color32> resized = new NativeArray<Color32>(6 * 4, Allocator.Temp);
            song.DecodeArtworkToColors(SongArtworks.ALBUM_ART, resized, 6, 4);
            // Without a size the buffer must match the artwork's own 3x2 = 6 pixels, so this
            // 24-pixel buffer is refused.
            Assert.Throws<ArgumentException>(() => song.DecodeArtworkToColors(SongArtworks.ALBUM_ART, resized));
        }
    }
}
