/*
 * Sets fixed audio on four players, with the front player audible at full volume and the rear and
 * C3/C4 players muted at zero; each failing setting is swallowed so the remaining ones still
 * apply.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

public sealed partial class BlackboxPlayerForm : Form
{
    private void ApplySound()
    {
        // FRONT は音あり（100）、REAR はミュート（0）。
        try { _pFront.settings.mute   = false; } catch { }
        try { _pFront.settings.volume = 100; } catch { }
        try { _pRear.settings.mute    = true; } catch { }
        try { _pRear.settings.volume  = 0; } catch { }
        // ツールトラック C3/C4 は常にミュート。
        try
        {
            // Mute and volume share one try here, so if setting mute throws, the volume stays
            // unchanged.
            _pC3.settings.mute   = true;
            _pC3.settings.volume = 0;
        }
        catch { }
        try
        {
            _pC4.settings.mute   = true;
            _pC4.settings.volume = 0;
        }
        catch { }
    }
}
