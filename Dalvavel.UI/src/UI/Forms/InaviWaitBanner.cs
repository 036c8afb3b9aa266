namespace Dalvavel.UI.Forms;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dalvavel.Core.Services;

/// <summary>
/// 아이나비 자동 진행 중 화면. 창이 보이지 않는 약 2분 동안 "멈춘 게 아니라 일하는 중" 임을 알린다.
/// 닫기 · 중지 버튼은 두지 않는다(진행은 늘 끝까지). 일은 일꾼 백그라운드 스레드에서 돌고,
/// 이 화면은 <c>SetStage</c> 로 단계만 받아 그린다.
/// </summary>
public class InaviWaitBanner : Form
{
    private InaviStage _stage;
    private int _placeTick;
    private readonly int _known;   // 기기 대 수(0 명단 아직 못 읽음)
    private readonly string _how;  // "30초에서 1분쯤 걸립니다" 등

    /// <summary>
    /// Called from the worker thread. The field is written first and only a repaint is requested;
    /// off the UI thread the repaint is posted with BeginInvoke. Errors from a form that is already
    /// closing are swallowed.
    /// </summary>
    public void SetStage(InaviStage s)
    {
        _stage = s;
        try {
            if (!IsDisposed) {
                if (InvokeRequired)
                    BeginInvoke(new Action(() => Invalidate()));
                else
                    Invalidate();
            }
        } catch { }
    }

    /// <summary>
    /// Scales a 96-DPI layout value to this form's DPI. For example, at 144 DPI S(384) = 576.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 40 };   // 펄스 애니메이션 (아이나비 창 옆으로 따라붙는다)

    /// <summary>
    /// Starts at a point no real placement produces, so the first PlaceAside always sets Location.
    /// </summary>
    private System.Drawing.Point _placed = new(int.MinValue, int.MinValue);
    private readonly DateTime _began = DateTime.Now;

    // 목록 행을 몇 줄까지 읽었나 — 수(數) 단계 동안 여기에 "N대 · S초" 가 실려 흐른다.
    private int _readSoFar = -1;
    /// <summary>수(數) 단계에서 "목록을 읽은 줄 수"를 알린다(일꾼 스레드 → UI 스레드).</summary>
    public void SetRead(int read)
    {
        _readSoFar = read;
        try { if (!IsDisposed) Invalidate(); } catch { /* 이미 닫힌 뒤 */ }
    }

    // 카드의 글자 · 선 색.
    private static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(38, 48, 62);
    private static readonly System.Drawing.Color Dim = System.Drawing.Color.FromArgb(122, 134, 150);
    private static readonly System.Drawing.Color Track = System.Drawing.Color.FromArgb(226, 235, 246);
    private static readonly string[] StageLabels = ["준비중", "로그인중", "제품 선택중"];

    public InaviWaitBanner(string account, int known, InaviStage initial = InaviStage.Preparing)
    {
        _known = known;
        _stage = initial;
        // Hint by device count: 1000 or more, 200 to 999, 1 to 199, and 0 meaning the list has not
        // been read yet.
        _how = known >= 1000 ? "30초에서 1분쯤 걸립니다"
             : known >= 200 ? "20초쯤 걸립니다"
             : known > 0 ? "곧 끝납니다"
             : "목록을 읽고 있습니다";
        StartPosition = FormStartPosition.Manual;   // PlaceAside 가 자리를 정한다.
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

        // 카드 머리(제목 · ⏳ · 강조선)는 공용 칩으로 그린다.
        _bandH = UiStyle.ApplyCardChrome(this, "⏳", "아이나비 자동 진행 중", false, true, false, false);
        // _bandH is set by the chrome call just above, so the height is the chrome band plus a
        // fixed 150-unit body.
        ClientSize = new Size(S(384), _bandH + S(150));
        PlaceAside();
        _tick.Tick += (_, _) =>
        {
            try {
                if (IsDisposed) return;
                Invalidate();
                if (++_placeTick >= 12) { _placeTick = 0; PlaceAside(); }   // ~0.5 초마다 아이나비 창 옆으로 재고정
            } catch { }
        };
        _tick.Start();
        // Stopping and disposing the timer on close keeps ticks from running against a closed
        // form.
        FormClosed += (_, _) => { try { _tick.Stop(); _tick.Dispose(); } catch { } };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // All animation derives from time since construction, not from tick count, so a late or
        // skipped tick shifts no phase.
        double t = (DateTime.Now - _began).TotalMilliseconds;
        int padX = S(30), bandH = _bandH + S(18);
        // This cast relies on the InaviStage values 0, 1 and 2 matching the order of StageLabels.
        int stage = (int)_stage;                          // 0 준비중 · 1 로그인중 · 2 제품 선택중

        using var accent = new SolidBrush(UiStyle.Accent);
        using var ink = new SolidBrush(Ink);
        using var dim = new SolidBrush(Dim);

        // 본문 바탕 패널.
        using (var panel = UiStyle.RoundedRect(new Rectangle(S(14), bandH - S(4), ClientSize.Width - S(28), ClientSize.Height - (bandH - S(4)) - S(12)), S(14)))
        using (var panelFill = new SolidBrush(Color.FromArgb(248, 250, 253)))
        using (var panelLine = new Pen(Color.FromArgb(232, 238, 246)))
        {
            g.FillPath(panelFill, panel);
            g.DrawPath(panelLine, panel);
        }

        {
            // 3단 진행도 — 준비중 → 로그인중 → 제품 선택중. 지금 칸에 펄스가 돈다.
            int dotR = S(15);
            int trackY = bandH + dotR + S(4);
            int x0 = padX + dotR + S(18), x2 = ClientSize.Width - padX - dotR - S(18);
            int[] cx = { x0, (x0 + x2) / 2, x2 };
            using (var track = new Pen(Track, S(4)))
            using (var done = new Pen(UiStyle.Accent, S(4)))
            {
                track.StartCap = track.EndCap = LineCap.Round;
                done.StartCap = done.EndCap = LineCap.Round;
                g.DrawLine(track, cx[0], trackY, cx[2], trackY);
                // The accent line runs from the first dot to the current one. Min keeps a stage
                // value above 2 at the last dot.
                if (stage >= 1) g.DrawLine(done, cx[0], trackY, cx[Math.Min(stage, 2)], trackY);
            }

            using var numFont = new Font("맑은 고딕", 10f, FontStyle.Bold);
            using var labelFont = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            using var dimFont = new Font("맑은 고딕", 9f);
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            for (int k = 0; k < 3; k++)
            {
                int cxK = cx[k], cyK = trackY;
                bool isDone = k < stage, isActive = k == stage;
                if (isActive)   // 현재 단계: 둘레에 펄스가 돈다.
                {
                    // The pulse swings between 0 and 1 with a period of 2π·380 ≈ 2.4 s. The halo
                    // radius grows by up to S(4) and its alpha runs from 40 to 90.
                    double pulse = 0.5 + 0.5 * Math.Sin(t / 380.0);
                    int haloR = dotR + S(4) + (int)(S(4) * pulse);
                    using var halo = new SolidBrush(Color.FromArgb(40 + (int)(50 * pulse), UiStyle.Accent));
                    g.FillEllipse(halo, cxK - haloR, cyK - haloR, haloR * 2, haloR * 2);
                }
                var dot = new Rectangle(cxK - dotR, cyK - dotR, dotR * 2, dotR * 2);
                if (isDone || isActive)   // 끝난 단계와 현재 단계는 강조색, 남은 단계는 흰 원.
                {
                    using var fill = new SolidBrush(UiStyle.Accent);
                    g.FillEllipse(fill, dot);
                }
                else
                {
                    using var done = new SolidBrush(Color.White);
                    using var ring = new Pen(Track, S(2));
                    g.FillEllipse(done, dot);
                    g.DrawEllipse(ring, dot);
                }
                using var numBrush = new SolidBrush(isDone || isActive ? Color.White : Dim);
                g.DrawString(isDone ? "✓" : (k + 1).ToString(), numFont, numBrush, dot, center);
                string name = StageLabels[k];
                var labelRect = new RectangleF(cxK - S(56), cyK + dotR + S(6), S(112), S(18));
                g.DrawString(name, isActive ? labelFont : dimFont, isActive ? accent : dim, labelRect, center);
            }
        }

        // 레일 + 흐르는 빛.
        {
            int barTop = ClientSize.Height - S(28) - S(26);
            int railY = barTop - S(14);
            int railX = padX, railW = ClientSize.Width - padX * 2, railH = S(7);
            var rail = new Rectangle(railX, railY, railW, railH);   // 레일 선(알약 전체)
            using (var railPath = UiStyle.RoundedRect(rail, railH / 2))
            using (var railBrush = new SolidBrush(Track)) g.FillPath(railBrush, railPath);
            // 흐르는 밝은 빛(스윔)
            int sweep = railW / 3;
            // The sweep period is 2200 ms. sx runs from railX - sweep (beam wholly left of the
            // rail) to railX + railW (wholly right), so the beam slides in and out. At 96 DPI
            // railW is 324 and sweep is 108.
            double u = (t % 2200) / 2200.0;
            int sx = railX - sweep + (int)((railW + sweep) * u);
            var beamRect = new Rectangle(sx, railY, sweep, railH);
            using (var railPath = UiStyle.RoundedRect(rail, railH / 2))
            {
                var prev = g.Clip;
                // Clipping to the rounded rail keeps the beam's square ends inside the pill. The
                // previous clip is restored afterwards.
                g.SetClip(railPath, CombineMode.Replace);
                if (beamRect.Width > 0)
                    using (var bm = new LinearGradientBrush(new Rectangle(beamRect.X - 1, beamRect.Y, beamRect.Width + 2, beamRect.Height),
                        Color.FromArgb(0, UiStyle.Accent), UiStyle.Accent, LinearGradientMode.Horizontal))
                    { bm.SetBlendTriangularShape(0.5f); g.FillRectangle(bm, beamRect); }
                g.Clip = prev;
            }

            // 레일 아래 본문: 지금 하는 일과 경과 시간.
            using var mainFont2 = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            {
                string sub = _stage == InaviStage.PickingDevice ? "제품을 고르는 중입니다"
                           : _stage == InaviStage.LoggingIn ? "로그인하는 중입니다"
                           : "아이나비를 준비하는 중입니다";
                g.DrawString(sub, mainFont2, ink, padX, barTop);
                int sec = (int)(t / 1000);
                // Once SetRead has reported, the count comes before the seconds, e.g. "1,234대 ·
                // 17초"; until then only the seconds show.
                string elapsed = _readSoFar >= 0 ? $"{_readSoFar:N0}대 · {sec}초" : $"{sec}초";
                var csz = g.MeasureString(elapsed, mainFont2);
                // The text is right-aligned by measuring it and offsetting from the right padding.
                g.DrawString(elapsed, mainFont2, dim, ClientSize.Width - padX - csz.Width, barTop);
                using var small = new Font("맑은 고딕", 10f);
                g.DrawString("잠시만 기다려 주세요 · 안 되면 다시 시도해 주세요.", small, dim, padX, barTop + S(24));
            }
        }
    }
    private int _bandH;

    // 아이나비 기기 창 옆으로 따라붙는다(못 찾으면 PC 화면 왼쪽 위에 자리잡는다).
    private void PlaceAside()
    {
        try
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(PlaceAside)); return; }   // 일꾼 스레드 → UI 스레드
            var dev = WindowAutomationService.InaviDeviceWindowRect();   // 못 찾으면 빈 사각형
            // If the device window is not found, the primary screen's working area is used. If
            // there is no primary screen, a fixed 1920×1080 rectangle is used.
            Rectangle wa = dev.IsEmpty ? Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080)
                                       : Screen.FromRectangle(dev).WorkingArea;
            StartPosition = FormStartPosition.Manual;
            var pt = AvoidDeviceWindow(wa, dev);   // 아이나비 창을 가리지 않게 비껴 놓는다
            if (pt != _placed) { _placed = pt; Location = pt; }   // 같은 자리면 다시 놓지 않는다(깜빡임 방지)
            TopMost = true;
            UiStyle.RaiseTop(this);
        }
        catch { }
    }

    private Point AvoidDeviceWindow(Rectangle wa, Rectangle dev)
    {
        int gap = S(12), edge = S(20);
        var offAll = new Point(wa.Left + edge, wa.Top + edge);   // 못 찾으면 PC 화면 왼쪽 위
        try
        {
            if (dev.IsEmpty) return offAll;
            int bw = Width, bh = Height;
            // The card is aligned with the device window's top, then clamped so it keeps the edge
            // margin inside the working area.
            int y = Math.Max(wa.Top + edge, Math.Min(dev.Top, wa.Bottom - bh - edge));   // 세로는 작업 영역 안으로
            int right = dev.Right + gap;
            // Placement order is right of the device window, then left of it, then the top-right
            // of the working area. For example, with a working area of 0–1920, device Right = 1500
            // and card width 384: 1512 + 384 = 1896 ≤ 1920, so x = 1512.
            if (right + bw <= wa.Right) return new Point(right, y);
            int left = dev.Left - gap - bw;
            if (left >= wa.Left) return new Point(left, y);
            return new Point(Math.Max(wa.Left + edge, wa.Right - bw - edge), wa.Top + edge); // 옆에 모두 없으면(드문 경우) PC 안쪽 위쪽에 둔다
        }
        catch { return offAll; }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try { PlaceAside(); } catch { } // 창 핸들이 잡힌 뒤 다시 자리를 잡는다.
    }

    /// <summary>
    /// Showing the card does not take focus away from the device window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
}
