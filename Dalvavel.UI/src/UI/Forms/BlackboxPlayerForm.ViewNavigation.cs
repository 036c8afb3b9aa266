/*
 * Controls which camera panes show, how the control bar is laid out and how the player moves
 * between clips. SetZoom sizes the table's columns and rows for the chosen view, LayoutBar places
 * the bar's controls, and ShowNow refreshes the title and button states for the clip at _at. Go
 * moves _at within _clips, or past either end asks the _navigate callback for a neighbouring clip;
 * both paths finish in LoadCurrent. BackupCurrentAsync passes the current clip's files to _backup
 * and resumes playback if it was playing.
 */
using Dalvavel.Core.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 블랙박스 클립을 한 창에서 보는 창.
/// 전방·후방(있으면 카메라 3·4까지)을 한 화면에 나란히 재생하고, 보기 전환과 클립 이동, 백업을 한다.
/// </summary>
public sealed partial class BlackboxPlayerForm : Form
{
    // 보기: 0=전부, 1=전방만, 2=후방만, 3=카메라 3만, 4=카메라 4만. 한 번에 하나다.
    private void SetZoom(int which)
    {
        _zoom = which;
        bool four = HasC3 || HasC4;
        bool showF = which == 0 || which == 1;
        bool showC3 = four && HasC3 && (which == 0 || which == 3);
        bool showC4 = four && HasC4 && (which == 0 || which == 4);
        bool showR = which == 0 || which == 2;
        _body.SuspendLayout();
        bool left = showF || showC3, right = showR || showC4;
        // A side with nothing to show gets width 0 and the other side takes 100. For example, view
        // 1 with cameras 3 and 4 present: left is true and right is false, so the widths are 100
        // and 0.
        _body.ColumnStyles[0].Width = left ? (right ? 50 : 100) : 0;
        _body.ColumnStyles[1].Width = right ? (left ? 50 : 100) : 0;
        bool upper = showF || showR, middle = showC3 || showC4;
        // Rows 1 and 3 are split the same way. For example, view 2 with no camera 3 or 4: upper is
        // true and middle is false, so the heights are 100 and 0.
        _body.RowStyles[1].Height = upper ? (middle ? 50 : 100) : 0;
        _body.RowStyles[3].Height = middle ? (upper ? 50 : 100) : 0;
        _lblFront.Visible = _hFront.Visible = showF;
        _lblRear.Visible = _hRear.Visible = showR;
        _lblC3.Visible = _hC3.Visible = showC3;
        _lblC4.Visible = _hC4.Visible = showC4;
        _body.ResumeLayout();
    }

    private void LayoutBar()
    {
        int w = _bar.ClientSize.Width;
        // When the bar is narrower than S(240), layout is skipped and the controls keep their
        // previous positions.
        if (w < S(240)) return;

        // 제목은 맨 윗줄 전체를 쓴다.
        _lblNow.SetBounds(0, 0, w, S(24));

        int y = S(30), x = 0;
        // Place puts each button at x and moves x past it with an S(6) gap, so the order of the
        // calls sets the left-to-right order.
        void Place(Button b) { b.Location = new Point(x, y); x = b.Right + S(6); }
        Place(_btnPrev);
        Place(_btnPlay);
        Place(_btnNext);
        x += S(14);
        Place(_btnF);
        Place(_btnBoth);
        Place(_btnB);
        if (_btn3.Visible) Place(_btn3);
        if (_btn4.Visible) Place(_btn4);
        x += S(14);
        // The backup button is anchored to the right edge, and the time label sits S(12) to its
        // left.
        _btnBackup.Location = new Point(w - _btnBackup.Width, y);
        _lblTime.Location = new Point(_btnBackup.Left - S(12) - _lblTime.Width, y + S(6));

        // 탐색 바는 버튼과 시간 표시 사이에 남는 자리를 쓴다.
        _seek.SetBounds(x, y, Math.Max(S(60), _lblTime.Left - S(12) - x), S(36));
    }

    private void ShowNow()
    {
        var c = Cur;
        // The front camera always counts. Front, rear and camera 3 give 3, which shows the
        // camera-count suffix; front and rear alone show the rear suffix.
        int cams = 1 + (c.Rear != null ? 1 : 0) + (c.Cam3 != null ? 1 : 0) + (c.Cam4 != null ? 1 : 0);
        string rear = cams >= 3 ? $"  (카메라 {cams}개)" : c.Rear != null ? "  +  후방" : "";
        _lblNow.Text = $"{c.Front.Time:yyyy-MM-dd HH:mm:ss}  ·  {c.Front.Kind}  ·  " +
                       $"{System.IO.Path.GetFileName(c.Front.FullPath)}{rear}" +
                       $"      ({_at + 1} / {_clips.Count})";

        // && binds tighter than ||, so the button is enabled when there is an earlier clip in the
        // list or the host reports one.
        _btnPrev.Enabled = _at > 0 || _navigate != null && _navPrev;
        _btnNext.Enabled = _at < _clips.Count - 1 || _navigate != null && _navNext;

        // 후방이 없으면 보기 전환 버튼은 쓸 일이 없다.
        _btnBoth.Enabled = _btnF.Enabled = _btnB.Enabled = c.Rear != null;

        _lblRear.Visible = c.Rear != null && _zoom != 1;
        // 카메라 3·4 버튼은 해당 영상이 있는 클립에서만 보인다.
        bool b3 = HasC3, b4 = HasC4;
        // The bar is relaid out only when the visibility of these buttons changes, because
        // LayoutBar skips hidden buttons.
        if (_btn3.Visible != b3 || _btn4.Visible != b4)
        {
            _btn3.Visible = b3; _btn4.Visible = b4;
            _btnBoth.Text = b3 | b4 ? "전체" : "둘 다";
            LayoutBar();
        }
    }

    private async void Go(int step)
    {
        int next = _at + step;
        if (next < 0 || next >= _clips.Count)
        {
            // 목록 끝에 닿으면 호스트에게 이웃 클립을 불러오게 한다.
            if (_navigate == null || (step < 0 ? !_navPrev : !_navNext) || _navBusy) return;
            _navBusy = true;

            string was = _lblNow.Text;
            _lblNow.Text = "⏳  다음 영상을 여는 중입니다…";

            try
            {
                var loaded = await _navigate(step);
                // The form may have closed during the await.
                if (IsDisposed) return;

                // 못 찾으면 원래 제목으로 되돌린다.
                if (loaded == null) { _lblNow.Text = was; return; }
                var (clip, hasPrev, hasNext) = loaded.Value;

                // The list shrinks to the one loaded clip at index 0, so the next step in either
                // direction goes back to the host.
                _clips.Clear(); _clips.Add(clip); _at = 0;
                (_navPrev, _navNext) = (hasPrev, hasNext);
                LoadCurrent();
            }
            finally
            {
                _navBusy = false;
            }
            return;
        }
        _at = next;
        LoadCurrent();
    }

    /// <summary>
    /// 현재 클립의 전방·후방 파일을 한 묶음으로 백업한다.
    /// 재생 중이었다면 백업이 끝난 뒤 다시 재생한다.
    /// </summary>
    private async System.Threading.Tasks.Task BackupCurrentAsync()
    {
        if (_backup == null) return;

        // playState 3 = 재생 중
        bool wasPlaying = false;
        // If reading playState throws, wasPlaying stays false and playback is not resumed.
        try { wasPlaying = (int)_pFront.playState == 3; }
        catch { }

        var files = new List<BlackboxVideoItem> { Cur.Front };
        if (Cur.Rear != null) files.Add(Cur.Rear);
        await _backup(files);

        if (wasPlaying)
        {
            try { _pFront.controls.play(); }
            catch { }
            // This checks _rear, not Cur.Rear.
            if (HasRear)
            {
                try { _pRear.controls.play(); }
                catch { }
            }
            _btnPlay.Text = "⏸  멈춤";
        }
    }

    private bool HasRear => _rear.Length > 0;
}
