/*
 * Keeps the player UI and the other camera channels in step with the front player: each call reads
 * its position and duration, then updates the seek bar, time label and play button, and reseeks
 * lagging channels.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dalvavel.UI.Forms;

public sealed partial class BlackboxPlayerForm : Form
{
    private void FollowPosition()
    {
        if (_pFront == null || _pRear == null) return;                   // 전/후면 둘 다 필요
        AdoptStrayRenderers();                                           // 자식창/UserData 창 입양
        try
        {
            Diag("tick 들어옴");
            dynamic media = _pFront.currentMedia;
            // With no current media, duration falls back to 0, which leaves the seek bar
            // untouched.
            double dur = media?.duration ?? 0d;
            double pos = (double)_pFront.controls.currentPosition;
            if (dur > 0 && !_dragging)
            {
                _syncing = true;
                // Maps position onto a clamped 0–1000 scale; for example, 30 s of 120 s gives 250.
                _seek.Value = Math.Max(0, Math.Min(1000, (int)(pos / dur * 1000)));
                _syncing = false;
            }
            _lblTime.Text = Mmss(pos) + " / " + Mmss(dur);
            Diag($"tick state={(int)_pFront.playState} pos={pos:F1} dur={dur:F1}");
            // 후면/3·4채널을 전면과 동일 위치로 맞춤 (드리프트 보정)
            if (HasRear) try { if (Math.Abs((double)_pRear.controls.currentPosition - pos) > 0.3) _pRear.controls.currentPosition = pos; } catch { }
            // A channel is reseeked only when more than 0.3 s off (29.5 s against 30 s is), and
            // its own catch keeps one failing channel from stopping the others.
            if (HasC3) try { if (Math.Abs((double)_pC3.controls.currentPosition - pos) > 0.3) _pC3.controls.currentPosition = pos; } catch { }
            if (HasC4) try { if (Math.Abs((double)_pC4.controls.currentPosition - pos) > 0.3) _pC4.controls.currentPosition = pos; } catch { }
            // 버튼 표시는 실제 상태에 맞춤 (Playing=3, 일시정지=2/8)
            try
            {
                int st = (int)_pFront.playState;
                if (st == 3) _btnPlay.Text = "⏸  멈춤";
                else if (st == 2 || st == 8) _btnPlay.Text = "▶  재생";
            }
            catch { }
        }
        catch { }
    }
}
