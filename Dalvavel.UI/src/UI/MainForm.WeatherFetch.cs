/*
 * Fetches weather for an address and keeps it, then on the UI thread logs it and redraws the side
 * art.
 */
namespace Dalvavel.UI;

public partial class MainForm
{
    private async Task FetchWeatherAsync(string address)
    {
        var w = await _weatherService.GetByAddressAsync(address);
        if (w == null || IsDisposed) return;
        _weather = w;
        try { UiPost(() => { AppendLog($"[날씨] {w.Region} {w.Temperature:0.#}° {w.KindText}"); RefreshSideArt(); }); }
        catch { }
    }
}
