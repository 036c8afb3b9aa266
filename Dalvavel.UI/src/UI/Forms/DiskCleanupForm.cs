/*
 * Builds the borderless disk cleanup window with a drive gauge, five empty-folder buttons, drive
 * and size pickers, scan and advise buttons, and a result grid. Each button is tied to a hidden
 * folder label and a SizeBar. Controls are placed at a fixed 860 by 620 design size scaled by S(),
 * and Relayout moves them by hand as the window grows, adding a platter drawing and recycle bin
 * panel when wide enough. On Shown it reads the drives, measures the temp and vendor folders
 * together, then starts an advise run; a 40 ms timer animates and refreshes the buttons. The
 * window sits over the main form's menu body and logs its work when closed.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms
{
    /// <summary>내 컴퓨터 디스크 정리 — 드라이브별 용량, 임시파일 청소, 큰 파일을 휴지통으로(되살릴 수 있게).</summary>
    public partial class DiskCleanupForm : Form
    {
        /// <summary>
        /// Every cleanup and delete writes a line here; the bin panel's log also goes through it.
        /// </summary>
        readonly Action<string> _log;
        readonly Label _lblDisk, _lblJunk, _lblScan, _lblInavi, _lblOem, _lblBus, _lblMine, _lblRowInfo;
        readonly ComboBox _cmbDrive, _cmbSize;
        readonly DataGridView _grid;
        readonly Button _btnScan, _btnDelete, _btnCheckAll, _btnAdvise;
        readonly HintBubble _guide;
        readonly AdviseGuideArt _guideArt;
        readonly Button _btnGuide;
        int _jobSeq;            // 진행 식별자 — 끊긴 작업의 늦은 결과가 새 작업 화면에 끼어들지 않게
        bool _guideShown;
        readonly string _openedFrom;   // 어느 화면·버튼에서 열렸나: 로그·기록의 '여기서 왜 보나'
        // 비우기 단추에 마우스를 올리면 이 줄에 그 단추가 비우는 폴더가 나온다.
        const string RowInfoIdle = "비우기 단추에 마우스를 올리면 그 폴더가 어디인지 보여 줍니다.";
        readonly CleanButton _btnClean, _btnInavi, _btnOem;
        readonly CleanButton _btnBus, _btnMine;
        readonly Label _lblTotal;
        readonly DiskPlatterArt _art;
        /// <summary>
        /// Height the layout needs; PinToOwnerTab turns on scrolling when the space it is given is
        /// shorter.
        /// </summary>
        int _needH;
        readonly RecycleBinArt _bin;
        /// <summary>
        /// Counts animation ticks so the recycle bin panel refreshes only every 125th tick.
        /// </summary>
        int _binTick;
        /// <summary>
        /// Non-null only while a scan or advise is running; the job methods and StopJobAsync use it
        /// as the running flag.
        /// </summary>
        CancellationTokenSource? _scanCts;
        readonly DiskGaugeStrip _gauge;
        /// <summary>
        /// Scales design pixels by DPI: at 144 DPI, S(100) = 150.
        /// </summary>
        int S(int v) => (int)(v * this.CurrentDpi / 96f);
        /// <summary>
        /// One bar per folder row plus the scan progress bar; only the five row bars go into
        /// _barOf.
        /// </summary>
        readonly SizeBar _barJunk, _barMine, _barInavi, _barOem, _barBus, _barScan;
        /// <summary>
        /// Native call used by OnShown to re-enable the owner window.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool EnableWindow(IntPtr hWnd, bool enable);

        /// <summary>지금 C: 에 비어 있는 공간.</summary>
        static long CFree()
        {
            // Returns -1 when C: is not ready or cannot be read; GbOrUnknown shows such a value as
            // "?".
            try { var d = new DriveInfo("C:\\"); return d.IsReady ? d.AvailableFreeSpace : -1; }
            catch { return -1; }
        }
        /// <summary>진행 중인 일의 종류 — 같은 단추를 다시 누르면 그 일만 멈춘다.</summary>
        string _jobKind = "";
        /// <summary>지금 표가 어떤 결과인가 — 권고 집계는 분석 결과에서만 센다.</summary>
        string _rowSource = "";
        /// <summary>분석이 권고로 묶은 집합 — 권고 집계용. 체크 상태와는 독립이다.</summary>
        readonly HashSet<string> _recommended = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>단추 → 그 단추가 비우는 폴더를 보여 주는 글줄.</summary>
        readonly Dictionary<CleanButton, Label> _rowOf = new();

        /// <summary>드라이브 → 전체·여유 용량. 원판 그림의 기준.</summary>
        readonly Dictionary<string, (long Total, long Free)> _driveSize = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>드라이브 → 구매 의뢰용 한 줄(모델+일련번호).</summary>
        readonly Dictionary<string, string> _diskInfo = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>글줄 → 그 폴더의 용량 막대.</summary>
        readonly Dictionary<Label, SizeBar> _barOf = new();
        /// <summary>
        /// Fires 25 times a second; the tick handler in the constructor drives every animation and
        /// the button refresh.
        /// </summary>
        readonly System.Windows.Forms.Timer _anim = new() { Interval = 40 };

        /// <summary>이번 창에서 실제로 한 일(비우기·저장·휴지통) — 닫을 때 기록 한 줄로 남긴다.</summary>
        readonly List<string> _done = new();

        /// <summary>창을 열 때 C: 여유 바이트 — 닫을 때 한 일과 함께 기록한다.</summary>
        readonly long _cFreeAtOpen = CFree();
        /// <summary>
        /// Filled by the measuring methods and read when emptying; each list is rebuilt on every
        /// measurement.
        /// </summary>
        readonly List<string> _inaviDirs = new();
        readonly List<string> _oemDirs = new();
        readonly List<string> _busDirs = new();   // 상용차 프로그램 폴더들
        string _mineDir = "";                     // 맵토리가 받아 둔 폴더

        /// <summary>
        /// openedFrom is trimmed and null becomes "", so later checks only test its length.
        /// </summary>
        public DiskCleanupForm(Action<string> log, string openedFrom = "")
        {
            _log = log;
            _openedFrom = (openedFrom ?? "").Trim();
            // On close, one summary event records C: free space before and after, the list of
            // finished work, and where the window was opened from.
            FormClosed += (s, e) =>
            {
                try
                {
                    var freeNow = CFree();
                    new BranchEventService().LogAsync("download_room", BranchEventService.BranchId ?? "(로그인전)", "정리창",
                        $"C: {GbOrUnknown(_cFreeAtOpen)} → {GbOrUnknown(freeNow)} · "
                        + (_done.Count > 0 ? string.Join(", ", _done) : "한 일 없음")
                        + (_openedFrom.Length > 0 ? " · 열기 " + _openedFrom : ""),
                        _done.Count > 0);
                }
                catch { }
            };

            // Creates one cleanup button with its bar just below it, and registers the button with
            // its hidden row label in _rowOf, which RefreshCleanButtons and the hover text use.
            CleanButton Clean(string text, int x, Color fill, Label row, SizeBar bar, Func<Task> act)
            {
                var p = new CleanButton
                {
                    Text = text, Fill = fill,
                    Location = new Point(S(x), S(142)), Size = new Size(S(158), S(52)),
                    SubText = "재는 중…"
                };
                // Clicks are ignored while the button is disabled or already working, so a double
                // click cannot start the same cleanup twice.
                p.Click += async (s, e) =>
                {
                    if (p.Enabled && !p.Working) await act();
                };
                // The hover line combines the button caption with the hidden row label's current
                // text, which holds the folder paths and sizes.
                p.MouseEnter += (s, e) =>
                {
                    if (!IsDisposed) _lblRowInfo.Text = p.Text.Trim() + "  ·  " + row.Text;
                };
                p.MouseLeave += (s, e) =>
                {
                    if (!IsDisposed) _lblRowInfo.Text = RowInfoIdle;
                };
                Controls.Add(p);
                bar.Location = new Point(S(x + 6), S(198));
                bar.Size = new Size(S(146), S(4));
                Controls.Add(bar);
                _rowOf[p] = row;
                return p;
            }

            // The form has no system frame; ApplyCardChrome further down supplies the title area.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(244, 247, 251);
            ShowInTaskbar = false;
            ClientSize = new Size(S(860), S(620));

            var titleF = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            var smallF = new Font("맑은 고딕", 9f);

            // Row labels are hidden and all share one position; their text is only shown through
            // the hover line.
            Label MakeRowLabel(string init)
            {
                var l = new Label
                {
                    Location = new Point(S(28), S(214)), AutoSize = false, Size = new Size(S(800), S(18)),
                    AutoEllipsis = true, Font = smallF, ForeColor = Color.FromArgb(90, 100, 115),
                    BackColor = Color.Transparent, Text = init, Visible = false
                };
                Controls.Add(l);
                return l;
            }

            Controls.Add(new Label { Text = "💽 내 컴퓨터 디스크", Location = new Point(S(24), S(58)), AutoSize = true, Font = titleF, ForeColor = UiStyle.TitleNavy, BackColor = Color.Transparent });
            _lblDisk = new Label { Location = new Point(S(28), S(84)), AutoSize = true, Font = smallF, ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.Transparent, Text = "..." };
            Controls.Add(_lblDisk);
            // The drive text label stays hidden, and the gauge in the same area shows the drives
            // instead.
            _lblDisk.Visible = false;
            _gauge = new DiskGaugeStrip { Location = new Point(S(28), S(78)), Size = new Size(S(560), S(36)) };
            Controls.Add(_gauge);
            _lblTotal = new Label
            {
                Location = new Point(S(600), S(60)), Size = new Size(S(230), S(52)),
                Font = new Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(46, 160, 90),
                BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Text = "비울 수 있는 공간 재는 중…"
            };
            Controls.Add(_lblTotal);

            Controls.Add(new Label { Text = "🧹 한 번에 비우기", Location = new Point(S(24), S(118)), AutoSize = true, Font = titleF, ForeColor = UiStyle.TitleNavy, BackColor = Color.Transparent });
            Controls.Add(new Label { Text = "— 쌓인 지도·임시파일. 단추에 적힌 양이 지금 비울 수 있는 크기입니다", Location = new Point(S(152), S(120)), AutoSize = true, Font = smallF, ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.Transparent });
            _lblJunk = MakeRowLabel("임시 폴더 용량 계산 중...");
            _lblMine = MakeRowLabel("폴더 찾는 중...");
            _lblInavi = MakeRowLabel("폴더 찾는 중...");
            _lblOem = MakeRowLabel("폴더 찾는 중...");
            _lblBus = MakeRowLabel("폴더 찾는 중...");
            _lblRowInfo = new Label
            {
                Location = new Point(S(28), S(204)), AutoSize = false, Size = new Size(S(804), S(18)), AutoEllipsis = true,
                Font = smallF, ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.Transparent, Text = RowInfoIdle
            };
            Controls.Add(_lblRowInfo);

            _barJunk = new SizeBar();
            _barMine = new SizeBar();
            _barInavi = new SizeBar();
            _barOem = new SizeBar();
            _barBus = new SizeBar();
            _btnClean = Clean("🧹  임시파일", 24, Color.FromArgb(26, 111, 209), _lblJunk, _barJunk, CleanTempAsync);
            _btnMine = Clean("📥  맵토리", 186, Color.FromArgb(30, 132, 120), _lblMine, _barMine, () => EmptyVendorAsync(false, false, true));
            _btnInavi = Clean("🧹  아이나비", 348, Color.FromArgb(232, 120, 20), _lblInavi, _barInavi, () => EmptyVendorAsync(true, false, false));
            _btnOem = Clean("🧹  순정", 510, Color.FromArgb(0, 44, 95), _lblOem, _barOem, () => EmptyVendorAsync(false, false, false));
            _btnBus = Clean("🧹  상용차", 672, Color.FromArgb(20, 80, 140), _lblBus, _barBus, () => EmptyVendorAsync(false, true, false));
            // These four stay disabled until their folder measurement finds something to free; the
            // temp button starts enabled.
            _btnMine.Enabled = false;
            _btnInavi.Enabled = false;
            _btnOem.Enabled = false;
            _btnBus.Enabled = false;

            Controls.Add(new Label { Text = "📁 덩치 큰 파일 찾아 삭제", Location = new Point(S(24), S(232)), AutoSize = true, Font = titleF, ForeColor = UiStyle.TitleNavy, BackColor = Color.Transparent });
            Controls.Add(new Label { Text = "— [검색] 은 크기만, [분석] 은 오래 안 쓴 것까지 보고 까닭을 적어 줍니다", Location = new Point(S(222), S(234)), AutoSize = true, Font = smallF, ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.Transparent });
            Controls.Add(new Label { Text = "드라이브", Location = new Point(S(28), S(264)), AutoSize = true, Font = smallF, ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.Transparent });
            _cmbDrive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(S(160), S(24)), Font = smallF, BackColor = Color.White };
            Controls.Add(UiStyle.RoundField(_cmbDrive, new Point(S(96), S(258)), new Size(S(168), S(32)), null, Color.White, 9));
            Controls.Add(new Label { Text = "크기≥", Location = new Point(S(276), S(264)), AutoSize = true, Font = smallF, ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.Transparent });
            _cmbSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(S(88), S(24)), Font = smallF, BackColor = Color.White };
            _cmbSize.Items.AddRange(new object[] { "50MB", "100MB", "500MB", "1GB" });
            // Index 1 is the 100 MB default that Threshold also uses as its fallback.
            _cmbSize.SelectedIndex = 1;
            Controls.Add(UiStyle.RoundField(_cmbSize, new Point(S(318), S(258)), new Size(S(96), S(32)), null, Color.White, 9));

            _btnScan = UiStyle.MakeCardButton("🔍  검색", new Point(S(424), S(258)), new Size(S(88), S(32)), UiStyle.Accent);
            _btnScan.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            _btnScan.Click += async (s, e) => await ScanAsync();
            Controls.Add(_btnScan);
            _btnAdvise = UiStyle.MakeCardButton("🧠  분석", new Point(S(518), S(258)), new Size(S(88), S(32)), Color.FromArgb(96, 64, 180));
            _btnAdvise.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            _btnAdvise.Click += async (s, e) => await AdviseAsync();
            Controls.Add(_btnAdvise);
            _btnGuide = UiStyle.MakeCardButton("ⓘ  안내", new Point(S(612), S(258)), new Size(S(80), S(32)), Color.FromArgb(120, 130, 150));
            _btnGuide.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            _btnGuide.Click += (s, e) =>
            {
                if (_guide.Visible) { _guide.Visible = false; return; }
                ShowGuideBubble();
            };
            Controls.Add(_btnGuide);

            _grid = new DataGridView
            {
                Location = new Point(S(24), S(298)), Size = new Size(S(812), S(250)),
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, Font = smallF,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            UiStyle.StyleGrid(_grid, S(28));
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "선택", Width = S(48), Name = "chk" });
            var sizeCol = new DataGridViewTextBoxColumn { HeaderText = "크기", Name = "size", Width = S(100) };
            sizeCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(sizeCol);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "파일 경로", Name = "path", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "왜 지워도 되나", Name = "why", Width = S(248), ReadOnly = true });
            // Clicking the checkbox column header toggles every row, the same as the select-all
            // button.
            _grid.ColumnHeaderMouseClick += (s, e) =>
            {
                if (e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "chk") ToggleAll();
            };
            Controls.Add(_grid);

            // Thin progress strip above the grid, shown only while a scan or advise runs.
            _barScan = new SizeBar
            {
                Location = new Point(S(24), S(292)), Size = new Size(S(812), S(4)), Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(_barScan);
            _lblScan = new Label
            {
                Location = new Point(S(28), S(566)), AutoSize = true, Font = smallF, ForeColor = Color.FromArgb(90, 100, 115),
                BackColor = Color.Transparent, Text = "폴더와 크기를 정하고 [검색]을 누르세요.",
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Controls.Add(_lblScan);

            var btnClose = UiStyle.MakeCardButton("닫기", new Point(S(716), S(560)), new Size(S(120), S(40)), UiStyle.TitleNavy);
            btnClose.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);
            _btnCheckAll = UiStyle.MakeCardButton("전체선택", new Point(S(430), S(560)), new Size(S(120), S(40)), UiStyle.CancelGray);
            _btnCheckAll.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            _btnCheckAll.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCheckAll.Click += (s, e) => ToggleAll();
            Controls.Add(_btnCheckAll);
            _btnDelete = UiStyle.MakeCardButton("🗑 선택 삭제(휴지통)", new Point(S(560), S(560)), new Size(S(146), S(40)), UiStyle.Danger);
            _btnDelete.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            _btnDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnDelete.Click += (s, e) => DeleteChecked();
            Controls.Add(_btnDelete);

            // The size is set again before the layout snapshot, so the design size is the base
            // Relayout measures growth from.
            ClientSize = new Size(S(860), S(620));
            // 설계 크기의 자리·앵커를 적어 두고, 넓어지면 오른쪽에 원판·휴지통을 편다
            var design = Controls.Cast<Control>().ToDictionary(c => c, c => (c.Bounds, c.Anchor));
            var designW = ClientSize.Width;
            var designH = ClientSize.Height;
            // The recorded anchors are used by Relayout; the real anchors are reset to top-left so
            // WinForms does not also move the controls.
            foreach (var c in design.Keys) c.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            _art = new DiskPlatterArt { Visible = false };
            Controls.Add(_art);
            // Bin log lines go to the form log; an "emptied" line is also recorded in _done with
            // the prefix removed.
            _bin = new RecycleBinArt
            {
                Visible = false,
                Log = m =>
                {
                    _log(m);
                    const string emptied = "[디스크 정리] 휴지통을 비웠습니다 - ";
                    if (m.StartsWith(emptied)) _done.Add("휴지통 " + m.Substring(emptied.Length));
                }
            };
            // Emptying the bin changes free space, so the drive gauge is read again.
            _bin.Emptied += () => { if (!IsDisposed) ShowDisks(); };
            Controls.Add(_bin);

            _guide = new HintBubble { Visible = false, ShowTail = true, Text = "" };
            _guideArt = new AdviseGuideArt();
            _guide.Controls.Add(_guideArt);
            _guide.SetDismiss("알았어요", (s, e) => _guide.Visible = false);
            Controls.Add(_guide);
            _guide.BringToFront();

            void Relayout()
            {
                // At 96 DPI with width 1100, extra is 240, which reaches S(150), so the layout is
                // wide: the art sits at x 860 with width 220. With width 960, extra is 100, so not
                // wide, and dx = 50 centres the controls.
                int extra = ClientSize.Width - designW;
                // A visible scrollbar's width is added back, so its appearance does not switch the
                // wide layout off and on.
                int scrollW = VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
                bool wide = extra + scrollW >= S(150);
                int dx = wide ? 0 : Math.Max(0, extra / 2);
                int dy = Math.Max(0, ClientSize.Height - designH);
                _art.Visible = wide;
                _bin.Visible = wide;
                if (wide)
                {
                    _art.Bounds = new Rectangle(designW, S(58), extra - S(20), S(430) - S(58));
                    _bin.Bounds = new Rectangle(designW, S(440), extra - S(20), S(106));
                }
                SuspendLayout();
                foreach (var (ctl, place) in design)
                {
                    var (r, anchor) = place;
                    bool bottom = (anchor & AnchorStyles.Bottom) != 0;
                    bool top = (anchor & AnchorStyles.Top) != 0;
                    bool right = (anchor & AnchorStyles.Right) != 0;
                    bool left = (anchor & AnchorStyles.Left) != 0;
                    // With height 700, dy is 80: bottom-only controls such as the close button
                    // move down 80, and the grid, anchored top and bottom, grows 80 instead.
                    int y = bottom && !top ? r.Y + dy : r.Y;
                    int h = bottom && top ? r.Height + dy : r.Height;
                    int x = r.X + dx;
                    // In the wide layout, right-anchored controls keep their design place relative
                    // to the design area instead of moving right.
                    if (wide && right && !left) x += extra;
                    var nb = new Rectangle(x, y, r.Width, h);
                    // Bounds are set only when they change, to avoid extra layout work on every
                    // resize.
                    if (ctl.Bounds != nb) ctl.Bounds = nb;
                }
                ResumeLayout();
            }
            Resize += (s, e) => Relayout();
            Shown += (s, e) => Relayout();

            ButtonTelemetry.HookAll(this, "디스크정리");
            UiStyle.ApplyCardChrome(this, "🧽", "디스크 정리", false, true, false, false);
            // Recorded after ApplyCardChrome, so the need for scrolling counts whatever that call
            // adds.
            _needH = ClientSize.Height;
            StartPosition = FormStartPosition.Manual;
            Load += (s, e) => PinToOwnerTab();
            Shown += async (s, e) =>
            {
                // Drives are read first, then both folder measurements run at once; advise starts
                // only if no scan was started in the meantime.
                ShowDisks();
                await Task.WhenAll(MeasureJunkAsync(), MeasureVendorsAsync());
                if (!IsDisposed && _scanCts == null) await AdviseAsync();
            };

            // Links each hidden row label to its bar for BarBusy, BarSet and RefreshCleanButtons;
            // the scan bar is left out, so the shared bar maximum ignores it.
            _barOf[_lblJunk] = _barJunk;
            _barOf[_lblMine] = _barMine;
            _barOf[_lblInavi] = _barInavi;
            _barOf[_lblOem] = _barOem;
            _barOf[_lblBus] = _barBus;
            _anim.Tick += (s, e) =>
            {
                // Nothing animates while the window is hidden or minimised, including the button
                // refresh.
                if (!Visible || WindowState == FormWindowState.Minimized) return;
                _gauge.Step(0.04f);
                if (_guide.Visible) _guideArt.Step(0.04f);
                foreach (var bar in _barOf.Values) bar.Step(0.04f);
                if (_barScan.Visible) _barScan.Step(0.04f);
                if (_bin.Visible)
                {
                    // The first tick refreshes the bin, then every 125th tick, which is every 5 s
                    // at 40 ms.
                    if (_binTick++ % 125 == 0) _bin.RefreshInBackground();
                    _bin.Step(0.04f);
                }
                RefreshCleanButtons();
            };
            _anim.Start();
            FormClosed += (s, e) => _anim.Dispose();
        }

        /// <summary>본 창의 메뉴 본문 자리에 붙어 다닌다 — 이 창을 끌면 본 창이 따라오고, 탭이 숨으면 닫힌다.</summary>
        void PinToOwnerTab()
        {
            // Without an open main form the window keeps its own position and none of the links
            // below are made.
            var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (main == null) return;
            Control? tab = Owner;
            // Set while this code moves one window, so the move events that follow do not bounce
            // back and forth.
            bool busy = false;

            void Fit()
            {
                // Fits the window to the main form's menu body rectangle, ignoring an empty
                // rectangle.
                if (busy || IsDisposed || main.IsDisposed || main.WindowState == FormWindowState.Minimized) return;
                var r = main.MenuBodyScreenRect();
                if (r.Width > 0 && r.Height > 0 && Bounds != r)
                {
                    busy = true;
                    Bounds = r;
                    busy = false;
                }
                try
                {
                    // When the body is shorter than _needH, scrolling is turned on with that
                    // minimum height, and turned off again once there is room.
                    if (_needH > 0 && r.Height > 0 && r.Height < _needH)
                    {
                        if (!AutoScroll)
                        {
                            AutoScroll = true;
                            AutoScrollMinSize = new Size(0, _needH);
                        }
                    }
                    else if (AutoScroll)
                    {
                        AutoScroll = false;
                        AutoScrollMinSize = Size.Empty;
                    }
                }
                catch { }
            }
            void OnMainMoved(object? s, EventArgs e) => Fit();
            void OnSelfMoved(object? s, EventArgs e)
            {
                if (busy || IsDisposed || main.IsDisposed || main.WindowState == FormWindowState.Minimized) return;
                var r = main.MenuBodyScreenRect();
                // Dragging this window by dx and dy moves the main form by the same amount, then
                // Fit snaps this window back over the body.
                int dx = Left - r.X, dy = Top - r.Y;
                if (dx != 0 || dy != 0)
                {
                    busy = true;
                    main.Location = new Point(main.Left + dx, main.Top + dy);
                    busy = false;
                    Fit();
                }
            }
            void OnTabVisible(object? s, EventArgs e)
            {
                // When the owner control is hidden, this window closes.
                if (!IsDisposed && tab != null && !tab.Visible)
                    try { Close(); } catch { }
            }

            Fit();
            main.LocationChanged += OnMainMoved;
            main.SizeChanged += OnMainMoved;
            if (tab != null) tab.VisibleChanged += OnTabVisible;
            LocationChanged += OnSelfMoved;
            // Every handler added to the main form and owner is removed on close, so a closed
            // window is not called back.
            FormClosed += (s, e) =>
            {
                try
                {
                    main.LocationChanged -= OnMainMoved;
                    main.SizeChanged -= OnMainMoved;
                    if (tab != null) tab.VisibleChanged -= OnTabVisible;
                    LocationChanged -= OnSelfMoved;
                }
                catch { }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 모달로 열면 막히는 본 창을 다시 살린다 — 입력이 막혀 '멈춤'으로 보였다
            if (Modal && Owner != null && !Owner.IsDisposed)
                try { EnableWindow(Owner.Handle, true); } catch { }
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closing cancels a running scan or advise; the IsDisposed checks in the jobs then
            // stop any further UI updates.
            _scanCts?.Cancel();
            base.OnFormClosed(e);
        }
    }
}
