/*
 * Pauses or resumes the front player together with whichever rear, third and fourth players are
 * present; the front player's state picks the branch, and the play button's label is switched to
 * match.
 */
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

public sealed partial class BlackboxPlayerForm : Form
{
    private void TogglePlay()
    {
        if (_pFront == null) return;
        bool playing = false;
        // Only state 3 counts as playing; any other state, or a failed read, leads to the resume
        // branch.
        try { playing = (int)_pFront.playState == 3; } catch { }
        if (playing)
        {
            try { _pFront.controls.pause(); } catch { }
            if (HasRear) try { _pRear.controls.pause(); } catch { }
            if (HasC3)   try { var p3 = _pC3;   p3?.controls.pause(); } catch { }
            if (HasC4)   try { var p4 = _pC4;   p4?.controls.pause(); } catch { }
            _btnPlay.Text = "▶  재생";
        }
        else
        {
            // Other players are first seeked to the front position so all views restart in step; a
            // failed read seeks them to 0.
            double t = 0; try { t = _pFront.controls.currentPosition; } catch { }
            if (HasRear) try { _pRear.controls.currentPosition = t;   } catch { }
            if (HasC3)   try { _pC3!.controls.currentPosition   = t;  } catch { }
            if (HasC4)   try { _pC4!.controls.currentPosition   = t;  } catch { }
            try { _pFront.controls.play(); } catch { }
            if (HasRear) try { _pRear.controls.play(); } catch { }
            if (HasC3)   try { var p3 = _pC3;   p3?.controls.play(); } catch { }
            if (HasC4)   try { var p4 = _pC4;   p4?.controls.play(); } catch { }
            _btnPlay.Text = "⏸  멈춤";
        }
    }
}
