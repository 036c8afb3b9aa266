/*
 * Moves the front, rear and any extra players to the time the seek bar marks, reading the bar as
 * thousandths of the front media's duration.
 */
using System.IO.Compression;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms
{
    public sealed partial class BlackboxPlayerForm : Form
    {
        private void SeekToBar()
        {
            // Seeking needs both front and rear players and is skipped otherwise.
            if (_pFront == null || _pRear == null)
                return;
            try
            {
                var mf = _pFront.currentMedia;
                double dur = mf?.duration ?? 0.0;
                // An unknown or zero duration gives nothing to scale, so no player moves.
                if (dur <= 0)
                    return;
                // For example, a 120-second clip with the bar at 250 gives 30 seconds.
                double sec = dur * _seek.Value / 1000.0;
                _pFront.controls.currentPosition = sec;
                _pRear.controls.currentPosition = sec;
                if (HasC3)
                {
                    // A failure on an extra player is ignored, so the others keep the new
                    // position.
                    try
                    {
                        _pC3.controls.currentPosition = sec;
                    }
                    catch
                    {
                    }
                }
                if (HasC4)
                {
                    try
                    {
                        _pC4.controls.currentPosition = sec;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
