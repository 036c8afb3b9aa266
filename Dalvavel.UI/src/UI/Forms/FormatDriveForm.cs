/*
 * Implements a borderless dialog that lists usable removable drives, previews the top level of the
 * selected one, and formats it either quickly or by wiping all partitions to restore the full
 * capacity. LoadDrives fills _drives and the list box in the same order. Each selection change
 * runs UpdateContents, which fills the preview and may switch the file-system choice to exFAT. A
 * format button runs FormatSelectedAsync: it asks for confirmation, runs the DriveService call on
 * a worker thread, and sends stage and percent callbacks back to the UI thread with BeginInvoke.
 * Afterwards it restores the buttons, shows the result and reloads the drives, while a two-second
 * poll reloads when the drive set changes and no format is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

public class FormatDriveForm : Form
{
    private readonly DriveService _driveService;
    private readonly Action<string> _log;
    private readonly string? _preselectLetter;
    private readonly ListBox _lstDrives;
    private readonly ListView _lvContents;
    private readonly Label _lblContentsTitle;
    private readonly Button _btnFullFormat;
    private readonly Button _btnFormat;
    private readonly Button _btnCancel;
    private readonly Label _lblEmpty;
    /// <summary>
    /// Kept index-aligned with the list box items: DrawDriveItem, UpdateContents and
    /// FormatSelectedAsync all read it by the list's index, so both must always be rebuilt
    /// together.
    /// </summary>
    private List<DriveInfo> _drives = new();
    /// <summary>
    /// True from confirmation until the service call returns; it blocks a second format and stops
    /// the poll timer from rebuilding the list mid-format.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Physical disk size in bytes, keyed by the drive name as DriveInfo gives it (for example
    /// "E:\"); it is filled only when a positive size was read.
    /// </summary>
    private readonly Dictionary<string, long> _diskBytes = new();
    /// <summary>
    /// Assigned in the constructor; the null-forgiving initializer only satisfies nullable
    /// analysis.
    /// </summary>
    private RoundBar _progBar = null!;        // 진행은 막대로
    private Label _lblStage = null!;          // 현재 단계
    private Label _lblElapsed = null!;        // 경과 시간
    /// <summary>
    /// Ticks once a second while a format runs, to refresh the elapsed-time label from
    /// _formatStartUtc.
    /// </summary>
    private readonly System.Windows.Forms.Timer _elapsedTimer = new() { Interval = 1000 };
    /// <summary>
    /// Every two seconds the drive set is rescanned so a card inserted after the dialog opened
    /// appears without reopening it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new() { Interval = 2000 };
    /// <summary>
    /// Set by ShowProgress at the start of each format and read by the elapsed timer.
    /// </summary>
    private DateTime _formatStartUtc;
    private RadioButton _rbFat32 = null!;     // 썸네일 같은 파일 형식 선택(알약형)
    private RadioButton _rbExfat = null!;
    /// <summary>
    /// When true, UpdateContents forces exFAT on every selection, whatever the drive size.
    /// </summary>
    private readonly bool _preferExfat;       // 큰 카드(>32GB)는 exFAT 기본 — FAT32는 32GB 넘으면 못 만든다
    /// <summary>
    /// Falls back to FAT32 both when the exFAT pill is unchecked and before it exists.
    /// </summary>
    private string ChosenFileSystem => (_rbExfat != null && _rbExfat.Checked) ? "exFAT" : "FAT32";

    /// <summary>96dpi 기준 px를 현재 DPI로 — 고해상도(150/200%)에서 창·컨트롤이 콘텐츠보다 작게 그려지던 문제 수정.</summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>
    /// All sizes and positions go through S, so at 144 dpi the 780 by 540 client area becomes 1170
    /// by 810 pixels.
    /// </summary>
    public FormatDriveForm(DriveService driveService, Action<string> log, string? preselectLetter = null, bool preferExfat = false)
    {
        ButtonTelemetry.HookAll(this, "포맷");
        _driveService = driveService;
        _log = log;
        // Normalises the preselected drive to a bare letter, so both "E:\" and "E:" become "E" and
        // can be matched against trimmed drive names in LoadDrives.
        _preselectLetter = preselectLetter?.TrimEnd('\\', ':');
        _preferExfat = preferExfat;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        // 카드가 콘텐츠보다 작아 버튼·판별창이 잘리던 문제 — 콘텐츠에 맞춰 키웠다.
        ClientSize = new Size(S(780), S(540));
        UiStyle.ApplyCardChrome(this, "💾", "SD 카드 수동 포맷", hero: false, box: true);
        // 앱이 뭘 하는지 파악하기 쉽게 상단에 한 줄 — 제목줄 아래 hero 띠.
        var heroBand = UiStyle.FindCardBand(this);
        // The hero text is set only if a band was found; otherwise the card keeps its plain title.
        if (heroBand != null)
            UiStyle.MakeHeroBand(heroBand, "💾", "포맷하면 메모리의 모든 내용이 지워집니다 - 왼쪽에서 메모리를 고르세요", UiStyle.HeroApp.Item1, UiStyle.HeroApp.Item2);
        UiStyle.PlaceHeroClose(this);

        Controls.Add(new Label { Text = "이동식 메모리", Font = new System.Drawing.Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(70, 80, 95),
            Location = new Point(S(30), S(88)), AutoSize = true, BackColor = Color.White });

        // 드라이브 목록(왼쪽) — 라운드 카드 + 커스텀 항목 렌더(보이는 대로 = 포맷됨).
        _lstDrives = new ListBox
        {
            Location = new Point(S(30), S(114)), Size = new Size(S(260), S(330)),
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = S(74), IntegralHeight = false,
            Font = new System.Drawing.Font("맑은 고딕", 10f)
        };
        _lstDrives.DrawItem += DrawDriveItem;
        _lstDrives.SelectedIndexChanged += (_, _) => UpdateContents();
        Controls.Add(UiStyle.RoundCard(_lstDrives, 10));

        // 메모리 내용(오른쪽)
        _lblContentsTitle = new Label { Text = "메모리 내용", Font = new System.Drawing.Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(70, 80, 95),
            Location = new Point(S(310), S(88)), AutoSize = true, BackColor = Color.White };
        Controls.Add(_lblContentsTitle);
        _lvContents = new ListView
        {
            Location = new Point(S(310), S(114)), Size = new Size(S(440), S(330)),
            View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Font = new System.Drawing.Font("맑은 고딕", 9.5f)
        };
        _lvContents.Columns.Add("이름", S(270));
        _lvContents.Columns.Add("종류", S(70));
        _lvContents.Columns.Add("크기", S(80), HorizontalAlignment.Right);
        Controls.Add(UiStyle.RoundCard(_lvContents, 10));

        _lblEmpty = new Label
        {
            Text = "메모리가 없습니다", Font = new System.Drawing.Font("맑은 고딕", 10f), ForeColor = Color.FromArgb(160, 165, 175),
            AutoSize = true, BackColor = Color.White, Visible = false
        };
        Controls.Add(_lblEmpty);
        // Centres the label over the drive list after AutoSize has measured it: at 96 dpi with a
        // width of 110 it lands at 30 + (260 - 110) / 2 = 105.
        _lblEmpty.Location = new Point(S(30) + (S(260) - _lblEmpty.PreferredWidth) / 2, S(268));
        _lblEmpty.BringToFront();

        // 용량 복구 포맷 — 블랙박스 등이 숨은 파티션을 만들어 둔 카드에서 쓰인다.
        _btnFullFormat = UiStyle.MakeCardButton("🧰  용량 복구 포맷", new Point(S(238), S(468)), new Size(S(180), S(50)), UiStyle.Danger);
        // FormatSelectedAsync catches the service's exceptions itself, so the async void handler
        // only ever awaits.
        _btnFullFormat.Click += async (_, _) => { await FormatSelectedAsync(fullRestore: true); };

        _btnFormat = UiStyle.MakeCardButton("💾  포맷 시작", new Point(S(430), S(468)), new Size(S(180), S(50)), UiStyle.Danger);
        _btnFormat.Click += async (_, _) => { await FormatSelectedAsync(fullRestore: false); };

        _btnCancel = UiStyle.MakeCardButton("닫  기", new Point(S(622), S(468)), new Size(S(128), S(50)), UiStyle.CancelGray);
        _btnCancel.Click += (_, _) => Close();

        Controls.Add(_btnFullFormat);
        Controls.Add(_btnFormat);
        Controls.Add(_btnCancel);

        // 파일 형식 선택(썸네일과 같은 방식) — 현대 순정 4세대 이하/내비는 FAT32,
        // 5세대·일부 네비(내비스루·3단 디지털룸밀러 기기 등)는 exFAT (2026-07 현대 기준).
        _rbFat32 = MakeFsPill("FAT32", "대부분 내비", new Point(S(30), S(477)), on: true);
        _rbExfat = MakeFsPill("exFAT", "현대 5W·고급형", new Point(S(118), S(477)), on: false);
        var fsTip = new ToolTip();
        fsTip.SetToolTip(_rbExfat, "현대·기아 순정 표준형 5W세대, 고급형 5세대·6세대는 exFAT 로 포맷합니다(현대 안내).");
        fsTip.SetToolTip(_rbFat32, "대부분의 내비게이션(지니·아이나비·아틀란·순정 4·5세대 등)은 FAT32 입니다.");
        Controls.Add(_rbFat32);
        Controls.Add(_rbExfat);

        // 진행 표시(단계 글자+경과시간+막대) — 지겹지 않도록, Dalvavel 브랜드색, 이모지 없음.
        _lblStage = new Label { Location = new Point(S(30), S(432)), AutoSize = true, Visible = false,
            Font = new System.Drawing.Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.Transparent };
        Controls.Add(_lblStage);
        _lblElapsed = new Label { Location = new Point(S(640), S(434)), AutoSize = true, Visible = false,
            Font = new System.Drawing.Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.Transparent };
        Controls.Add(_lblElapsed);
        // Starts as a marquee and switches to a block bar only when the service reports its first
        // percentage.
        _progBar = new RoundBar { Location = new Point(S(30), S(456)), Size = new Size(S(720), S(12)), Style = ProgressBarStyle.Marquee, Visible = false };
        Controls.Add(_progBar);
        _progBar.BringToFront();
        _elapsedTimer.Tick += (_, _) =>
        {
            if (_lblElapsed == null) return;
            var t = DateTime.UtcNow - _formatStartUtc;
            // Minutes are not wrapped into hours: 125 seconds shows "2:05" and 75 minutes shows
            // "75:00".
            _lblElapsed.Text = $"{(int)t.TotalMinutes}:{t.Seconds:D2} 경과";
        };

        // Must run after every control above exists, because it sets the buttons, the empty label
        // and, through the selection handler, the contents view and file-system pills.
        LoadDrives();

        // 메모리를 넣은 직후 팝업이 열면 그 메모리가 안 보였던 버그 — 2초마다 드라이브를 다시 읽어 갱신한다.
        _pollTimer.Tick += (_, _) =>
        {
            // While a format runs, the list is left as it is so the selected index still points at
            // the drive being formatted.
            if (_working) return;
            try
            {
                // Compares ordered name lists, so the list is reloaded (and the selection reset)
                // only when a drive was added or removed or the order changed, not on every tick;
                // errors while querying drives are ignored until the next tick.
                var now = System.IO.DriveInfo.GetDrives().Where(DriveService.IsUsableRemovable).Select(d => d.Name).ToList();
                var cur = _drives.Select(d => d.Name).ToList();
                if (!now.SequenceEqual(cur)) LoadDrives();
            }
            catch { }
        };
        _pollTimer.Start();
    }

    /// <summary>썸네일과 같은 둥근 알약 선택 버튼.</summary>
    private RadioButton MakeFsPill(string fs, string note, Point at, bool on)
    {
        // Button appearance lets the radio pills behave as a group of toggles, and the Paint
        // handler below replaces the standard drawing.
        var rb = new RadioButton
        {
            Appearance = Appearance.Button, Checked = on, Location = at, Size = new Size(S(82), S(32)),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = Color.White, Text = ""
        };
        rb.FlatAppearance.BorderSize = 0;
        rb.FlatAppearance.CheckedBackColor = Color.White;
        rb.FlatAppearance.MouseOverBackColor = Color.White;
        rb.FlatAppearance.MouseDownBackColor = Color.White;
        // Clears to white and draws a filled rounded pill, accent-coloured with a check mark when
        // selected and pale grey otherwise.
        rb.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            // Inset by one pixel and shrunk by three so the 1.2-pixel border stays inside the
            // control instead of being clipped at the edges.
            using var path = UiStyle.RoundedRect(new Rectangle(1, 1, rb.Width - 3, rb.Height - 3), S(15));
            using (var fill = new SolidBrush(rb.Checked ? UiStyle.Accent : Color.FromArgb(244, 247, 251)))
                g.FillPath(fill, path);
            using (var pen = new Pen(rb.Checked ? UiStyle.Accent : Color.FromArgb(214, 222, 234), 1.2f))
                g.DrawPath(pen, path);
            var fg = rb.Checked ? Color.White : Color.FromArgb(40, 50, 66);
            var noteColor = rb.Checked ? Color.FromArgb(220, 235, 255) : Color.FromArgb(120, 130, 145);
            using var f1 = new System.Drawing.Font("맑은 고딕", 9.5f, FontStyle.Bold);
            TextRenderer.DrawText(g, (rb.Checked ? "✓ " : "") + fs, f1, new Rectangle(0, 0, rb.Width, rb.Height), fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        // Checking one pill unchecks the other, and both raise CheckedChanged, so both repaint in
        // their new state.
        rb.CheckedChanged += (_, _) => rb.Invalidate();
        return rb;
    }

    protected override void Dispose(bool disposing)
    {
        // The timers are fields and not child controls, so they are stopped and released here;
        // their handlers would otherwise keep touching this form's labels.
        if (disposing) { _pollTimer.Dispose(); _elapsedTimer.Dispose(); }
        base.Dispose(disposing);
    }

    private void LoadDrives()
    {
        // Rebuilds the drive snapshot first, because the list items, the drawing and the
        // physical-size lookup all index into it.
        _drives = DriveInfo.GetDrives().Where(DriveService.IsUsableRemovable).ToList();

        // 실제 드라이브 용량(360GB) 산출 — DriveInfo는 슬롯/파일시스템 한도(~118GB)의 절반밖에 못 읽는다(X7 270 실측).
        _diskBytes.Clear();
        foreach (var d in _drives)
        {
            try
            {
                var info = DriveService.GetPhysicalDiskOf(d.Name);
                // A failure or a zero size just leaves the drive out of _diskBytes, which hides
                // the real-capacity hint and the note in the confirm dialog.
                if (info != null && info.SizeBytes > 0) _diskBytes[d.Name] = info.SizeBytes;
            }
            catch { }
        }

        // BeginUpdate and EndUpdate stop the owner-drawn list from repainting once per added item.
        _lstDrives.BeginUpdate();
        _lstDrives.Items.Clear();
        foreach (var d in _drives)
            _lstDrives.Items.Add(d.Name);
        _lstDrives.EndUpdate();

        // With no drives, both format buttons are disabled and the placeholder label covers the
        // empty list.
        bool any = _drives.Count > 0;
        _lblEmpty.Visible = !any;
        _btnFormat.Enabled = any;
        _btnFullFormat.Enabled = any;

        if (any)
        {
            // Selects the drive whose trimmed name matches the preselected letter, ignoring case,
            // and falls back to the first drive when it is absent.
            int sel = _preselectLetter == null ? -1 : _drives.FindIndex(
                d => d.Name.TrimEnd('\\', ':').Equals(_preselectLetter, StringComparison.OrdinalIgnoreCase));
            _lstDrives.SelectedIndex = sel >= 0 ? sel : 0;
        }
        else
        {
            // With drives present, setting SelectedIndex reaches UpdateContents through the
            // selection handler; with none, it is called directly so the preview title and rows
            // are reset.
            UpdateContents();
        }
    }

    // 드라이브 항목 — 라운드 라벨·용량 진행바 (보이는 대로 = 포맷됨).
    private void DrawDriveItem(object? sender, DrawItemEventArgs e)
    {
        // Guards against paints for indices that no longer exist in _drives, such as during a
        // reload.
        if (e.Index < 0 || e.Index >= _drives.Count) return;
        var d = _drives[e.Index];
        bool sel = (e.State & DrawItemState.Selected) != 0;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Each item is cleared to white first because the owner-drawn list does not erase the
        // previous selection highlight.
        using (var bg = new SolidBrush(Color.White)) g.FillRectangle(bg, e.Bounds);
        if (sel)
        {
            var r = new Rectangle(e.Bounds.X + S(3), e.Bounds.Y + S(3), e.Bounds.Width - S(7), e.Bounds.Height - S(7));
            using (var path = UiStyle.RoundedRect(r, S(10)))
            {
                using (var b = new SolidBrush(Color.FromArgb(232, 242, 253))) g.FillPath(b, path);
                using (var p = new Pen(UiStyle.Accent, S(2))) g.DrawPath(p, path);
            }
        }

        // 라벨 아이콘(정적 이모지 금지 → 라벨 도형)
        var ic = new Rectangle(e.Bounds.X + S(12), e.Bounds.Y + S(14), S(30), S(40));
        using (var icon = new GraphicsPath())
        {
            int fold = S(9);
            // Builds a card-shaped icon: a rectangle whose top-left corner is cut diagonally by
            // fold pixels.
            icon.AddPolygon(new[]
            {
                new Point(ic.X + fold, ic.Y), new Point(ic.Right, ic.Y),
                new Point(ic.Right, ic.Bottom), new Point(ic.X, ic.Bottom), new Point(ic.X, ic.Y + fold)
            });
            using (var ib = new SolidBrush(sel ? UiStyle.Accent : Color.FromArgb(120, 134, 158))) g.FillPath(ib, icon);
            using var hole = new SolidBrush(Color.FromArgb(235, 240, 248));
            // Four small contact slots placed 5 scaled pixels apart along the top edge of the
            // icon.
            for (int i = 0; i < 4; i++) g.FillRectangle(hole, ic.X + fold + S(1) + i * S(5), ic.Y + S(3), S(3), S(7));
        }

        // Sizes are in binary gigabytes; total stays 0 when the drive cannot be read, which later
        // skips the hidden-partition hint and the usage bar.
        double total = 0, free = 0;
        string head, cap;
        try
        {
            total = d.TotalSize / 1024.0 / 1024 / 1024;
            free = d.TotalFreeSpace / 1024.0 / 1024 / 1024;
            string vol = d.VolumeLabel;
            head = $"{d.Name.TrimEnd('\\')}  " + (string.IsNullOrWhiteSpace(vol) ? "이동식 디스크" : vol);
            cap = $"{total - free:0.0}GB 사용 / 총 {total:0.0}GB";
        }
        catch
        {
            // A drive that is not ready throws on its size or label, so only the letter is drawn
            // and the capacity line is empty.
            head = d.Name.TrimEnd('\\');
            cap = "";
        }
        using (var f1 = new System.Drawing.Font("맑은 고딕", 10.5f, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, head, f1, new Point(e.Bounds.X + S(52), e.Bounds.Y + S(10)), Color.FromArgb(40, 45, 55));

            // 파일 형식 흔적(exFAT/FAT32) — 보이는 대로 = 실제 상태, 조작 대상 아닌 정적 태그.
            string fsName = "";
            // The file-system tag is drawn only when the format can be read; exFAT gets an orange
            // tag and anything else a blue one.
            try { fsName = d.DriveFormat ?? ""; } catch { }
            if (fsName.Length > 0)
            {
                int textW = TextRenderer.MeasureText(g, head, f1).Width;
                using var fFs = new System.Drawing.Font("맑은 고딕", 7.5f, FontStyle.Bold);
                var sz = TextRenderer.MeasureText(g, fsName, fFs);
                // The tag starts just after the measured header text, so it follows labels of any
                // length.
                var tagRect = new Rectangle(e.Bounds.X + S(52) + textW + S(4), e.Bounds.Y + S(12), sz.Width + S(6), S(18));
                bool exfat = fsName.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
                using (var tagPath = UiStyle.RoundedRect(tagRect, S(9)))
                {
                    using (var tagBrush = new SolidBrush(exfat ? Color.FromArgb(255, 238, 220) : Color.FromArgb(226, 238, 252)))
                        g.FillPath(tagBrush, tagPath);
                    TextRenderer.DrawText(g, fsName, fFs, tagRect,
                        exfat ? Color.FromArgb(214, 110, 20) : UiStyle.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
        using var f2 = new System.Drawing.Font("맑은 고딕", 9f);
        TextRenderer.DrawText(g, cap, f2, new Point(e.Bounds.X + S(52), e.Bounds.Y + S(32)), Color.FromArgb(120, 130, 145));

        // 파티션 구조(블랙박스 등이 남긴 숨은 영역)로 카드가 실제보다 작게 잡힌 경우 — 모르고 조각조각 포맷하면 엉킨다.
        if (_diskBytes.TryGetValue(d.Name, out long physBytes) && total > 0
            && total * 1024.0 * 1024 * 1024 < physBytes * 0.8)
        {
            // Reached only when the visible volume is under 80 percent of the physical disk: 118
            // GB visible on a 360 GB disk gives 118 < 288, so the real size is drawn right after
            // the measured capacity text.
            int capW = TextRenderer.MeasureText(g, cap, f2).Width;
            using var f3 = new System.Drawing.Font("맑은 고딕", 9f, FontStyle.Bold);
            TextRenderer.DrawText(g, $"  실물 {physBytes / 1024.0 / 1024 / 1024:0.0}GB", f3, new Point(e.Bounds.X + S(52) + capW, e.Bounds.Y + S(32)),
                Color.FromArgb(214, 120, 20));
        }

        // 용량 진행바
        if (total > 0)
        {
            int barX = e.Bounds.X + S(52), barY = e.Bounds.Y + S(54), barW = e.Bounds.Width - S(70), barH = S(8);
            var bar = new Rectangle(barX, barY, barW, barH);
            using (var tb = new SolidBrush(Color.FromArgb(232, 236, 242))) g.FillRectangle(tb, bar);
            // Used fraction clamped to 1; with 3 GB used of 4 GB on a 190-pixel bar the fill is
            // 142 pixels.
            int fill = (int)(bar.Width * Math.Min(1, (total - free) / total));
            using (var fb = new SolidBrush(UiStyle.Accent)) g.FillRectangle(fb, new Rectangle(bar.X, bar.Y, fill, bar.Height));
        }

        // 하단 구분선
        using var sep = new Pen(Color.FromArgb(238, 241, 246));
        // A separator on the bottom pixel row, inset 4 pixels from each side, divides adjacent
        // items.
        g.DrawLine(sep, e.Bounds.X + 4, e.Bounds.Bottom - 1, e.Bounds.Right - 4, e.Bounds.Bottom - 1);
    }

    /// <summary>
    /// Shows only the top level of the selected drive, folders first and then files.
    /// </summary>
    private void UpdateContents()
    {
        _lvContents.BeginUpdate();
        _lvContents.Items.Clear();

        int idx = _lstDrives.SelectedIndex;
        // With no valid selection, the title is reset and the view is left empty.
        if (idx < 0 || idx >= _drives.Count)
        {
            _lblContentsTitle.Text = "메모리 내용";
            _lvContents.EndUpdate();
            return;
        }

        var d = _drives[idx];
        _lblContentsTitle.Text = "메모리 내용  (" + d.Name.TrimEnd('\\') + ")";

        // 큰 메모리(>32GB/64GB/128GB)는 exFAT가 기본 — FAT32는 32GB 넘으면 포맷 자체가 안 된다(Windows 제한).
        try
        {
            // This only ever switches to exFAT; when a smaller drive is selected later, a choice
            // already on exFAT stays there. A 64 GB card (about 68.7 billion bytes) exceeds the
            // 34,359,738,368-byte limit and selects exFAT.
            if (_preferExfat || d.TotalSize > 32L * 1024 * 1024 * 1024)
                if (_rbExfat != null) _rbExfat.Checked = true;
        }
        catch { }

        try
        {
            // Each listing is sorted by its full path, so the folders come out in name order.
            foreach (var dir in Directory.EnumerateDirectories(d.Name).OrderBy(x => x))
            {
                var item = new ListViewItem("📁 " + Path.GetFileName(dir));
                item.SubItems.Add("폴더");
                item.SubItems.Add("");
                _lvContents.Items.Add(item);
            }
            foreach (var file in Directory.EnumerateFiles(d.Name).OrderBy(x => x))
            {
                var fi = new FileInfo(file);
                var item = new ListViewItem("📄 " + fi.Name);
                item.SubItems.Add("파일");
                item.SubItems.Add(FormatSize(fi.Length));
                _lvContents.Items.Add(item);
            }
            // An empty root gets one placeholder row so the view is not blank.
            if (_lvContents.Items.Count == 0)
            {
                var empty = new ListViewItem("(빈 메모리)");
                empty.SubItems.Add("");
                empty.SubItems.Add("");
                _lvContents.Items.Add(empty);
            }
        }
        catch (Exception ex)
        {
            // A drive that cannot be listed gets one error row carrying the exception message,
            // after any rows already added before the failure.
            var err = new ListViewItem("(내용을 읽을 수 없음: " + ex.Message + ")");
            _lvContents.Items.Add(err);
        }

        _lvContents.EndUpdate();
    }

    /// <summary>
    /// Uses binary units with one decimal: 1536 gives "1.5KB" and 5,368,709,120 gives "5.0GB";
    /// anything under 1024 is shown as whole bytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / 1024.0 / 1024 / 1024:0.0}GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / 1024.0 / 1024:0.0}MB";
        if (bytes >= 1024L)
            return $"{bytes / 1024.0:0.0}KB";
        return $"{bytes}B";
    }

    /// <summary>
    /// The fullRestore flag chooses between the service's full-capacity restore and a quick format
    /// in the chosen file system.
    /// </summary>
    private async Task FormatSelectedAsync(bool fullRestore)
    {
        // Ignores repeated clicks while a format is in progress.
        if (_working) return;
        int idx = _lstDrives.SelectedIndex;
        if (idx < 0 || idx >= _drives.Count) return;

        var drive = _drives[idx];
        string letter = drive.Name.TrimEnd('\\', ':');

        // Nothing changes unless the user confirms in the dialog.
        if (!ShowFormatConfirm(drive, fullRestore)) return;

        // Remembers which button was pressed and its caption so the caption can be restored
        // afterwards.
        var btn = fullRestore ? _btnFullFormat : _btnFormat;
        string btnText = btn.Text;
        _working = true;
        // The close button is disabled too, so the dialog stays open for the whole operation.
        _btnFormat.Enabled = false; _btnFullFormat.Enabled = false; _btnCancel.Enabled = false;
        btn.Text = fullRestore ? "복구 중..." : "포맷 중...";
        _log(fullRestore ? $"[용량복구 시작] {letter}: (파티션 전부 삭제 후 전체 포맷)" : $"[포맷 시작] {letter}: (빠른 포맷)");
        ShowProgress(fullRestore ? "메모리를 비우는 중" : "포맷 준비 중");

        // The service calls this from the worker thread; BeginInvoke moves the label update onto
        // the UI thread, and errors from a closing form are ignored.
        Action<string> onStage = txt => { try { if (IsDisposed || _lblStage == null) return; BeginInvoke(new Action(() => { if (_lblStage != null) _lblStage.Text = txt; })); } catch { } };
        // The first reported percentage turns the marquee into a determinate bar.
        Action<int> onPercent = p => { try { if (IsDisposed || _progBar == null) return; BeginInvoke(new Action(() => { if (_progBar != null) { _progBar.Style = ProgressBarStyle.Blocks; _progBar.Value = p; } })); } catch { } };

        bool ok = false;
        // Read on the UI thread before Task.Run so the worker never touches the radio buttons.
        var fs = ChosenFileSystem;
        if (!fullRestore) _log($"[포맷] 파일 형식 {fs}");
        try
        {
            // UI 스레드에서 동기로 돌리면 메시지 펌프가 멈춰 이 창이 정지하고
            // 콜백의 BeginInvoke까지 막혀 데드락 — Task.Run 안에서 돌린다.
            ok = await Task.Run(() => fullRestore
                ? _driveService.RestoreFullCapacityFormat(letter + ":", _log, onStage, onPercent)
                : _driveService.FormatDrive(letter + ":", _log, onStage, onPercent, fs));
        }
        catch (Exception ex) { _log($"[포맷 오류] {ex.Message}"); }
        // When the form was closed during the format, its controls are gone, so no cleanup, notice
        // or reload happens.
        if (IsDisposed) return;   // 포맷 중 창을 닫으면 btn 등이 폐기됨 — 건드리지 않음
        HideProgress();
        _working = false;
        _btnFormat.Enabled = true; _btnFullFormat.Enabled = true; _btnCancel.Enabled = true;
        btn.Text = btnText;

        // ok stays false both when the service returns false and when it throws, since the
        // exception is only logged.
        if (ok)
        {
            string sizeInfo = "";
            try
            {
                // A fresh DriveInfo is queried so the success message shows the size after
                // formatting; any failure just omits that line.
                var refreshed = new System.IO.DriveInfo(letter + ":\\");
                if (refreshed.IsReady) sizeInfo = $"\n사용 가능 용량: {refreshed.TotalSize / 1024.0 / 1024 / 1024:0.0}GB";
            }
            catch { }
            _log($"[포맷 성공] {letter}: 드라이브 포맷이 완료되었습니다.");
            // Passes only the drive letter character, for example 'E' from "E".
            FormatFailNotice.NoteSuccess(letter[0]);
            SettingsForm.ShowInfoCard(this, "✅  포맷 완료",
                $"{letter}: 메모리 포맷이 완료되었습니다.{sizeInfo}", UiStyle.Success);
        }
        else
        {
            _log($"[포맷 실패] {letter}: 포맷 수행에 실패했습니다.");
            // The failure notice also receives whether a full restore was attempted.
            FormatFailNotice.Show(this, letter[0], fullRestore, _log);
        }

        // Reloads so the list shows the new label, file system and capacity.
        LoadDrives();
    }

    /// <summary>
    /// Resets the start time and shows the stage, elapsed time and marquee bar in front of the
    /// other controls.
    /// </summary>
    private void ShowProgress(string firstStage)
    {
        _formatStartUtc = DateTime.UtcNow;
        // Value is reset to 0 so a previous run's block position is not shown again.
        if (_progBar != null) { _progBar.Style = ProgressBarStyle.Marquee; _progBar.Value = 0; _progBar.Visible = true; _progBar.BringToFront(); }
        if (_lblStage != null) { _lblStage.Text = firstStage; _lblStage.Visible = true; _lblStage.BringToFront(); }
        if (_lblElapsed != null) { _lblElapsed.Text = "0:00 경과"; _lblElapsed.Visible = true; _lblElapsed.BringToFront(); }
        _elapsedTimer.Start();
    }

    /// <summary>
    /// Stops the elapsed timer before hiding its label so no tick updates a hidden label.
    /// </summary>
    private void HideProgress()
    {
        _elapsedTimer.Stop();
        if (_progBar != null) _progBar.Visible = false;
        if (_lblStage != null) _lblStage.Visible = false;
        if (_lblElapsed != null) _lblElapsed.Visible = false;
    }

    /// <summary>포맷 확인창 — 드라이브 문자·볼륨 이름·장치명(과 용량 복구 시 실물 용량)을 요약해 보여준다.</summary>
    private bool ShowFormatConfirm(DriveInfo d, bool fullRestore)
    {
        // The label read may throw on a drive that is not ready; it then stays empty and is shown
        // as the generic name.
        string label = ""; try { label = d.VolumeLabel; } catch { }

        // The backing kind selects the device line: a USB device shows its model or a generic
        // name, and no device reads as a cloud drive.
        var backing = DriveService.GetBacking(d.Name, out string model);
        string deviceLine = backing switch
        {
            DriveBacking.Usb => "장치 : " + (model.Length > 0 ? model : "이름 없는 저장 장치"),
            DriveBacking.NoDevice => "장치 : 없음 — 클라우드 드라이브로 보입니다",
            _ => "장치 : 확인하지 못했습니다",
        };

        string target = $"[{d.Name.TrimEnd('\\')}] ({(string.IsNullOrWhiteSpace(label) ? "이동식 디스크" : label)})";

        // A quick format is confirmed without the physical-size note.
        if (!fullRestore)
        {
            return UiStyle.ShowConfirm(this, "⚠  포맷 경고", UiStyle.Danger,
                $"정말로 {target} 를 {ChosenFileSystem} 로 빠른 포맷할까요?\n" +
                $"{deviceLine}\n\n" +
                "메모리의 모든 데이터가 삭제되며 되돌릴 수 없습니다!",
                "💾  포맷 진행", UiStyle.Danger, "취  소");
        }

        // The note appears only when a physical size was recorded in LoadDrives; otherwise the
        // restore dialog goes straight to the warning.
        string realNote = "";
        try
        {
            double shownGb = d.TotalSize / 1024.0 / 1024 / 1024;
            if (_diskBytes.TryGetValue(d.Name, out long realBytes) && realBytes > 0)
                realNote = $"지금 {shownGb:0.0}GB 로 보이는 카드의 실물 용량은 {realBytes / 1024.0 / 1024 / 1024:0.0}GB 입니다.\n";
        }
        catch { }

        // 버튼 이름은 눌리는 액션 그대로
        return UiStyle.ShowConfirm(this, "🧰  용량 복구 포맷", UiStyle.Danger,
            $"정말로 {target} 를 용량 복구 포맷할까요?\n" +
            $"{deviceLine}\n" +
            realNote +
            "\n블랙박스 등이 만들어 둔 숨은 파티션까지 전부 지우고\n" +
            "카드 전체 용량 하나로 다시 포맷합니다.\n" +
            "메모리의 모든 데이터가 삭제되며 되돌릴 수 없습니다!",
            "🧰  복구 진행", UiStyle.Danger, "취  소");
    }
}
