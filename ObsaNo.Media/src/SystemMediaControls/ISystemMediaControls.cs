/*
 * Operating-system media controls: raise play, pause and toggle requests, and accept now-playing
 * title and state.
 */
namespace ObsaNo.Media.SystemMediaControls;

public interface ISystemMediaControls : IDisposable
{
    event EventHandler? PlayRequested;
    event EventHandler? PauseRequested;
    event EventHandler? TogglePlayPauseRequested;
    void Update(string title, bool isPlaying, bool isLive);
    void Clear();
}
