/*
 * Loads the current clip's front, rear and optional third and fourth camera files into their
 * players, starts each player that has a file, then restores sound, zoom and the on-screen
 * position.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dalvavel.UI.Forms
{
    /// <summary>블랙박스 다채널 다시보기.</summary>
    public sealed partial class BlackboxPlayerForm : Form
    {



        /// <summary>현재 클립을 채널별 플레이어에 올리고 재생한다.</summary>
        private void LoadCurrent()
        {
            // Both the front and rear players must exist, or nothing is loaded.
            if (_pFront == null || _pRear == null) return;
            // Per-clip state is reset before the new clip's files are set.
            _adopted.Clear(); _remuxTried = false;
            try
            {
                _pFront.URL = _front;
                // An empty rear path closes the rear player instead of loading it.
                if (_rear.Length > 0) _pRear.URL = _rear;
                else try { _pRear.close(); } catch { }
                if (HasC3 && _pC3 != null) _pC3.URL = _cam3; else try { _pC3?.close(); } catch { }
                if (HasC4 && _pC4 != null) _pC4.URL = _cam4; else try { _pC4?.close(); } catch { }

                // Playback starts below, so the button shows the pause label and the seek bar
                // returns to the start.
                _btnPlay.Text = "⏸  멈춤"; _seek.Value = 0;
                try { _pFront.controls.play(); } catch { }
                if (_rear.Length > 0) try { _pRear.controls.play(); } catch { }
                if (HasC3) try { _pC3?.controls.play(); } catch { }
                if (HasC4) try { _pC4?.controls.play(); } catch { }
                ApplySound();
                // Zoom 1 is forced when Cur.Rear is null; zoom 3 or 4 drops to 0 when that
                // camera does not exist; otherwise _zoom is kept.
                SetZoom(Cur.Rear == null ? 1 : (_zoom == 3 && !HasC3) || (_zoom == 4 && !HasC4) ? 0 : _zoom);
                ShowNow();
                Diag($"올림 [{_at}] {_front}");
            }
            catch (Exception ex) { Diag("올리기 실패: " + ex.Message); }
        }
    }
}
