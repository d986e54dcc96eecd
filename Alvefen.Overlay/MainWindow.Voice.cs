namespace Alvefen.Overlay;

public partial class MainWindow
{
    // VoiceService.Changed may fire off the UI thread; the refresh is queued onto the dispatcher.
    private void OnVoiceChanged() => QueueVoiceRefresh();
}
