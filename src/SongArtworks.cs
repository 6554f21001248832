using System;

/// <summary>
/// Values combine: a song with both artworks reads as ALBUM_ART | BACKGROUND, which is 3.
/// </summary>
[Flags]
public enum SongArtworks : byte
{
    NONE = 0,
    ALBUM_ART = 1,
    BACKGROUND = 2
}
