/*
 * Runs a map install: the user finds an archive in a shared Drive folder, or the form gets a link
 * or a preset plan of steps, and the archive is downloaded, extracted and copied onto a removable
 * drive or into a folder on the hard disk. A search fills the list, and picking an entry asks for
 * confirmation and calls StartAsync. StartAsync lets only one start run at a time; StartCoreAsync
 * checks the target and free space, offers a card backup, runs each step through
 * DriveFileInstallService, then sorts out the version file, writes a marker and shows a completion
 * toast. While _working is set, search, format, restore and drive polling stay idle. Install,
 * backup and restore share one cancellation source, which the stop and close buttons cancel.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Dalvavel.Core.Services;
using Microsoft.Win32;

namespace Dalvavel.UI.Forms;

public partial class DriveInstallForm : Form
{
    /// <summary>
    /// Registry subkey under the current user. LoadSaved reads the shared folder link from it and
    /// SaveSaved writes it back.
    /// </summary>
    private const string BackupKey = @"Software\Dalvavel";
    /// <summary>
    /// SaveSaved deletes this value each time it stores the folder link, and passes false so a
    /// missing value does not throw.
    /// </summary>
    private const string LinkValueName = "DriveInstallLink";   // 예전 전체 링크 저장값 (호환용)
    private const string FolderValueName = "DriveInstallFolder";
    /// <summary>
    /// Folder link used until LoadSaved finds a stored value that ExtractFolderId accepts.
    /// </summary>
    private const string DefaultFolderLink =
        "https://drive.google.com/drive/folders/YOUR_FOLDER_ID";
    /// <summary>
    /// RefreshDrives always adds this entry last in the drive combo, and every method picks
    /// hard-disk mode by comparing against this exact string.
    /// </summary>
    internal const string HardDiskItem = "💽 하드디스크로 다운로드";

    private readonly Action<string> _log;
    /// <summary>
    /// One service instance serves every step of a plan, because StartCoreAsync reads its Last*
    /// properties after each InstallToDriveAsync call to total up bytes and time.
    /// </summary>
    private readonly DriveFileInstallService _service = new();
    private readonly DriveService _driveService = new();
    private string _folderLink = DefaultFolderLink;
    /// <summary>
    /// Set by OnFileSelectedAsync. StartCoreAsync uses it for the model name and for the hard-disk
    /// folder name when there is no plan.
    /// </summary>
    private string _pickedName = "";
    private string _pickedLink = "";
    // 이 화면이 어떤 이유로 닫혔는지 — 화면 닫힘을 일으킨 곳에서 쓰는 문구.
    public string CancelWhy { get; private set; } = "";
    // 무슨 단계에 있는지·몇 % 인지 — ProgressNow 가 쓴다.
    private string _lastStage = "";
    /// <summary>
    /// A value of -1 means no percentage has been reported yet, so ProgressNow leaves the percent
    /// out.
    /// </summary>
    private double _lastPct = -1;

    private readonly TextBox _txtSearch;
    private readonly Button _btnSearch;
    private readonly string _headerTitle = "종료모델 지도 설치";
    /// <summary>
    /// Converts a 96-DPI design pixel value to the current DPI. For example, at 144 DPI AD(640) is
    /// 640 * 144 / 96 = 960.
    /// </summary>
    private int AD(int v) { return (int)(v * this.CurrentDpi / 96f); }
    private readonly ListBox _lstFiles;
    private readonly Label _lblEmpty;
    private readonly TextBox _txtLink;
    private Panel? _cardPlan;
    /// <summary>
    /// Set on the first ShowPlanCard call so the controls below the card are moved up only once.
    /// </summary>
    private bool _planLifted;
    private Label _lblPlanName;
    private Label _lblPlanFrom;
    private Label? _lblDesc;
    private Label _lblSearch;
    private Label _lblIdleHint;
    private static readonly Color BodyBack = Color.FromArgb(244, 247, 251);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// The form has no border, so a left press on the given control is turned into a title-bar
    /// drag. Capture is released, then WM_NCLBUTTONDOWN (0xA1) is sent with HTCAPTION (2) to the
    /// form.
    /// </summary>
    private void EnableDrag(Control c)
    {
        c.MouseDown += (s, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 2, IntPtr.Zero);
        };
    }

    private readonly ComboBox _cmbDrives;
    private readonly Button _btnFormat;
    private readonly LinkLabel _lnkRestore;              // 마지막에 떠 둔 백업으로 되돌리기
    /// <summary>
    /// Filled by RefreshRestoreHint for the drive currently selected. It is null when no backup
    /// exists, and RestoreSelectedDriveAsync returns at once in that case.
    /// </summary>
    private CardBackupService.BackupInfo? _restorable;   // 지금 고른 카드에 대한 백업

    private readonly RoundBar _bar;
    private readonly Label _lblStage;
    private readonly Label _lblEta;
    private readonly Button _btnStart;
    private readonly Button _btnStop;
    private readonly Button _btnClose;
    /// <summary>
    /// Shared by install, backup and restore. Each of them disposes and replaces it before
    /// starting, and the stop and close buttons and form closing cancel whichever is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Stopwatch? _stageWatch;
    private bool _working;
    private bool _starting;   // 설치를 준비하는 동안(팝업을 띄우는 사이) 한 번 더 시작하지 못하게

    /// <summary>
    /// Invoked only when a non-empty search term found no files, after the warning card has been
    /// shown.
    /// </summary>
    public Action<string>? OnFileNotFound { get; set; }
    /// <summary>
    /// When true, a preset plan's card is shown on Shown but the install is not started
    /// automatically.
    /// </summary>
    public bool PreviewOnly { get; set; }
    /// <summary>
    /// Called after each successful step with the display name, source, byte count, seconds,
    /// streamed flag and verify text reported by the service for that step.
    /// </summary>
    public Action<string, string, long, double, bool, string>? OnFileInstalled { get; set; }
    // 지금 단계·진행률·그 단계에 머문 시간을 한 줄로.
    public string ProgressNow
    {
        get
        {
            // The stopwatch is null outside a running install, because the install's finally block
            // clears it. The property then returns an empty string.
            if (_stageWatch == null) return "";
            string stage = _lastStage;
            // Shortens the stage text to one word by looking for Korean keywords, or otherwise to
            // its first 12 characters. For example, a download stage at 42% that has run 90
            // seconds gives "받기 42% · 1분".
            string what = stage.Contains("받는") ? "받기"
                : stage.Contains("복사") || stage.Contains("들어가는") ? "넣기"
                : stage.Contains("확인") ? "확인"
                : stage.Length > 12 ? stage.Substring(0, 12) : stage;
            string pct = _lastPct >= 0 ? $" {(int)_lastPct}%" : "";
            // Whole minutes are truncated, so anything under 60 seconds is shown in seconds
            // instead.
            int min = (int)_stageWatch.Elapsed.TotalMinutes;
            return what + pct + " · " + (min >= 1 ? min + "분" : (int)_stageWatch.Elapsed.TotalSeconds + "초");
        }
    }

    // 정해진 순서로 넣을 자료들. 비어 있으면 검색해서 고르는 보통 흐름이다.
    public IReadOnlyList<(string graph, string search)>? AutoPlan { get; set; }
    /// <summary>
    /// When true, onConflict is null and InstallToDriveAsync gets no conflict callback for
    /// same-named entries.
    /// </summary>
    public bool AutoPlanOverwrite { get; set; }
    /// <summary>
    /// When true, FixGiniCardLayout runs on the card after a successful install.
    /// </summary>
    public bool AutoPlanGiniCardLayout { get; set; }
    /// <summary>
    /// Only when this is true does the sum of AutoPlanSplitBytes feed the free-space check that
    /// runs before copying.
    /// </summary>
    public bool AutoPlanSplit { get; set; }
    /// <summary>
    /// When true, the conflict callback always answers true without asking.
    /// </summary>
    public bool AutoPlanReplaceTop { get; set; }
    /// <summary>
    /// Invoked with the drive root after a successful card install. An exception it throws is
    /// logged and does not turn the result into a failure.
    /// </summary>
    public Action<string>? OnInstalledToCard { get; set; }
    public string AutoPlanTitle { get; set; } = "";
    public long[] AutoPlanSplitBytes { get; set; } = Array.Empty<long>();
    public string AutoPlanSplitTop { get; set; } = "";
    /// <summary>
    /// File name that WriteCardMarker creates at the card root. An empty value means no marker is
    /// written.
    /// </summary>
    public string AutoPlanMarker { get; set; } = "";

    // 드라이브 설치 — ralderex 등 종료모델 지도(종료 상품)를 내려받아 USB 메모리에 설치.
    // 사용자가 검색한 파일을 목록에서 골라 설치한다.

    public DriveInstallForm(Action<string> log, string? initialLink = null, string? initialSearch = null, string headerTitle = "")
    {
        _log = log;
        if (!string.IsNullOrWhiteSpace(headerTitle)) _headerTitle = headerTitle.Trim();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = BodyBack;
        ShowInTaskbar = false;
        // Starting size only. Further down it is enlarged by the header offset from
        // ApplyCardChrome, and ShowPlanCard can later shrink it.
        ClientSize = new Size(AD(640), AD(484));
        ButtonTelemetry.HookAll(this, "드라이브설치");
        // Centers the form over its owner when the owner exists and is not minimized, and
        // otherwise over the application work area.
        Load += (_, _) =>
        {
            var o = Owner;
            if (o != null && o.WindowState != FormWindowState.Minimized)
                Location = new Point(o.Left + (o.Width - Width) / 2, o.Top + (o.Height - Height) / 2);
            else { var wa = UiStyle.AppWorkArea; Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2); }
        };
        // Draws a rounded outline, since the form has no system border.
        Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 14);
            using var pen = new Pen(Color.FromArgb(205, 214, 228), 1.5f);
            e.Graphics.DrawPath(pen, path);
        };

        // Local helper. Each label it makes is added straight to the form's Controls, so it is
        // included in the header shift applied further down.
        Label MakeLabel(string text, int y)
        {
            var l = new Label
            {
                Text = text, Font = new Font("맑은 고딕", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(70, 80, 95), Location = new Point(AD(30), y),
                AutoSize = true, BackColor = BodyBack
            };
            Controls.Add(l);
            return l;
        }

        Label MakeDesc(string text, int y)
        {
            var l = new Label
            {
                Text = text, Font = new Font("맑은 고딕", 9),
                ForeColor = Color.FromArgb(120, 130, 145), Location = new Point(AD(30), y), AutoSize = true,
                BackColor = BodyBack
            };
            Controls.Add(l);
            return l;
        }

        _lblDesc = MakeDesc("파일 이름으로 검색해 목록에서 선택하면 다운로드 → 압축해제 → 메모리 복사가 진행됩니다.", AD(24));
        EnableDrag(this); EnableDrag(_lblDesc);
        // Plan card shown in place of the search row when a plan or a direct server hit is used.
        // RoundCard wraps it in a shell.
        _cardPlan = new Panel { Location = new Point(AD(30), AD(84)), Size = new Size(AD(576), AD(96)), BackColor = Color.White };
        var pgrNark = new Label { Text = "🗺", Font = new Font("Segoe UI Emoji", 24), Location = new Point(AD(22), AD(22)), AutoSize = true, BackColor = Color.White };
        _lblPlanName = new Label
        {
            Font = new Font("맑은 고딕", 12.5f, FontStyle.Bold), ForeColor = Color.FromArgb(35, 45, 60),
            Location = new Point(AD(82), AD(22)), AutoSize = false, Size = new Size(AD(470), AD(26)), BackColor = Color.White
        };
        _lblPlanFrom = new Label
        {
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(120, 130, 145),
            Location = new Point(AD(82), AD(52)), AutoSize = false, Size = new Size(AD(470), AD(22)), BackColor = Color.White
        };
        _cardPlan.Controls.Add(pgrNark); _cardPlan.Controls.Add(_lblPlanName); _cardPlan.Controls.Add(_lblPlanFrom);
        var pgrShell = UiStyle.RoundCard(_cardPlan, 10, 4);
        // ShowPlanCard shows and moves _cardPlan.Parent, so it relies on this shell being the
        // panel's parent.
        pgrShell.Visible = false;   // 설치 확인이 붙기 전까지는 검색 모습 그대로
        Controls.Add(pgrShell);
        EnableDrag(_cardPlan);

        _lblSearch = MakeLabel("파일 검색", AD(96));
        _txtSearch = new TextBox { Location = new Point(AD(120), AD(93)), Size = new Size(AD(360), AD(28)), Font = new Font("맑은 고딕", 9.5f), BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "파일 이름 일부 (비우면 전체 목록)" };
        // Enter starts a search. SuppressKeyPress stops the key from also reaching the text box.
        _txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await SearchFolderAsync();
        };
        Controls.Add(_txtSearch);

        _btnSearch = UiStyle.MakeSoftButton("🔍  검색", new Point(AD(492), AD(90)), new Size(AD(114), AD(34)));
        _btnSearch.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        _btnSearch.Click += async (_, _) => await SearchFolderAsync();
        Controls.Add(_btnSearch);

        // Owner-drawn list. Item order must match the list stored in Tag, because
        // OnFileSelectedAsync looks up files by index.
        _lstFiles = new ListBox { Location = new Point(AD(34), AD(138)), Size = new Size(AD(568), AD(132)), Font = new Font("맑은 고딕", 9.5f), BorderStyle = BorderStyle.None, IntegralHeight = false, ItemHeight = AD(24) };
        _lstFiles.DrawMode = DrawMode.OwnerDrawFixed;
        _lstFiles.DrawItem += (_, e) =>
        {
            // Guards against the index -1 draw calls that an empty list box can raise.
            if (e.Index < 0 || e.Index >= _lstFiles.Items.Count) return;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bg = new SolidBrush(Color.White)) g.FillRectangle(bg, e.Bounds);
            bool on = (e.State & DrawItemState.Selected) != 0;
            if (on)
            {
                using var sel = UiStyle.RoundedRect(new Rectangle(e.Bounds.X + AD(2), e.Bounds.Y + AD(1), e.Bounds.Width - AD(4), e.Bounds.Height - AD(2)), AD(6));
                using var br = new SolidBrush(Color.FromArgb(208, 227, 247));
                g.FillPath(br, sel);
            }
            var text = _lstFiles.Items[e.Index]?.ToString() ?? "";
            var r = new Rectangle(e.Bounds.X + AD(10), e.Bounds.Y, e.Bounds.Width - AD(16), e.Bounds.Height);
            TextRenderer.DrawText(g, text, _lstFiles.Font, r, on ? Color.FromArgb(20, 30, 45) : Color.FromArgb(55, 65, 80), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        // Also fires when SearchFolderAsync sets SelectedIndex to 0 in auto-pick mode, and that is
        // how a single search hit goes straight to the confirm-and-install path.
        _lstFiles.SelectedIndexChanged += async (_, _) => await OnFileSelectedAsync();
        Controls.Add(UiStyle.RoundCard(_lstFiles, 10, 4));

        // Sits over the list at the same bounds. UpdateEmptyHint shows it only while the list is
        // empty.
        _lblEmpty = new Label
        {
            Text = "파일 이름을 넣고 [검색]을 누르면 여기에 결과가 나옵니다",
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(160, 172, 190),
            TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, BackColor = Color.White,
            Bounds = new Rectangle(AD(34), AD(138), AD(568), AD(132))
        };
        Controls.Add(_lblEmpty);
        _lblEmpty.BringToFront();

        // Hidden holder for the current file link. OnFileSelectedAsync, SetLink and the
        // initialLink argument write it, and StartCoreAsync reads it when there is no plan.
        _txtLink = new TextBox { Visible = false };
        Controls.Add(_txtLink);

        MakeLabel("대상 메모리", AD(290));
        _cmbDrives = new ComboBox { Location = new Point(AD(120), AD(287)), Size = new Size(AD(300), AD(28)), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 9.5f) };
        // 카드를 고르면 백업 안내를 그때 확인한다 — 설치를 누르기 전에 미리 알려 준다.
        _cmbDrives.SelectedIndexChanged += (_, _) => RefreshRestoreHint();
        Controls.Add(_cmbDrives);

        _btnFormat = UiStyle.MakeCardButton("💾  메모리 포맷", new Point(AD(436), AD(284)), new Size(AD(170), AD(34)), Color.FromArgb(232, 120, 82));
        _btnFormat.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        _btnFormat.Click += async (_, _) => await FormatSelectedDriveAsync();
        Controls.Add(_btnFormat);

        // 마지막에 떠 둔 백업이 있으면 여기에 되돌리기 링크가 뜬다 — 설치 버튼과 겹치지 않게 남는 틈에 둔다.
        _lnkRestore = new LinkLabel
        {
            Text = "", Font = new Font("맑은 고딕", 9, FontStyle.Bold),
            LinkColor = Color.FromArgb(0, 120, 70), ActiveLinkColor = Color.FromArgb(0, 90, 50),
            LinkBehavior = LinkBehavior.HoverUnderline, AutoSize = false, Size = new Size(AD(400), AD(17)),
            Location = new Point(AD(30), AD(316)), BackColor = BodyBack, Visible = false
        };
        _lnkRestore.LinkClicked += async (_, _) => await RestoreSelectedDriveAsync();
        Controls.Add(_lnkRestore);

        _lblStage = new Label { Text = "대기 중", Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(0, 90, 190), Location = new Point(AD(30), AD(334)), AutoSize = true, BackColor = BodyBack };
        Controls.Add(_lblStage);
        _lblEta = new Label { Text = "", Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(120, 130, 145), AutoSize = false, Size = new Size(AD(230), AD(20)), TextAlign = ContentAlignment.MiddleRight, Location = new Point(AD(376), AD(334)), BackColor = BodyBack };
        Controls.Add(_lblEta);

        _bar = new RoundBar
        {
            Location = new Point(AD(30), AD(362)), Size = new Size(AD(576), AD(14))
        };
        Controls.Add(_bar);
        // Stage text and bar stay hidden until an install starts. Until then the idle hint fills
        // the same area.
        _lblStage.Visible = false; _bar.Visible = false;
        _lblIdleHint = new Label
        {
            Text = "메모리를 고른 뒤  [설치 시작]  을 누르세요.",
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(150, 158, 172),
            AutoSize = false, Size = new Size(AD(576), AD(44)), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(AD(30), AD(334)), BackColor = BodyBack
        };
        Controls.Add(_lblIdleHint);
        EnableDrag(_lblIdleHint);

        _btnStart = UiStyle.MakeCardButton("⬇  설치 시작", new Point(AD(30), AD(404)), new Size(AD(220), AD(48)), Color.FromArgb(48, 124, 205));
        _btnStart.Click += async (_, _) => await StartAsync();
        Controls.Add(_btnStart);
        _btnStop = UiStyle.MakeCardButton("⏹  설치 중단", new Point(AD(273), AD(404)), new Size(AD(170), AD(48)), UiStyle.Danger);
        _btnStop.Enabled = false;
        // The reason is set before cancelling so that the cancellation log line in StartCoreAsync
        // can name it. FormClosing leaves a non-empty reason as it is.
        _btnStop.Click += (_, _) => { CancelWhy = "매장이 [설치 중단] 을 누름"; _cts?.Cancel(); _lblStage.Text = "중단 요청 중..."; };
        Controls.Add(_btnStop);
        _btnClose = UiStyle.MakeCardButton("닫  기", new Point(AD(466), AD(404)), new Size(AD(140), AD(48)), UiStyle.CancelGray);
        _btnClose.Click += (_, _) => { CancelWhy = "매장이 [닫기] 를 누름"; _cts?.Cancel(); Close(); };
        Controls.Add(_btnClose);

        UiStyle.RoundifyFields(this);
        // ApplyCardChrome returns the height of the header it adds. Every non-docked control is
        // pushed down by that amount and the client height grows by the same amount.
        int pgrShift = UiStyle.ApplyCardChrome(this, "🗺", _headerTitle, false, false, false, false);
        foreach (Control pnl in Controls)
            if (pnl.Dock == DockStyle.None) pnl.Top += pgrShift;
        ClientSize = new Size(AD(640), AD(484) + pgrShift);

        // Keeps a reason already set by the stop or close button. Otherwise it builds one from
        // CloseReason. It cancels any running work in either case.
        FormClosing += (_, e) =>
        {
            if (CancelWhy.Length == 0)
                CancelWhy = e.CloseReason switch
                {
                    CloseReason.UserClosing => "매장이 창을 닫음",
                    CloseReason.ApplicationExitCall => "맵토리가 꺼짐(업데이트·재시작)",
                    CloseReason.WindowsShutDown => "윈도우가 꺼짐",
                    CloseReason.TaskManagerClosing => "작업관리자로 강제 종료",
                    CloseReason.FormOwnerClosing => "부모 창이 닫힘",
                    _ => "창이 닫힘(" + e.CloseReason + ")",
                };
            _cts?.Cancel();
        };

        // Builds the drive list before anything else reads the combo selection.
        RefreshDrives();
        LoadSaved();
        if (!string.IsNullOrWhiteSpace(initialLink))
            _txtLink.Text = initialLink!.Trim();
        // 메모리 꽂고 빼기를 자동 인식 — 마지막 인식 상태를 기억해 두고 주기적으로 확인해
        // 보이는 메모리의 개수·이름이 달라지면 "메모리가 인식됐다"는 안내를 갱신한다.
        _pollTimer.Tick += (_, _) => PollDrives();
        _pollTimer.Start();
        if (!string.IsNullOrWhiteSpace(initialSearch))
        {
            var term = initialSearch!.Trim();
            _txtSearch.Text = term;
            // Shown handlers run in the order they were added. If a preset plan already exists,
            // this one returns and the last handler starts the plan.
            Shown += async (_, _) =>
            {
                if (AutoPlan is { Count: > 0 }) return;   // 여러 권으로 연결된 값은 아래에서 순서대로 넣는다.
                // The name is normalized to an archive name, so "abc" becomes "abc.zip" and
                // "abc.ZIP" is left as it is.
                var zipName = term.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? term : term + ".zip";
                if (await Core.Services.DriveFileInstallService.IsOnOurServerAsync(zipName))
                {
                    // A one-step plan with an empty link and only a name. The name is passed to
                    // the service as the search value.
                    AutoPlan = new[] { ("", zipName) };
                    _log?.Invoke("[지도 설치] ralderex 서버에 있습니다 - 검색을 건너뜁니다: " + zipName);
                    ShowPlanCard(AutoPlanTitle.Length > 0 ? AutoPlanTitle : zipName,
                        "ralderex 서버에서 받습니다  ·  " + zipName);
                    await StartAsync();
                    return;
                }
                // No server hit, so the shared folder is searched. A single result is picked and
                // installed automatically.
                await SearchFolderAsync(true);
            };
        }
        else if (!string.IsNullOrWhiteSpace(initialLink))
        {
            // GNA 등 지정 링크로 들어오면 창을 띄우자마자 곧바로 다운로드→압축해제→복사 진행.
            Shown += async (_, _) => await StartAsync();
        }
        Shown += async (_, _) =>
        {
            if (AutoPlan is not { Count: > 0 }) return;
            // For one step the subtitle depends on an extra server lookup. For several steps it
            // only gives the count.
            var how = AutoPlan.Count == 1
                ? ((await Dalvavel.Core.Services.DriveFileInstallService.IsOnOurServerAsync(AutoPlan[0].search)
                    ? "ralderex 서버에서 받습니다  ·  " : "받는 중에 잠시 기다려 주세요  ·  ") + AutoPlan[0].search)
                : $"파일 {AutoPlan.Count}개를 정해진 순서로 넣습니다";
            ShowPlanCard(AutoPlanTitle.Length > 0 ? AutoPlanTitle : "지도 설치", how);
            if (PreviewOnly) return;
            await StartAsync();
        };
    }
    /// <summary>
    /// Replaces the search area with the plan card. The first time it is called, every control
    /// whose top lies below the card shell's bottom minus AD(96) moves up by AD(96), and the form
    /// loses the same height. Later calls only update the texts.
    /// </summary>
    private void ShowPlanCard(string what, string where)
    {
        _lblPlanName.Text = what;
        _lblPlanFrom.Text = where;
        _cardPlan!.Parent!.Visible = true;
        _cardPlan.Parent!.BringToFront();          // 위 [취소] 에 가려지던 것을 막는다
        HideOuter(_txtSearch); HideOuter(_btnSearch); HideOuter(_lblSearch);
        HideOuter(_lblEmpty); HideOuter(_lstFiles); if (_lblDesc != null) _lblDesc.Text = "메모리를 고르고 [설치 시작]을 누르면 다운로드 → 압축해제 → 복사가 진행됩니다.";
        if (_planLifted) return;
        _planLifted = true;
        foreach (Control c in Controls)
        {
            if (c == _lblDesc) continue;
            if (c == _cardPlan || (_cardPlan != null && c == _cardPlan.Parent)) continue;
            if (c.Top > _cardPlan!.Parent!.Bottom - AD(96)) c.Top -= AD(96);
        }
        Height -= AD(96);
    }

    // 컨트롤을 감싼 바깥 틀(이 창 바로 아래 것)까지 함께 숨긴다.
    private void HideOuter(Control c)
    {
        if (c == null) return;
        var outer = c;
        while (outer.Parent != null && outer.Parent != this) outer = outer.Parent;
        outer.Visible = false;
    }

    // 파일 목록이 비어 있을 때 가운데에 안내 글을 둔다.
    // 검색한 결과가 없는 경우(searchedTerm 지정)에는 검색어를 포함한 안내로 바꾼다.
    private void UpdateEmptyHint(string? searchedTerm = null)
    {
        if (_lblEmpty is null || _lblEmpty.IsDisposed) return;
        var empty = _lstFiles.Items.Count == 0;
        if (empty && searchedTerm != null)
            _lblEmpty.Text = searchedTerm.Length > 0
                ? "'" + searchedTerm + "' 에 해당하는 파일이 없습니다"
                : "공유 폴더에서 파일을 찾지 못했습니다";
        _lblEmpty.Visible = empty;
        if (empty) _lblEmpty.BringToFront();
    }
    /// <summary>
    /// Also true while a format or restore runs, since those set the same flag.
    /// </summary>
    public bool IsInstalling => _working;

    // 다이얼로그 재사용 — 새 드라이브 설치 요청이 왔을 때 설치/다운로드 중이 아니면
    // 새 링크로 교체해 넘긴다 (이미 돌아가는 설치를 갈아엎지 않도록 무시).
    public void SetLink(string link) { if (!_working) _txtLink.Text = link.Trim(); }

    // term은 드라이브에서 검색할 파일 이름 조각.
    public async Task SearchByNameAsync(string term)
    {
        // Ignored while work is running. Otherwise it fills the search box and searches in
        // auto-pick mode.
        if (_working) return;
        _txtSearch.Text = term.Trim();
        await SearchFolderAsync(true);   // 찾은 파일이 하나뿐이면 바로 고른다
    }

    private bool ShowConfirmCard(string title, Color titleColor, string message, string yesText, Color yesColor, string noText = "취  소")
    {
        return UiStyle.ShowConfirm(this, title, titleColor, message, yesText, yesColor, noText);
    }

    // 검색하는 동안 보이는 작은 카드 — 모서리가 둥근 카드에 파란 테두리
    private Form MakeSearchingCard()
    {
        var card = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ClientSize = new Size(AD(360), AD(130)),
            BackColor = Color.White,
            TopMost = true,
            ShowInTaskbar = false,
            ControlBox = false
        };
        card.Load += (_, _) =>
        {
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width, card.Height), 14);
            card.Region = new Region(path);
            card.Location = new Point(Left + (Width - card.Width) / 2, Top + (Height - card.Height) / 2);
        };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 14);
            using var pen = new Pen(Color.FromArgb(0, 112, 192), 2);
            e.Graphics.DrawPath(pen, path);
        };

        var lbl = new Label
        {
            Text = "🔍  검색중입니다. 잠시만 기다리세요...",
            Font = new Font("맑은 고딕", 11, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy,
            AutoSize = true,
            BackColor = BodyBack
        };
        card.Controls.Add(lbl);
        // 글자의 실제 폭으로 가운데를 잡는다.
        lbl.Location = new Point((card.ClientSize.Width - lbl.PreferredWidth) / 2, AD(28));

        // 흐르는 막대
        var bar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25,
            Location = new Point(AD(40), AD(74)),
            Size = new Size(AD(280), AD(20))
        };
        card.Controls.Add(bar);

        return card;
    }

    /// <summary>
    /// Searches the saved folder recursively with no cancellation. The Progress is created on the
    /// UI thread, so status messages reach _lblStage on that thread. The result list goes into the
    /// list's Tag. The waiting card is closed before any dialog appears so the topmost card does
    /// not cover it, and finally closes it again if an exception skipped that.
    /// </summary>
    private async Task SearchFolderAsync(bool autoPickFirst = false)
    {
        if (_working) return;
        _btnSearch.Enabled = false;
        var waitCard = MakeSearchingCard();
        waitCard.Show(this);
        try
        {
            var term = _txtSearch.Text.Trim();
            var status = new Progress<string>(msg => _lblStage.Text = msg);
            // The service's plain callback is adapted to the IProgress so that reports are
            // marshalled onto the UI thread.
            var files = await _service.SearchFolderRecursiveAsync(_folderLink, term, CancellationToken.None, msg => ((IProgress<string>)status).Report(msg));
            _lstFiles.BeginUpdate();
            _lstFiles.Items.Clear();
            foreach (var f in files)
                _lstFiles.Items.Add("📄 " + f.Name);
            _lstFiles.EndUpdate();
            _lstFiles.Tag = files;   // 항목 순서 = 파일 순서
            UpdateEmptyHint(term);

            waitCard.Close();

            if (files.Count == 0)
            {
                _lblStage.Text = term.Length > 0 ? $"'{term}' 파일을 찾지 못했습니다" : "폴더에서 파일을 찾지 못했습니다";
                if (term.Length > 0)
                {
                    _log?.Invoke($"[드라이브 설치] 공유 폴더에서 '{term}'을(를) 찾지 못했습니다.");
                    SettingsForm.ShowInfoCard(this, "⚠  자료실에 파일이 없습니다",
                        $"'{term}' 으로 찾았지만 ralderex 자료실에 그 파일이 없습니다.\n\n" +
                        "이 모델의 최종 버전 지도가 아직 올라가 있지 않은 것으로 보입니다.\n" +
                        $"ralderex 고객센터로 알려 주시면 확인해 올려 드리겠습니다.\n\n문의: {ContactInfo.Who} 고객센터 {ContactInfo.Tel}", UiStyle.Warning);
                    OnFileNotFound?.Invoke(term);
                }
            }
            else
            {
                // The folder link is stored only after a search that found files.
                SaveSaved();
                // 한 권이면 바로 설치
                if (autoPickFirst && files.Count == 1)
                { _lstFiles.SelectedIndex = 0; return; }   // ← SelectedIndexChanged 에서 OnFileSelectedAsync 가 설치로 넘어간다
                _lblStage.Text = $"파일 {files.Count}개 찾음 - 목록에서 선택하세요";
            }
        }
        catch (Exception ex)
        {
            waitCard.Close();
            _lblStage.Text = "폴더 검색 실패";
            SettingsForm.ShowInfoCard(this, "⚠  검색 실패",
                $"폴더를 검색하는 중 오류가 발생했습니다.\n{ex.Message}", UiStyle.Danger);
        }
        finally
        {
            if (!waitCard.IsDisposed) waitCard.Close();
            _btnSearch.Enabled = true;
        }
    }

    /// <summary>
    /// Runs on every selection change. It needs the Tag to hold the DriveEntry list so that the
    /// selected index maps to a file. It builds a Drive view link from the entry's Id and asks
    /// before calling StartAsync.
    /// </summary>
    private async Task OnFileSelectedAsync()
    {
        if (_working || _lstFiles.SelectedIndex < 0) return;
        if (_lstFiles.Tag is not List<DriveFileInstallService.DriveEntry> files) return;
        var picked = files[_lstFiles.SelectedIndex];

        _txtLink.Text = "https://drive.google.com/file/d/" + picked.Id + "/view";
        _pickedLink = _txtLink.Text;
        _pickedName = picked.Name ?? "";
        _lblStage.Text = "선택: " + picked.Name;

        // Hard-disk mode only changes the wording here. StartCoreAsync makes the actual choice
        // from the combo again.
        bool toHardDisk = _cmbDrives.SelectedItem is string se && se == HardDiskItem;
        var question = toHardDisk
            ? $"'{picked.Name}'\n\n이 파일은 하드디스크로 다운됩니다.\n(다운로드 → 압축해제 → 저장 경로 열기)"
            : $"'{picked.Name}'\n\n이 파일로 설치를 시작할까요?\n(다운로드 → 압축해제 → 메모리 복사)";
        if (ShowConfirmCard("⬇  설치 확인", UiStyle.TitleNavy, question,
                toHardDisk ? "⬇ 다운로드 시작" : "⬇ 설치 시작",
                Color.FromArgb(0, 112, 192), "취  소"))
        {
            await StartAsync();
        }
    }

    // forceLetter: 설치 직후 자동 포맷 시 "그때 꽂혀 있던 바로 그 메모리만" 포맷하도록
    // 지정한다 — 콤보 선택에 의존하면 설치 시작 시 선택이 바뀐 경우 엉뚱한 드라이브를
    // 포맷할 수 있어 막는다(돌이킬 수 없는 일). 0이면 현재 콤보 선택을 쓴다.
    private async Task<bool> FormatSelectedDriveAsync(bool confirmed = false, char forceLetter = '\0')
    {
        if (_working) return false;
        if (forceLetter != '\0' && !SelectDriveLetter(forceLetter))
        {
            SettingsForm.ShowInfoCard(this, "⚠  메모리를 찾지 못했습니다",
                $"{forceLetter}: 메모리가 보이지 않아 포맷하지 않았습니다.\n메모리를 다시 꽂고 해 주세요.", UiStyle.Warning);
            return false;
        }
        if (_cmbDrives.SelectedItem is not string selected || selected == HardDiskItem)
        {
            SettingsForm.ShowInfoCard(this, "⚠  메모리 없음", "포맷할 이동식 메모리가 없습니다.\nSD/USB를 연결하면 자동으로 인식됩니다.", UiStyle.Warning);
            return false;
        }
        // The drive letter is the first character of the combo text, because RefreshDrives starts
        // each entry with it.
        var letter = selected.Substring(0, 1);

        if (!confirmed && !ShowConfirmCard("⚠  포맷 경고", Color.FromArgb(216, 67, 21), $"정말로 [{selected.Substring(0,2)}] 메모리를 빠른 포맷할까요?\n\n메모리의 모든 데이터가 삭제되며 되돌릴 수 없습니다!", "💾 포맷 진행", Color.FromArgb(216, 67, 21), "취  소"))
            return false;

        // Setting _working pauses drive polling and blocks search, install and restore for the
        // length of the format.
        _working = true;
        _btnFormat.Enabled = false;
        _btnStart.Enabled = false;
        _lblStage.Text = "포맷 중... 잠시만 기다리세요";
        _bar.Style = ProgressBarStyle.Marquee;     // 포맷엔 진행률이 없어 흐르는 막대로 (결과는 아래에서 숫자로 바꾼다)

        // 포맷은 화면을 멈추지 않도록 작업 스레드에서 돌린다.
        bool ok = await Task.Run(() => _driveService.FormatDrive(letter, _log, null, null, "FAT32"));
        _working = false;
        if (IsDisposed) return false;
        _bar.Style = ProgressBarStyle.Continuous; _bar.Value = 0;
        _lblStage.Text = ok ? "✅ 포맷 완료" : "⚠ 포맷 실패";
        _log.Invoke("[드라이브 설치] " + letter + ": 드라이브 포맷 " + (ok ? "완료" : "실패"));
        // Rebuilding the list resets the selection to the first entry and refreshes the free-space
        // figures.
        RefreshDrives();
        _btnFormat.Enabled = true;
        _btnStart.Enabled = true;   // 포맷 실패여도 다운로드부터는 진행할 수 있게 설치 버튼 복구
        if (ok) FormatFailNotice.NoteSuccess(letter[0]);   // 잘못 꽂힌 거면 실패 안내를 닫는다
        // The success card is skipped when confirmed is true, so the room-shortage retry does not
        // add an extra popup.
        if (ok && !confirmed)
            SettingsForm.ShowInfoCard(this, "✅  포맷 완료", $"{letter}: 메모리 포맷이 완료되었습니다.", UiStyle.Success);
        else if (!ok)
        {
            FormatFailNotice.Show(this, letter[0], false, m => _log.Invoke(m));
        }

        return ok;
    }

    /// <summary>
    /// Polls every 2000 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new() { Interval = 2000 };
    /// <summary>
    /// Names of usable removable drives joined by "|", for example "E:\|F:\". An empty string means
    /// none are connected.
    /// </summary>
    private string _driveSignature = "";

    // ── 메모리 꽂고 빼기 자동 인식 ────────────────────────────────────────────
    private void PollDrives()
    {
        if (_working) return;
        try
        {
            var signature = string.Join("|", DriveInfo.GetDrives().Where(DriveService.IsUsableRemovable).Select(d => d.Name));
            if (signature == _driveSignature) return;
            bool added = signature.Length > _driveSignature.Length;
            RefreshDrives();
            _lblStage.Text = added ? "💾 메모리가 인식되었습니다" : "메모리가 제거되었습니다";
        }
        catch { }
    }

    /// <summary>
    /// Each entry starts with the letter and colon, for example "E:  (MAP, 7.5GB 남음)" for
    /// 8,053,063,680 free bytes. Other methods read the first character as the letter and the first
    /// two as the root. The hard-disk entry is always added, so index 0 always exists. With no
    /// removable drive, that entry gets selected.
    /// </summary>
    private void RefreshDrives()
    {
        _cmbDrives.Items.Clear();
        var names = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                if (!DriveService.IsUsableRemovable(d)) continue;
                names.Add(d.Name);
                var label = d.VolumeLabel?.Trim() ?? "";
                var labelPart = label.Length > 0 ? label + ", " : "";
                _cmbDrives.Items.Add($"{d.Name.TrimEnd('\\')}  ({labelPart}{d.TotalFreeSpace / 1024d / 1024d / 1024d:F1}GB 남음)");
            }
        }
        catch { }
        _cmbDrives.Items.Add(HardDiskItem);
        // Updating the signature here keeps PollDrives from treating the list it just rebuilt as a
        // new change.
        _driveSignature = string.Join("|", names);
        _cmbDrives.SelectedIndex = 0;
        RefreshRestoreHint();
    }

    /// <summary>
    /// A stored value is used only if ExtractFolderId accepts it. Registry errors leave the default
    /// link in place.
    /// </summary>
    private void LoadSaved()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(BackupKey);
            var saved = key?.GetValue(FolderValueName) as string ?? "";
            if (DriveFileInstallService.ExtractFolderId(saved) != null)
                _folderLink = saved;
        }
        catch { }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it. Registry failures are ignored.
    /// </summary>
    private void SaveSaved()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(BackupKey);
            key.SetValue(FolderValueName, _folderLink);
            key.DeleteValue(LinkValueName, false);
        }
        catch { }
    }

    // 카드 맨 위에 놓인 버전 파일을 지도 폴더 안으로 옮긴다 — 지도 폴더가 하나일 때만.
    private void FixMappyVersionFile(string driveRoot)
    {
        try
        {
            var topVer = Path.Combine(driveRoot, "VersionInfo.ver");
            if (!File.Exists(topVer)) return;
            var mapDirs = Directory.EnumerateDirectories(driveRoot)
                .Select(d => Path.GetFileName(d))
                .Where(n => n != null && (n.Equals("Mappy", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("GNX", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("GNA", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("SpeedNavi", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (mapDirs.Count != 1)
            {
                if (mapDirs.Count > 1)
                    _log.Invoke("[종료모델] 맨 위 버전 파일을 옮길 지도 폴더가 여럿이라 그대로 둡니다 (" + string.Join(", ", mapDirs) + ").");
                return;
            }
            var innerVer = Path.Combine(driveRoot, mapDirs[0]!, "VersionInfo.ver");
            if (File.Exists(innerVer))
            {
                if (File.GetLastWriteTimeUtc(topVer) >= File.GetLastWriteTimeUtc(innerVer))
                {
                    DriveFileInstallService.ClearProtectedAttributes(innerVer);
                    File.Move(topVer, innerVer, true);
                    _log.Invoke("[종료모델] 버전 파일을 " + mapDirs[0] + " 안으로 옮겼습니다(예전 것은 새 것으로 바꿈).");
                }
                else
                {
                    File.Delete(topVer);
                    _log.Invoke("[종료모델] 버전 파일은 " + mapDirs[0] + " 안의 것이 새것이라 맨 위 옛 것은 지웠습니다.");
                }
            }
            else
            {
                File.Move(topVer, innerVer);
                _log.Invoke("[종료모델] 버전 파일을 " + mapDirs[0] + " 폴더 안으로 옮겼습니다 (카드를 다시 꽂으면 그 모델로 잡힙니다).");
            }
        }
        catch (Exception ex)
        {
            _log.Invoke("[종료모델] 버전 파일 자리를 잡지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Selects the first drive entry whose leading letter matches, ignoring case and the hard-disk
    /// entry. Changing the selection also refreshes the restore hint.
    /// </summary>
    private bool SelectDriveLetter(char letter)
    {
        try
        {
            foreach (var item in _cmbDrives.Items)
            {
                if (item is string s && s != HardDiskItem && s.Length > 0
                    && char.ToUpperInvariant(s[0]) == char.ToUpperInvariant(letter))
                {
                    _cmbDrives.SelectedItem = item;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Unlike FixMappyVersionFile, an existing version file inside the fixed folder always wins,
    /// whatever the timestamps. It runs first after an install, so once it has moved or deleted the
    /// root file, FixMappyVersionFile finds nothing to do.
    /// </summary>
    private void FixGiniCardLayout(string driveRoot)
    {
        try
        {
            var giniDir = Path.Combine(driveRoot, "SpeedNavi_GiNi");
            if (!Directory.Exists(giniDir)) return;
            var innerVer = Path.Combine(giniDir, "VersionInfo.ver");
            var topVer = Path.Combine(driveRoot, "VersionInfo.ver");
            if (!File.Exists(topVer)) return;
            if (File.Exists(innerVer))
            {
                File.Delete(topVer);
                _log.Invoke("[종료모델] 버전 파일을 카드 자리(SpeedNavi_GiNi)에 두고 루트 것은 지웠습니다.");
            }
            else
            {
                File.Move(topVer, innerVer);
                _log.Invoke("[종료모델] 버전 파일을 SpeedNavi_GiNi 안으로 옮겼습니다.");
            }
        }
        catch (Exception ex)
        {
            _log.Invoke("[종료모델] 버전 파일 자리를 잡지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the previous hint first, then looks for a backup of the selected card, for example
    /// root "E:\", under the backup root derived from the download path in settings. Any error
    /// leaves the link hidden.
    /// </summary>
    private void RefreshRestoreHint()
    {
        try
        {
            _restorable = null;
            if (_lnkRestore != null) _lnkRestore.Visible = false;
            if (_cmbDrives.SelectedItem is not string selected || selected == HardDiskItem) return;
            var root = selected.Substring(0, 2) + "\\";
            var found = CardBackupService.FindFor(
                CardBackupService.BackupRootFor(new AppSettingsService().Load().UsableDownloadPath), root);
            if (found == null) return;
            _restorable = found;
            _lnkRestore!.Text = $"↩  이 카드는 {found.At:M월 d일} 백업이 있습니다 — 눌러서 되돌리기";
            _lnkRestore.Visible = true;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Restores the backup found for the selected card. The backup info is read before the confirm
    /// dialog, so that dialog describes exactly what is restored. The stop button cancels through
    /// the shared _cts, and the hint is re-checked at the end.
    /// </summary>
    private async Task RestoreSelectedDriveAsync()
    {
        if (_working || _restorable == null) return;
        if (_cmbDrives.SelectedItem is not string selected || selected == HardDiskItem) return;
        var root = selected.Substring(0, 2) + "\\";
        var info = _restorable;
        if (!ShowConfirmCard("↩  원래대로 되돌릴까요?", UiStyle.TitleNavy,
                $"{(info.Model.Length > 0 ? info.Model : "이 카드")}\n{info.At:yyyy-MM-dd HH:mm} 에 떠 둔 것 · {info.Bytes / 1024d / 1024d / 1024d:N1}GB · 파일 {info.Files}개\n\n{root} 에 그때 내용을 다시 넣습니다.\n" +
                "지금 카드에 있는 같은 이름 파일은 덮어씁니다.",
                "되돌리기", UiStyle.Success, "그만두기"))
            return;

        _working = true;
        _btnStart.Enabled = false;
        _btnFormat.Enabled = false;
        _btnStop.Enabled = true;
        _lnkRestore.Visible = false;
        _bar.Style = ProgressBarStyle.Continuous;
        var progress = new Progress<CardBackupService.Progress>(p =>
        {
            // Long arithmetic keeps large byte counts from overflowing, and the result is capped
            // at 100. For example, 3 GiB done of 6 GiB gives 50.
            if (p.Total > 0) _bar.Value = Math.Min(100, (int)(p.Done * 100L / p.Total));
            _lblStage.Text = $"되돌리는 중... {p.Done / 1024L / 1024L:N0} / {p.Total / 1024L / 1024L:N0} MB";
            _lblEta.Text = p.File;
        });
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var (ok, msg) = await CardBackupService.RestoreAsync(info.Dir, root, progress, _cts.Token);
        _working = false;
        if (IsDisposed) return;
        _btnStart.Enabled = true;
        _btnStop.Enabled = false;
        _btnFormat.Enabled = true;
        _bar.Value = ok ? 100 : 0;
        _lblStage.Text = ok ? "✅ 되돌리기 완료" : "⚠ 되돌리기 실패";
        _lblEta.Text = "";
        _log.Invoke("[되돌리기] " + msg);
        SettingsForm.ShowInfoCard(this, ok ? "↩  되돌렸습니다" : "⚠  되돌리지 못했습니다",
            ok ? msg + "\n\n카드를 빼서 기기에 꽂아 확인해 주세요." : msg,
            ok ? UiStyle.Success : UiStyle.Danger);
        RefreshRestoreHint();
    }

    // 덮어쓰기 전에 지금 카드를 떠 둘지 묻고, 고르면 백업한다. false 면 설치를 그만둔다.
    private async Task<bool> AskAndBackupCardAsync(string driveRoot, string downloadDir)
    {
        try
        {
            var backupRoot = CardBackupService.BackupRootFor(downloadDir);
            var plan = await Task.Run(() => CardBackupService.Decide(driveRoot, backupRoot, IsSameMapVersion));
            if (!plan.Needed)
            {
                _log.Invoke("[백업] 건너뜁니다 - " + plan.Reason);
                return true;
            }
            var model = plan.Model.Length > 0 ? plan.Model : "이 카드";
            var gb = plan.Bytes / 1024d / 1024d / 1024d;
            // The estimate assumes about 60 MiB per second, rounded up, with at least one minute.
            // For example, 7,680 MiB gives 128 seconds and so 3 minutes.
            var minutes = Math.Max(1, (int)Math.Ceiling(plan.Bytes / 60d / 1024d / 1024d / 60d));
            if (!ShowConfirmCard("💾  덮기 전에 지금 카드를 떠 둘까요?", UiStyle.TitleNavy,
                    $"{plan.Reason}.\n\n{model}\n{gb:N1}GB · 파일 {plan.Files}개 · 약 {minutes}분\n\n" +
                    "떠 두면 넣은 뒤에 기기가 안 읽어도 원래대로 되돌릴 수 있습니다.\n종료된 모델은 한 번 지우면 다시 구할 수 없습니다.",
                    "떠 두고 진행 (권장)", UiStyle.Success, "그냥 진행"))
            {
                _log.Invoke("[백업] 매장이 백업 없이 진행을 골랐습니다.");
                return true;
            }
            // When there is no room, the user chooses between installing without a backup (true)
            // and stopping (false).
            var (roomOk, roomMsg) = CardBackupService.CheckRoom(plan.DestDir, plan.Bytes);
            if (!roomOk)
            {
                _log.Invoke("[백업] 공간이 모자랍니다: " + roomMsg.Replace("\n", " "));
                return ShowConfirmCard("⚠  백업할 공간이 없습니다", UiStyle.Warning,
                    roomMsg + "\n\n백업 없이 그냥 진행할까요?", "그냥 진행", Color.FromArgb(216, 67, 21), "그만두기");
            }
            _log.Invoke($"[백업] {plan.DestDir} 에 떠 둡니다 ({gb:N1}GB)");
            _lblStage.Text = "카드를 떠 두는 중...";
            _bar.Style = ProgressBarStyle.Continuous;
            _btnStart.Enabled = false;
            _btnStop.Enabled = true;
            var progress = new Progress<CardBackupService.Progress>(p =>
            {
                if (p.Total > 0) _bar.Value = Math.Min(100, (int)(p.Done * 100L / p.Total));
                _lblStage.Text = $"카드를 떠 두는 중... {p.Done / 1024L / 1024L:N0} / {p.Total / 1024L / 1024L:N0} MB";
                _lblEta.Text = p.File;
            });
            _cts?.Dispose();
            // The backup gets its own cancellation source, so the stop button can interrupt it.
            // StartCoreAsync replaces this source before the install.
            _cts = new CancellationTokenSource();
            var (ok, msg) = await CardBackupService.BackupAsync(driveRoot, plan, progress, _cts.Token);
            _btnStart.Enabled = true;
            _btnStop.Enabled = false;
            _bar.Value = 0;
            _lblStage.Text = "";
            _lblEta.Text = "";
            _log.Invoke("[백업] " + msg);
            if (ok)
            {
                SettingsForm.ShowInfoCard(this, "💾  떠 두었습니다",
                    msg + "\n\n" + plan.DestDir + "\n\n넣은 뒤 기기가 안 읽으면, 그 카드를 다시 꽂으면 되돌리기가 뜹니다.", UiStyle.Success);
                return true;
            }
            return ShowConfirmCard("⚠  백업하지 못했습니다", UiStyle.Warning,
                msg + "\n\n이대로 진행하면 지금 카드에 든 것은 되돌릴 수 없습니다.\n계속할까요?",
                "그래도 진행", Color.FromArgb(216, 67, 21), "그만두기");
        }
        catch (Exception ex)
        {
            _log.Invoke("[백업] 확인 중 오류: " + ex.Message);
            return true;
        }
    }

    // 카드에 든 지도 버전이 그 모델의 마지막 지도 버전과 같은지.
    internal static bool IsSameMapVersion(string model, string mapVer)
    {
        var entry = GiniEolMapService.FindCached(model);
        return entry != null && !string.IsNullOrWhiteSpace(entry.MapVer)
            && string.Equals(entry.MapVer.Trim(), mapVer.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also true during the short preparation gap before _working is set, when dialogs are open.
    /// </summary>
    public bool IsBusy => _working || _starting;

    private async Task StartAsync()
    {
        // 설치·포맷처럼 더블클릭·빠른 재클릭으로 팝업이 여러 번 못 뜨게 막는다.
        // 팝업을 띄우기 전의 준비(백업 확인·자리 확인)도 이 문 안에서 한다 — await 사이에 한 번 더 들어와
        // 창이 두 개 뜨던 것을 막는다.
        if (_working || _starting) return;
        // The flag stays set across every await in StartCoreAsync, including its own retry call,
        // and the finally block clears it even after an exception.
        _starting = true;
        try { await StartCoreAsync(); }
        finally { _starting = false; }
    }

    // 설치 한 번 — 메모리·파일 확인 → 자리 확인 → (고르면) 카드 백업 → 받기·풀기·넣기 → 카드 손질·표식 → 완료 알림.
    private async Task StartCoreAsync()
    {
        if (_cmbDrives.SelectedItem is not string selected)
        {
            SettingsForm.ShowInfoCard(this, "⚠  메모리 없음", "설치할 메모리를 고르세요.\nSD/USB를 연결하면 자동으로 인식됩니다.", UiStyle.Warning);
            return;
        }
        bool toHardDisk = selected == HardDiskItem;
        // 정해진 순서가 있으면 그 순서대로, 없으면 고른 파일(링크) 하나.
        bool planned = AutoPlan is { Count: > 0 };
        // Without a plan there is a single step with the link from the hidden box and an empty
        // search value, and that link must hold a file id.
        var steps = planned ? AutoPlan!.ToList() : new List<(string graph, string search)> { (_txtLink.Text.Trim(), "") };
        if (!planned && DriveFileInstallService.ExtractFileId(steps[0].graph) == null)
        {
            SettingsForm.ShowInfoCard(this, "⚠  파일을 고르세요", "설치할 파일을 검색해 목록에서 고르거나 링크를 넣어 주세요.", UiStyle.Warning);
            return;
        }
        // The model name comes from the plan title, then the picked file name, then the first
        // step's search value.
        var model = AutoPlanTitle.Length > 0 ? AutoPlanTitle : _pickedName.Length > 0 ? _pickedName : steps[0].search;
        var downloadDir = new AppSettingsService().Load().UsableDownloadPath;

        // The letter is '\0' in hard-disk mode. RoomFailAsync and the space checks are skipped
        // there.
        char letter = toHardDisk ? '\0' : selected[0];
        string root;
        if (toHardDisk)
        {
            // 하드디스크로 받을 때는 받는 자리 아래 그 파일 이름의 폴더에 푼다.
            var name = Path.GetFileNameWithoutExtension(planned ? steps[0].search : _pickedName);
            name = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
            root = Path.Combine(downloadDir, name.Length > 0 ? name : "지도");
            try { Directory.CreateDirectory(root); }
            catch (Exception ex)
            {
                SettingsForm.ShowInfoCard(this, "⚠  저장 폴더를 만들지 못했습니다", root + "\n" + ex.Message, UiStyle.Danger);
                return;
            }
        }
        else root = selected.Substring(0, 2) + "\\";

        // 자리가 모자랄 때 — 포맷하면 들어가는 카드면 포맷할지 묻는다(15분 안에 두 번째면 묻지 않고 카드를 바꾸라고 한다).
        // true 면 그 카드를 포맷까지 마쳤다.
        async Task<bool> RoomFailAsync(string why, bool formatFits)
        {
            int n = CountRoomFail(letter);
            _log.Invoke($"[드라이브 설치] {letter}: 자리가 모자랍니다 ({n}번째): " + why.Replace("\n", " "));
            if (!formatFits || n >= 2)
            {
                SettingsForm.ShowInfoCard(this, "⚠  메모리 공간이 모자랍니다",
                    why + (n >= 2 ? $"\n\n이 메모리에서 {n}번째로 모자랍니다 - 더 큰 메모리로 바꿔 꽂고 다시 해 주세요." : ""), UiStyle.Warning);
                return false;
            }
            if (!ShowConfirmCard("⚠  메모리 공간이 모자랍니다", Color.FromArgb(216, 67, 21),
                    why + $"\n\n포맷하면 들어갑니다. [{letter}:] 메모리를 포맷하고 다시 넣을까요?\n메모리의 모든 데이터가 삭제되며 되돌릴 수 없습니다!",
                    "💾 포맷하고 넣기", Color.FromArgb(216, 67, 21), "그만두기"))
                return false;
            return await FormatSelectedDriveAsync(true, letter);
        }

        // 여러 권으로 나뉜 자료는 크기를 알고 있으니 넣기 전에 자리를 본다.
        long need = AutoPlanSplit ? AutoPlanSplitBytes.Sum() : 0;
        if (!toHardDisk && need > 0)
        {
            long free = -1, size = 0;
            try { var d = new DriveInfo(root); free = d.TotalFreeSpace; size = d.TotalSize; } catch { }
            if (free >= 0 && free < need)
            {
                var why = $"메모리 공간이 모자랍니다 - 지도는 {need / 1024d / 1024d / 1024d:N1}GB 인데 남은 공간은 {free / 1024d / 1024d / 1024d:N1}GB 입니다.";
                if (!await RoomFailAsync(why, size > need)) return;
            }
        }

        // 덮어쓰기 전에 카드를 떠 둘지 묻는다 — 그만두기를 고르면 넣지 않는다.
        if (!toHardDisk && !await AskAndBackupCardAsync(root, downloadDir))
        {
            _log.Invoke("[드라이브 설치] 매장이 설치를 그만두었습니다.");
            return;
        }
        // The backup dialogs await, and the form may have closed during them.
        if (IsDisposed) return;

        // 카드에 같은 이름이 있을 때: 맨 위 것을 갈아 끼우는 계획이면 지우고, 덮어쓰는 계획이면 그대로 덮고, 아니면 묻는다.
        Func<string[], bool>? onConflict = toHardDisk || AutoPlanOverwrite ? null
            : AutoPlanReplaceTop ? _ => true
            : names => (bool)Invoke(new Func<bool>(() => ShowConfirmCard("⚠  이미 들어 있는 자료", UiStyle.TitleNavy,
                "메모리에 같은 이름이 이미 있습니다.\n" + string.Join(", ", names.Take(5)) + (names.Length > 5 ? " …" : "") +
                "\n\n지우고 새로 넣을까요?\n([그대로 덮기] 를 고르면 위에 덮어씁니다)",
                "지우고 넣기", UiStyle.Danger, "그대로 덮기")));

        _working = true;
        _btnStart.Enabled = false;
        _btnFormat.Enabled = false;
        _btnSearch.Enabled = false;
        _btnStop.Enabled = true;
        _lnkRestore.Visible = false;
        _lblIdleHint.Visible = false;
        _lblStage.Visible = true;
        _bar.Visible = true;
        _bar.Style = ProgressBarStyle.Continuous;
        _bar.Value = 0;
        _lblEta.Text = "";
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Shared with the progress handler so that multi-step plans show a prefix such as "[2/3]".
        int at = 0;
        string stageKey = "";
        var progress = new Progress<DriveFileInstallService.Progress>(p =>
        {
            if (IsDisposed) return;
            // 단계가 바뀌면(숫자 앞 글이 달라지면) 그 단계에 머문 시간을 다시 잰다.
            var key = p.Stage.Split(new[] { "..." }, 2, StringSplitOptions.None)[0];
            if (_stageWatch == null || key != stageKey) { stageKey = key; _stageWatch = Stopwatch.StartNew(); }
            _lastStage = p.Stage;
            _lastPct = p.Percent;
            _lblStage.Text = (steps.Count > 1 ? $"[{at + 1}/{steps.Count}] " : "") + p.Stage;
            if (p.Percent < 0) _bar.Style = ProgressBarStyle.Marquee;
            else
            {
                _bar.Style = ProgressBarStyle.Continuous;
                _bar.Value = Math.Max(0, Math.Min(100, (int)p.Percent));
            }
            double sec = _stageWatch.Elapsed.TotalSeconds;
            // The service's own ETA is used when it gives one. Otherwise, after 3 seconds and
            // between 0 and 100 percent, the remaining time is elapsed × (100 - pct) / pct. For
            // example, 30 seconds at 25% gives 90 seconds, shown as about 1 minute.
            _lblEta.Text = p.Eta.Length > 0 ? p.Eta
                : p.Percent > 0 && p.Percent < 100 && sec >= 3 ? FormatRemain(sec * (100 - p.Percent) / p.Percent) : "";
        });

        var total = Stopwatch.StartNew();
        long bytes = 0;
        double dlSec = 0;
        bool streamed = false;
        string verify = "";
        bool ok = false;
        string msg = "";
        try
        {
            for (at = 0; at < steps.Count; at++)
            {
                var (graph, search) = steps[at];
                // 넣는 동안 다음 조각을 미리 받아 둔다.
                if (at + 1 < steps.Count) _service.StartPrefetch(steps[at + 1].search, downloadDir, _log, ct);
                var what = search.Length > 0 ? search : _pickedName.Length > 0 ? _pickedName : graph;
                _log.Invoke($"[드라이브 설치] {(steps.Count > 1 ? $"{at + 1}/{steps.Count} " : "")}{what} → {root}");
                (ok, msg) = await _service.InstallToDriveAsync(graph, root, _log, progress, ct, downloadDir,
                    onConflict, search.Length > 0 ? search : null);
                // The first failed step ends the plan. The steps already copied stay on the card.
                if (!ok) break;
                bytes += _service.LastBytes;
                dlSec += _service.LastSeconds;
                streamed |= _service.LastStreamed;
                // Only the last non-empty verify text is kept for the completion toast.
                if (_service.LastVerify.Length > 0) verify = _service.LastVerify;
                _log.Invoke("[드라이브 설치] " + msg.Replace("\n", " "));
                OnFileInstalled?.Invoke(what, _service.LastSource ?? "", _service.LastBytes, _service.LastSeconds,
                    _service.LastStreamed, _service.LastVerify);
            }
        }
        catch (Exception ex)
        {
            ok = false;
            // Any exception becomes a failure message, so the code after the try still re-enables
            // the buttons.
            msg = "처리 중 오류가 발생했습니다.\n" + ex.Message;
        }
        finally
        {
            // Runs even on exception, so ProgressNow returns empty and the timer-based drive
            // polling resumes.
            _working = false;
            _stageWatch = null;
        }
        if (IsDisposed) return;
        _btnStart.Enabled = true;
        _btnFormat.Enabled = true;
        _btnSearch.Enabled = true;
        _btnStop.Enabled = false;
        _bar.Style = ProgressBarStyle.Continuous;
        _lblEta.Text = "";

        if (ok)
        {
            _bar.Value = 100;
            // Hard-disk mode opens the folder in Explorer and skips every step that only applies
            // to a card.
            if (toHardDisk)
            {
                _lblStage.Text = "✅ 다운로드 완료";
                _log.Invoke("[드라이브 설치] 하드디스크에 받았습니다: " + root);
                try { Process.Start("explorer.exe", "\"" + root + "\""); } catch { }
                SettingsForm.ShowInfoCard(this, "✅  다운로드 완료", model + "\n\n" + root + " 에 받았습니다.", UiStyle.Success);
                return;
            }
            // Order matters here: the fixed-folder layout check runs before the general
            // version-file move.
            if (AutoPlanGiniCardLayout) FixGiniCardLayout(root);
            FixMappyVersionFile(root);
            WriteCardMarker(root);
            try { OnInstalledToCard?.Invoke(root); }
            catch (Exception ex) { _log.Invoke("[드라이브 설치] 설치 뒤 기록 실패: " + ex.Message); }
            _lblStage.Text = "✅ 설치 완료";
            _log.Invoke($"[드라이브 설치] {model} → {root} 설치 완료 ({total.Elapsed.TotalSeconds:F0}초)");
            RefreshRestoreHint();
            ShowDoneToast(model, total.Elapsed, bytes, dlSec, verify, streamed);
            return;
        }

        _bar.Value = 0;
        // Cancellation is detected from the token and not from the message, and no dialog is shown
        // for it.
        if (ct.IsCancellationRequested)
        {
            _lblStage.Text = "설치를 중단했습니다";
            _log.Invoke("[드라이브 설치] 중단: " + (CancelWhy.Length > 0 ? CancelWhy : msg.Replace("\n", " ")));
            return;
        }
        _lblStage.Text = "⚠ 설치 실패";
        _log.Invoke("[드라이브 설치] 실패: " + msg.Replace("\n", " "));
        // 자리가 모자라 못 넣은 것 — 포맷하면 들어가면 포맷하고 처음부터 다시 넣는다.
        if (!toHardDisk && msg.Contains("모자랍니다"))
        {
            if (await RoomFailAsync(msg, _service.LastFormatWouldFit) && !IsDisposed)
                await StartCoreAsync();
            return;
        }
        SettingsForm.ShowInfoCard(this, "⚠  설치 실패", msg, UiStyle.Danger);
    }

    // 카드(드라이브 글자)별 자리 확인 실패 횟수 — 15분 안에 다시 실패하면 이어서 센다.
    private static readonly Dictionary<char, (int Count, DateTime At)> _roomFail = new();

    /// <summary>
    /// Works on a sliding window from the latest failure, because the timestamp is updated on each
    /// call. Two failures five minutes apart give 1 and then 2, and a third one twenty minutes
    /// after the second resets to 1.
    /// </summary>
    private static int CountRoomFail(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        lock (_roomFail)
        {
            int count = _roomFail.TryGetValue(letter, out var last) && (DateTime.Now - last.At).TotalMinutes < 15
                ? last.Count + 1
                : 1;
            _roomFail[letter] = (count, DateTime.Now);
            return count;
        }
    }

    /// <summary>
    /// Picks hours, minutes or seconds. For example, 3725 seconds gives 1 hour 2 minutes, 90 gives
    /// 1 minute, and 42.4 gives 42 seconds.
    /// </summary>
    private static string FormatRemain(double sec)
    {
        return sec >= 3600 ? $"남은 시간 약 {(int)(sec/3600)}시간 {(int)((sec%3600)/60)}분"
             : sec >= 60   ? $"남은 시간 약 {(int)(sec/60)}분"
                           : $"남은 시간 약 {sec:0}초";
    }

    // 지도 설치를 마친 시점 — "끝났습니다"와 무엇을 얼마나 넣었나를 그대로 보여 준다.
    // 창 구석에 뜨는 작은 카드로.
    private void ShowDoneToast(string model, TimeSpan total, long bytes, double dlSec, string verify, bool overlapped = false)
    {
        string Dur(TimeSpan d) => d.TotalMinutes >= 1 ? $"{(int)d.TotalMinutes}분 {d.Seconds}초" : $"{Math.Max(1, d.Seconds)}초";
        string Size(long b) => b >= 1024L*1024*1024 ? $"{b/1024.0/1024/1024:0.0}GB" : $"{Math.Max(1, b/1024/1024)}MB";

        try
        {
            var rows = new List<(string Icon, string Key, string Val)> { ("⏱", "총 걸린 시간", Dur(total)) };
            if (overlapped)
            {
                // 받기와 넣기가 한 줄기 — 따로 센 구간(아래 분기)을 쓰면 구간의 합이 총시간을 넘어 버린다.
                rows.Add(("📥", "지도 받기", (bytes > 0 ? Size(bytes) + " · " : "") + "넣는 동안 함께 받았습니다"));
                rows.Add(("💾", "카드에 넣기", "받으면서 함께 넣었습니다"));
            }
            else if (dlSec >= 1 && bytes > 0)
            {
                // The average rate is in MiB per second. For example, 2 GiB in 100 seconds gives
                // "20.5MB/s". The copy time is the total minus the download seconds.
                rows.Add(("📥", "지도 받기", $"{Dur(TimeSpan.FromSeconds(dlSec))} · {Size(bytes)} · 평균 {bytes / dlSec / (1024.0 * 1024):0.#}MB/s"));
                rows.Add(("💾", "카드에 넣기", "약 " + Dur(total - TimeSpan.FromSeconds(dlSec))));
            }
            else
            {
                // With no measured download time, the archive was taken from what had already been
                // downloaded. Both rows then fall back to the total time.
                rows.Add(("📥", "지도 받기", "받아 둔 지도를 썼습니다"));
                rows.Add(("💾", "카드에 넣기", "약 " + Dur(total) + (bytes > 0 ? " · " + Size(bytes) : "")));
            }
            if (verify.Length > 0) rows.Add(("🔍", "넣은 뒤 확인", verify.Replace("확인 ", "").Replace("다름 0", "이상 없음")));
            rows.Add(("✅", "결과", "완료 · 메모리를 빼셔도 됩니다"));

            _log.Invoke("[완료 알림] " + model + " · " + string.Join(" · ", rows.ConvertAll(r => r.Key + " " + r.Val)));
            var owner = Owner ?? this;
            var toast = new InstallDoneToast(model + " 설치 완료", model, rows, null);
            // Clicking the toast on the main window sends it back to the main menu.
            if (owner is MainForm mf)
                toast.FormClosed += (_, _) => { if (toast.ClosedByClick) mf.GoMainMenuAfterDone(); };
            toast.ShowAtCorner(owner);
        }
        catch (Exception ex)
        {
            _log.Invoke("[완료 알림] 띄우지 못했습니다: " + ex.Message);
        }
    }

    // 카드에 모델을 알려 주는 표식 파일을 남긴다 — 이미 있으면 그대로 둔다.
    private void WriteCardMarker(string driveRoot)
    {
        var tag = AutoPlanMarker.Trim();
        if (tag.Length == 0) return;
        if (tag.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { _log.Invoke("[표식] '" + tag + "' 은 파일 이름으로 쓸 수 없어 남기지 않았습니다."); return; }
        try
        {
            var p = Path.Combine(driveRoot, tag);
            if (File.Exists(p)) return;
            File.WriteAllText(p, $"DALVAVEL {AutoPlanTitle} {DateTime.Now:yyyy-MM-dd HH:mm}\r\n",
                new System.Text.UTF8Encoding(false));
            _log.Invoke("[표식] 카드에 '" + tag + "' 을 남겼습니다 - 다음부터 꽂으면 모델까지 잡힙니다.");
        }
        catch (Exception ex) { _log.Invoke("[표식] 남기지 못했습니다: " + ex.Message); }
    }
    /// <summary>
    /// Stops the drive polling and cancels any running work when the form goes away.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _pollTimer.Stop(); _pollTimer.Dispose();
        _cts?.Cancel();
        base.OnFormClosed(e);
    }
}
