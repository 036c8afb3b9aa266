/*
 * Renders an animated, always-repainting dashboard control. A 40 ms Windows Forms timer advances
 * the animation phase `_t`, samples CPU and memory load at most every 1.5 s, and invalidates the
 * control. OnPaint then lays out four areas: an SD-card slot illustration on the left, three row
 * cards on the right (disk, internet, reader), and a hint strip at the bottom that carries CPU and
 * memory gauges. The host pushes data through the public properties (Disks, Pings, Vendors, Card,
 * Port and the rest), and painting only reads them. The rectangles computed during paint are
 * stored in fields, and OnMouseMove and OnMouseClick reuse them for hover tips and events, so hit
 * testing reflects the most recent paint.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Dalvavel.UI.Forms;

/// <summary>상시 보드</summary>
public sealed class IdleBoard : Control
{
    /// <summary>
    /// Palette shared by every drawing method. Green, Amber and Red double as the good, warning and
    /// urgent tones for disks, network, vendors and gauges.
    /// </summary>
    static readonly Color Navy = Color.FromArgb(26, 43, 76), Accent = Color.FromArgb(26, 111, 209),
        Sub = Color.FromArgb(110, 120, 135), Line = Color.FromArgb(221, 227, 234),
        Green = Color.FromArgb(46, 160, 90), Amber = Color.FromArgb(230, 150, 20), Red = Color.FromArgb(214, 60, 50),
        Track = Color.FromArgb(230, 235, 242);

    /// <summary>
    /// Animation phase in units of about one per second: it grows by 0.04 per 40 ms tick. Every
    /// motion in the control is a sine or a modulo of this value, so nothing else has to hold
    /// animation state.
    /// </summary>
    private float _t;
    /// <summary>
    /// Last displayed values for Ease. The keys are disk names, "mem" and "cpu", so each value
    /// glides independently across frames.
    /// </summary>
    private readonly Dictionary<string, float> _shown = new();

    /// <summary>
    /// The Forms timer fires on the UI thread, so the tick handler can touch fields and call
    /// Invalidate directly. OnVisibleChanged switches it on only while the control is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 40 };
    public IdleBoard()
    {
        // The whole surface is repainted on every tick. Double buffering with user-only painting
        // avoids flicker, and ResizeRedraw makes a resize trigger a full layout pass in OnPaint.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        // The order matters: the phase advances and the system numbers refresh before Invalidate,
        // so the paint that follows sees the new values.
        _tick.Tick += (_, _) => { _t += 0.04f; SampleSysIfDue(); Invalidate(); };
    }

    /// <summary>
    /// Laid out to match the Win32 MEMORYSTATUSEX structure, so field order and sizes must not
    /// change. Length must hold the struct size before the call, and Load receives the memory load
    /// as a percentage from 0 to 100.
    /// </summary>
    private struct MemStatus
    {
        public uint Length;
        public uint Load;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPage;
        public ulong AvailPage;
        public ulong TotalVirt;
        public ulong AvailVirt;
        public ulong AvailExtVirt;
    }

    /// <summary>
    /// GetSystemTimes returns cumulative idle, kernel and user times. On Windows the kernel time
    /// includes idle time, which is why the busy share below is kernel plus user minus idle.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemStatus m);
    /// <summary>
    /// Counters from the previous GetSystemTimes call. They are zero until the first successful
    /// sample.
    /// </summary>
    private long _sysIdle, _sysKernel, _sysUser;
    /// <summary>
    /// A value of -1 means not sampled yet. DrawHint hides both gauges until both values are
    /// non-negative.
    /// </summary>
    private float _cpu = -1, _mem = -1;
    /// <summary>
    /// MinValue makes the first tick sample immediately instead of waiting 1.5 s.
    /// </summary>
    private DateTime _sysAt = DateTime.MinValue;
    /// <summary>
    /// CPU load comes from the difference between two snapshots. For example, di=300, dk=500 and
    /// du=200 give 100*(700-300)/700 ≈ 57.1%.
    /// </summary>
    void SampleSysIfDue()
    {
        // Throttles sampling to once per 1.5 s even though the timer ticks every 40 ms.
        if (DateTime.Now - _sysAt < TimeSpan.FromSeconds(1.5)) return;
        _sysAt = DateTime.Now;
        try
        {
            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                long di = idle - _sysIdle, dk = kernel - _sysKernel, du = user - _sysUser;
                // The first sample (stored kernel still 0) only records baselines. The dk+du check
                // avoids dividing by zero when no time has elapsed between samples.
                if (_sysKernel != 0 && dk + du > 0)
                    _cpu = Math.Clamp(100f * (dk + du - di) / (dk + du), 0, 100);
                // The baselines are updated even on the first call, so the next sample yields a
                // real delta.
                _sysIdle = idle; _sysKernel = kernel; _sysUser = user;
            }
            // Length must be the struct size, or the memory query does not fill the struct.
            var ms = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
            // The empty catch leaves the previous _cpu and _mem values in place if either native
            // call throws.
            if (GlobalMemoryStatusEx(ref ms)) _mem = ms.Load;
        }
        catch { }
    }
    /// <summary>
    /// Converts a logical 96-DPI size to device pixels and truncates. For example, at 144 DPI S(20)
    /// = 30, and S(4.5f) = 6.
    /// </summary>
    int S(float v) => (int)(v * this.CurrentDpi / 96f);
    /// <summary>
    /// Stops animation and sampling while hidden. Showing the control restarts both.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); _tick.Enabled = Visible; }
    /// <summary>
    /// The timer and tooltip are owned here and are disposed only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { _tick.Dispose(); _tip.Dispose(); } base.Dispose(disposing); }
    /// <summary>
    /// Hover region code. 0 means none, 1 disk row, 2 internet row, 4 hint strip, 5 memory gauge, 6
    /// CPU gauge and 7 port button. Draw methods compare against these codes to highlight.
    /// </summary>
    int _hover;
    readonly ToolTip _tip = new() { InitialDelay = 300, AutoPopDelay = 6000 };
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Order matters. The gauge rectangles lie inside the hint strip, so they must be tested
        // before _hint, or hovering a gauge would report the hint.
        int h = _portBtn.Contains(e.Location) ? 7 : _diskRow.Contains(e.Location) ? 1
            : _netRow.Contains(e.Location) ? 2 : _memGauge.Contains(e.Location) ? 5
            : _cpuGauge.Contains(e.Location) ? 6 : _hint.Contains(e.Location) ? 4 : 0;
        // Returning when the region is unchanged keeps the tooltip from being reset on every pixel
        // of movement.
        if (h == _hover) return;
        _hover = h;
        Cursor = h == 0 ? Cursors.Default : Cursors.Hand;
        // A single tooltip covers the whole control, and its text is swapped per region. Region 0
        // gets an empty string.
        _tip.SetToolTip(this, h switch
        {
            1 => "누르면 디스크 정리 창이 열립니다",
            2 => "누르면 인터넷 속도를 다시 잽니다",
            4 => "누르면 모델 목록이 열립니다",
            5 => "누르면 메모리를 많이 쓰는 프로그램이 나오고, 골라서 끌 수 있습니다",
            6 => "누르면 CPU 를 많이 쓰는 프로그램이 나오고, 골라서 끌 수 있습니다",
            7 => "자리를 옮겨 꽂은 뒤 누르면 다시 재서 얼마나 빨라졌는지 보여 줍니다",
            _ => "",
        });
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Clears the highlight when the pointer leaves the control, since no further move events
        // arrive.
        _hover = 0; Cursor = Cursors.Default;
    }
    /// <summary>
    /// Set by the host while a speed test runs. It makes the refresh icon spin and the speed text
    /// show a measuring animation.
    /// </summary>
    public bool NetMeasuring { get; set; }
    public long CardTotal { get; set; }
    /// <summary>
    /// Drives both the card illustration and its status text. Any value other than None is treated
    /// as a card being present.
    /// </summary>
    public CardState Card { get; set; }
    public enum CardState { None, Reading, Empty, Unknown, Present, MissingDb6, FailedOther }
    public bool CardSpeedMeasuring { get; set; }
    /// <summary>
    /// Selects the port banner and message. None and Good show no banner.
    /// </summary>
    public PortHint Port { get; set; }
    /// <summary>자리 옮김 배너에 보여 줄 안내 종류</summary>
    public enum PortHint { None, MoveToBluePort, TryAnotherPort, ReaderIsSlow, NoFastPort, Good }
    public bool PortRemeasuring { get; set; }
    public event EventHandler? DiskClicked, NetClicked, SearchClicked, PortRemeasureClicked;
    /// <summary>
    /// The payload tells the handler which gauge was clicked: true for CPU, false for memory.
    /// </summary>
    public event EventHandler<bool>? UsageClicked;   // true = CPU, false = 메모리
    /// <summary>
    /// Uses the same priority as OnMouseMove, with gauges before the hint strip they sit inside. At
    /// most one event is raised per click.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (_portBtn.Contains(e.Location)) { PortRemeasureClicked?.Invoke(this, EventArgs.Empty); return; }
        if (_memGauge.Contains(e.Location)) { UsageClicked?.Invoke(this, false); return; }
        if (_cpuGauge.Contains(e.Location)) { UsageClicked?.Invoke(this, true); return; }
        if (_diskRow.Contains(e.Location)) { DiskClicked?.Invoke(this, EventArgs.Empty); return; }
        if (_netRow.Contains(e.Location)) { NetClicked?.Invoke(this, EventArgs.Empty); return; }
        if (_hint.Contains(e.Location)) SearchClicked?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Left-aligned and centred text flags. Both are single-line with an ellipsis, so long text is
    /// cut rather than wrapped.
    /// </summary>
    const TextFormatFlags L = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
    const TextFormatFlags C = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
    /// <summary>
    /// Hit rectangles rebuilt during painting and read by the mouse handlers.
    /// </summary>
    Rectangle _diskRow, _netRow, _readerRow, _hint, _memGauge, _cpuGauge, _portBtn;

    /// <summary>
    /// Lays out the control top to bottom and stores the hit rectangles as it goes.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w = ClientSize.Width, h = ClientSize.Height;
        // Below 320x160 logical pixels nothing is drawn, and the hit rectangles keep whatever
        // values they had before.
        if (w < S(320) || h < S(160)) return;
        using (var b = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.White, Color.FromArgb(240, 245, 252), 90f))
            g.FillRectangle(b, 0, 0, w, h);

        int hintH = S(28);
        // Bottom edge of the upper area: the hint strip height plus an 8-unit gap above it.
        int legacyB = h - hintH - S(8);
        // The left art column takes 30% of the width, clamped to 170–260 logical pixels. At 96
        // DPI, w=800 gives 240, and w=1000 gives 300, which clamps to 260.
        int leftW = Math.Clamp((int)(w * 0.30), S(170), S(260));
        DrawCardArt(g, new Rectangle(0, 0, leftW, legacyB));
        int rx = leftW + S(2), gap = S(6), rightPad = S(8), rw = w - rx - S(8);
        // Three equal rows share the upper area after the top padding and two gaps. For example,
        // legacyB=300 gives (300-8-12)/3 = 93.
        int rowH = (legacyB - rightPad - gap * 2) / 3;
        _diskRow = new(rx, rightPad, rw, rowH);
        _netRow = new(rx, rightPad + rowH + gap, rw, rowH);
        _readerRow = new(rx, rightPad + (rowH + gap) * 2, rw, rowH);
        DrawDiskRow(g, _diskRow);
        DrawNetRow(g, _netRow);
        DrawReaderRow(g, _readerRow);
        // The hint strip spans the full width, 8 units in from each side, just above the bottom
        // edge.
        _hint = new(S(8), h - hintH - S(4), w - S(16), hintH);
        DrawHint(g, _hint);
    }

    /// <summary>SD 카드가 슬롯에 꽂히는 그림. 대기 때는 카드가 슬롯 위에 떠 있고, 꽂히면 리더의
    /// 초록 불이 켜지며 데이터가 빨려 들어갑니다. 아래에 상태 설명 두 줄을 씁니다.</summary>
    void DrawCardArt(Graphics g, Rectangle r)
    {
        // Every non-None state counts as a card being present, including Empty, Unknown and the
        // failure states.
        bool reading = Card != CardState.None;
        int cx = r.X + r.Width / 2;

        // 자리 옮김 배너가 뜨는 높이만큼 그림을 아래로 밉니다
        int banner = reading && Port is not (PortHint.None or PortHint.Good) ? S(42) : 0;
        int speedH = 0;
        // Art height is clamped to 120–218 and centred in the space below the banner. For example,
        // r.Height=300 with no banner gives artH=218, offset (300-218)/2=41, and bottomEdge=259.
        int artH = Math.Min(S(218), Math.Max(S(120), r.Height - banner - speedH));
        int bottomEdge = r.Y + banner + Math.Max(0, (r.Height - banner - speedH - artH) / 2) + artH;

        int sdH = S(54);
        // y is the top of the two status lines. The slot is placed above y, and the text is drawn
        // from y downward.
        int y = bottomEdge - sdH;
        // Banner area across the top, handed to DrawPortHint. Its height is zero when there is no
        // banner.
        var top = new Rectangle(r.X + S(4), r.Y + S(2), r.Width - S(8), Math.Max(0, banner - S(4)));

        int slotW = Math.Min(S(112), r.Width - S(30));
        int slotH = S(20);
        // The slot sits 6 units above the text area and is centred horizontally.
        var slot = new Rectangle(cx - slotW / 2, y - slotH - S(6), slotW, slotH);
        var c = reading ? Green : Accent;
        // Pulse value oscillating between 0 and 1. It drives the glow rings and the reader LED
        // together so they breathe in step.
        float pulse = (float)(0.5 + 0.5 * Math.Sin(_t * 2.4));
        // Rings are drawn from the outermost inward. Alpha is divided by the ring index, so the
        // outer ring is the faintest.
        for (int i = 3; i >= 1; i--)
        {
            var gr = Rectangle.Inflate(slot, S(4 * i + pulse * 4), S(2 * i + pulse * 3));
            using (var p = UiStyle.RoundedRect(gr, gr.Height / 2))
            using (var gb = new SolidBrush(Color.FromArgb((int)(18 + 12 * pulse) / i, c)))
                g.FillPath(gb, p);
        }

        int sdW = S(64), sdH2 = S(80);
        if (!reading)
        {
            int tray = slot.Y - S(36);                      // 대기: 아래로 흐르며 사라지는 화살표
            for (int i = 0; i < 3; i++)
            {
                // Each arrow's phase u runs 0→1, offset by a third per arrow. sin(uπ) fades each
                // arrow in and out as it slides down 26 units.
                float u = (_t * 1.6f + i / 3f) % 1f, yy = tray + u * S(26);
                int a = (int)(220 * Math.Sin(u * Math.PI));
                using var p = new Pen(Color.FromArgb(Math.Max(0, a), Accent), S(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLines(p, new[] { new Point(cx - S(8), (int)yy), new Point(cx, (int)yy + S(6)), new Point(cx + S(8), (int)yy) });
            }
            // Gentle vertical bob of ±5 units, applied to the floating placeholder card.
            float bob = (float)Math.Sin(_t * 1.8) * S(5);
            int sdY = tray - sdH2 - S(6) + (int)bob;
            // The empty placeholder tilts by up to ±4 degrees and uses the dashed style.
            DrawSd(g, cx, sdY + sdH2 / 2f, sdW, sdH2, (float)Math.Sin(_t * 0.9) * 4, true, "SD", "비어 있음");
            for (int i = 0; i < 3; i++)                     // 기대를 돋우는 반짝임
            {
                float u = (_t * 0.7f + i * 0.33f) % 1f;
                // Sparkle positions are fixed points around the card, chosen by trigonometry on
                // the index. Only their size and alpha animate.
                int sx = cx + (int)(Math.Cos(i * 2.1 + 0.6) * S(54));
                int sy = sdY + S(18) + (int)(Math.Sin(i * 1.7) * S(26));
                DrawSpark(g, sx, sy, S(3 + 3 * u), Color.FromArgb(Math.Max(0, (int)(200 * Math.Sin(u * Math.PI))), Accent));
            }
        }
        else
        {
            // The inserted card is fixed so its bottom 22 units overlap the slot. The slot is
            // painted later, so it covers that part and the card looks seated.
            int sdY = slot.Y - sdH2 + S(22);                // 꽂힌 상태: 리더에 물려 위치는 고정
            // Shows the drive letter when known, otherwise "SD". The capacity line appears only
            // when CardTotal is positive.
            string big = CardLetter.Length > 0 ? CardLetter : "SD";
            string sub = CardTotal > 0 ? GbText(CardTotal) : "";
            DrawSd(g, cx, sdY + sdH2 / 2f, sdW, sdH2, 0, false, big, sub);
            if (Card == CardState.Reading)
            {
                // The scan line sweeps from the card top down over its height minus 22, then
                // restarts. This happens only in the Reading state.
                float scan = _t * 1.2f % 1f, ly = sdY + (int)(scan * (sdH2 - S(22)));
                using (var sb = new LinearGradientBrush(new Rectangle(cx - sdW / 2, (int)ly - S(6), sdW, S(12)),
                    Color.FromArgb(0, Green), Color.FromArgb(140, Green), 90f))
                {
                    // The blend peaks at the middle and is transparent at both ends, producing a
                    // soft horizontal band.
                    sb.Blend = new Blend { Factors = new[] { 0f, 1f, 0f }, Positions = new[] { 0f, .5f, 1f } };
                    g.FillRectangle(sb, cx - sdW / 2 + S(3), (int)ly - S(6), sdW - S(6), S(12));   // 데이터 판독선
                }
            }
            for (int i = 0; i < 4; i++)                     // 초록 점 → 리더 입구로 빨려 든다
            {
                float u = (_t * 0.6f + i * 0.25f) % 1f;
                // Even-indexed dots sit left of the card and odd ones to its right, each 14 units
                // outside the card edge.
                int rx0 = cx - sdW / 2 - S(14) + i % 2 * (sdW + S(28));
                // Each dot starts at the slot top and rises 60 units while its alpha falls from
                // 150 to 0.
                int ry = slot.Y - (int)(u * S(60));
                using var dot = new SolidBrush(Color.FromArgb((int)(150 * (1 - u)), Green));
                g.FillEllipse(dot, rx0 - S(2), ry - S(2), S(4), S(4));
            }
        }

        // The slot is painted after the card on purpose, so it overlaps the card's lower part.
        using (var p = UiStyle.RoundedRect(slot, S(8)))
        using (var fill = new LinearGradientBrush(slot, Color.FromArgb(40, 58, 96), Navy, 90f))
            g.FillPath(fill, p);
        using (var lip = new Pen(Color.FromArgb(10, 16, 30), S(3)))
            g.DrawLine(lip, slot.X + S(18), slot.Y + slotH / 2, slot.Right - S(18), slot.Y + slotH / 2);
        if (reading)
        {
            // The LED brightness follows the same pulse as the glow rings.
            using var led = new SolidBrush(Color.FromArgb((int)(150 + 100 * pulse), 90, 220, 120));
            g.FillEllipse(led, slot.Right - S(12), slot.Y + slotH / 2 - S(3), S(6), S(6));
        }

        // DrawPortHint runs only with a card present. It returns true when it drew a hint, that
        // is, for any Port other than None or Good.
        bool portHint = reading && DrawPortHint(g, slot, top);
        // The default branch covers None, MissingDb6 and FailedOther alike.
        var (t, v) = Card switch
        {
            CardState.Reading => ("메모리를 읽는 중이에요", "잠시만 기다려 주세요"),
            CardState.Empty => ("빈 메모리가 꽂혀 있어요", "위 검색 칸에 차 이름을 넣어요"),
            CardState.Unknown => ("어떤 모델인지 못 찾았어요", "위 검색 칸에서 찾아 골라요"),
            CardState.Present => ("메모리가 꽂혀 있어요", "위 검색 칸을 눌러 찾아요"),
            _ => ("메모리가 비어 있어요", "카드를 꽂으면 자동으로 찾아요"),
        };
        // A port message replaces the card message, except in the Unknown state. The fallback arm
        // keeps the card text for any other hint value.
        if (portHint && Card != CardState.Unknown)
        {
            (t, v) = Port switch
            {
                PortHint.MoveToBluePort => ("느린 자리에 꽂혀 있어요", "파란 자리에 끝까지 꾹 꽂아 주세요"),
                PortHint.TryAnotherPort => ("USB 2.0 으로 붙어 있어요", "다른 자리에 바꿔 꽂아 보세요"),
                PortHint.ReaderIsSlow => ("리더기가 USB 2.0 이에요", "자리를 옮겨도 그대로예요"),
                PortHint.NoFastPort => ("이 PC 엔 3.0 자리가 없어요", "리더기는 3.0 인데 옮길 자리가 없어요"),
                _ => (t, v),
            };
        }

        // The title goes in a 22-unit line at y, and the subtitle wraps within 32 units below it.
        using (var nf = new Font("맑은 고딕", 11, FontStyle.Bold))
            TextRenderer.DrawText(g, t, nf, new Rectangle(r.X + S(4), y, r.Width - S(8), S(22)), Navy, C);
        using (var sf = new Font("맑은 고딕", 8.5f))
            TextRenderer.DrawText(g, v, sf, new Rectangle(r.X + S(6), y + S(21), r.Width - S(12), S(32)), Sub, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        _portBtn = Rectangle.Empty;
    }

    /// <summary>자리 옮김 안내 영역.</summary>
    bool DrawPortHint(Graphics g, Rectangle slot, Rectangle r)
    {
        // Returning false tells DrawCardArt to keep the card status text instead of a port
        // message.
        if (Port is PortHint.None or PortHint.Good) return false;
        // Only MoveToBluePort draws the animated move toward a blue slot. Every other hint draws
        // the amber question box.
        bool up = Port == PortHint.MoveToBluePort;

        // 슬롯 위 회색 알약에 지금 붙은 연결 속도를 적습니다
        int pillH = S(15);
        // Strips the "USB " prefix and falls back to "2.0" when the link is unknown. For example,
        // "USB 3.0" becomes "3.0".
        string link = PortLink.Length > 0 ? PortLink.Replace("USB ", "") : "2.0";
        using (var f = new Font("맑은 고딕", 7.5f, FontStyle.Bold))
        {
            var s = TextRenderer.MeasureText(g, link, f);
            // The pill sits just above the slot's left end and is sized to the measured text plus
            // 10 units.
            var pill = new Rectangle(slot.X - S(2), slot.Y - pillH - S(3), s.Width + S(10), pillH);
            using (var p = UiStyle.RoundedRect(pill, pillH / 2))
            using (var b = new SolidBrush(Color.FromArgb(150, 160, 175)))
                g.FillPath(b, p);
            TextRenderer.DrawText(g, link, f, pill, Color.White, C);
        }

        // When the banner band is too short, only the pill is drawn. The method still returns
        // true, so the status text switches to the port message.
        if (r.Height < S(18)) return true;      // 안내줄이 낮으면 그림은 접습니다
        // The banner row is at most 40 units tall and centred vertically in the band.
        int rh = Math.Min(S(40), r.Height);
        var row = new Rectangle(r.X, r.Y + (r.Height - rh) / 2, r.Width, rh);
        // Sweep oscillates between 0 and 1. It drives the rim alpha and the target-slot glow.
        float sweep = (float)(0.5 + 0.5 * Math.Sin(_t * 2.0));
        using (var bg = UiStyle.RoundedRect(row, S(10)))
        using (var fill = new SolidBrush(up ? Color.FromArgb(236, 244, 255) : Color.FromArgb(255, 246, 230)))
            g.FillPath(fill, bg);
        using (var rim = UiStyle.RoundedRect(row, S(10)))
        using (var pen = new Pen(Color.FromArgb(60 + (int)(60 * sweep), up ? Accent : Amber), S(1)))
            g.DrawPath(pen, rim);

        // A small gray slot on the left represents the current port, with gold contacts on top.
        int pad = S(8), slotW = S(26), slotH = S(14), mid = row.Y + rh / 2;
        int left = row.X + pad;
        var small = new Rectangle(left, mid - slotH / 2, slotW, slotH);
        using (var p = UiStyle.RoundedRect(small, S(4)))
        using (var b = new SolidBrush(Color.FromArgb(120, 130, 146))) g.FillPath(b, p);
        using (var lid = new SolidBrush(Color.FromArgb(214, 170, 60)))
            g.FillRectangle(lid, small.X + S(5), small.Y - S(4), slotW - S(10), S(6));

        left = small.Right + S(6);
        if (up)
        {
            // Two chevrons, half a cycle apart, slide 14 units to the right and fade in and out.
            for (int i = 0; i < 2; i++)
            {
                float u = (_t * 1.6f + i / 2f) % 1f, xx = left + u * S(14);
                int a = (int)(230 * Math.Sin(u * Math.PI));
                using var pen = new Pen(Color.FromArgb(Math.Max(0, a), Accent), S(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLines(pen, new[] { new Point((int)xx - S(4), mid - S(4)), new Point((int)xx + S(2), mid), new Point((int)xx - S(4), mid + S(4)) });
            }
            left += S(22);
            // The blue target slot, with a glow that grows and shrinks with the sweep value.
            var big = new Rectangle(left, mid - slotH / 2, slotW, slotH);
            using (var glow = UiStyle.RoundedRect(Rectangle.Inflate(big, S(2 + (int)(sweep * 3)), S(2 + (int)(sweep * 2))), S(6)))
            using (var gb = new SolidBrush(Color.FromArgb((int)(40 + 40 * sweep), Accent))) g.FillPath(gb, glow);
            using (var bg = UiStyle.RoundedRect(big, S(4)))
            using (var bb = new SolidBrush(Accent)) g.FillPath(bb, bg);
            using (var term = new Pen(Color.FromArgb(255, 255, 255), S(2)))
                g.DrawLine(term, big.X + S(5), mid, big.Right - S(5), mid);
            left = big.Right + S(8);
        }
        if (!up)
        {
            // 옮길 빠른 자리가 없거나 모를 때는 점선 물음표 칸으로 보여 줍니다
            int sqW = Math.Max(S(26), slotW), sqH = slotH;
            // The question box is placed 18 units past the current slot but kept at least 8 units
            // inside the banner's right edge.
            var sq = new Rectangle(Math.Min(row.Right - sqW - S(8), left + S(18)), mid - sqH / 2, sqW, sqH);
            using (var pen = new Pen(Color.FromArgb(200, Amber), S(2)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
            using (var p = UiStyle.RoundedRect(sq, S(4))) g.DrawPath(pen, p);
            using (var f2 = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, "?", f2, sq, Color.FromArgb(170, 110, 20), C);
            for (int i = 0; i < 2; i++)
            {
                float u = (_t * 1.4f + i / 2f) % 1f, xx = left + u * S(12);
                int a = (int)(210 * Math.Sin(u * Math.PI));
                using var pen = new Pen(Color.FromArgb(Math.Max(0, a), Amber), S(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLines(pen, new[] { new Point((int)xx - S(4), mid - S(4)), new Point((int)xx + S(2), mid), new Point((int)xx - S(4), mid + S(4)) });
            }
        }

        return true;
    }

    /// <summary>
    /// Draws an SD card centred at (cx, cy) and rotated by tilt degrees. Dashed selects the empty
    /// placeholder look: a white body with a marching dashed outline and faded text.
    /// </summary>
    void DrawSd(Graphics g, float cx, float cy, int w, int h, float tilt, bool dashed, string big, string small)
    {
        // The saved state is restored at the end, so the translate and rotate do not leak into
        // later drawing.
        var st = g.Save();
        g.TranslateTransform(cx, cy);
        g.RotateTransform(tilt);
        var rc = new Rectangle(-w / 2, -h / 2, w, h);
        using (var body = SdPath(rc, S(16), S(7)))
        {
            using (var sh = new SolidBrush(Color.FromArgb(28, 0, 0, 0)))
            { g.TranslateTransform(S(3), S(4)); g.FillPath(sh, body); g.TranslateTransform(-S(3), -S(4)); }
            if (dashed) g.FillPath(Brushes.White, body);
            else using (var fill = new LinearGradientBrush(rc, Color.FromArgb(52, 72, 110), Navy, 90f))
                g.FillPath(fill, body);
            using var pen = new Pen(dashed ? Accent : Color.FromArgb(90, 120, 170), S(2.2f));
            // The dash offset grows with the phase, so the dashes appear to march around the
            // outline.
            if (dashed) { pen.DashStyle = DashStyle.Dash; pen.DashOffset = _t * 6f; }
            g.DrawPath(pen, body);
        }
        // Four gold contact pads sit along the top edge. They are paler on the placeholder.
        for (int i = 0; i < 4; i++)
            using (var tb = new SolidBrush(Color.FromArgb(dashed ? 120 : 200, 214, 170, 60)))
                g.FillRectangle(tb, rc.X + S(12) + i * S(10), rc.Y + S(7), S(6), S(12));
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using (var bigF = new Font("맑은 고딕", 13f, FontStyle.Bold))
        using (var b = new SolidBrush(dashed ? Color.FromArgb(150, 170, 200) : Color.White))
            g.DrawString(big, bigF, b, new RectangleF(rc.X, rc.Y + (dashed ? S(24) : S(19)), rc.Width, S(26)), sf);
        if (small.Length > 0)
            using (var f = new Font("맑은 고딕", 7.5f, FontStyle.Bold))
            using (var b = new SolidBrush(dashed ? Color.FromArgb(170, 180, 195) : Color.FromArgb(190, 205, 230)))
                g.DrawString(small, f, b, new RectangleF(rc.X, rc.Y + (dashed ? S(50) : S(40)), rc.Width, S(16)), sf);
        g.Restore(st);
    }

    /// <summary>
    /// Builds a rectangle outline whose top-right corner is cut diagonally by `notch` and whose
    /// other three corners are rounded by `radius`. CloseFigure joins the end of the top-left arc
    /// back to the starting point on the top edge.
    /// </summary>
    static GraphicsPath SdPath(Rectangle r, int notch, int radius)
    {
        var path = new GraphicsPath();
        path.AddLine(r.X + radius, r.Y, r.Right - notch, r.Y);
        path.AddLine(r.Right - notch, r.Y, r.Right, r.Y + notch);        // 잘라 낸 모서리
        path.AddLine(r.Right, r.Y + notch, r.Right, r.Bottom - radius);
        path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// A plus-shaped sparkle with arms of length s. The pen width is s/3, but never below 1.
    /// </summary>
    static void DrawSpark(Graphics g, int x, int y, int s, Color c)
    {
        using var p = new Pen(c, Math.Max(1f, s / 3f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(p, x - s, y, x + s, y);
        g.DrawLine(p, x, y - s, x, y + s);
    }

    /// <summary>행 카드의 틀(그림자·테두리·제목·알림점·동작 단추)을 그리고 본문 영역을 돌려줍니다.</summary>
    Rectangle DrawRowFrame(Graphics g, Rectangle r, string icon, string title, bool hover, int action, Color? badge = null, string sub = "")
    {
        // The drop shadow is the card shape shifted by (1, 2) and drawn before the white body.
        using (var sp = UiStyle.RoundedRect(new(r.X + S(1), r.Y + S(2), r.Width, r.Height), S(10)))
        using (var sh = new SolidBrush(Color.FromArgb(12, 0, 0, 0))) g.FillPath(sh, sp);
        using (var pr = UiStyle.RoundedRect(r, S(10)))
        {
            g.FillPath(Brushes.White, pr);
            // The hovered border is the accent colour at scaled width 2. Otherwise it is a 1-pixel
            // line-coloured border.
            using var pen = new Pen(hover ? Accent : Line, hover ? S(2) : 1);
            g.DrawPath(pen, pr);
        }
        // The title column is a fixed 92 logical units wide. The returned body starts after it.
        int contentW = S(92);
        // A second line under the title is used only when text is given and the row is at least 44
        // tall. The title then moves up 8 units to make room.
        bool two = sub.Length > 0 && r.Height >= S(44);
        int baseY = two ? r.Y - S(8) : r.Y;
        using (var f = new Font("맑은 고딕", 9.5f, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, icon + " " + title, f, new Rectangle(r.X + S(10), baseY, contentW, r.Height), Navy, L);
            // The title width is measured so the badge dot sits just after the text, capped to
            // stay within the title column.
            var tw = TextRenderer.MeasureText(g, icon + " " + title, f, new Size(contentW, r.Height), TextFormatFlags.SingleLine).Width;
            if (two)
                using (var sf = new Font("맑은 고딕", 8, FontStyle.Bold))
                    TextRenderer.DrawText(g, sub, sf, new Rectangle(r.X + S(32), r.Y + r.Height / 2 + S(3), contentW - S(22), S(16)), Accent, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            if (badge.HasValue)
            {
                var col = badge.Value;
                // The ring expands from 6 to 18 units across while fading, repeating about every
                // 0.83 s of phase.
                float u = (float)((_t * 1.2) % 1);      // 알림점 옆 퍼짐 고리
                int bx = r.X + S(10) + Math.Min(contentW - S(4), tw + S(4)), by = baseY + r.Height / 2;
                using (var ring = new SolidBrush(Color.FromArgb((int)(120 * (1 - u)), col)))
                    g.FillEllipse(ring, bx - S(3 + 6 * u), by - S(3 + 6 * u), S(6 + 12 * u), S(6 + 12 * u));
                using (var d = new SolidBrush(col)) g.FillEllipse(d, bx - S(3), by - S(3), S(6), S(6));
            }
        }
        // Action 0 draws no button. Action 2 draws a refresh arc that spins while NetMeasuring.
        // Any other positive value draws the diagonal arrow icon.
        int btn = action > 0 ? S(26) : 0;
        if (action > 0)
        {
            var cb = new Rectangle(r.Right - S(8) - btn, r.Y + (r.Height - btn) / 2, btn, btn);
            using (var circle = new SolidBrush(hover ? Accent : Color.FromArgb(236, 242, 250)))
                g.FillEllipse(circle, cb);
            var ic = hover ? Color.White : Accent;
            float cx = cb.X + cb.Width / 2f, cy = cb.Y + cb.Height / 2f, rr = cb.Width * .27f;
            using var p = new Pen(ic, S(2) * 1f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            if (action == 2)
            {
                var st = g.Save();
                g.TranslateTransform(cx, cy);
                if (NetMeasuring) g.RotateTransform(_t * 360f);
                // A 290-degree arc starting at -60 degrees. The arrowhead is placed at the arc's
                // starting angle, -π/3.
                g.DrawArc(p, -rr, -rr, rr * 2, rr * 2, -60, 290);
                double start = -Math.PI / 3;
                float ax = (float)Math.Cos(start) * rr, ay = (float)Math.Sin(start) * rr;
                using (var arrow = new SolidBrush(ic))
                    g.FillPolygon(arrow, new[] { new PointF(ax + S(4), ay - S(1)), new PointF(ax - S(1), ay - S(4)), new PointF(ax - S(1), ay + S(3)) });
                g.Restore(st);
            }
            else
            {
                g.DrawLine(p, cx + rr, cy - rr * 1.2f, cx - rr * .1f, cy + rr * .1f);
                using (var arrow = new SolidBrush(ic))
                    g.FillPolygon(arrow, new[] { new PointF(cx - rr * .35f, cy - rr * .2f), new PointF(cx + rr * .35f, cy + rr * .4f),
                        new PointF(cx - rr * .1f, cy + rr * 1.25f), new PointF(cx - rr * 1.2f, cy + rr * .55f) });
            }
        }
        // Returns the content area between the title column and the button, inset 4 units
        // vertically. For example, at 96 DPI with r.X=250, width 500 and a button, left =
        // 250+10+92+6 = 358 and right = 750-10-26-6 = 708.
        return Rectangle.FromLTRB(r.X + S(10) + contentW + S(6), r.Y + S(4), r.Right - S(10) - btn - (btn > 0 ? S(6) : 0), r.Bottom - S(4));
    }

    /// <summary>
    /// Binary units. Below 100 GiB one optional decimal is shown, from 100 GiB up to 1 TiB whole
    /// numbers, and from 1 TiB one decimal in TB. For example, 1.5 GiB gives "1.5GB", 500 GiB gives
    /// "500GB" and 2 TiB gives "2.0TB".
    /// </summary>
    static string GbText(long b)
    {
        const double GB = 1073741824;      // 1024 진법
        return b < 1099511627776L
            ? (b < 107374182400L ? $"{b / GB:0.#}GB" : $"{b / GB:0}GB")
            : $"{b / 1099511627776.0:0.0}TB";
    }

    /// <summary>숫자·채우기가 목표로 뛰는 대신 부드럽게 따라감(키별로 기억)</summary>
    float Ease(string key, float target)
    {
        // A missing key yields 0, so the first displayed value starts at zero and climbs toward
        // its target.
        _shown.TryGetValue(key, out float cur);
        // Each call closes 8% of the remaining gap. At 25 frames per second, 0.92^25 ≈ 0.12, so
        // about 88% of a change shows within one second.
        cur += (target - cur) * 0.08f;
        _shown[key] = cur;
        return cur;
    }

    /// <summary>
    /// Sizes in bytes, as the `10L &lt;&lt; 30` GiB thresholds in DiskColor assume.
    /// </summary>
    public sealed record DiskRow(string Name, long Total, long Free);
    public List<DiskRow> Disks { get; set; } = new();
    public double DownMbps { get; set; } = -1;     // -1 = 아직 못 잼
    public string Isp { get; set; } = "";           // 인터넷 행 제목 아래 제공자 표기
    public string NetNote { get; set; } = "";       // 속도 자리에 보일 딱 한 줄(타임아웃 등)
    /// <summary>
    /// Ping samples in milliseconds, with -1 marking a lost reply. The chart's x positions assume a
    /// window of up to 40 entries.
    /// </summary>
    public readonly List<int> Pings = new();        // 응답 시간 띠(ms, 끊김 -1)
    /// <summary>
    /// Urgent means under 10 GiB free or under 10% free; warning means under 30 GiB or under 20%. A
    /// zero total gives ratio 0 and so counts as urgent. For example, 500 GiB total with 40 GiB
    /// free gives 8%, which is urgent. 200 GiB total with 35 GiB free gives 17.5%, which is a
    /// warning.
    /// </summary>
    static (Color c, bool urgent) DiskColor(DiskRow d)
    {
        double ratio = d.Total > 0 ? (double)d.Free / d.Total : 0;
        bool urgent = d.Free < 10L << 30 || ratio < 0.10;
        bool warn = !urgent && (d.Free < 30L << 30 || ratio < 0.20);
        return (urgent ? Red : warn ? Amber : Green, urgent);
    }

    /// <summary>
    /// Shows a loading line, one large tile, or a grid of chips, depending on how many volumes the
    /// host has supplied.
    /// </summary>
    void DrawDiskRow(Graphics g, Rectangle r)
    {
        // C: 가 급하면 제목 옆에 빨간 알림점
        bool critical = Disks.Any(d => d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase) && DiskColor(d).urgent);
        // The badge is red only when an urgent volume's name starts with C.
        var body = DrawRowFrame(g, r, "💽", "하드공간", _hover == 1, 1,
            badge: critical ? Red : null);
        // An empty list is treated as measurement still in progress.
        if (Disks.Count == 0)
        {
            using (var f = new Font("맑은 고딕", 9))
                TextRenderer.DrawText(g, "재는 중…", f, body, Sub, L);
            return;
        }

        // 볼륨이 하나면 도넛을 칸이 허락하는 만큼 키우고, 여럿이면 칩을 나란히. 빈 자리가 안 남게.
        if (Disks.Count == 1)
        {
            // A single volume gets the large tile instead of a one-cell grid.
            DrawDiskBig(g, body, Disks[0]);
            return;
        }
        // Cells are at least 120 wide and 32 tall. For example, a 400x60 body gives 3 per row, 1
        // row and 3 cells. With 5 disks, 2 chips are drawn and the third cell reads "+3" more,
        // since the label replaces the last chip.
        int cellMinW = S(120), cellH = S(32);
        int perRow = Math.Max(1, body.Width / cellMinW);
        int rows = Math.Max(1, body.Height / cellH);
        int maxCells = perRow * rows;
        int n = Math.Min(Disks.Count, maxCells);
        bool more = Disks.Count > maxCells;        // 다 못 담았을 때만 "+N" 칸을 예약
        // Rows are recounted from the cells actually used, so fewer disks do not leave empty rows.
        rows = (int)Math.Ceiling((double)n / perRow);
        // Cell height stretches to fill the body but stays within 32–50. The grid is then centred
        // vertically.
        cellH = Math.Clamp(body.Height / rows, S(32), S(50));
        int cellW = body.Width / perRow, top = body.Y + (body.Height - rows * cellH) / 2;
        for (int i = 0; i < n; i++)
        {
            var rr = new Rectangle(body.X + i % perRow * cellW, top + i / perRow * cellH, cellW, cellH);
            if (more && i == n - 1)
            {
                using var f = new Font("맑은 고딕", 9, FontStyle.Bold);
                TextRenderer.DrawText(g, $"+{Disks.Count - n + 1}개 더", f, rr, Sub, L);
                break;
            }
            DrawDiskChip(g, rr, Disks[i], i);
        }
    }

    /// <summary>
    /// Draws a progress ring starting at 12 o'clock and running clockwise. Thickness is one seventh
    /// of the width, but at least 4. A pulsing halo marks the arc end, and seed offsets the pulse
    /// phase so adjacent donuts do not throb in unison.
    /// </summary>
    void DrawDonut(Graphics g, Rectangle ring, float used, Color col, int seed, string label, float fontPt)
    {
        int thick = Math.Max(S(4), ring.Width / 7);
        var arc = Rectangle.Inflate(ring, -thick / 2, -thick / 2);
        using (var track = new Pen(Track, thick)) g.DrawEllipse(track, arc);
        // The fraction is clamped to at least 0.5%, so an empty volume still shows a small visible
        // arc.
        float sweep = 360f * Math.Clamp(used, 0.005f, 1f);
        using (var p = new Pen(col, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(p, arc, -90, sweep);
        double ea = (-90 + sweep) * Math.PI / 180;
        // Position of the arc end on the ellipse, where the halo is centred.
        float ecx = arc.X + arc.Width / 2f + (float)Math.Cos(ea) * arc.Width / 2, ecy = arc.Y + arc.Height / 2f + (float)Math.Sin(ea) * arc.Height / 2;
        float pulse = (float)(0.5 + 0.5 * Math.Sin(_t * 4 + seed));
        using (var halo = new SolidBrush(Color.FromArgb((int)(60 + 90 * pulse), col)))
            g.FillEllipse(halo, ecx - thick, ecy - thick, thick * 2, thick * 2);
        using var lf = new Font("맑은 고딕", fontPt, FontStyle.Bold);
        TextRenderer.DrawText(g, label, lf, ring, Navy, C | TextFormatFlags.NoPadding);
    }

    /// <summary>"하드공간" 큰 타일: 도넛 + "여유"/큰 숫자/보조줄.</summary>
    void DrawDiskBig(Graphics g, Rectangle ca, DiskRow disk)
    {
        var (col, urgent) = DiskColor(disk);
        // Eased under the disk name, so the same key is shared with the chip layout and the value
        // keeps gliding if the layout switches.
        float used = Ease(disk.Name, disk.Total > 0 ? 1f - (float)disk.Free / disk.Total : 0);
        // Donut diameter is the row height minus 6, clamped to 34–56.
        int dh = Math.Clamp(ca.Height - S(6), S(34), S(56));
        var dr = new Rectangle(ca.X, ca.Y + (ca.Height - dh) / 2, dh, dh);
        DrawDonut(g, dr, used, col, 0, disk.Name, 8.5f);
        var right = Rectangle.FromLTRB(dr.Right + S(8), ca.Y, ca.Right, ca.Bottom);
        string sub = urgent ? "좁아요 - 눌러서 정리" : $"{GbText(disk.Total)} 중 {used * 100:0}% 사용";
        // Three lines ("여유" label, number, detail) fit only when the area is at least 54 tall.
        // Otherwise the label is folded into the number line.
        bool two = right.Height >= S(54);      // 줄이 낮은 판형에서는 보조줄을 접습니다(클리핑 방지)
        int lineH = right.Height / (two ? 3 : 2);
        int ly = right.Y;
        if (two)
        {
            using var f = new Font("맑은 고딕", 8);
            TextRenderer.DrawText(g, "여유", f, new Rectangle(right.X, ly, right.Width, lineH), Sub, L);
            ly += lineH;
        }
        using (var f = new Font("맑은 고딕", two ? 11 : 10.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, GbText(disk.Free) + (two ? "" : " 여유"), f, new Rectangle(right.X, ly, right.Width, lineH), col, L);
        using var sf = new Font("맑은 고딕", 8);
        TextRenderer.DrawText(g, sub, sf, new Rectangle(right.X, ly + lineH, right.Width, lineH), urgent ? Red : Sub, L);
    }

    void DrawDiskChip(Graphics g, Rectangle cell, DiskRow disk, int seed)
    {
        var (col, urgent) = DiskColor(disk);
        float used = Ease(disk.Name, disk.Total > 0 ? 1f - (float)disk.Free / disk.Total : 0);
        // Chip donuts are at most 42 units across. Below 36, the donut label and the free-space
        // text use smaller fonts.
        int dh = Math.Min(cell.Height - S(6), S(42));
        var dr = new Rectangle(cell.X, cell.Y + (cell.Height - dh) / 2, dh, dh);
        // The trailing colon is dropped from the volume name inside the small donut.
        DrawDonut(g, dr, used, col, seed, disk.Name.TrimEnd(':'), dh >= S(36) ? 8.5f : 7f);
        var right = Rectangle.FromLTRB(dr.Right + S(5), cell.Y, cell.Right - S(4), cell.Bottom);
        int h2 = right.Height / 2;
        using (var f = new Font("맑은 고딕", dh >= S(36) ? 10.5f : 9, FontStyle.Bold))
            TextRenderer.DrawText(g, GbText(disk.Free) + " 여유", f,
                new Rectangle(right.X, right.Y + S(1), right.Width, h2), col, L);
        using var sf = new Font("맑은 고딕", 7.5f);
        TextRenderer.DrawText(g, urgent ? "좁아요" : $"{used * 100:0}% 사용 · {GbText(disk.Total)}", sf,
            new Rectangle(right.X, right.Y + h2 - S(1), right.Width, h2), urgent ? Red : Sub, L);
    }

    /// <summary>
    /// Left side: the speed or state text and a one-line verdict. Right side: a latency chart. An
    /// optional row of vendor dots runs along the bottom.
    /// </summary>
    void DrawNetRow(Graphics g, Rectangle r)
    {
        // 왼쪽은 큰 속도 숫자와 한 줄 평가, 오른쪽은 응답 시간 추이 그래프(끊김은 빨간 점)
        bool lastDead = Pings.Count > 0 && Pings[^1] < 0;
        // The badge is red when the newest ping was lost and green otherwise, even before any ping
        // exists.
        var body = DrawRowFrame(g, r, "🌐", "인터넷", _hover == 2, 2,
            badge: lastDead ? Red : Green, sub: Isp);
        // Vendor dots appear only when there are vendors and the body is taller than 50. The body
        // is then shortened to sit above them.
        if (Vendors.Count > 0 && body.Height > S(50))
        {
            var strip = Rectangle.FromLTRB(r.X + S(10), body.Bottom - S(16), body.Right, body.Bottom);
            DrawVendorDots(g, strip);
            body = Rectangle.FromLTRB(body.Left, body.Top, body.Right, strip.Top - S(2));
        }
        // The most recent successful ping, or -1 if none succeeded. It is used for the caption
        // under the chart.
        int lastPing = -1;
        for (int i = Pings.Count - 1; i >= 0; i--) if (Pings[i] >= 0) { lastPing = Pings[i]; break; }
        bool deadNow = lastDead;
        string big; Color tone; string sub;
        // Priority: a lost newest ping, then an active measurement, then no result yet, then the
        // measured speed.
        if (deadNow) { big = "끊김"; tone = Red; sub = "인터넷 연결 확인"; }
        else if (NetMeasuring) { big = "재는 중" + new string('.', 1 + (int)(_t * 3) % 3); tone = Accent; sub = "잠시만요"; }
        else if (DownMbps < 0) { big = "—"; tone = Sub; sub = NetNote.Length > 0 ? NetNote : "곧 잽니다"; }
        else
        {
            // At or above 100, shown as a whole number; otherwise one decimal. At or above 50 is
            // green, at or above 15 amber, and anything lower red. For example, 32.4 shows "32.4"
            // in amber, and 120.6 shows "121" in green.
            big = DownMbps >= 100 ? $"{DownMbps:0}" : $"{DownMbps:0.0}";
            (tone, sub) = DownMbps >= 50 ? (Green, ("빠름 · 지도 받기 좋아요"))
                : DownMbps >= 15 ? (Amber, ("보통 · 큰 지도는 오래 걸려요"))
                : (Red, ("느림 · 받다가 멈출 수 있어요"));
        }
        // The text column is at most 150 units or half the body, whichever is smaller.
        int left = Math.Min(S(150), body.Width / 2), half = body.Height / 2;
        using (var f = new Font("맑은 고딕", 16, FontStyle.Bold))
        {
            var sz = TextRenderer.MeasureText(g, big, f, new Size(left, half), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, big, f, new Rectangle(body.X, body.Y, left, half + S(4)), tone,
                L | TextFormatFlags.NoPadding);
            // The "Mbps" unit is drawn only for a real reading, and only if the number leaves at
            // least 50 spare units.
            if (DownMbps >= 0 && !deadNow && !NetMeasuring && sz.Width + S(50) < left)
                using (var f2 = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
                    TextRenderer.DrawText(g, "Mbps", f2, new Rectangle(body.X + sz.Width + S(3), body.Y + S(4), S(50), half), Sub, L);
        }
        using (var f = new Font("맑은 고딕", 8))
            TextRenderer.DrawText(g, sub, f, new Rectangle(body.X, body.Y + half, left, half), Sub, L);
        // The chart fills the rest of the body, leaving 14 units at the bottom for the caption. It
        // is skipped when smaller than 40x10.
        var chart = Rectangle.FromLTRB(body.X + left + S(8), body.Y + S(2), body.Right, body.Bottom - S(14));
        if (chart.Width > S(40) && chart.Height > S(10))
        {
            using (var grid = new Pen(Color.FromArgb(238, 242, 247)))
                for (int i = 1; i <= 2; i++) g.DrawLine(grid, chart.X, chart.Y + chart.Height * i / 3, chart.Right, chart.Y + chart.Height * i / 3);
            if (Pings.Count > 1)
            {
                // The vertical scale is the largest ping, with a floor of 60 ms, plus 15%
                // headroom. For example, a 200 ms peak gives a 230 ms ceiling.
                int maxY = 60;
                foreach (var p in Pings) if (p > maxY) maxY = p;
                maxY = (int)(maxY * 1.15);
                int n = Pings.Count;
                var pts = new List<PointF>();
                for (int i = 0; i < n; i++)
                {
                    // Lost pings are plotted at the top of the scale and later marked with red
                    // dots.
                    int v = Pings[i] < 0 ? maxY : Pings[i];
                    // Points are right-aligned, one 39th of the width apart, so the newest always
                    // lands on the right edge. With n=10, i=9 gives (30+9)/39 = 1.
                    pts.Add(new PointF(chart.X + chart.Width * (40 - n + i) / 39f, chart.Bottom - 1 - (chart.Height - 2) * ((float)v / maxY)));
                }
                // The fill polygon is the line closed down to the chart bottom under the first and
                // last points.
                var area = new List<PointF>(pts) { new(pts[^1].X, chart.Bottom), new(pts[0].X, chart.Bottom) };
                using (var fill = new LinearGradientBrush(chart, Color.FromArgb(70, Accent), Color.FromArgb(0, Accent), 90f))
                    g.FillPolygon(fill, area.ToArray());
                using (var line = new Pen(Accent, S(1.8f)) { LineJoin = LineJoin.Round }) g.DrawLines(line, pts.ToArray());
                for (int i = 0; i < n; i++)
                    if (Pings[i] < 0) using (var d = new SolidBrush(Red)) g.FillEllipse(d, pts[i].X - S(3), pts[i].Y - S(3), S(6), S(6));
                // The newest point gets a pulsing accent glow and a white dot with an accent ring.
                var last = pts[^1];
                float s2 = (float)(0.5 + 0.5 * Math.Sin(_t * 6));
                using (var glow = new SolidBrush(Color.FromArgb((int)(90 * s2), Accent))) g.FillEllipse(glow, last.X - S(6), last.Y - S(6), S(12), S(12));
                g.FillEllipse(Brushes.White, last.X - S(3), last.Y - S(3), S(6), S(6));
                using (var ring = new Pen(Accent, S(2))) g.DrawEllipse(ring, last.X - S(3), last.Y - S(3), S(6), S(6));
            }
            using var f = new Font("맑은 고딕", 7.5f);
            TextRenderer.DrawText(g, lastPing >= 0 ? $"응답 {lastPing}ms · 3초마다" : "응답 재는 중",
                f, new Rectangle(chart.X, chart.Bottom, chart.Width, S(14)), Sub, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Ms &lt; 0 means the server could not be reached. DlMBps defaults to -1, meaning no download
    /// figure.
    /// </summary>
    public sealed record VendorStat(string Name, int Ms, string Bad, double DlMBps = -1);
    public List<VendorStat> Vendors { get; set; } = new();
    /// <summary>
    /// Draws one coloured dot and label per vendor, centred in the strip. It first picks the most
    /// verbose wording that fits.
    /// </summary>
    void DrawVendorDots(Graphics g, Rectangle r)
    {
        // An unreachable server gets the fixed "not connected" text. Otherwise a known download
        // rate is shown (whole number at 10 or above, else one optional decimal), and failing that
        // the latency in ms.
        static string Tail(VendorStat v, bool unit, string got)
            => v.Ms >= 0 ? (v.DlMBps >= 0 ? got + (v.DlMBps >= 10 ? $"{v.DlMBps:0}" : $"{v.DlMBps:0.#}") + (unit ? "MB/s" : "M")
                                          : v.Ms + (unit ? "ms" : "")) : "안 붙음";
        // 폭에 다 들어갈 때까지 라벨·단위·글씨·간격을 한 단계씩 줄여 갑니다
        var ladder = new[]
        {
            ("서버 응답", true, "받음 ", 7.5f, 8),
            ("서버 응답", false, "받음 ", 7.5f, 8),
            ("응답", false, "↓", 7.5f, 8),
            ("", false, "↓", 7.5f, 6),
            ("", false, "↓", 7f, 3),
        };
        // Rungs are tried from most verbose to most compact. The last rung is used even when it
        // still does not fit.
        var fit = ladder[^1];
        int labelW = 0, need = 0;
        foreach (var c in ladder)
        {
            fit = c;
            using var fb = new Font("맑은 고딕", c.Item4, FontStyle.Bold);
            using var fr = new Font("맑은 고딕", c.Item4);
            // The leading label's width includes an 8-unit gap. Rungs without a label reserve
            // nothing.
            labelW = c.Item1.Length == 0 ? 0 : TextRenderer.MeasureText(g, c.Item1, fr, Size.Empty, TextFormatFlags.NoPadding).Width + S(8);
            need = labelW;
            foreach (var v in Vendors)
                need += S(9) + TextRenderer.MeasureText(g, $"{v.Name} {Tail(v, c.Item2, c.Item3)}", fb, Size.Empty, TextFormatFlags.NoPadding).Width + S(c.Item5);
            if (need <= r.Width) break;
        }
        using var font = new Font("맑은 고딕", fit.Item4, FontStyle.Bold);
        using var lf = new Font("맑은 고딕", fit.Item4);
        TextFormatFlags L = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        // Centres the run. The last vendor's trailing spacing is subtracted from need, since it
        // sits at the end.
        int x = r.X + Math.Max(0, (r.Width - (need - S(fit.Item5))) / 2);
        if (fit.Item1.Length > 0)
        {
            TextRenderer.DrawText(g, fit.Item1, lf, new Rectangle(x, r.Y, labelW, r.Height), Sub, L);
            x += labelW;
        }
        for (int i = 0; i < Vendors.Count; i++)
        {
            var v = Vendors[i];
            // Unreachable is red, under 150 ms green, and anything slower amber.
            var c = v.Ms < 0 ? Red : v.Ms < 150 ? Green : Amber;
            var text = v.Name + " " + Tail(v, fit.Item2, fit.Item3);
            int tw = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding).Width;
            // Stops at the first vendor that would overflow the strip's right edge by more than 2
            // units. Later vendors are not drawn.
            if (x + S(9) + tw > r.Right + S(2)) return;
            float u = (float)((_t * 0.8 + i * 0.2) % 1);
            int dx = x + S(3), dy = r.Y + r.Height / 2;
            // Unreachable vendors get an expanding, fading red ring behind the dot.
            if (v.Ms < 0) using (var ring = new SolidBrush(Color.FromArgb((int)(130 * (1 - u)), Red))) g.FillEllipse(ring, dx - S(3 + 5 * u), dy - S(3 + 5 * u), S(6 + 10 * u), S(6 + 10 * u));
            using (var dot = new SolidBrush(c)) g.FillEllipse(dot, dx - S(3), dy - S(3), S(6), S(6));
            TextRenderer.DrawText(g, text, font, new Rectangle(x + S(9), r.Y, tw + S(2), r.Height), v.Ms < 0 ? Red : Sub, L);
            x += S(9) + tw + S(fit.Item5);
        }
    }

    /// <summary>
    /// -1 means not known yet, 0 means no reader slots found, and a positive value is the number of
    /// empty slots.
    /// </summary>
    public int EmptySlots { get; set; } = -1;
    public string CardLetter { get; set; } = "";
    public string CardSpeed { get; set; } = "";
    public Color CardSpeedColor { get; set; } = Color.Gray;
    public string PortLink { get; set; } = "";
    public double PortWrite { get; set; } = -1;
    public string PortDevice { get; set; } = "";
    public string PortProof { get; set; } = "";
    /// <summary>
    /// Has no hover state or action button, and its rectangle is not hit-tested.
    /// </summary>
    void DrawReaderRow(Graphics g, Rectangle r)
    {
        bool inserted = Card != CardState.None;
        // The badge is green with a card in, accent when empty slots are known, and absent
        // otherwise.
        var body = DrawRowFrame(g, r, "💾", "리더기", false, 0,
            badge: inserted ? Green : (EmptySlots > 0 ? Accent : null));
        int slotW = S(30), slotH = S(18), gap = S(10);
        // With a card, one bay is drawn. Otherwise one bay per empty slot, capped at 3, or 4 when
        // the body is wider than 360. A value of -1 clamps to 0 bays.
        int shown = inserted ? 1 : Math.Clamp(EmptySlots, 0, body.Width > S(360) ? 4 : 3);
        int sx = body.X, sy = body.Y + (body.Height - slotH) / 2;
        for (int i = 0; i < shown; i++)
        {
            var bay = new Rectangle(sx + i * (slotW + gap) + S(6), sy, slotW, slotH);
            // Each bay's outline ring expands and fades, offset a quarter cycle per bay.
            float u = (float)((_t * 0.9 + i * 0.25) % 1);
            using (var glow = UiStyle.RoundedRect(Rectangle.Inflate(bay, S(8 * u), S(6 * u)), S(7)))
            using (var p = new Pen(Color.FromArgb((int)(160 * (1 - u)), inserted ? Green : Accent), S(2))) g.DrawPath(p, glow);
            using (var bg = UiStyle.RoundedRect(bay, S(5)))
            using (var fill = new SolidBrush(Navy)) g.FillPath(fill, bg);
            if (inserted)
                using (var glow = new SolidBrush(Color.FromArgb(214, 170, 60))) g.FillRectangle(glow, bay.X + S(6), bay.Y - S(6), slotW - S(12), S(9));
            using (var line = new Pen(Color.FromArgb(10, 16, 30), S(2)))
                g.DrawLine(line, bay.X + S(6), bay.Y + slotH / 2, bay.Right - S(6), bay.Y + slotH / 2);
        }
        // The text starts after the drawn bays. With no bays it starts at the left edge of the
        // body.
        var right = Rectangle.FromLTRB(body.X + (shown > 0 ? shown * (slotW + gap) + S(12) : 0), body.Y, body.Right, body.Bottom);
        int half = right.Height / 2;
        string text; Color tone;
        // Precedence: card present, then empty slots, then no reader (0), then still checking
        // (-1).
        if (inserted) { text = CardLetter + " 꽂힘" + (CardTotal > 0 ? " · " + GbText(CardTotal) : ""); tone = Green; }
        else if (EmptySlots > 0) { text = $"빈 칸 {EmptySlots}개 · 카드를 기다리는 중" + new string('.', 1 + (int)(_t * 2) % 3); tone = Accent; }
        else if (EmptySlots == 0) { text = "리더기가 안 보여요 (내장 리더기는 카드를 꽂아야 보여요)"; tone = Amber; }
        else { text = "살펴보는 중…"; tone = Sub; }
        using (var f = new Font("맑은 고딕", 9, FontStyle.Bold))
            TextRenderer.DrawText(g, text, f, new Rectangle(right.X, right.Y, right.Width, half), tone, L);
        // Pill text shows a measuring animation, the host-supplied speed, or a prompt depending on
        // whether a card is in.
        string spd = CardSpeedMeasuring ? "메모리 속도 재는 중" + new string('.', 1 + (int)(_t * 3) % 3)
            : CardSpeed.Length > 0 ? CardSpeed
            : inserted ? "속도는 곧 잽니다" : "메모리를 꽂으면 속도를 잽니다";
        // The pill is gray while measuring or when there is no speed text yet. Otherwise it takes
        // the host's colour.
        var spdCol = CardSpeedMeasuring || CardSpeed.Length == 0 ? Color.FromArgb(160, 170, 185) : CardSpeedColor;
        using (var f = new Font("맑은 고딕", 8f, FontStyle.Bold))
        {
            var sz = TextRenderer.MeasureText(g, spd, f);
            // The pill fits its text plus 16 units but never exceeds the available width.
            int pw = Math.Min(right.Width, sz.Width + S(16));
            var pill = new Rectangle(right.X, right.Y + half + (half - S(20)) / 2, pw, S(20));
            using (var p = UiStyle.RoundedRect(pill, pill.Height / 2))
            using (var b = new SolidBrush(spdCol)) g.FillPath(b, p);
            TextRenderer.DrawText(g, spd, f, pill, Color.White, C);
        }
    }

    /// <summary>
    /// Paints the clickable hint strip, with the CPU and memory gauges on its right when there is
    /// room.
    /// </summary>
    void DrawHint(Graphics g, Rectangle r)
    {
        using (var bg = UiStyle.RoundedRect(r, r.Height / 2))
        using (var fill = new SolidBrush(_hover == 4 ? Color.FromArgb(226, 236, 250) : Color.FromArgb(236, 242, 250)))
            g.FillPath(fill, bg);
        // The chevron bounces up to 4 units with the absolute sine of the phase.
        int bump = (int)(Math.Abs(Math.Sin(_t * 3)) * S(4));
        using (var p = new Pen(Accent, S(2.5f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
        {
            int x = r.X + S(20), mid = r.Y + r.Height / 2 + S(4) - bump;
            g.DrawLines(p, new[] { new Point(x - S(6), mid), new Point(x, mid - S(7)), new Point(x + S(6), mid) });
        }
        // CPU·메모리 게이지 — 둘 다 눌러 관리해요.
        int gaugeW = 0;
        // Gauge rectangles are cleared each paint and are set only when both readings exist and
        // the strip is at least 420 wide.
        _memGauge = _cpuGauge = Rectangle.Empty;
        if (_cpu >= 0 && _mem >= 0 && r.Width >= S(420))
            using (var f = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
            {
                // Memory is drawn against the right edge, and CPU 12 units to its left. Each hit
                // rectangle is padded 4 units on both sides.
                int wm = DrawGauge(g, f, r.Right - S(10), r, "메모리", Ease("mem", _mem), _hover == 5);
                int wc = DrawGauge(g, f, r.Right - S(10) - wm - S(12), r, "CPU", Ease("cpu", _cpu), _hover == 6);
                _memGauge = new(r.Right - S(10) - wm - S(4), r.Y, wm + S(8), r.Height);
                _cpuGauge = new(r.Right - S(10) - wm - S(12) - wc - S(4), r.Y, wc + S(8), r.Height);
                // Reserves the gauges' combined width plus spacing, so the tip text stops before
                // them.
                gaugeW = wm + wc + S(22);
            }
        using var hf = new Font("맑은 고딕", 9, FontStyle.Bold);
        var textRect = new Rectangle(r.X + S(36), r.Y, r.Width - S(44) - gaugeW, r.Height);
        string tip = "모델을 찾으려면 위 검색 칸을 누르세요  ·  여기를 눌러도 목록이 열려요";
        // Falls back to the shorter sentence when the full tip is wider than the space left.
        if (TextRenderer.MeasureText(g, tip, hf).Width > textRect.Width)
            tip = "모델을 찾으려면 위 검색 칸을 누르세요";
        TextRenderer.DrawText(g, tip, hf, textRect, Accent, L);
    }

    // 우측 정렬: right 기준으로 라벨+원형으로 그림 — 텍스트 폭을 미리 재고 그 왼쪽에 게이지.
    // 호버하면 색 알약 배경으로 "눌러 관리할 영역"을 보여요.
    int DrawGauge(Graphics g, Font f, int right, Rectangle strip, string label, float pct, bool hover = false)
    {
        // Draws a ring and "label NN%" ending at `right` and returns the total width. The caller
        // uses it to place the next gauge and the hit rectangles.
        string s = $"{label} {pct:0}%";
        int tw = TextRenderer.MeasureText(g, s, f).Width;
        // Ring diameter is at most 18 units and shrinks to fit the strip height minus 8.
        int d = Math.Min(S(18), strip.Height - S(8));
        int total = d + S(4) + tw;
        int x = right - total, cy = strip.Y + strip.Height / 2;
        if (hover)       // 누를 수 있다는 사실을 색으로 전달
            using (var plate = UiStyle.RoundedRect(new Rectangle(x - S(4), strip.Y + S(2), total + S(8), strip.Height - S(4)), (strip.Height - S(4)) / 2))
            using (var fill = new SolidBrush(Color.FromArgb(206, 222, 244))) g.FillPath(fill, plate);
        // Under 60% is green, under 85% amber, and 85% or more red.
        var col = pct < 60 ? Green : pct < 85 ? Amber : Red;
        var ring = new Rectangle(x, cy - d / 2, d, d);
        using (var p = new Pen(Color.FromArgb(210, 222, 238), S(3.5f))) g.DrawEllipse(p, ring);
        using (var p = new Pen(col, S(3.5f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            if (pct > 0.5f) g.DrawArc(p, ring, -90, Math.Max(4, 360f * pct / 100));
        // At 85% or more, a pulsing halo surrounds the ring and the text turns red.
        if (pct >= 85)
        {
            float pulse = (float)(0.5 + 0.5 * Math.Sin(_t * 4));
            using var halo = new Pen(Color.FromArgb((int)(90 * pulse), col), S(2));
            g.DrawEllipse(halo, Rectangle.Inflate(ring, S(3), S(3)));
        }
        TextRenderer.DrawText(g, s, f, new Rectangle(x + d + S(4), strip.Y, tw + S(2), strip.Height), pct < 85 ? Navy : Red, L);
        // The returned width excludes the hover plate's 4-unit padding on each side.
        return total;
    }
}
