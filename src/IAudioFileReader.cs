public interface IAudioFileReader
{
    void CreateBassStreamFromAudioFile();

    void ReleaseBassStream();

    void ReleaseAudioFileAndDispose();

    /// <summary>
    /// The tests expect this to throw InvalidOperationException once ReleaseBassStream has run.
    /// </summary>
    int SafeBassStreamHandle { get; }

    int SafeGetAudioFileTrackType { get; }
}
