/*
 * Custom-painted WinForms pieces: a rounded bar that shows either a fixed percentage or a moving
 * marquee segment, a short progress dialog whose green bar eases toward a time-based target until
 * FinishAsync completes it, a checkbox drawn as a sliding switch, and a card that samples system
 * CPU and memory load through kernel32 and draws them as rings beside version, OS name and uptime.
 * Each control runs its own WinForms Timer whose Tick only updates state fields and invalidates,
 * and OnPaint draws from those fields. Rounded shapes come from UiStyle.RoundedRect, and the three
 * classes with an S helper scale 96-dpi design pixels by CurrentDpi. Every timer is disposed in
 * its owner's Dispose override.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms
{
    // 자동 진행 막대 — ProgressBar 는 다른 윈도우를 거치면 조각만 떠서
    // 다시 그리작하지 못하므로 통째로 그린다. 시간에 따라 움직이는 구간과
    // 확정 값 모두 하늘 경쾌 그라디언트로 채운다.
    internal sealed class RoundBar : Control
    {
        private static readonly Color Track = Color.FromArgb(226, 233, 242);
        private static readonly Color FillA = Color.FromArgb(48, 124, 205);
        private static readonly Color FillB = Color.FromArgb(0, 168, 232);

        private int _value;
        /// <summary>
        /// Marquee position as a fraction of the width; the tick adds 0.02 and wraps from 1.35 back
        /// to -0.35, so the 0.35-wide segment enters fully from the left and leaves fully on the
        /// right, one pass taking 85 ticks (about 2.5 s at 30 ms).
        /// </summary>
        private float _sweep;
        private readonly Timer _tick = new Timer { Interval = 30 };
        private ProgressBarStyle _style = ProgressBarStyle.Continuous;

        public RoundBar()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            _tick.Tick += (s, e) => { _sweep += 0.02f; if (_sweep > 1.35f) _sweep = -0.35f; Invalidate(); };
        }

        public int Value
        {
            get => _value;
            // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0.
            set { _value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        public ProgressBarStyle Style
        {
            get => _style;
            set
            {
                // Without this early return, setting Marquee again would restart the sweep at
                // -0.35.
                if (_style == value) return;
                _style = value;
                // Only the marquee needs the timer; other styles stop it so the bar is not
                // repainted every 30 ms.
                if (value == ProgressBarStyle.Marquee) { _sweep = -0.35f; _tick.Start(); }
                else _tick.Stop();
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            if (w <= 2 || h <= 2) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is taken off each size so the antialiased edge stays inside the client
            // area.
            var r = new Rectangle(0, 0, w - 1, h - 1);
            using (var track = new SolidBrush(Track))
            using (GraphicsPath tr = UiStyle.RoundedRect(r, h / 2))
                g.FillPath(track, tr);

            // A non-marquee bar at 0 shows only the track.
            if (_style != ProgressBarStyle.Marquee && _value <= 0) return;

            // Example with w=200, h=10: Value 3 gives width 6, raised to 10 so the rounded ends
            // form a circle; a marquee at sweep -0.2 gives x=-40, width 70, clipped to x=0, width
            // 30; at sweep 1.2 x=240 leaves a negative width and nothing is drawn.
            float x = 0, width = w * (_value / 100f);
            if (_style == ProgressBarStyle.Marquee) { x = w * _sweep; width = w * 0.35f; }
            if (width < h) width = h;
            if (x < 0) { width += x; x = 0; }
            if (x + width > w) width = w - x;
            if (width < 2) return;

            // The gradient spans the whole control, so the colour at a given x is the same
            // whatever the fill length.
            using (GraphicsPath fp = UiStyle.RoundedRect(new Rectangle((int)x, 0, (int)width, h - 1), h / 2))
            using (var fill = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, w), h), FillA, FillB, LinearGradientMode.Horizontal))
                g.FillPath(fill, fp);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _tick.Stop(); _tick.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 안전운행 구간을 찾아 넣는 동안만 짧게 뜨는 진행 창.
    /// 채우기는 데이터 준비와 반드시 끝까지 채우는 시간을 함께 본다.
    /// </summary>
    public sealed class SafeRoadProgressForm : Form
    {
        private static readonly Color Green = Color.FromArgb(28, 122, 60);
        private readonly Label _lblStep;
        private readonly Panel _bar;
        private readonly Timer _timer;
        /// <summary>
        /// Displayed percentage, moved a fraction of the way toward its target on every timer tick.
        /// </summary>
        private double _value;
        /// <summary>
        /// Set only by FinishAsync; switches the tick target from the time-based value to 100.
        /// </summary>
        private bool _finishing;
        private const int FillMs = 4500;
        /// <summary>
        /// The time target rises linearly to 88 over FillMs and holds there until finishing begins.
        /// </summary>
        private const double HoldAt = 88;
        /// <summary>
        /// Started at construction, not when the form is shown, so the fill clock includes any time
        /// before Show.
        /// </summary>
        private readonly Stopwatch _shown = Stopwatch.StartNew();

        public SafeRoadProgressForm()
        {
            // Scales 96-dpi design pixels; at 144 dpi S(480) is 720.
            int S(int v) => (int)(v * this.CurrentDpi / 96f);

            UiStyle.ApplyCardDialogStyle(this, new Size(S(480), S(176)));
            // With no control box the window is closed only by FinishAsync.
            ControlBox = false;

            Controls.Add(new Label
            {
                Text = "안전운행 구간을 넣고 있습니다",
                Font = new Font("맑은 고딕", 12.5f, FontStyle.Bold),
                ForeColor = UiStyle.TitleNavy,
                Location = new Point(S(28), S(24)),
                AutoSize = true,
                BackColor = Color.White
            });

            _lblStep = new Label
            {
                Text = "자료를 준비하는 중…",
                Font = new Font("맑은 고딕", 9.5f),
                ForeColor = Color.FromArgb(120, 128, 140),
                Location = new Point(S(30), S(60)),
                AutoSize = true,
                BackColor = Color.White
            };
            Controls.Add(_lblStep);

            _bar = new Panel
            {
                Location = new Point(S(30), S(96)),
                Size = new Size(S(420), S(22)),
                BackColor = Color.White
            };
            _bar.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var r = new Rectangle(0, 0, _bar.Width - 1, _bar.Height - 1);
                using (GraphicsPath tr = UiStyle.RoundedRect(r, _bar.Height / 2))
                using (var track = new SolidBrush(Color.FromArgb(236, 240, 245)))
                    g.FillPath(track, tr);

                int w = (int)(r.Width * _value / 100.0);
                // Example at 96 dpi: the bar is 420×22, r.Width 419, and _value 5 gives w=20,
                // which is not wider than the height, so only the track is drawn.
                if (w <= _bar.Height) return;
                // Unlike RoundBar, the gradient is sized to the fill itself, so the darker green
                // always sits at the fill's right end.
                var fillRect = new Rectangle(0, 0, w, r.Height);
                using (GraphicsPath fp = UiStyle.RoundedRect(fillRect, _bar.Height / 2))
                using (var gb = new LinearGradientBrush(fillRect, Color.FromArgb(52, 168, 96), Green,
                       LinearGradientMode.Horizontal))
                    g.FillPath(gb, fp);
            };
            Controls.Add(_bar);

            Controls.Add(new Label
            {
                Text = "메모리를 빼지 말고 잠시만 기다려 주세요.",
                Font = new Font("맑은 고딕", 8.5f),
                ForeColor = Color.FromArgb(150, 158, 170),
                Location = new Point(S(30), S(132)),
                AutoSize = true,
                BackColor = Color.White
            });

            _timer = new Timer { Interval = 30 };
            _timer.Tick += (s, e) =>
            {
                // At 2250 ms the target is 2250×88/4500 = 44; each tick then closes 35% of the
                // gap, or 25% toward 100 once finishing.
                var target = _finishing
                    ? 100 : Math.Min(HoldAt, _shown.ElapsedMilliseconds * HoldAt / FillMs);
                _value += (target - _value) * (_finishing ? 0.25 : 0.35);
                // The easing never reaches 100 by itself; this snap is what ends the wait loop in
                // FinishAsync.
                if (_finishing && _value > 99.5) _value = 100;
                _bar.Invalidate();
            };
            _timer.Start();
        }

        public void SetStep(string text)
        {
            if (IsDisposed) return;
            _lblStep.Text = text;
        }

        /// <summary>처리를 멈추지 않고 100% · 완료까지 부드럽게 완성한 뒤 닫는다.</summary>
        public async Task FinishAsync()
        {
            if (IsDisposed) return;
            SetStep("확인하는 중…");
            // Waits out the rest of FillMs since construction so fast work still shows the bar
            // climbing before it completes.
            int rest = FillMs - (int)_shown.ElapsedMilliseconds;
            if (rest > 0) await Task.Delay(rest);
            _finishing = true;
            SetStep("다 넣었습니다!");
            while (!IsDisposed && _value < 100) await Task.Delay(30);
            // A short pause lets the full bar and final message be seen before closing.
            await Task.Delay(450);
            if (!IsDisposed) Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 체크를 등근 양쪽 끝의 작동하는 스위치로 그리는 체크박스.
    /// 관측·인식 옵션처럼 켬/끔이 한눈에 와닿아야 하는 자리에 체크박스 대신 쓴다.
    /// 상태값(Checked)·이벤트는 체크박스 그대로라 모든 자리에 같은 방식으로 들어간다.
    /// </summary>
    internal sealed class ToggleCheck : CheckBox
    {
        /// <summary>
        /// Knob position from 0 (off, left) to 1 (on, right), eased by _slide.
        /// </summary>
        private float _pos;
        private bool _hover;
        private readonly Timer _slide = new Timer { Interval = 15 };

        public ToggleCheck()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor, true);
            Cursor = Cursors.Hand;

            // 손잡이를 슬슬 옮겨 놓이는 쪽을 알게 한다.
            _slide.Tick += (s, e) =>
            {
                // Each tick closes 35% of the gap, so going from 0 to 1 takes 10 ticks (0.65^10 ≈
                // 0.013 < 0.02) before the snap stops the timer.
                float target = Checked ? 1f : 0f;
                _pos += (target - _pos) * 0.35f;
                if (Math.Abs(target - _pos) < 0.02f) { _pos = target; _slide.Stop(); }
                Invalidate();
            };
            // Any change of Checked starts the slide, including changes made in code.
            CheckedChanged += (s, e) => _slide.Start();
            MouseEnter += (s, e) => { _hover = true; Invalidate(); };
            MouseLeave += (s, e) => { _hover = false; Invalidate(); };
            // Jumps to the current state when the handle is created so a box created already
            // checked does not slide in from off.
            HandleCreated += (s, e) => _pos = Checked ? 1f : 0f;
        }

        private int S(float v) => (int)(v * this.CurrentDpi / 96f);

        public override Size GetPreferredSize(Size proposed)
        {
            Size ts = TextRenderer.MeasureText(Text, Font);
            // Width is the 44-unit switch area, an 8-unit gap, the text and 4 spare; height is at
            // least 24 or the text plus 4.
            return new Size(S(44) + S(8) + ts.Width + S(4), Math.Max(S(24), ts.Height + S(4)));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The control paints its own background, using the parent's colour, or white with no
            // parent.
            g.Clear(Parent?.BackColor ?? Color.White);

            // 스위치 본체 — 양끝이 동그란 작은 막대.
            int h = Math.Min(Height - S(4), S(22));     // 세로
            int w = S(40);                              // 가로(둥근 양끝 포함)
            var body = new Rectangle(S(1), (Height - h) / 2, w, h);
            Color onC = Color.FromArgb(46, 160, 90);
            Color offC = Color.FromArgb(200, 208, 220);
            // Mid-slide colours mix the two ends; at _pos 0.5 the body is (123, 184, 155).
            Color bg = Blend(offC, onC, _pos);
            if (_hover) bg = ControlPaint.Light(bg, 0.15f);

            using (GraphicsPath p = UiStyle.RoundedRect(body, h / 2))
            using (var b = new LinearGradientBrush(body, ControlPaint.Light(bg, 0.25f), bg, 90f))
                g.FillPath(b, p);

            // 손잡이 — 얕은 그림자를 한 칸 아래에 깐 흰 원.
            // 지름은 꽉 차지 않게 여유를 둔다.
            int d = h - S(4);
            // At 96 dpi with h=22 the knob diameter is 18 and its left edge travels from 3 to 21,
            // leaving 2 px between the knob and either end of the 1..41 body.
            float kx = body.X + S(2) + (body.Width - d - S(4)) * _pos;
            var knob = new RectangleF(kx, body.Y + S(2), d, d);
            using (var sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillEllipse(sh, knob.X, knob.Y + S(1), knob.Width, knob.Height);
            using (var k = new SolidBrush(Color.White))
                g.FillEllipse(k, knob);

            // 글씨 — 스위치 오른쪽에 본문 크기로.
            var textRect = new Rectangle(body.Right + S(8), 0, Width - body.Right - S(8), Height);
            // Text colour follows Checked directly, so it changes at once while the knob is still
            // sliding.
            TextRenderer.DrawText(g, Text, Font, textRect,
                Checked ? Color.FromArgb(30, 40, 55) : Color.FromArgb(110, 120, 135),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Linear mix per channel; the result is always opaque.
        /// </summary>
        private static Color Blend(Color a, Color b, float t) =>
            Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                           (int)(a.G + (b.G - a.G) * t),
                           (int)(a.B + (b.B - a.B) * t));

        protected override void Dispose(bool disposing)
        {
            if (disposing) _slide.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 이 PC 상태를 한눈에 보여 주는 카드 — CPU·메모리(원형 링)·버전·켜진 시간.
    /// 값은 0.04초마다 다시 그리고, 링이 은은하게 맥박친다(산 화면임을 알려 줌).
    /// 버전은 밖에서 넘겨 받는다.
    /// CPU는 커널의 초 단위 누계 차이로 재며 프로세스를 뛰우지 않는다(PowerShell 피함).
    /// </summary>
    internal sealed class PcGlanceCard : Control
    {
        /// <summary>
        /// Matches the MEMORYSTATUSEX layout; Length must hold the struct size before the call, as
        /// Sample does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemStatus
        {
            public uint Length, Load;
            public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExtVirt;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

        /// <summary>
        /// Each 40 ms tick adds 0.04 to _t, so _t roughly counts seconds for the pulse animations.
        /// </summary>
        private readonly Timer _tick = new Timer { Interval = 40 };
        /// <summary>
        /// While a value is -1 its ring shows "…" and is drawn as 0.
        /// </summary>
        private float _cpu = -1f;             // -1 = 아직 측정 전(두 번째 측정에서 확정)
        private float _mem = -1f;
        private float _t;
        /// <summary>
        /// MinValue makes the first Sample run at once.
        /// </summary>
        private DateTime _sysAt = DateTime.MinValue;
        private float _cpuShown;
        private float _memShown;
        /// <summary>
        /// Previous counter readings; the CPU figure comes from the difference between two samples.
        /// </summary>
        private long _sysIdle, _sysKernel, _sysUser;   // GetSystemTimes 는 누계를 내므로 차이로 PC의 CPU%를 냄
        private readonly string _windows;

        public string AppVersion { get; set; } = "";

        public PcGlanceCard()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            // OS 이름은 Core 에서 받아 "윈도우"로 줄여 적는다.
            _windows = OsInfo.Name().Replace("Microsoft Windows", "윈도우");
            _tick.Tick += (s, e) => { _t += 0.04f; Sample(); Invalidate(); };
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The timer runs only while the card is visible, so hidden cards neither sample nor
            // repaint.
            _tick.Enabled = Visible;       // 보일 때만 갱신 — PC 점유 최소(PowerShell 호출 없음)
        }
        protected override void Dispose(bool disposing) { if (disposing) _tick.Dispose(); base.Dispose(disposing); }

        private int S(float v) => (int)(v * this.CurrentDpi / 96f);

        private void Sample()
        {
            // 링 목표값은 1.5초에 1번만 바꾸고,
            // 그 사이엔 화면에 보이는 값이 목표를 부드럽게 따라가게 한다.
            if (DateTime.Now - _sysAt < TimeSpan.FromSeconds(1.5)) return;
            _sysAt = DateTime.Now;
            try
            {
                if (GetSystemTimes(out long idle, out long kernel, out long user))
                {
                    long di = idle - _sysIdle, dk = kernel - _sysKernel, du = user - _sysUser;
                    // On the first sample _sysKernel is still 0, so only the baseline is stored;
                    // example: dk=100, du=50, di=90 gives 100×(150−90)/150 = 40%.
                    if (_sysKernel != 0 && dk + du > 0)   // 첫 표본은 차이가 없으니 기준으로만 쓴다
                        _cpu = Math.Clamp(100f * (dk + du - di) / (dk + du), 0, 100);
                    _sysIdle = idle; _sysKernel = kernel; _sysUser = user;
                }
                // Length is the struct size the API checks before filling it.
                var m = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
                if (GlobalMemoryStatusEx(ref m)) _mem = m.Load;   // 물리 메모리 점유율 %
            }
            catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // 위쪽 하늘 스트립 + 둥근 테두리.
            using (var gb = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), 4),
                   Color.FromArgb(26, 111, 209), Color.FromArgb(140, 200, 245), 0f))
                g.FillRectangle(gb, 0, 0, Width, 4);
            using (GraphicsPath p = UiStyle.RoundedRect(
                new Rectangle(0, 0, Width - 1, Height - 1), 14))
            using (var pen = new Pen(Color.FromArgb(214, 224, 236)))
                g.DrawPath(pen, p);

            var navy = Color.FromArgb(26, 43, 76);
            var sub = Color.FromArgb(110, 120, 135);

            // 제목 — 글씨·막대·숫자가 겪치지 않게 위에서부터 쌓는다.
            using (var f = new Font("맑은 고딕", 10.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, "🖥  이 PC 한눈에", f,
                    new Rectangle(S(14), S(8), Width - S(20), S(24)),
                    navy, TextFormatFlags.VerticalCenter);

            // 숫자는 목표로 천천히 몰리게(계기처럼)
            _cpuShown += ((_cpu < 0 ? 0 : _cpu) - _cpuShown) * 0.12f;
            _memShown += ((_mem < 0 ? 0 : _mem) - _memShown) * 0.12f;

            // 원형 링 두 개 — 가운데 수치, 아래에 이름, 조명처럼 은은한 펄스
            int diam = Math.Min(S(56), Height - S(44) - S(6));
            int top = S(38);
            void Ring(int x, float val, bool known, string name)
            {
                var r = new Rectangle(x, top, diam, diam);
                // Stroke width is at least 5 scaled units or diam/9, and the ellipse is inset by
                // half of it so the stroke stays inside r.
                int th = Math.Max(S(5), diam / 9);
                var ir = Rectangle.Inflate(r, -th / 2, -th / 2);
                using (var trk = new Pen(Color.FromArgb(226, 232, 240), th))
                    g.DrawEllipse(trk, ir);
                // Ring colour is red at 85 or more, orange at 60 or more, otherwise blue.
                Color ring = val >= 85 ? Color.FromArgb(214, 60, 50)
                           : val >= 60 ? Color.FromArgb(230, 150, 20)
                           : Color.FromArgb(26, 111, 209);
                // The 0.01 floor keeps at least a 3.6° arc, so a rounded cap still shows at 0%.
                float sweep = 360f * Math.Clamp(val / 100f, 0.01f, 1f);
                using (var arc = new Pen(ring, th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, ir, -90, sweep);
                // 활의 머리에 켜졌다 꺼지는 불빛 — 계기부가 숨 쉬는 표시
                double ang = (-90 + sweep) * Math.PI / 180;
                float hx = ir.X + ir.Width / 2f + (float)(Math.Cos(ang) * ir.Width / 2f);
                float hy = ir.Y + ir.Height / 2f + (float)(Math.Sin(ang) * ir.Height / 2f);
                // Alpha swings between 60 and 160; adding x offsets the phase so the two rings
                // pulse out of step.
                float beat = (float)(0.5 + 0.5 * Math.Sin(_t * 4 + x));
                using (var gb = new SolidBrush(Color.FromArgb((int)(60 + 100 * beat), ring)))
                    g.FillEllipse(gb, hx - th, hy - th, th * 2, th * 2);
                using (var f = new Font("맑은 고딕", 9.5f, FontStyle.Bold))
                    TextRenderer.DrawText(g, known ? $"{val:0}%" : "…", f, r, navy,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (var f = new Font("맑은 고딕", 8f))
                    TextRenderer.DrawText(g, name, f,
                        new Rectangle(x - S(10), r.Bottom + S(1), diam + S(20), S(16)), sub,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
            }
            Ring(S(16), _cpuShown, _cpu >= 0, "CPU");
            Ring(S(16) + diam + S(14), _memShown, _mem >= 0, "메모리");

            // 오른쪽 — 버전·OS·켜진 시간 (줄마다 같은 높이를 나누어 글씨가 서로 닿지 않게 한다)
            int right = S(16) + diam * 2 + S(30);
            // Milliseconds since the system started.
            var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
            // Example: 26 h 5 min shows "1일 2시간"; under a day it shows hours and minutes.
            string uptime = up.TotalDays >= 1
                ? $"{(int)up.TotalDays}일 {up.Hours}시간" : $"{up.Hours}시간 {up.Minutes}분";
            // Trimming then prefixing makes "1.2" and "v1.2" both read "v1.2"; an empty version
            // shows "-".
            var rows = new[] { ("앱", AppVersion.Length > 0 ? "v" + AppVersion.TrimStart('v') : "-"),
                               ("윈도우", _windows), ("켜진 지", uptime) };
            int rowTop = top - S(2);                 // 링과 줄의 머리를 맞춘다
            // Three rows share the ring-plus-label height, at least 18 units each; diam 56 gives
            // 24.
            int rowH = Math.Max(S(18), (diam + S(16)) / 3);
            using (var fk = new Font("맑은 고딕", 8f))
            using (var fv = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
            {
                foreach (var (k, v) in rows)
                {
                    TextRenderer.DrawText(g, k, fk, new Rectangle(right, rowTop, S(48), rowH), sub,
                        TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, v, fv,
                        new Rectangle(right + S(48), rowTop, Width - right - S(52), rowH), navy,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                    rowTop += rowH;
                }
                // Status dot alpha swings between 110 and 255 at a different rate from the rings.
                float live = (float)(0.5 + 0.5 * Math.Sin(_t * 5));
                using (var gb = new SolidBrush(Color.FromArgb((int)(110 + 145 * live), 46, 160, 90)))
                    g.FillEllipse(gb, Width - S(20), S(15), S(8), S(8));
            }
        }
    }
}
