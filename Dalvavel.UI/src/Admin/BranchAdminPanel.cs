/*
 * Shows the branch-management screen inside the admin window: a search row, a row of filter
 * buttons, a results grid and a bar of action buttons that lays itself out to fit the window
 * width. Every list view follows one path. SearchAsync, ShowFilteredAsync or ShowOnlineAsync loads
 * BranchRow values into _rows, then RefreshPresenceAsync reloads the presence dictionaries, then
 * FillGrid draws the rows from those dictionaries. The 30-second watch timer and the refresh
 * button only rewrite the live, work and today cells, through UpdateLiveCells. Generation counters
 * let a slow search or diff lookup notice that a newer one started, and then drop its own result.
 * A scoped agency account gets fewer buttons and columns, and different search limits.
 */
using Dalvavel.Core.Services;
using Dalvavel.Core.Models;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 어드민 프로그램 안에서 돌아가는 지점 관리 화면.
///
/// 별도 창을 띄우지 않고 본문 영역을 채운다.
/// 권한 판단은 AdminBranchService.IsScoped 로 끊는다 — "어드민인지" 가 아니라
/// "개별 대리점 계정인지" 를 묻는다.
/// </summary>
public sealed class BranchAdminPanel : Panel
{
    /// <summary>
    /// Service for every branch query and change. It is built with the scope and the admin id, and
    /// its IsScoped flag decides which buttons, columns and filters this panel creates or removes.
    /// </summary>
    readonly AdminBranchService _svc;
    readonly PresenceService _presence;
    /// <summary>
    /// Trimmed agency code passed to the constructor. Empty means the head-office view. When it is
    /// not empty, the grant column is hidden, searches without a keyword are capped, the panel
    /// opens on the agency's own branches, and audit logs record the actor as "agency".
    /// </summary>
    readonly string _scopeAd;

    /// <summary>업데이터가 떠 있어도 기록이 이보다 오래 없으면 "켜둔 채" 로 본다.</summary>
    const int BusyStaleMinutes = 60;
    /// <summary>
    /// Separators that ApplyBusyStatus appends to the status text and later searches for, to cut
    /// off the previous suffix. VerMark is also the first part of both other marks, so the version
    /// note is located by VerMark plus the exact note text, not by VerMark alone.
    /// </summary>
    const string BusyMark = "  ·  작업중 ";
    const string IdleMark = "  ·  켜둔 채 ";
    const string VerMark = "  ·  ";

    /// <summary>
    /// Action buttons are created once in the constructor. Whether a button is on screen depends
    /// only on whether it was added to Controls. LayoutButtons and the right-click menu both skip
    /// any button whose Parent is null.
    /// </summary>
    readonly Button _btnResetPc;
    readonly Button _btnResetPw;
    readonly Button _btnToggle;
    readonly Button _btnGrant;
    readonly Button _btnDone;
    readonly Button _btnForm;
    readonly Button _btnNotice;
    readonly Button _btnEdit;
    readonly Button _btnDelete;
    readonly Button _btnPushUpdate;
    readonly Button _btnExcel;
    readonly Button _btnHistory;
    readonly Button _btnOtpOff;
    readonly Button _btnCmsDone;
    readonly Button _btnRollout;
    readonly Button _btnSchedule;
    readonly Button _btnRetire;
    readonly Button _btnRetiredBox;
    readonly Button _btnDue;
    readonly Button _btnRemote;
    readonly Button _btnRestart;
    readonly Button _btnUnlock;
    readonly Button _btnLog;

    // 생성 시 받은 권한을 보관한다 — 원격 연결 창에 넘긴다.
    readonly string _grant;
    /// <summary>
    /// Admin id used for audit logs, schedule ownership, the retire call and
    /// AdminBranchService.WhyCannotDelete. That last call decides whether the delete and retire
    /// buttons are enabled.
    /// </summary>
    readonly string _myId;

    /// <summary>
    /// Both monthly signup buttons are taken off the screen again for scoped accounts, and the
    /// filter row closes the gap they leave.
    /// </summary>
    Button _btnJoined;
    Button _btnJoinedPrev;
    /// <summary>
    /// Changed only through SetOnlineOnly. While it is true, SearchAsync and WhyNothingFoundAsync
    /// keep only rows whose id is in _online, and RefreshPresenceAsync also reloads _behind.
    /// </summary>
    bool _onlineOnly;
    readonly Button _btnLive;
    readonly Button _btnRefreshLive;
    readonly Button _btnPending;
    readonly Button _btnCms;
    readonly Button _btnShowPending;
    /// <summary>
    /// Each RefreshDiffAsync call takes the next number. After its server call returns, it compares
    /// the number with this field, so a diff for a row the user has already left is thrown away.
    /// </summary>
    int _diffGeneration;
    /// <summary>
    /// SearchAsync keeps its own incremented copy and checks it after every await.
    /// ShowFilteredAsync and ShowOnlineAsync raise this counter too, so a live search still in
    /// flight gives up instead of writing over their list.
    /// </summary>
    int _searchGeneration;
    /// <summary>
    /// True only while ClearSearchQuietly empties the search box. The TextChanged handler then
    /// reaches QueueLiveSearch, which returns at once.
    /// </summary>
    bool _quiet;

    /// <summary>
    /// Used for login-failure counts, temporary passwords and the branch info behind the
    /// application form.
    /// </summary>
    readonly Dalvavel.Core.Services.DatabaseService _db = new DatabaseService();
    /// <summary>최근 3분 안에 하트비트가 온 지점.</summary>
    HashSet<string> _online = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 제조사 업데이터가 떠 있는 지점 — 새 판을 받느라 바쁜 것.
    /// </summary>
    HashSet<string> _busy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>바쁜 지점이 지금 하고 있는 일과 그 뒤로 흐른 분.</summary>
    Dictionary<string, PresenceService.BusyWork> _busyWork = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>오늘 받아 간 지도 수 — 지점 아이디로.</summary>
    Dictionary<string, int> _todayCount = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>걸려 있는 pending_command — 지점 아이디 → 표시 글.</summary>
    Dictionary<string, string> _pendingCmd = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>PC 대수·IP/MAC 이상 — 지점 아이디로. 10분마다 다시 읽는다.</summary>
    Dictionary<string, AdminBranchService.PcUsage> _pcUsage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>해지요청 — 지점 아이디(또는 지점명)로. 값은 "해지 / 정지" 구분.</summary>
    Dictionary<string, string> _cancelReq = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sends the notice emails offered under the suspend and schedule confirm dialogs.
    /// </summary>
    readonly Dalvavel.Core.Services.FormMailService _mail = new();
    /// <summary>
    /// Reads, sets and cancels the suspend/terminate schedules. RefreshPresenceAsync reloads
    /// _schedule from it, and EditScheduleAsync writes to it.
    /// </summary>
    readonly Dalvavel.Core.Services.BranchScheduleService _sched = new();
    /// <summary>
    /// Pending schedule per branch id. When the branch is not already off, FillGrid uses it to
    /// replace the state text and colour the state cell purple.
    /// </summary>
    Dictionary<string, Dalvavel.Core.Services.BranchScheduleService.Row> _schedule = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last PC-usage read. It starts at MinValue, so the first RefreshPresenceAsync
    /// always reads. After that, the read repeats at most once every ten minutes.
    /// </summary>
    DateTime _pcUsageAt = DateTime.MinValue;
    /// <summary>
    /// Per branch id, the number of PCs on now and a total used by PcCellText. That method divides
    /// the first by the larger of this total and the thirty-day usage count.
    /// </summary>
    Dictionary<string, (int pcs, int branches)> _livePc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>맵토리는 꺼져 있고 제조사 도우미만 일하는 PC 수.</summary>
    Dictionary<string, int> _agentOnlyPc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>켜져 있지만 새 판을 못 받고 있는 지점 — 최근 24시간의 사유.</summary>
    Dictionary<string, string> _blockedWhy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>표시 버전이 유효 판보다 낮은 PC — 지점 아이디로.</summary>
    Dictionary<string, AdminBranchService.BehindPcs> _behind = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tooltip timings are in milliseconds. A popup stays up to 20 seconds, long enough for the
    /// multi-line version and blocked-update tooltips.
    /// </summary>
    readonly ToolTip _tip = new() { AutoPopDelay = 20000, InitialDelay = 250, ReshowDelay = 100 };
    /// <summary>
    /// 상태줄 끝 요약 — 실제 판별로 센 PC 수.  요구하는 판 N대 · 옛판 N대.
    /// ApplyBusyStatus 가 상태줄 끝에 다시 붙인다.
    /// </summary>
    string _verNote = "";
    /// <summary>상태줄에 마지막으로 붙인 요약 — 다음에 붙일 때 이것을 떼어 낸다.</summary>
    string _shownVerNote = "";

    /// <summary>
    /// Search box. TextChanged queues a debounced live search, and Enter searches right away.
    /// </summary>
    readonly TextBox _txtSearch = new();
    readonly ComboBox _cboField = new();
    /// <summary>
    /// Results grid. Every row's Tag holds its BranchRow, and Selected reads the row back from
    /// there, so sorting a column does not break the link between row and branch.
    /// </summary>
    readonly DataGridView _grid = new();
    readonly Label _lblStatus = new();
    /// <summary>
    /// Width each button had the first time LayoutButtons saw it. Layout adds spare width on top of
    /// it, so later passes still measure from the original size.
    /// </summary>
    readonly Dictionary<Button, int> _btnNaturalWidth = new();
    /// <summary>
    /// Refreshes the pending bar, button counts, rollout button and live cells every 30 seconds,
    /// but only while the panel is visible and its form is not minimised.
    /// </summary>
    readonly System.Windows.Forms.Timer _watchTimer = new() { Interval = 30000 };
    /// <summary>
    /// Notice strip for ownership-change requests. LayoutButtons moves the grid down by S(46) while
    /// it is visible.
    /// </summary>
    readonly Panel _pendingBar = new();
    readonly Label _lblPending = new();
    readonly OwnershipDiffBar _diffBar = new();
    /// <summary>
    /// Id of the branch whose ownership diff is on show. Empty means the bar is hidden, which lets
    /// RefreshDiffAsync skip a relayout when nothing changes.
    /// </summary>
    string _diffFor = string.Empty;
    /// <summary>
    /// The list FillGrid draws from. Each search, filter view or pending view replaces the whole
    /// list.
    /// </summary>
    List<AdminBranchService.BranchRow> _rows = new();
    /// <summary>
    /// Debounce for typing. Each keystroke restarts it, so the search runs once 180 ms after the
    /// last key.
    /// </summary>
    readonly System.Windows.Forms.Timer _typeTimer = new() { Interval = 180 };

    /// <summary>
    /// Amber for a busy branch whose updater wrote a record recently. The rollout button and
    /// blocked-update rows use it too.
    /// </summary>
    static readonly Color BusyColor = Color.FromArgb(200, 120, 0);
    /// <summary>
    /// Grey for a branch marked busy whose last record is stale, and for PC-only rows.
    /// </summary>
    static readonly Color IdleBusyColor = Color.FromArgb(140, 140, 150);
    static readonly Font LiveFont = new("맑은 고딕", 9.5F, FontStyle.Bold);

    /// <summary>검색 항목 — 보이는 이름, 서버에 넘기는 칸, 입력창 안내.</summary>
    internal static readonly (string Label, string Key, string Note)[] SearchFields =
    {
        ("전체", "", "아이디 · 지점명 · 대표자 · 연락처"),
        ("아이디", "id", "아이디로 찾기"),
        ("지점명", "branch_name", "지점명으로 찾기"),
        ("대표자", "branch_president", "대표자 이름으로 찾기"),
        ("연락처", "__tel", "휴대폰·전화 번호로 찾기 (하이픈은 있어도 없어도 된다)"),
        ("상태", "__state", "사용 · 정지 · 승인 대기 · 자동이체 미신청"),
        ("권한", "__grant", "branch · master · superadmin"),
        ("인증 MAC", "__mac", "MAC 주소로 찾기 (하이픈은 있어도 없어도 된다)"),
        ("인증 IP", "branch_ip2", "공인 IP 로 찾기 (예: 203.0.113)"),
        ("버전", "branch_ver", "버전으로 찾기 (예: 919org · 2026.8.10)"),
        ("결제", "cms", "결제 방식으로 찾기 (cms정상 · 현금 · 미확정)"),
        ("월요금", "cms_info", "월요금으로 찾기 (예: 33000)"),
        ("미수", "__due", "아무거나 치면 미수 전체 · 숫자를 치면 그 개월수 이상"),
        ("공지", "branch_info", "개별 공지 내용으로 찾기"),
        ("비번", "__hash", "해시 · 평문"),
        ("주소", "branch_addr", "주소로 찾기 (예: 부산 해운대)"),
        ("소속", "branch_ad", "소속 대리점 코드로 찾기 (예: agency01)"),
    };

    /// <summary>
    /// Builds every control in screen order: search row, filter row, status label, pending bar,
    /// diff bar, grid, then action buttons. It also hooks the phone-call watcher and the timers. A
    /// null scope or grant becomes an empty string, so later Length checks are safe.
    /// </summary>
    public BranchAdminPanel(string myId = "", string scopeAd = "", string grant = "")
    {
        _myId = myId;
        _grant = grant ?? "";
        _scopeAd = (scopeAd ?? "").Trim();
        // Both services get the same scope, so searches and presence lists cover the same set of
        // branches.
        _svc = new AdminBranchService(_scopeAd, _myId);
        _presence = new PresenceService(_scopeAd);
        BackColor = Color.White;

        // 검색줄 — 항목 치고 Enter (dba.php 대신).
        Controls.Add(new Label
        {
            Text = "지점 검색", Location = new Point(S(4), S(12)), AutoSize = true,
            Font = new Font("맑은 고딕", 10F, FontStyle.Bold), ForeColor = UiStyle.TitleNavy
        });
        // The combo entries are the labels of SearchFields in order, so SelectedIndex is also the
        // index into SearchFields used by SearchAsync.
        _cboField.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboField.Font = new Font("맑은 고딕", 10F);
        foreach (var f in SearchFields) _cboField.Items.Add(f.Label);
        _cboField.SelectedIndex = 0;
        // Shows the chosen field's hint in the empty box. If text is already typed, it searches
        // again so the list matches the new field.
        _cboField.SelectedIndexChanged += (s, e) =>
        {
            // 숨은 칸을 고르면 입력하는 칸에 글로 알려준다.
            _txtSearch.PlaceholderText = SearchFields[_cboField.SelectedIndex].Note;

            // 입력창에 이미 글이 있으면, 칸을 바꾼 것만으로 그 자리에서 새로 찾는다.
            if (_txtSearch.Text.Trim().Length > 0) QueueLiveSearch();
        };
        Controls.Add(UiStyle.RoundField(_cboField, new Point(S(84), S(6)), new Size(S(128), S(34))));

        _txtSearch.Font = new Font("맑은 고딕", 10.5F);
        _txtSearch.PlaceholderText = SearchFields[0].Note;
        // Enter searches at once. SuppressKeyPress stops the key from reaching the text box, and
        // stopping the debounce keeps a second live search from running behind the explicit one.
        _txtSearch.KeyDown += async (s, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                _typeTimer.Stop();
                await SearchAsync();
            }
        };

        // 치는 대로 바로 찾는다 — 한 글자 칠 때마다 서버에 가지 않도록 잠깐 모아 묻는다.
        _txtSearch.TextChanged += (s, e) => QueueLiveSearch();
        // Stops itself first, so one pause in typing runs one search. Passing true marks the
        // search as live, so a failure only changes the status text and shows no dialog.
        _typeTimer.Tick += async (s, e) => { _typeTimer.Stop(); await SearchAsync(true); };
        // The debounce timer is owned by this panel and released with it.
        Disposed += (s, e) => _typeTimer.Dispose();

        // 어딘가 설치된 전화-PC 도우미가 보내 오는 전화번호를 받아, 이 지점으로 이동한다.
        // 로그인해 있고 창이 열려 있기만 하면 된다 — 전화 받으려 찾지 않아도 뜬다.
        // 콜백은 도우미의 백그라운드 스레드에서 온다 — 창을 닫는 순간 BeginInvoke 가
        // 죽은 핸들에 닿아 예외가 났고, 도우미 안에서 던져진 예외는 앱을
        // 통째로 데려간다.
        // UI 잠금을 기다리지 말고, 그림이 없으면 그냥 버린다.
        // 화면에 보여준 판별을 도우미로도 보낸다.
        Dalvavel.UI.AdminPanels.PhoneCallSink.OnLog = PhoneCallWatcher.Log;
        // Names the phone helper reads from the screen are fed into the same watcher as real
        // calls, labelled as screen reads.
        Dalvavel.UI.AdminPanels.PhoneCallSink.OnName = name => PhoneCallWatcher.Feed(name, "화면 읽기");

        // The callback runs on the watcher's background thread. The handle is checked first,
        // BeginInvoke moves the work to the UI thread, and both steps swallow exceptions so a
        // closed panel cannot bring the app down.
        PhoneCallWatcher.Start(name =>
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(async () =>
                {
                    try
                    {
                        // The panel may have been disposed between queueing the work and running
                        // it, so this is checked again on the UI thread.
                        if (IsDisposed) return;

                        // 전화번호로 찾을 땐 검색 항목도 [연락처] 로 맞춘다 — 아니면 엉뚱한 칸을 본다.
                        bool isNumber = PhoneCallWatcher.IsNumber(name);
                        // Index 0 is the all-fields entry. It stays 0 unless the caller's text is
                        // a phone number and a SearchFields entry has the key "__tel", in which
                        // case the field switches to that entry.
                        int tel = 0;
                        if (isNumber)
                            for (int i = 0; i < SearchFields.Length; i++)
                                if (SearchFields[i].Key == "__tel")
                                { tel = i; break; }
                        // Guards against the combo having fewer items than the found index.
                        if (_cboField.Items.Count > tel) _cboField.SelectedIndex = tel;

                        _typeTimer.Stop();
                        _txtSearch.Text = name;

                        // 어드민은 다른 일을 하고 있을 수 있다 — 앞으로 올려서 알린다.
                        var form = FindForm();
                        // Brings the admin's window to the front, since they may be working in
                        // another screen when the call arrives.
                        if (form is not null) PhoneCallWatcher.BringToFront(form);

                        // 못 찾을 수도(가입 전 전화, 등록되지 않은 번호) 있으므로,
                        // 그때도 알려는 준다 — 아무 일 없으면 사람은 전화를 놓친 줄도 모른다.
                        await SearchAsync();
                        // Set after the search so the call message replaces the row count
                        // SearchAsync wrote. It is skipped if the panel was closed during the
                        // search.
                        if (!IsDisposed)
                            _lblStatus.Text = "📞 " + name + " 전화가 왔습니다 - 찾아 뒀습니다";
                    }
                    catch { /* 화면이 바뀌는 중에 들어온 궤적은 버린다 */ }
                });
            }
            catch { /* 핸들이 없으면 버린다 */ }
        });
        // Stops the watcher when the panel goes away, pairing with the Start above.
        Disposed += (s, e) => PhoneCallWatcher.Stop();
        Controls.Add(UiStyle.RoundField(_txtSearch, new Point(S(220), S(6)), new Size(S(360), S(34)), "🔍"));

        var btnSearch = UiStyle.MakeCardButton("검색", new Point(S(592), S(6)), new Size(S(90), S(34)), UiStyle.Accent);
        btnSearch.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
        btnSearch.Click += async (s, e) => await SearchAsync();
        Controls.Add(btnSearch);

        // 제한 목록 — 검색어 없이 조건만으로 본다.
        int rowX = S(4);
        // Makes one filter button sized to its own text: the bold text width plus S(28) padding,
        // placed at rowX on the filter row. rowX then moves right by that width plus an S(8) gap
        // for the next button.
        Button cpt(string text, Color fore, EventHandler onClick)
        {
            // 글씨 너비만큼만 — 버튼마다 넓이가 달라서 다음 자리는 rowX 로 넘긴다.
            var font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
            int w = TextRenderer.MeasureText(text, font).Width + S(28);
            var b = UiStyle.MakeSoftButton(text, new Point(rowX, FilterRowY), new Size(w, S(32)));
            b.Font = font;
            if (fore != Color.Empty) b.ForeColor = fore;
            b.Click += onClick;
            Controls.Add(b);
            rowX += w + S(8);
            return b;
        }

        cpt("⛔  정지중", Color.Empty, async (a, x) => await ShowFilteredAsync(() => _svc.GetStoppedAsync(), "정지중 지점"));
        cpt("📢  개별공지", Color.Empty, async (a, x) => await ShowFilteredAsync(() => _svc.GetNoticedAsync(), "개별공지중 지점"));
        // Created with a two-digit count in its text so the width already fits a count. The text
        // is put back at once, and RefreshPendingCountAsync fills in the real number later.
        _btnPending = cpt("⏳  승인 대기 99", Color.FromArgb(200, 120, 0),
            async (a, x) => await ShowFilteredAsync(() => _svc.GetPendingApprovalAsync(), "승인 대기"));
        _btnPending.Text = "⏳  승인 대기";  // 폭은 잡아 두고 글씨만 되돌린다
        _btnCms = cpt("💳  자동이체 미신청 99", Color.FromArgb(200, 120, 0),
            async (a, x) => await ShowFilteredAsync(() => _svc.GetCmsPendingAsync(), "자동이체 미신청"));
        _btnCms.Text = "💳  자동이체 미신청";

        // 개별 대리점 계정은 자동이체를 처리하지 않는다 — 버튼이 아니라 자리째 뺀다.
        if (_svc.IsScoped)
        {
            // For scoped accounts the billing filter is removed, and rowX goes back to its left
            // edge, so the next button takes its place and leaves no gap.
            Controls.Remove(_btnCms);
            rowX = _btnCms.Left;
        }

        // 가입 통계.
        _btnJoined = cpt("🧾  이번 달 가입", Color.FromArgb(0, 120, 160),
            async (a, x) => await ShowFilteredAsync(() => _svc.GetJoinedThisMonthAsync(0), "이번 달 가입"));
        _btnJoinedPrev = cpt("🧾  지난 달", Color.FromArgb(0, 120, 160),
            async (a, x) => await ShowFilteredAsync(() => _svc.GetJoinedThisMonthAsync(1), "지난 달 가입"));
        if (_svc.IsScoped)
        {
            Controls.Remove(_btnJoined);
            Controls.Remove(_btnJoinedPrev);
            // Same as the billing button: both signup buttons leave, and the row continues from
            // where the first one stood.
            rowX = _btnJoined.Left;
        }

        // 지금 켜 놓고 쓰는 매장은 이 상시 버튼 하나로 본다.
        _btnLive = cpt("●  켜진 지점", UiStyle.Success,
            async (a, x) =>
            {
                // 한 번 들어간 상태로 또 누르면 풀어서 목록으로 돌아간다.
                if (_onlineOnly)
                {
                    // Pressing the live button again while the online view is on turns the view
                    // off and runs a normal search with the current keyword.
                    SetOnlineOnly(false);
                    await SearchAsync();
                }
                else
                {
                    await ShowOnlineAsync();
                }
            });
        _btnRefreshLive = cpt("↻  새로고침", UiStyle.Success, async (a, x) =>
        {
            // Disabled while the three refreshes run in order: presence data, then the live cells
            // built from it, then the version summary. Together they can take a while, so this
            // stops the work from stacking up.
            _btnRefreshLive.Enabled = false;
            try
            {
                await RefreshPresenceAsync();
                UpdateLiveCells();
                await RefreshLiveVersionsAsync();
            }
            catch (Exception ex) { _lblStatus.Text = "접속 상태 조회 실패: " + ex.Message; }
            finally { _btnRefreshLive.Enabled = true; }
        });

        // Starting spot only. PlaceStatusLabel moves the label to the right edge, or hides it,
        // whenever its size or the panel's layout changes.
        _lblStatus.Location = new Point(S(1044), FilterRowY + S(7));
        _lblStatus.AutoSize = true;
        _lblStatus.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
        _lblStatus.ForeColor = Color.FromArgb(70, 82, 100);
        // Registers the label with the tooltip. RefreshLiveVersionsAsync later fills in the
        // per-version breakdown.
        _tip.SetToolTip(_lblStatus, "");
        _lblStatus.Text = "검색어를 치면 바로 나옵니다.";

        // 창이 넓어지면 끝에 붙이고, 자리가 없으면 숨긴다 — PlaceStatusLabel 에서 본다.
        _lblStatus.SizeChanged += (s, e) =>
        {
            // The status text changes length often, so the label is placed again on each resize to
            // stay right-aligned.
            PlaceStatusLabel();
        };
        Controls.Add(_lblStatus);

        // 명의변경 신청 접수 알림 줄 — 줄이 생겨도 목록이 가리지 않도록 자리를 처음부터
        // 확보해 두고 보이기만 바꾼다 (LayoutButtons 에서 Top 을 보고 위치를 잡는다).
        _pendingBar.Location = new Point(S(4), S(50));
        // Initial width only. LayoutButtons stretches the bar to the panel width minus S(8).
        _pendingBar.Size = new Size(S(900), S(40));
        _pendingBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _pendingBar.BackColor = Color.FromArgb(255, 246, 230);
        _pendingBar.Visible = false;
        // Draws the rounded amber outline. The rectangle is one pixel smaller than the bar so the
        // pen stays inside the control.
        _pendingBar.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var p = UiStyle.RoundedRect(new Rectangle(0, 0, _pendingBar.Width - 1, _pendingBar.Height - 1), 8);
            using var br = new SolidBrush(Color.FromArgb(255, 246, 230));
            using var pen = new Pen(Color.FromArgb(240, 200, 140));
            e.Graphics.FillPath(br, p);
            e.Graphics.DrawPath(pen, p);
        };
        _lblPending.Location = new Point(S(14), S(11));
        _lblPending.AutoSize = true;
        _lblPending.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
        _lblPending.ForeColor = Color.FromArgb(170, 100, 20);
        _lblPending.BackColor = Color.Transparent;
        _pendingBar.Controls.Add(_lblPending);
        // The horizontal spot is set again in LayoutButtons, just right of the message label, or
        // pulled in when the bar is narrow.
        _btnShowPending = UiStyle.MakeCardButton("목록 보기", new Point(S(470), S(5)), new Size(S(130), S(30)), UiStyle.Warning);
        _btnShowPending.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
        _btnShowPending.Click += async (s, e) => await ShowPendingAsync();
        _pendingBar.Controls.Add(_btnShowPending);
        Controls.Add(_pendingBar);

        // 차이 표시줄 — 자리는 미리 잡아 두고, 내용은 행을 고를 때 채운다.
        _diffBar.Location = new Point(S(4), S(50));
        // Hidden until a row needing ownership completion is selected. Its height then pushes the
        // grid down in LayoutButtons.
        Controls.Add(_diffBar);

        // Starting spot. LayoutButtons sets the real top and height from the bars above and the
        // buttons below.
        _grid.Location = new Point(S(4), S(52));
        _grid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        // 보기(목록) 화면 — 줄 칸은 고르기만 한다.
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.Font = new Font("맑은 고딕", 9.5F);
        UiStyle.StyleGrid(_grid, S(30));
        // Column names are the keys FillGrid, UpdateLiveCells and ApplyBusyStatus use. FillGrid's
        // Rows.Add passes values by position in exactly this order, so a column added here needs a
        // value at the same spot there.
        _grid.Columns.Add("live", "접속");  // 켜져 있는가
        _grid.Columns.Add("work", "작업 내용");  // 지금 하고 있는 것 — 접속 옆에서 읽히도록
        _grid.Columns.Add("today", "금일");  // 오늘 받아 간 지도 수
        _grid.Columns.Add("pc", "PC");      // 대수
        _grid.Columns.Add("id", "아이디");
        _grid.Columns.Add("name", "지점명");
        _grid.Columns.Add("regdate", "가입일");
        _grid.Columns.Add("president", "대표자");
        _grid.Columns.Add("phone", "연락처");
        _grid.Columns.Add("onoff", "상태");
        _grid.Columns.Add("grant", "권한");
        _grid.Columns.Add("mac", "인증 MAC");
        _grid.Columns.Add("ip", "인증 IP");
        _grid.Columns.Add("ver", "버전");
        _grid.Columns.Add("cms", "결제");
        _grid.Columns.Add("fee", "월요금");
        _grid.Columns.Add("due", "미수");
        _grid.Columns.Add("notice", "공지");
        _grid.Columns.Add("hash", "비번");

        // 개별 계정 화면 — 속해 있는 곳이 모두 자기네이니 뺀다.
        if (_scopeAd.Length > 0)
            _grid.Columns["grant"].Visible = false;

        // 초기 폭 — 사용자가 핸들로 조절하면 그대로 유지된다.
        _grid.Columns["live"].Width = S(112);
        // Widths are scaled through S so the columns keep their proportions at any DPI.
        // StretchNameColumn later overwrites the name column width.
        _grid.Columns["work"].Width = S(90);
        _grid.Columns["today"].Width = S(56);
        _grid.Columns["today"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns["pc"].Width = S(72);
        _grid.Columns["pc"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns["id"].Width = S(110);
        _grid.Columns["name"].Width = S(220);
        _grid.Columns["regdate"].Width = S(88);
        _grid.Columns["regdate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns["president"].Width = S(90);
        _grid.Columns["phone"].Width = S(120);
        _grid.Columns["onoff"].Width = S(70);
        _grid.Columns["grant"].Width = S(90);
        _grid.Columns["mac"].Width = S(140);
        _grid.Columns["ip"].Width = S(120);
        _grid.Columns["ver"].Width = S(250);
        _grid.Columns["cms"].Width = S(70);
        _grid.Columns["fee"].Width = S(70);
        _grid.Columns["due"].Width = S(70);
        _grid.Columns["notice"].Width = S(60);
        _grid.Columns["hash"].Width = S(70);
        // Fires on every selection change: buttons are enabled or disabled for the new row, and
        // the ownership diff is looked up without awaiting. RefreshDiffAsync's generation check
        // drops diffs for rows already left.
        _grid.SelectionChanged += (s, e) =>
        {
            UpdateButtons();
            RefreshDiffAsync();
        };
        // A row index below zero is a header double-click, which is ignored.
        _grid.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await EditDetailAsync(); };
        Controls.Add(_grid);

        // ── 버튼 줄 ── 창 너비에 맞춰 줄을 나누고, 버튼은 줄마다 폭을 나눠 가진다 (LayoutButtons).
        int btnY = S(0);

        // Every action button starts at btnY 0 with a preferred size. LayoutButtons replaces the
        // position, and keeps this first width as the natural width it stretches from.
        _btnResetPc = UiStyle.MakeCardButton("🔄  인증 PC 초기화 (IP·MAC)", new Point(S(4), btnY), new Size(S(340), S(46)), UiStyle.Accent);
        _btnResetPc.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnResetPc.Click += async (s, e) => await ResetPcAsync();
        _btnResetPw = UiStyle.MakeSoftButton("🔑  비밀번호 초기화", new Point(S(252), btnY), new Size(S(220), S(46)));
        _btnResetPw.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnResetPw.Click += async (s, e) => await ResetPasswordAsync();
        // 지점 휴대폰 OTP 해제.
        _btnOtpOff = UiStyle.MakeSoftButton("🔐  휴대폰 OTP 해제", new Point(S(252), btnY), new Size(S(200), S(46)));
        _btnOtpOff.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnOtpOff.Click += async (s, e) => await TurnOffBranchOtpAsync();

        // 로그인 잠금 풀기 — 비밀번호를 연속으로 틀려 잠긴 매장을 푼다.
        _btnUnlock = UiStyle.MakeSoftButton("🔓  로그인 잠금 풀기", new Point(S(252), btnY), new Size(S(205), S(46)));
        _btnUnlock.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnUnlock.Click += async (s, e) => await UnlockLoginAsync();

        // 사용정지 / 사용가능으로 / 가입 승인 — 글씨는 고른 지점에 따라 UpdateButtons 가 바꾼다.
        _btnToggle = UiStyle.MakeSoftButton("⛔  사용정지", new Point(S(450), btnY), new Size(S(205), S(46)));
        _btnToggle.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnToggle.Click += async (s, e) => await ToggleOnOffAsync();

        // 정지·해지 예약 — 정해진 날까지 쓰고 다음 날 자동으로 멈춘다.
        _btnSchedule = UiStyle.MakeSoftButton("🗓  정지·해지 예약", new Point(S(658), btnY), new Size(S(190), S(46)));
        _btnSchedule.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnSchedule.Click += async (s, e) => await EditScheduleAsync();

        _btnNotice = UiStyle.MakeSoftButton("📢  개별 공지", new Point(S(658), btnY), new Size(S(155), S(46)));
        _btnNotice.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnNotice.Click += async (s, e) => await EditNoticeAsync();

        _btnGrant = UiStyle.MakeSoftButton("👤  권한 변경", new Point(S(816), btnY), new Size(S(155), S(46)));
        _btnGrant.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnGrant.Click += async (s, e) => await ChangeGrantAsync();

        _btnEdit = UiStyle.MakeSoftButton("✏️  정보 수정", new Point(S(4), btnY), new Size(S(155), S(46)));
        _btnEdit.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnEdit.Click += async (s, e) => await EditDetailAsync();

        // 신청서 보기 — 지점관리DB와 같은 서식(템플릿 + 값)으로 보여줘서
        // 인쇄할 때 예전과 같은 체계의 서류가 나오게 한다.
        _btnForm = UiStyle.MakeSoftButton("📄  신청서 보기", new Point(S(964), btnY), new Size(S(170), S(46)));
        _btnForm.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnForm.Click += async (s, e) => await ShowApplicationFormAsync();

        _btnHistory = UiStyle.MakeSoftButton("📜  변경 이력", new Point(S(4), btnY), new Size(S(155), S(46)));
        _btnHistory.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnHistory.Click += async (s, e) => await ShowHistoryAsync();

        // 다른 관리자가 이 지점에 했던 일.
        _btnLog = UiStyle.MakeSoftButton("🧾  최근 로그", new Point(S(4), btnY), new Size(S(155), S(46)));
        _btnLog.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnLog.Click += async (s, e) => await ShowLogAsync();

        // Enabled only when AdminBranchService.NeedsOwnershipFinish accepts the selected row, as
        // set in UpdateButtons.
        _btnDone = UiStyle.MakeCardButton("📝  명의변경 완료", new Point(S(1122), btnY), new Size(S(190), S(46)), UiStyle.Warning);
        _btnDone.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnDone.Click += async (s, e) => await CompleteOwnershipAsync();

        // Enabled only for rows whose IsCmsPending flag is set.
        _btnCmsDone = UiStyle.MakeCardButton("💳  자동이체 처리", new Point(S(4), btnY), new Size(S(180), S(46)), UiStyle.Warning);
        _btnCmsDone.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnCmsDone.Click += async (s, e) => await CompleteCmsAsync();

        _btnPushUpdate = UiStyle.MakeSoftButton("⬆  강제 업데이트", new Point(S(4), btnY), new Size(S(180), S(46)));
        _btnPushUpdate.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnPushUpdate.Click += async (s, e) => await PushUpdateAsync();

        _btnRestart = UiStyle.MakeSoftButton("🔄  앱 재시작", new Point(S(4), btnY), new Size(S(150), S(46)));
        _btnRestart.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnRestart.Click += async (s, e) => await PushRestartAsync();

        _btnDelete = UiStyle.MakeSoftButton("🗑  지점 삭제", new Point(S(4), btnY), new Size(S(150), S(46)));
        _btnDelete.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnDelete.ForeColor = UiStyle.Danger;
        _btnDelete.Click += async (s, e) => await DeleteBranchAsync();

        // 미수 개월 — 자동이체 처리가 끝나지 않은 달을 적는다 (지점관리DB 의 btn_due).
        _btnDue = UiStyle.MakeSoftButton("💰  미수 설정", new Point(S(4), btnY), new Size(S(150), S(46)));
        _btnDue.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnDue.Click += async (s, e) => await SetDueUiAsync();

        // 해지 보관 — 지점삭제(영구)와 다르게 보관함으로 옮겨 둬 실수를 되돌린다 (지점관리DB 의 btn_retire).
        _btnRetire = UiStyle.MakeSoftButton("📦  해지 보관", new Point(S(4), btnY), new Size(S(150), S(46)));
        _btnRetire.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnRetire.Click += async (s, e) => await RetireBranchUiAsync();

        _btnRetiredBox = UiStyle.MakeSoftButton("🗄  보관함", new Point(S(4), btnY), new Size(S(130), S(46)));
        _btnRetiredBox.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnRetiredBox.Click += async (s, e) => await ShowRetiredBoxAsync();

        _btnRollout = UiStyle.MakeSoftButton("🎯  업데이트 대상", new Point(S(4), btnY), new Size(S(180), S(46)));
        _btnRollout.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        // After the rollout dialog closes, the button is refreshed so its label shows any target
        // left in place.
        _btnRollout.Click += async (s, e) =>
        {
            await RolloutTargetDialog.ShowAsync(FindForm(), _myId, _svc);
            await RefreshRolloutButtonAsync();
        };

        _btnRemote = UiStyle.MakeCardButton("🖥  원격 연결 창 열기", new Point(S(4), btnY), new Size(S(230), S(46)), Color.FromArgb(0x00, 0x96, 0x88));
        _btnRemote.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        // 원격지원 창을 따로 연다.
        _btnRemote.Click += (s, e) =>
        {
            // Each click opens a separate window with the grant this panel was built with. A
            // failure to open is shown as a notice, not thrown.
            try { new RemoteConnectWindow(_grant).Show(); }
            catch (Exception ex) { UiStyle.ShowNotice(FindForm(), "❗", "연결 창 열기 실패", ex.Message, UiStyle.Danger); }
        };

        // 엑셀로 저장 — 주소·사업자번호·이메일은 목록에 없는 칸이라(Tag 에서 꺼낸다) 따로 붙인다.
        _btnExcel = UiStyle.MakeSoftButton("📄  엑셀로 저장", new Point(S(4), btnY), new Size(S(170), S(46)));
        _btnExcel.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        // Saves the grid as CSV plus three columns taken from each row's BranchRow Tag. A row
        // without a BranchRow Tag gets empty strings.
        _btnExcel.Click += (s, e) => GridCsv.Save(FindForm(), _grid, "가맹점목록",
            ("주소",       r => (r.Tag as AdminBranchService.BranchRow)?.Addr    ?? ""),
            ("사업자번호", r => (r.Tag as AdminBranchService.BranchRow)?.BizNo   ?? ""),
            ("이메일",     r => (r.Tag as AdminBranchService.BranchRow)?.Email   ?? ""));

        // Buttons added here are on screen for every account. LayoutButtons lays out only buttons
        // that were added, in its own fixed order.
        Controls.Add(_btnResetPc);
        Controls.Add(_btnResetPw);
        Controls.Add(_btnOtpOff);
        Controls.Add(_btnUnlock);
        Controls.Add(_btnToggle);
        Controls.Add(_btnSchedule);
        Controls.Add(_btnNotice);
        Controls.Add(_btnEdit);
        Controls.Add(_btnHistory);
        Controls.Add(_btnLog);
        Controls.Add(_btnDone);
        Controls.Add(_btnExcel);
        Controls.Add(_btnDelete);
        if (!_svc.IsScoped) // 권한 변경·신청서·이체 처리·강제 업데이트·앱 재시작 — 개별 대리점 계정은 지점 소유권·설치를 쥐지 않는다.
        {
            Controls.Add(_btnGrant);
            Controls.Add(_btnForm);
            Controls.Add(_btnCmsDone);
            Controls.Add(_btnPushUpdate);
            Controls.Add(_btnRestart);
            Controls.Add(_btnRollout);
            Controls.Add(_btnRetire);
            Controls.Add(_btnRetiredBox);
            Controls.Add(_btnDue);
            Controls.Add(_btnRemote);
        }

        // Every resize runs the button layout again, which also sets the positions of the grid,
        // the bars and the status label.
        Resize += (s, e) => LayoutButtons();
        // Laid out once now. LayoutButtons returns early while the client height is still zero.
        LayoutButtons();
        UpdateButtons();

        // 행에서 우클릭하면 그 행이 선택되고 메뉴가 열린다 — 목록 버튼과 같은 것을 한 번에 고른다.
        if (!_svc.IsScoped)
        {
            // The right-click menu is built only for unscoped accounts. Scoped accounts get no
            // context menu at all.
            var menu = new ContextMenuStrip { Font = new Font("맑은 고딕", 10F) };
            _grid.MouseDown += (s, e) =>
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Right) return;
                // Selects the row under the mouse before the menu opens. Setting CurrentCell is
                // needed because Selected reads CurrentRow, not the selected rows.
                var hit = _grid.HitTest(e.X, e.Y);
                if (hit.RowIndex < 0) return;
                _grid.ClearSelection();
                _grid.Rows[hit.RowIndex].Selected = true;
                _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells["name"];
            };
            menu.Opening += (s, e) =>
            {
                // Items are rebuilt on every opening, so their text and enabled state copy the
                // buttons at that moment, including the changing suspend/approve label.
                menu.Items.Clear();
                if (Selected is null) { e.Cancel = true; return; }
                foreach (var src in new[] { _btnEdit, _btnResetPc, _btnResetPw, _btnOtpOff, _btnUnlock, _btnToggle,
                                            _btnSchedule, _btnNotice, _btnGrant, _btnForm, _btnHistory, _btnDone,
                                            _btnCmsDone, _btnPushUpdate, _btnRestart })
                {
                    if (src.Parent is null) continue; // 개별 계정 화면에서는 빠진 버튼
                    // Each item only calls PerformClick on its button, so the menu and the button
                    // always run the same handler.
                    var item = new ToolStripMenuItem(src.Text) { Enabled = src.Enabled };
                    item.Click += (s2, e2) => src.PerformClick();
                    menu.Items.Add(item);
                }
            };
            _grid.ContextMenuStrip = menu;
        }

        // 띄워진 뒤 한 번 — 알림줄과 버튼 숫자를 채우고, 대리점 관리자에게는 제 지점 목록을 펼친다.
        HandleCreated += async (s, e) =>
        {
            // Runs once the handle exists, so BeginInvoke and dialogs have a window. It fills the
            // pending bar, then the button counts, then the rollout label, and for agency accounts
            // it opens their branch list up to 3000 rows.
            await RefreshPendingBarAsync();
            await RefreshPendingCountAsync(); // 승인 대기 버튼의 숫자도 처음부터
            await RefreshRolloutButtonAsync();   // 대상이 걸려 있으면 눈에 띄게
            if (_scopeAd.Length > 0)     // 대리점 관리자는 제 것부터 펼쳐 둔다
                await ShowFilteredAsync(() => _svc.SearchAsync("", 3000, ""), _scopeAd + " 지점");
        };

        // 붙여 둔 채로 쓰는 화면이라 자기 리프레시 타이머를 가진다.
        // 화면이 보일 때만 읽는다 — 다른 화면(통계 등)을 쓰는 동안에는 쉰다.
        _watchTimer.Tick += async (s, e) =>
        {
            var form = FindForm();
            // Skips the tick while another screen covers the panel or the window is minimised, so
            // no server calls happen in the background.
            if (!Visible || form is null || form.WindowState == FormWindowState.Minimized) return;
            await RefreshPendingBarAsync();
            await RefreshPendingCountAsync(); // 신청이 들어오면 버튼 숫자가 스스로 오른다
            await RefreshRolloutButtonAsync();
            // Presence failures are swallowed here, so the cells keep their last values instead of
            // showing an error every 30 seconds.
            try { await RefreshPresenceAsync(); UpdateLiveCells(); }
            catch { /* 보이던 것은 그대로 둔다 */ }
        };
        _watchTimer.Start();
        Disposed += (s, e) => _watchTimer.Dispose();
    }

    /// <summary>접속·작업·PC·버전 표시에 쓰는 값들을 서버에서 다시 읽는다.</summary>
    async Task RefreshPresenceAsync()
    {
        // The online set, busy set and pending-command map are built fresh from this one list, so
        // a branch that stops sending heartbeats falls out of all three on the next call.
        var list = await _presence.ListOnlineAsync(3, 3000);
        _online = new HashSet<string>(list.Select(p => p.BranchId), StringComparer.OrdinalIgnoreCase);
        _busy = new HashSet<string>(list.Where(p => p.Busy).Select(p => p.BranchId), StringComparer.OrdinalIgnoreCase);
        // Any branch with a non-empty command gets the same generic "update waiting" label,
        // whatever the command is. PushUpdateAsync reads this map to warn before a second push.
        _pendingCmd = list.Where(p => p.Cmd.Length > 0)
                          .ToDictionary(p => p.BranchId, p => "업데이트 요청 대기", StringComparer.OrdinalIgnoreCase);
        // Work details are fetched only when some branch is busy. The 6 matches LiveCellTip's
        // six-hour wording for a negative Minutes value.
        _busyWork = _busy.Count > 0
            ? await _presence.BusyWorkAsync(6)
            : new Dictionary<string, PresenceService.BusyWork>(StringComparer.OrdinalIgnoreCase);
        _todayCount = await _svc.TodayInstallCountsAsync();
        // PC-usage data changes slowly, so it is reread only when ten or more minutes have passed
        // since _pcUsageAt.
        if ((DateTime.Now - _pcUsageAt).TotalMinutes >= 10)
        {
            _pcUsage = await _svc.PcUsageAsync(30);
            _pcUsageAt = DateTime.Now;
        }
        _livePc = await _svc.LivePcCountAsync();
        _agentOnlyPc = await _svc.AgentOnlyPcCountAsync();
        _blockedWhy = await _svc.UpdateBlockedReasonsAsync(24);
        // The behind-version data is refreshed only while the online-only view is on.
        if (_onlineOnly)
            _behind = await _svc.BehindPcsAsync(30);
        // Cancel-request keys are limited to the agency code for scoped accounts. FillGrid looks
        // them up by id and then by branch name.
        _cancelReq = await new AdminMiscService(_svc.IsScoped ? _scopeAd : "").GetCancelRequestKeysAsync();
        _schedule = await _sched.ListPendingAsync();
    }

    /// <summary>
    /// Returns an empty string for a branch with fewer than two known PCs. Example: usage count 3
    /// with live (pcs 2, branches 4) gives "2/4". Mixed networks add " ⚠". A scoped account, or a
    /// branch with no live entry, sees only the count, such as "3대".
    /// </summary>
    string PcCellText(string id)
    {
        if (!_pcUsage.TryGetValue(id, out var usage) || usage.Count < 2) return "";
        string warn = usage.MixedNetwork ? " ⚠" : "";
        if (_svc.IsScoped) return usage.Count + "대" + warn;
        if (!_livePc.TryGetValue(id, out var live)) return usage.Count + "대" + warn;
        int total = Math.Max(usage.Count, live.branches);
        return $"{live.pcs}/{total}{warn}";
    }

    /// <summary>
    /// A branch with no downloads today, or no entry at all, shows a blank cell instead of 0.
    /// </summary>
    string TodayCellText(string id) =>
        _todayCount.TryGetValue(id, out var n) && n > 0 ? n.ToString() : "";

    /// <summary>
    /// Offline branches show a PC-only mark when the helper reports PCs: 1 PC gives "◐ PC만 켜짐", 3
    /// give "◐ PC만 3대". Online branches show working with minutes, left-on with a time span,
    /// blocked with a warning, or plain on.
    /// </summary>
    string LiveCellText(string id, bool live, bool busy)
    {
        if (!live)
        {
            if (!_agentOnlyPc.TryGetValue(id, out var pcs) || pcs <= 0) return "";
            return pcs <= 1 ? "◐ PC만 켜짐" : $"◐ PC만 {pcs}대";
        }
        if (busy)
        {
            // BusyLooksReal already checked that the key exists and Minutes is between 0 and 59,
            // so the indexer here cannot miss.
            if (BusyLooksReal(id)) return $"● 작업중 {_busyWork[id].Minutes}분";
            if (!_busyWork.TryGetValue(id, out var work) || work.Minutes < 0) return "○ 켜둔 채";
            // Example: an updater silent for 150 minutes gives "○ 켜둔 채 2시간".
            return "○ 켜둔 채 " + SpanText(work.Minutes);
        }
        // Blocked-update warnings are shown only to unscoped accounts.
        if (!_svc.IsScoped && _blockedWhy.ContainsKey(id)) return "● 켜짐 ⚠";
        return "● 켜짐";
    }

    /// <summary>
    /// Without behind-version data, the branch's own version is shown. Example: LowVer X, 2 of 3
    /// live PCs behind gives "X ⚠ 2/3대 · " plus the reason. With one live PC the count part is left
    /// out.
    /// </summary>
    string VerCellText(string id, string fallback)
    {
        if (_svc.IsScoped || !_behind.TryGetValue(id, out var behind)) return fallback;
        string count = behind.Live > 1 ? $"{behind.Behind}/{behind.Live}대 · " : "";
        return behind.LowVer + " ⚠ " + count + behind.Why;
    }

    string VerCellTip(string id)
    {
        if (_svc.IsScoped || !_behind.TryGetValue(id, out var behind)) return "";
        return behind.Tip;
    }

    /// <summary>
    /// A blocked-update reason wins over the stale-updater text. A truly busy branch, or a branch
    /// with neither condition, gets an empty tip, and FillGrid leaves such cells without a tooltip.
    /// </summary>
    string LiveCellTip(string id)
    {
        if (!_svc.IsScoped && _blockedWhy.TryGetValue(id, out var why))
            return "새 판을 못 받고 있습니다\n" + why + "\n\n(그 PC 의 인터넷·백신을 확인해 주세요)";
        if (_busy.Contains(id) && !BusyLooksReal(id))
        {
            if (!_busyWork.TryGetValue(id, out var work) || work.Minutes < 0)
                return "제조사 업데이터가 떠 있지만 여섯 시간 넘게 아무 기록이 없습니다.\n매장이 켜 놓고 그냥 둔 것으로 보입니다.";
            return "제조사 업데이터가 떠 있지만 " + SpanText(work.Minutes) + "째 아무 기록이 없습니다.\n매장이 켜 놓고 그냥 둔 것으로 보입니다 - 강제 업데이트를 걸어도 됩니다.\n\n(정말 큰 지도를 받는 중일 수도 있습니다. 그때는 다 받고 나서 기록이 올라옵니다)";
        }
        return "";
    }

    /// <summary>
    /// Work text appears only for a busy branch with a work record. Otherwise the cell is blank.
    /// </summary>
    string WorkCellText(string id, bool busy) =>
        busy && _busyWork.TryGetValue(id, out var work) ? work.What : "";

    /// <summary>
    /// Writes the text as both value and tooltip, since the column is narrow and long task names
    /// get clipped.
    /// </summary>
    static void SetWorkCell(DataGridViewCell cell, string work)
    {
        cell.Value = work;
        cell.ToolTipText = work;
        cell.Style.ForeColor = BusyColor;
    }

    int NameColumnMinWidth => S(220);

    /// <summary>남는 폭을 지점명 칸에 준다 — 너무 넓어지지는 않게.</summary>
    void StretchNameColumn()
    {
        if (!_grid.Columns.Contains("name")) return;
        // Adds up the widths of the other visible columns. Example at 96 DPI: client width 1900
        // and others 1700 give max(220, 198) = 220. Client width 2000 gives 298, which the cap
        // cuts to 260.
        int others = 0;
        foreach (DataGridViewColumn col in _grid.Columns)
            if (col.Visible && col.Name != "name") others += col.Width;
        int width = _grid.ClientSize.Width;
        var vbar = _grid.Controls.OfType<VScrollBar>().FirstOrDefault();
        // The vertical scrollbar and row headers take width the name column cannot use, so they
        // are subtracted first.
        if (vbar is not null && vbar.Visible) width -= vbar.Width;
        if (_grid.RowHeadersVisible) width -= _grid.RowHeadersWidth;
        int want = Math.Max(NameColumnMinWidth, width - others - S(2));
        _grid.Columns["name"].Width = Math.Min(want, S(260));
    }

    /// <summary>업데이터가 떠 있고, 마지막 기록이 오래되지 않았으면 정말 일하는 중으로 본다.</summary>
    bool BusyLooksReal(string id) =>
        _busyWork.TryGetValue(id, out var work) && work.Minutes >= 0 && work.Minutes < BusyStaleMinutes;

    /// <summary>
    /// Minutes under 60 are shown as minutes, anything longer as whole hours rounded down: 59 gives
    /// "59분", 119 gives "1시간".
    /// </summary>
    static string SpanText(int minutes) =>
        minutes < 60 ? $"{minutes}분" : $"{minutes / 60}시간";

    /// <summary>목록은 그대로 두고 접속·작업·금일 칸만 새 값으로 바꾼다.</summary>
    void UpdateLiveCells()
    {
        // Rows keep their order and selection. Only cells whose text changed are written, and the
        // live cell's colour and font are reset only when its text differs.
        foreach (DataGridViewRow row in _grid.Rows)
        {
            string id = row.Cells["id"].Value?.ToString() ?? "";
            // Rows without an id are skipped, since none of the presence maps could match them.
            if (id.Length == 0) continue;
            bool live = _online.Contains(id);
            bool busy = live && _busy.Contains(id);
            string liveText = LiveCellText(id, live, busy);
            string work = WorkCellText(id, busy);
            if ((row.Cells["work"].Value?.ToString() ?? "") != work)
                SetWorkCell(row.Cells["work"], work);
            string today = TodayCellText(id);
            if ((row.Cells["today"].Value?.ToString() ?? "") != today)
                row.Cells["today"].Value = today;
            var cell = row.Cells["live"];
            if ((cell.Value?.ToString() ?? "") != liveText)
            {
                cell.Value = liveText;
                // Green when not busy, amber when the busy state looks real, grey when the updater
                // seems to have been left on.
                cell.Style.ForeColor = !busy ? UiStyle.Success : BusyLooksReal(id) ? BusyColor : IdleBusyColor;
                cell.Style.Font = LiveFont;
            }
        }
        // The busy counts in the status text are recounted from the new cell texts, then the
        // buttons are updated.
        ApplyBusyStatus();
        UpdateButtons();
    }

    /// <summary>상태줄 끝에 작업중·켜둔 채 지점 수와 버전 요약을 다시 붙인다.</summary>
    void ApplyBusyStatus()
    {
        // Strips old suffixes before adding new ones. Example: "… 120곳  ·  작업중 3곳  ·  v8.10 100대"
        // loses the version part first, then everything from the first busy or idle mark onward,
        // leaving "… 120곳" ready for fresh counts.
        string text = _lblStatus.Text;
        if (_shownVerNote.Length > 0)
        {
            int at = text.IndexOf(VerMark + _shownVerNote, StringComparison.Ordinal);
            if (at >= 0) text = text[..at];
        }
        int cut = text.IndexOf(BusyMark, StringComparison.Ordinal);
        int idleAt = text.IndexOf(IdleMark, StringComparison.Ordinal);
        // When both marks are present, the cut is made at whichever comes first, so both old
        // counts go.
        if (cut < 0 || (idleAt >= 0 && idleAt < cut)) cut = idleAt;
        if (cut >= 0) text = text[..cut];

        // Counts rows by reading the words LiveCellText writes, so changing those words also
        // changes these counts.
        int busy = 0, idle = 0;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            string live = row.Cells["live"].Value?.ToString() ?? "";
            if (live.Contains("작업중")) busy++;
            else if (live.Contains("켜둔 채")) idle++;
        }
        if (busy > 0) text += BusyMark + busy + "곳";
        if (idle > 0) text += IdleMark + idle + "곳";
        if (_verNote.Length > 0) text += VerMark + _verNote;
        // Remembers the exact note appended this time, so the next call can find it even after
        // _verNote has changed.
        _shownVerNote = _verNote;
        _lblStatus.Text = text;
    }

    /// <summary>
    /// Shows or hides the ownership-request strip from a server count. Any error hides it.
    /// LayoutButtons then runs because the grid's top depends on whether the strip is visible.
    /// </summary>
    async Task RefreshPendingBarAsync()
    {
        try
        {
            var pending = await _svc.GetPendingOwnershipChangesAsync();
            if (pending.Count > 0)
            {
                _lblPending.Text = $"📝  명의변경 신청이 접수된 지점 {pending.Count}곳 — 서류를 확인하고 [명의변경 완료] 를 눌러주세요";
                _pendingBar.Visible = true;
            }
            else
            {
                _pendingBar.Visible = false;
            }
        }
        catch
        {
            _pendingBar.Visible = false;
        }
        // LayoutButtons positions the strip's button from this label's Right, so the label is
        // refreshed with its new text first.
        _lblPending.Refresh();
        LayoutButtons();
    }

    /// <summary>
    /// 조건으로 고른 목록을 보여준다.  검색어는 치워 둔다 — 남겨 두면 엉뚱하게 다시 좁혀진다.
    /// </summary>
    async Task ShowFilteredAsync(Func<Task<List<AdminBranchService.BranchRow>>> load, string what)
    {
        // 검색을 치던 중에 누른 경우 — 남은 키 입력이 방금 만든 목록을 검색 결과로 덮지 않게 멈춰 둔다.
        _typeTimer.Stop();
        // Makes any live search already running give up, so its result cannot replace the filtered
        // list.
        _searchGeneration++;

        // 특수 보기(정지·개별공지·대기 …)는 켜진 지점 필터에서 빠져나온다.
        SetOnlineOnly(false);
        // The loader is a delegate, so each filter button passes its own service call and the
        // shared steps below stay in one place.
        _lblStatus.Text = what + " 조회 중...";
        try
        {
            // Order matters: rows first, then presence so live cells are current, then the grid,
            // then clearing the box quietly so the cleared text starts no new search.
            _rows = await load();
            await RefreshPresenceAsync();
            FillGrid();
            ClearSearchQuietly();
            _lblStatus.Text = $"{what} {_rows.Count:N0}곳";
            ApplyBusyStatus();
        }
        catch (Exception ex) { _lblStatus.Text = "조회 실패"; UiStyle.ShowNotice(FindForm(), "❗", "조회 실패", ex.Message, UiStyle.Danger); }
        // Runs on both success and failure, so buttons match whatever row the grid now shows.
        UpdateButtons();
    }

    /// <summary>켜진 지점 보기를 켜고 끈다 — 버튼 색과 입력창 안내도 같이 바꾼다.</summary>
    void SetOnlineOnly(bool on)
    {
        // The only place the online flag changes. The live button is filled green while the view
        // is on and returns to the soft style when it is off.
        _onlineOnly = on;
        UiStyle.SetCardButtonColor(_btnLive, on ? UiStyle.Success : UiStyle.SoftFill);
        _btnLive.ForeColor = on ? Color.White : UiStyle.Success;

        _txtSearch.PlaceholderText = on
            ? "켜진 지점 중에서 찾기 - 아이디 · 지점명 · 대표자"
            : "아이디 · 지점명 · 대표자 · 연락처";
    }

    /// <summary>지금 켜 놓고 쓰는 지점만 그 자리에서 고른다.</summary>
    async Task ShowOnlineAsync()
    {
        // ShowFilteredAsync 와 같은 이유로 멈춘다 — 남은 타이머가 덮어쓰지 않게.
        _typeTimer.Stop();
        // Same guard as in ShowFilteredAsync, so a pending live search cannot replace the online
        // list.
        _searchGeneration++;

        // 누른 순간 버튼색을 바꾸고, 풀 때까지 그 상태를 유지한다.
        SetOnlineOnly(true);
        _lblStatus.Text = "접속 지점 조회 중...";
        try
        {
            await RefreshPresenceAsync();

            // 가까운 시일 안 가입 지점까지 올라와도 여기 빠지지 않도록 한도를 넉넉히.
            var all = await _svc.SearchAsync("", 3000);
            // The online list is the search result filtered by the fresh _online set, so only
            // branches within the first 3000 search rows can appear.
            _rows = all.Where(b => _online.Contains(b.Id)).ToList();
            FillGrid();
            ClearSearchQuietly();
            _lblStatus.Text = $"켜진 지점 {_rows.Count:N0}곳 (최근 3분)";
            ApplyBusyStatus();
            // The version summary loads in the background without being awaited. It writes the
            // status suffix when it finishes.
            _ = RefreshLiveVersionsAsync();
        }
        catch (Exception ex) { _lblStatus.Text = "조회 실패"; UiStyle.ShowNotice(FindForm(), "❗", "조회 실패", ex.Message, UiStyle.Danger); }
        UpdateButtons();
    }

    /// <summary>
    /// Lists branches with ownership-change requests. Unlike the other views, it neither reloads
    /// presence nor raises the search generation.
    /// </summary>
    async Task ShowPendingAsync()
    {
        _lblStatus.Text = "명의변경 신청 조회 중...";
        try
        {
            _rows = await _svc.GetPendingOwnershipChangesAsync();
            FillGrid();
            ClearSearchQuietly();
            _lblStatus.Text = $"명의변경 신청 접수 {_rows.Count}곳";
        }
        catch (Exception ex) { _lblStatus.Text = "조회 실패"; UiStyle.ShowNotice(FindForm(), "❗", "조회 실패", ex.Message, UiStyle.Danger); }
        UpdateButtons();
    }

    /// <summary>상태 글씨를 오른쪽 끝에 놓는다 — 필터 버튼과 겹칠 만큼 좁으면 숨긴다.</summary>
    void PlaceStatusLabel()
    {
        // A zero width means the panel is not laid out yet. The label is placed S(8) from the
        // right edge and hidden if it would come within S(12) of the live button's right edge.
        if (ClientSize.Width <= 0) return;
        int left = ClientSize.Width - _lblStatus.Width - S(8);
        bool fits = left > _btnLive.Right + S(12);
        _lblStatus.Visible = fits;
        if (fits) _lblStatus.Left = left;
    }

    /// <summary>
    /// 아래쪽 버튼 줄을 창 너비에 맞춰 나누고, 남는 폭은 줄마다 버튼끼리 나눠 가진다.
    /// 목록·알림줄·차이 표시줄의 자리도 여기서 잡는다.
    /// </summary>
    void LayoutButtons()
    {
        // Returns until the panel has a height, since the button rows are measured up from the
        // bottom.
        if (ClientSize.Height <= 0) return;
        // This array sets the button order on screen. Filtering on Parent drops buttons never
        // added for scoped accounts.
        var buttons = new[] { _btnResetPc, _btnResetPw, _btnToggle, _btnSchedule, _btnNotice, _btnGrant, _btnEdit, _btnForm,
                              _btnHistory, _btnLog, _btnPushUpdate, _btnRestart, _btnDone, _btnOtpOff, _btnUnlock, _btnCmsDone,
                              _btnRollout, _btnExcel, _btnDue, _btnRetire, _btnRetiredBox, _btnRemote, _btnDelete }
            .Where(b => b.Parent is not null).ToArray();
        int left = S(4);
        int gap = S(8);
        int rowH = S(54);
        // Keeps at least S(200) of usable width, so a very narrow panel still gives a positive
        // width for each row.
        int right = Math.Max(left + S(200), ClientSize.Width - S(4));
        int avail = right - left;

        // 처음 본 폭을 기억해 둔다 — 늘려 놓은 폭으로 다시 재면 줄이 점점 모자란다.
        foreach (var b in buttons)
            if (!_btnNaturalWidth.ContainsKey(b)) _btnNaturalWidth[b] = b.Width;

        // Falls back to the current width for any button not yet in the dictionary.
        int Natural(Button b) => _btnNaturalWidth.TryGetValue(b, out var w) ? w : b.Width;

        // Splits the buttons into rows of nearly equal size, with earlier rows taking one extra.
        // Example: 23 buttons in 3 rows give 8, 8 and 7.
        List<List<Button>> Split(int rowCount)
        {
            var lines = new List<List<Button>>();
            int per = buttons.Length / rowCount, extra = buttons.Length % rowCount, at = 0;
            for (int i = 0; i < rowCount; i++)
            {
                int n = per + (i < extra ? 1 : 0);
                lines.Add(buttons.Skip(at).Take(n).ToList());
                at += n;
            }
            return lines;
        }

        // A row fits when its natural widths plus gaps are no wider than the available width. An
        // empty row always fits.
        bool Fits(List<Button> line) =>
            line.Count == 0 || line.Sum(Natural) + gap * (line.Count - 1) <= avail;

        // 앞에서부터 채워 본 줄 수에서 시작해, 고르게 나눠도 넘치면 한 줄씩 늘린다.
        int rows = 1, x = left;
        // A first guess at the row count comes from filling each row left to right until the next
        // button would pass the right edge.
        foreach (var b in buttons)
        {
            if (x > left && x + Natural(b) > right) { rows++; x = left; }
            x += Natural(b) + gap;
        }
        List<List<Button>> split;
        // The even split can overflow where greedy filling did not, so rows are added until every
        // split row fits or each button has its own row.
        while (true)
        {
            split = Split(rows);
            if (split.All(Fits) || rows >= buttons.Length) break;
            rows++;
        }
        // Drops empty rows, for example when no buttons are present. The row count is then taken
        // from what is left.
        split = split.Where(ln => ln.Count > 0).ToList();
        rows = split.Count;

        // The button block is anchored to the bottom edge, S(54) per row, and the grid ends above
        // it.
        int btnTop = ClientSize.Height - rows * rowH;
        int y = btnTop;
        foreach (var line in split)
        {
            int used = line.Sum(Natural) + gap * (line.Count - 1);
            int spare = Math.Max(0, avail - used);
            // Spare width is shared out evenly, with the remainder going one pixel at a time to
            // the first buttons. Example: avail 1000, naturals 300/200/200 and gap 8 use 716,
            // leaving 284, so widths become 395, 295 and 294.
            int each = spare / line.Count, rest = spare % line.Count;
            int bx = left;
            for (int i = 0; i < line.Count; i++)
            {
                var b = line[i];
                b.Width = Natural(b) + each + (i < rest ? 1 : 0);
                b.Left = bx;
                b.Top = y;
                bx += b.Width + gap;
            }
            y += rowH;
        }

        // Sits S(16) right of the message, but never past the strip's right end minus its own
        // width, and never left of S(200).
        _btnShowPending.Left = Math.Min(_lblPending.Right + S(16), Math.Max(S(200), _pendingBar.Width - _btnShowPending.Width - S(12)));
        PlaceStatusLabel();
        // The strip sits just below the search and filter rows. The diff bar and grid follow, and
        // the grid keeps at least S(100) of height.
        _pendingBar.Top = TopRowsBottom;
        int gridTop = _pendingBar.Visible ? TopRowsBottom + S(46) : TopRowsBottom;
        _diffBar.Top = gridTop;
        _diffBar.Width = ClientSize.Width - S(8);
        if (_diffBar.Visible) gridTop += _diffBar.Height + S(6);
        _grid.Top = gridTop;
        _grid.Size = new Size(ClientSize.Width - S(8), Math.Max(S(100), btnTop - gridTop - S(10)));
        _pendingBar.Width = ClientSize.Width - S(8);
        StretchNameColumn();
    }

    /// <summary>
    /// Reads the BranchRow from the current row's Tag. It is null when no row is current.
    /// </summary>
    AdminBranchService.BranchRow? Selected => _grid.CurrentRow?.Tag as AdminBranchService.BranchRow;

    void UpdateButtons()
    {
        var b = Selected;
        bool has = b is not null;
        _btnResetPc.Enabled = has;
        _btnResetPw.Enabled = has;
        _btnOtpOff.Enabled = has;

        // 잠김 여부는 서버에 물어야 한다 — 답이 올 때까지는 꺼 둔다.
        _btnUnlock.Enabled = false;
        _btnUnlock.Text = "🔓  로그인 잠금 풀기";
        _btnUnlock.ForeColor = SystemColors.ControlText;
        if (b is not null)
        {
            string want = b.Id;
            // The failure count is read off the UI thread, and the result is marshalled back with
            // BeginInvoke. A failed read counts as zero failures.
            _ = Task.Run(async () =>
            {
                int n = 0;
                try { n = await _db.ConsecutiveLoginFailsAsync(want); }
                catch { }
                try
                {
                    if (IsDisposed || _btnUnlock.IsDisposed) return;
                    BeginInvoke(() =>
                    {
                        // 그 사이에 다른 지점을 골랐으면 버린다.
                        if (Selected?.Id != want) return;
                        // Five or more consecutive failures count as locked, the same threshold
                        // UnlockLoginAsync checks again before it acts.
                        bool locked = n >= 5;
                        _btnUnlock.Enabled = locked;
                        _btnUnlock.Text = locked ? $"🔓  로그인 잠금 풀기 (잠김 {n}번)" : "🔓  로그인 잠금 풀기";
                        _btnUnlock.ForeColor = locked ? UiStyle.Danger : SystemColors.ControlText;
                    });
                }
                catch { }
            });
        }

        _btnToggle.Enabled = has;
        _btnGrant.Enabled = has;
        _btnForm.Enabled = has;
        _btnNotice.Enabled = has;
        _btnEdit.Enabled = has;
        _btnHistory.Enabled = has;
        _btnLog.Enabled = has;
        // Delete and retire share one rule: AdminBranchService.WhyCannotDelete must return null
        // for this row and admin id.
        _btnDone.Enabled = b is not null && AdminBranchService.NeedsOwnershipFinish(b);
        _btnCmsDone.Enabled = b is not null && b.IsCmsPending;
        _btnDelete.Enabled = b is not null && AdminBranchService.WhyCannotDelete(b, _myId) is null;
        _btnRetire.Enabled = _btnDelete.Enabled;
        _btnDue.Enabled = has;
        _btnPushUpdate.Enabled = has;
        _btnRestart.Enabled = has;
        // One button serves three actions: approval for pending signups, re-enable for branches
        // that are off, and suspend for all others. ToggleOnOffAsync makes the same choice when
        // clicked.
        _btnToggle.Text = b is null ? "⛔  사용정지"
            : b.IsPendingApproval ? "✅  가입 승인"
            : b.OnOff.Equals("off", StringComparison.OrdinalIgnoreCase) ? "✅  사용가능으로"
            : "⛔  사용정지";
        _btnToggle.ForeColor = b is not null && b.IsPendingApproval ? Color.FromArgb(200, 120, 0) : SystemColors.ControlText;
    }

    /// <summary>명의변경 신청이 들어온 지점을 고르면 옛·새 정보 차이를 위에 보여준다.</summary>
    async Task RefreshDiffAsync()
    {
        // The generation number is taken before any early return, so even a deselection makes
        // older lookups drop their results.
        var row = Selected;
        int gen = ++_diffGeneration;
        if (row is null || !AdminBranchService.NeedsOwnershipFinish(row))
        {
            if (_diffFor.Length > 0)
            {
                _diffFor = string.Empty;
                _diffBar.Show(null);
                LayoutButtons();
            }
            return;
        }
        // Skips the server call when the bar already shows this branch, for example when selection
        // events repeat on the same row.
        if (_diffFor == row.Id) return;
        var diff = await _svc.GetOwnershipDiffAsync(row.Id);
        // A newer selection started while this call was waiting, so this result is no longer
        // wanted.
        if (gen != _diffGeneration) return;
        _diffFor = row.Id;
        _diffBar.Show(diff);
        LayoutButtons();
    }

    /// <summary>
    /// Loads full details, recent installs and a summary, then opens the edit dialog. Editing of
    /// admin-only fields is allowed only for unscoped accounts. A successful save reruns the search
    /// to show the new values.
    /// </summary>
    async Task EditDetailAsync()
    {
        var b = Selected;
        if (b is null) return;
        AdminBranchService.BranchDetail? detail;
        try
        {
            detail = await _svc.GetDetailAsync(b.Id);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "불러오기 실패", ex.Message, UiStyle.Danger);
            return;
        }
        if (detail is null)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "불러오기 실패", "아이디 " + b.Id + " 인 지점을 찾지 못했습니다.", UiStyle.Danger);
            return;
        }
        var (recent, summary) = await _svc.GetRecentInstallsAsync(b.Id, 60);
        var edited = await BranchEditDialog.AskAsync(FindForm(), detail, !_svc.IsScoped, recent, summary);
        if (edited is null) return;
        try
        {
            if (await _svc.UpdateDetailAsync(edited))
            {
                UiStyle.ShowNotice(FindForm(), "✅", "저장 완료", "[" + edited.BranchName + "] 정보를 수정했습니다.", UiStyle.Success);
                await SearchAsync();
                return;
            }
            UiStyle.ShowNotice(FindForm(), "❗", "저장 실패", "수정된 지점이 없습니다. 아이디를 확인해주세요.", UiStyle.Danger);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "저장 실패", ex.Message, UiStyle.Danger);
        }
    }

    /// <summary>업데이트 대상이 걸려 있으면 버튼 글씨·색으로 알린다.</summary>
    async Task RefreshRolloutButtonAsync()
    {
        // Scoped accounts never get this button, so the server is not asked.
        if (_btnRollout.Parent is null) return;
        try
        {
            string only = (await new UpdateRolloutService().GetOnlyListAsync() ?? "").Trim();
            if (only.Length == 0)
            {
                _btnRollout.Text = "🎯  업데이트 대상";
                _btnRollout.ForeColor = Color.FromArgb(60, 70, 85);
                _btnRollout.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
                _tip.SetToolTip(_btnRollout, "");
                return;
            }
            var ids = only.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // Shortens a long target list for the label. Example: "a, b, c" gives "a 외 2". A
            // single id is shown in full.
            string shortText = ids.Length <= 1 ? only : $"{ids[0]} 외 {ids.Length - 1}";
            _btnRollout.Text = "🎯  대상: " + shortText;
            _btnRollout.ForeColor = BusyColor;
            _btnRollout.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
            _tip.SetToolTip(_btnRollout, "업데이트 대상이 걸려 있습니다: " + only + "\n\n지금 배포하면 이 대상만 받습니다.\n전체로 되돌리려면 이 버튼을 눌러 [전체로 되돌리기].");
        }
        catch { }
    }

    /// <summary>서버의 시험본·정식본 버전.</summary>
    static async Task<(Version? test, Version? live)> ReadChannelVersionsAsync()
    {
        // Reads the test channel first, then the live one. Either may come back null.
        var test = await AppUpdateService.ReadLiveVersionAsync(true);
        var live = await AppUpdateService.ReadLiveVersionAsync(false);
        return (test, live);
    }

    /// <summary>정식본(false)·시험본(true) 중 무엇을 보낼지 묻는다. 취소하면 null.</summary>
    Task<bool?> AskUpdateChannelAsync(string branchName)
    {
        // Returns null when the dialog is closed without pressing either send button, which makes
        // the caller stop.
        bool? picked = null;
        var dlg = UiStyle.MakeCardDialog(new Size(S(560), S(330)));
        int top = UiStyle.AddCardBand(dlg, "⬆", "무엇을 보낼까요", UiStyle.Accent);
        dlg.Controls.Add(new Label
        {
            Text = branchName, Location = new Point(S(26), top + S(16)), AutoSize = true,
            Font = new Font("맑은 고딕", 12F, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.White
        });

        var btnLive = UiStyle.MakeCardButton("정식본 보내기", new Point(S(26), top + S(56)), new Size(S(508), S(64)), UiStyle.Accent);
        btnLive.Font = new Font("맑은 고딕", 12F, FontStyle.Bold);
        btnLive.Click += (s, e) => { picked = false; dlg.Close(); };
        dlg.Controls.Add(btnLive);
        dlg.Controls.Add(new Label
        {
            Text = "지금 매장들이 쓰는 그 버전으로 다시 설치합니다.", Location = new Point(S(34), top + S(124)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5F), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White
        });

        var btnTest = UiStyle.MakeCardButton("🧪  시험본 보내기", new Point(S(26), top + S(150)), new Size(S(508), S(64)), UiStyle.Warning);
        btnTest.Font = new Font("맑은 고딕", 12F, FontStyle.Bold);
        btnTest.Click += (s, e) => { picked = true; dlg.Close(); };
        dlg.Controls.Add(btnTest);
        dlg.Controls.Add(new Label
        {
            Text = "먼저 써 볼 매장에만 보냅니다. 다른 매장은 그대로입니다.", Location = new Point(S(34), top + S(218)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5F), ForeColor = Color.FromArgb(170, 100, 20), BackColor = Color.White
        });

        var btnCancel = UiStyle.MakeSoftButton("취  소", new Point(S(206), top + S(246)), new Size(S(148), S(40)));
        btnCancel.Click += (s, e) => dlg.Close();
        dlg.Controls.Add(btnCancel);
        // The result is read through the closure once the dialog closes, so the button handlers
        // only set picked and close.
        return UiStyle.ShowAsync<bool?>(dlg, () => picked, FindForm());
    }

    async Task PushUpdateAsync()
    {
        var b = Selected;
        if (b is null) return;
        // Offline branches still get the command. The confirm text explains that the request waits
        // for the PC to come online.
        bool offline = !_online.Contains(b.Id);
        string offlineLine = offline
            ? "\n💤 이 지점은 지금 꺼져 있습니다.\n" + "   요청은 3일간 살아 있으니, 그 사이에 켜면 그때 받아 갑니다.\n"
            : "";

        // A command already waiting, whether seen by the server or set locally in this session,
        // leads to a warning. Sending again reinstalls on PCs that already received the earlier
        // one.
        if (_pendingCmd.TryGetValue(b.Id, out var already) && already.Length > 0)
        {
            if (!UiStyle.ShowConfirm(FindForm(), "⬆  이미 걸려 있습니다", UiStyle.Warning,
                    $"[{b.BranchName}] 에는 업데이트 요청이 이미 걸려 있습니다.\n({already})\n\n" +
                    "이 요청은 3일간 살아 있으면서 그 지점 PC 들이 켜질 때마다 하나씩 받아 갑니다.\n아직 안 켠 PC 가 있으면 그대로 두시는 편이 낫습니다.\n\n새로 걸면 이미 받은 PC 도 다시 한 번 재설치합니다.",
                    "새로 걸기", UiStyle.Warning, "취  소"))
                return;
        }

        string busyLine = _busy.Contains(b.Id)
            ? "\n⏳ 이 매장은 지금 작업 중입니다 (지도 프로그램·설치).\n   지금 걸어도 끊기지 않습니다 — 그 작업이 끝난 뒤 저절로 진행됩니다.\n"
            : "";

        var channel = await AskUpdateChannelAsync(b.BranchName);
        if (channel is null) return;
        bool useTest = channel.Value;

        if (useTest)
        {
            // Refuses to send a test build that is missing or not newer than live. Example: test
            // 1.2 with live 1.3 is refused, and equal versions are refused too, because the PC
            // would then switch between the two builds.
            var (test, live) = await ReadChannelVersionsAsync();
            if (test is null)
            {
                UiStyle.ShowNotice(FindForm(), "❗", "시험본이 없습니다",
                    "서버 시험본 자리에서 버전을 읽지 못했습니다.\n먼저 시험본을 올려 주세요.  (deploy\\push-release.ps1 -Test)", UiStyle.Danger);
                return;
            }
            if (live is not null && test <= live)
            {
                UiStyle.ShowNotice(FindForm(), "⚠️", "시험본이 정식본보다 낮습니다",
                    $"시험본 v{test} · 정식본 v{live}\n\n" +
                    "이대로 보내면 그 PC 가 시험본과 정식본 사이를 끝없이 오갑니다.\n(시험본을 깔면 정식 확인이 더 높은 정식본으로 다시 올립니다)\n\n새 시험본을 올린 뒤에 보내 주세요.  (deploy\\push-release.ps1 -Test)",
                    UiStyle.Warning);
                return;
            }
        }

        if (!UiStyle.ShowConfirm(FindForm(), useTest ? "🧪  시험본 보내기" : "⬆  강제 업데이트", UiStyle.Accent,
                (useTest ? "이 지점에 **시험본**을 설치합니다. 다른 매장은 그대로입니다.\n\n" : "이 지점을 지금 서버 버전으로 다시 설치합니다.\n\n")
                + $"지점명 :  {b.BranchName}\n아이디 :  {b.Id}\n현재 버전 :  {b.Version}\n"
                + busyLine
                + offlineLine
                + "\n매장 앱이 스스로 종료했다가 설치 후 다시 켜집니다(1~2분).\n매장 화면에는 \"맵토리 업그레이드로 인해 잠시 종료합니다\" 안내가 나갑니다.\n\n이미 같은 버전이어도 다시 설치합니다 — 설치가 깨진 PC 를 고칠 때 쓰세요.\n지도 프로그램이 돌고 있거나 원격지원 중이면 그 작업이 끝난 뒤에 진행됩니다.",
                "보내기", UiStyle.Accent, "취  소"))
            return;

        // Null means the PC picker was cancelled. An empty string means every PC of the branch.
        string? onlyPc = await AskWhichPcAsync(b, useTest ? "시험본을 설치" : "업데이트");
        if (onlyPc is null) return;

        try
        {
            // Sends "update-test" or "update" with the optional single PC. False means the branch
            // has no presence record to attach the command to.
            if (await _presence.SetCommandAsync(b.Id, useTest ? "update-test" : "update", onlyPc))
            {
                // Recorded locally, so a second push before the next presence refresh still shows
                // the already-waiting warning.
                _pendingCmd[b.Id] = useTest ? "시험본 요청 대기" : "방금 걸었습니다";
                string reach = onlyPc.Length > 0
                    ? "고르신 PC 한 대만 받습니다. 그 PC 가 켜져 있어야 닿습니다.\n\n"
                    : "켜져 있는 PC 는 1분 안에 받아 갑니다. (작업 중이면 끝난 뒤에 진행됩니다)\n\n"
                      + "요청은 3일간 살아 있습니다 — 지금 꺼져 있는 PC 도 그 사이에 켜면 받아 갑니다.\n";
                UiStyle.ShowNotice(FindForm(), "✅", "보냈습니다",
                    $"[{b.BranchName}] 에 {(useTest ? "시험본 설치" : "업데이트")} 요청을 걸었습니다.\n" + reach + "같은 PC 가 두 번 받는 일은 없습니다.",
                    UiStyle.Success);
                return;
            }
            UiStyle.ShowNotice(FindForm(), "❗", "보내지 못했습니다", "이 지점의 접속 기록을 찾지 못했습니다. 목록을 새로 불러와 주세요.", UiStyle.Danger);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "보내기 실패", ex.Message, UiStyle.Danger);
        }
    }

    /// <summary>
    /// 그 지점의 PC 중 하나만 고를지 묻는다. 취소하면 null, 전부면 "".
    /// PC 목록을 못 읽으면 전부에 보낸다.
    /// </summary>
    async Task<string?> AskWhichPcAsync(AdminBranchService.BranchRow b, string what)
    {
        // A failure to list PCs returns an empty string, which the callers treat as sending to all
        // PCs.
        try
        {
            var pcs = await _presence.PcsOfBranchAsync(b.Id);
            var pick = PickPcDialog.Show(FindForm(), b.BranchName, pcs, what);
            return pick.Cancelled ? null : pick.PcGuid;
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Sends the "restart" command through the same picker and presence channel as updates, after a
    /// confirm that explains the restart waits for map downloads to finish.
    /// </summary>
    async Task PushRestartAsync()
    {
        var b = Selected;
        if (b is null) return;
        string nl = Environment.NewLine;
        string offlineLine = _online.Contains(b.Id) ? "" : nl + "💤 이 지점은 지금 꺼져 있습니다 - 켜면 그때 받아 갑니다." + nl;
        if (!UiStyle.ShowConfirm(FindForm(), "🔄  앱 재시작", UiStyle.Accent,
                "이 지점의 맵토리 앱만 껐다 켭니다. 설치는 하지 않습니다." + nl + nl
                + "지점명 :  " + b.BranchName + nl
                + "아이디 :  " + b.Id + nl
                + "현재 버전 :  " + b.Version + nl
                + offlineLine + nl
                + "강제 업데이트가 '작업중' 으로 계속 미뤄질 때 쓰세요 -" + nl
                + "업데이터는 끝났는데 표시만 남은 경우가 대부분이고, 껐다 켜면 풀립니다." + nl + nl
                + "★ 매장에서 지도를 받는 중이면 재시작하지 않고 미룹니다(그 작업을 지키려고)." + nl
                + "앱은 10초 안에 다시 켜집니다.",
                "재시작", UiStyle.Accent, "취  소"))
            return;

        string? onlyPc = await AskWhichPcAsync(b, "앱을 재시작");
        if (onlyPc is null) return;

        try
        {
            if (await _presence.SetCommandAsync(b.Id, "restart", onlyPc))
            {
                _pendingCmd[b.Id] = "재시작 요청 대기";
                UiStyle.ShowNotice(FindForm(), "✅", "보냈습니다",
                    "[" + b.BranchName + "] 에 앱 재시작을 걸었습니다." + nl
                    + (onlyPc.Length > 0
                        ? "고르신 PC 한 대만 받습니다. 그 PC 가 켜져 있어야 닿습니다." + nl + nl
                        : "켜져 있는 PC 는 1분 안에 받아 갑니다." + nl + nl)
                    + "지도를 받는 중이면 그 작업이 끝난 뒤에 재시작합니다." + nl
                    + "요청은 3일간 살아 있습니다.",
                    UiStyle.Success);
                return;
            }
            UiStyle.ShowNotice(FindForm(), "❗", "보내지 못했습니다", "이 지점의 접속 기록을 찾지 못했습니다. 목록을 새로 불러와 주세요.", UiStyle.Danger);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "보내기 실패", ex.Message, UiStyle.Danger);
        }
    }

    /// <summary>
    /// Checks WhyCannotDelete again even though the button state depends on it, since the row could
    /// change between enabling and clicking.
    /// </summary>
    async Task DeleteBranchAsync()
    {
        var b = Selected;
        if (b is null) return;
        string? why = AdminBranchService.WhyCannotDelete(b, _myId);
        if (why is not null)
        {
            UiStyle.ShowNotice(FindForm(), "⚠️", "지울 수 없는 지점", why, UiStyle.Warning);
            return;
        }
        string state = b.OnOff.Equals("off", StringComparison.OrdinalIgnoreCase) ? "사용정지" : "사용 중";
        if (!UiStyle.ShowConfirm(FindForm(), "🗑  지점 삭제", UiStyle.Danger,
                "이 지점을 지웁니다. 되돌릴 수 없습니다.\n\n"
                + $"지점명  :  {b.BranchName}\n아이디  :  {b.Id}\n"
                + $"대표자  :  {b.President}\n상태    :  {state}\n\n"
                + "지운 뒤에는 이 아이디로 로그인할 수 없습니다.\n다운 기록·문의 같은 다른 표의 자료는 그대로 남습니다.\n\n그만 쓰는 지점이라면 삭제 대신 [사용정지] 를 쓰세요 — 나중에 다시 살릴 수 있습니다.",
                "삭제", UiStyle.Danger, "취  소"))
            return;
        try
        {
            // False means no row was deleted, for example when the branch is already gone. The
            // list is then not refreshed.
            if (await _svc.DeleteBranchAsync(b.Id))
            {
                UiStyle.ShowNotice(FindForm(), "✅", "삭제 완료", $"[{b.BranchName}] ({b.Id}) 지점을 지웠습니다.", UiStyle.Success);
                await SearchAsync();
                // The pending strip is refreshed as well, since the deleted branch may have been
                // one of the ownership requests.
                await RefreshPendingBarAsync();
                return;
            }
            UiStyle.ShowNotice(FindForm(), "❗", "삭제 실패", "지워진 지점이 없습니다. 목록을 새로 검색해주세요.", UiStyle.Danger);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "삭제 실패", ex.Message, UiStyle.Danger);
        }
    }

    /// <summary>
    /// Lets the admin set unpaid months from 0 to 120 plus a note. Zero clears the mark. The
    /// selected row's values fill the dialog, and a successful save reruns the search.
    /// </summary>
    async Task SetDueUiAsync()
    {
        var b = Selected;
        if (b is null) return;
        (int months, string note)? picked = null;
        var dlg = UiStyle.MakeCardDialog(new Size(S(540), S(330)));
        int top = UiStyle.AddCardBand(dlg, "💰", "미수 설정 - " + b.BranchName, UiStyle.Warning);
        dlg.Controls.Add(new Label
        {
            Text = "못 받은 개월수를 적습니다. 0 으로 저장하면 미수 표시가 지워집니다.", Location = new Point(S(24), top + S(12)), AutoSize = true,
            Font = new Font("맑은 고딕", 9F), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White
        });

        int y = top + S(52);
        int labelW = S(80);
        dlg.Controls.Add(new Label
        {
            Text = "개월수", Location = new Point(S(24), y + S(8)), Size = new Size(labelW, S(24)),
            Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        });
        // Stored months are clamped into the control's range first: 150 shows as 120, and a
        // negative value shows as 0.
        var num = new NumericUpDown
        {
            Minimum = 0, Maximum = 120, Value = Math.Max(0, Math.Min(120, b.DueMonths)),
            Font = new Font("맑은 고딕", 10F), Location = new Point(S(24) + labelW, y), Size = new Size(S(100), S(34))
        };
        dlg.Controls.Add(num);

        dlg.Controls.Add(new Label
        {
            Text = "메모", Location = new Point(S(24), y + S(58)), Size = new Size(labelW, S(24)),
            Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        });
        var txtNote = new TextBox { Font = new Font("맑은 고딕", 10F), Text = b.DueNote };
        dlg.Controls.Add(UiStyle.RoundField(txtNote, new Point(S(24) + labelW, y + S(50)), new Size(S(380), S(34))));

        int btnY = y + S(110);
        var btnSave = UiStyle.MakeCardButton("저장", new Point(S(24), btnY), new Size(S(160), S(46)), UiStyle.Warning);
        btnSave.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnSave.Click += (s, e) => { picked = ((int)num.Value, txtNote.Text); dlg.Close(); };
        dlg.Controls.Add(btnSave);
        var btnCancel = UiStyle.MakeSoftButton("취  소", new Point(S(192), btnY), new Size(S(140), S(46)));
        btnCancel.Click += (s, e) => dlg.Close();
        dlg.Controls.Add(btnCancel);

        // The dialog's own result is ignored. picked stays null unless Save was pressed.
        await UiStyle.ShowAsync(dlg, () => picked, FindForm());
        if (picked is null) return;
        var (months, note) = picked.Value;

        try
        {
            if (await _svc.SetDueAsync(b.Id, months, note))
            {
                UiStyle.ShowNotice(FindForm(), "✅", "미수 설정",
                    months <= 0 ? "[" + b.BranchName + "] 미수 표시를 지웠습니다." : $"[{b.BranchName}] 미수 {months}개월로 적었습니다.",
                    UiStyle.Success);
                await SearchAsync();
                return;
            }
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "저장되지 않았습니다.", UiStyle.Danger);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger);
        }
    }

    /// <summary>
    /// Uses the same eligibility check as delete, but moves the branch into the retired box with a
    /// fixed reason, so it can be restored later.
    /// </summary>
    async Task RetireBranchUiAsync()
    {
        var b = Selected;
        if (b is null) return;
        string? why = AdminBranchService.WhyCannotDelete(b, _myId);
        if (why is not null)
        {
            UiStyle.ShowNotice(FindForm(), "⚠️", "보관할 수 없는 지점", why, UiStyle.Warning);
            return;
        }
        if (!UiStyle.ShowConfirm(FindForm(), "📦  해지 보관", UiStyle.Warning,
                "이 지점을 본 목록에서 빼서 보관함으로 옮깁니다.\n\n"
                + $"지점명  :  {b.BranchName}\n아이디  :  {b.Id}\n대표자  :  {b.President}\n\n"
                + "옮기면 이 아이디로 로그인할 수 없고, 목록·통계에서도 빠집니다.\n실수했으면 [보관함] 에서 언제든 복원할 수 있습니다.",
                "보관", UiStyle.Warning, "취  소"))
            return;
        try
        {
            if (await _svc.RetireBranchAsync(b.Id, _myId, "어드민 해지 보관"))
            {
                UiStyle.ShowNotice(FindForm(), "✅", "해지 보관", $"[{b.BranchName}] ({b.Id}) 를 보관함으로 옮겼습니다.", UiStyle.Success);
                await SearchAsync();
                await RefreshPendingBarAsync();
                return;
            }
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "옮겨진 지점이 없습니다. 목록을 새로 검색해 주세요.", UiStyle.Danger);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger);
        }
    }

    /// <summary>해지 보관함 — 찾아보고, 골라서 본 목록으로 되돌린다.</summary>
    async Task ShowRetiredBoxAsync()
    {
        // Loads the whole retired list first. A load failure shows a notice and never opens the
        // dialog.
        List<AdminBranchService.RetiredRow> rows;
        try
        {
            rows = await _svc.ListRetiredAsync("");
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "보관함", ex.Message, UiStyle.Danger);
            return;
        }

        // The hint is placed in the box as real gray text, so every read of the box compares
        // against it to tell the hint from a query.
        const string hint = "🔎  아이디·지점명·대표자 검색";
        var dlg = UiStyle.MakeCardDialog(new Size(S(820), S(560)));
        int top = UiStyle.AddCardBand(dlg, "🗄", "해지 보관함", UiStyle.Accent);
        var search = new TextBox
        {
            Location = new Point(S(16), top + S(10)), Size = new Size(S(360), S(28)),
            Font = new Font("맑은 고딕", 10F), Text = hint, ForeColor = Color.Gray
        };
        dlg.Controls.Add(search);

        var grid = new DataGridView
        {
            Location = new Point(S(16), top + S(46)),
            Size = new Size(dlg.ClientSize.Width - S(32), dlg.ClientSize.Height - top - S(118)),
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            Font = new Font("맑은 고딕", 9.5F)
        };
        UiStyle.StyleGrid(grid, S(26));
        grid.Columns.Add("id", "아이디");
        grid.Columns.Add("name", "지점명");
        grid.Columns.Add("pres", "대표자");
        grid.Columns.Add("phone", "핸드폰");
        grid.Columns.Add("at", "보관일시");
        grid.Columns.Add("by", "보관자");
        grid.Columns["id"].Width = S(120);
        grid.Columns["name"].Width = S(220);
        grid.Columns["pres"].Width = S(90);
        grid.Columns["phone"].Width = S(130);
        grid.Columns["at"].Width = S(140);
        grid.Columns["by"].Width = S(90);

        // Rebuilds the grid from rows and puts each RetiredRow in its row's Tag for the restore
        // button to read.
        void Fill()
        {
            grid.Rows.Clear();
            foreach (var r in rows)
                grid.Rows[grid.Rows.Add(r.Id, r.BranchName, r.President, r.CellPhone, r.RetiredAt.ToString("MM-dd HH:mm"), r.RetiredBy)].Tag = r;
        }
        Fill();
        dlg.Controls.Add(grid);

        search.GotFocus += (s, e) =>
        {
            if (search.Text == hint) { search.Text = ""; search.ForeColor = Color.Black; }
        };
        search.LostFocus += (s, e) =>
        {
            if (search.Text.Length == 0) { search.Text = hint; search.ForeColor = Color.Gray; }
        };
        // A 300 ms debounce, like the main search. Each tick replaces the captured rows list with
        // the server's result for the query.
        var searchTimer = new System.Windows.Forms.Timer { Interval = 300 };
        searchTimer.Tick += async (s, e) =>
        {
            searchTimer.Stop();
            string q = search.Text == hint ? "" : search.Text.Trim();
            try
            {
                rows = await _svc.ListRetiredAsync(q);
                Fill();
            }
            catch { }
        };
        search.TextChanged += (s, e) =>
        {
            // Setting the hint text also raises TextChanged, so the hint is ignored here to avoid
            // a search on it.
            if (search.Text != hint) { searchTimer.Stop(); searchTimer.Start(); }
        };
        // The timer belongs to this dialog and is disposed when the dialog closes.
        dlg.FormClosed += (s, e) => searchTimer.Dispose();

        int btnY = dlg.ClientSize.Height - S(60);
        var btnRestore = UiStyle.MakeCardButton("↩  복원", new Point(S(16), btnY), new Size(S(150), S(44)), UiStyle.Warning);
        btnRestore.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        btnRestore.Click += async (s, e) =>
        {
            if (grid.SelectedRows.Count == 0) return;
            // Each row holds its branch in Tag, so a grid sorted by a column still restores the
            // right one.
            var picked = grid.SelectedRows[0];
            if (picked.Tag is not AdminBranchService.RetiredRow r) return;
            if (!UiStyle.ShowConfirm(dlg, "↩  복원", UiStyle.Warning,
                    $"[{r.BranchName}] ({r.Id}) 를 본 목록으로 되돌립니다.\n로그인도 다시 됩니다.",
                    "복원", UiStyle.Warning, "취  소"))
                return;
            // Returns success and an optional error message. A null message is shown as an unknown
            // error.
            var (ok, err) = await _svc.RestoreBranchAsync(r.Id);
            if (ok)
            {
                UiStyle.ShowNotice(dlg, "✅", "복원", "[" + r.BranchName + "] 복원했습니다.", UiStyle.Success);
                // Removed from both the list and the grid to keep them aligned.
                rows.Remove(r);
                grid.Rows.Remove(picked);
                // The main list is searched again so the restored branch shows up there too.
                await SearchAsync();
            }
            else
            {
                UiStyle.ShowNotice(dlg, "❗", "복원 실패", err ?? "알 수 없는 오류", UiStyle.Danger);
            }
        };
        dlg.Controls.Add(btnRestore);

        var lblCount = new Label
        {
            Text = $"{rows.Count:N0}건", AutoSize = true, Location = new Point(S(180), btnY + S(12)),
            Font = new Font("맑은 고딕", 9.5F), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White
        };
        dlg.Controls.Add(lblCount);

        var btnClose = UiStyle.MakeSoftButton("닫  기", new Point(dlg.ClientSize.Width - S(156), btnY), new Size(S(140), S(44)));
        btnClose.Click += (s, e) => dlg.Close();
        dlg.Controls.Add(btnClose);

        // Waits until the user closes the box. All work happens in the handlers above.
        await UiStyle.ShowAsync(dlg, () => true, FindForm());
    }

    /// <summary>
    /// An empty returned notice means the notice is taken down. Null means the dialog was
    /// cancelled. The last acknowledgement is shown to the admin in the dialog.
    /// </summary>
    async Task EditNoticeAsync()
    {
        var b = Selected;
        if (b is null) return;
        try
        {
            var lastAck = await _svc.GetLastNoticeAckAsync(b.Id);
            string? notice = await NoticeEditDialog.AskAsync(FindForm(), b.BranchName, b.Info, lastAck);
            if (notice is null) return;
            if (await _svc.SetNoticeAsync(b.Id, notice))
            {
                UiStyle.ShowNotice(FindForm(), "✅",
                    notice.Length == 0 ? "공지 내림" : "공지 걸기 완료",
                    notice.Length == 0 ? "[" + b.BranchName + "] 의 개별 공지를 내렸습니다." : "[" + b.BranchName + "] 이(가) 다음 로그인할 때 공지가 뜹니다.",
                    UiStyle.Success);
                await SearchAsync();
            }
            else
            {
                UiStyle.ShowNotice(FindForm(), "❗", "실패", "공지를 저장하지 못했습니다.", UiStyle.Danger);
            }
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger);
        }
    }

    async Task ShowApplicationFormAsync()
    {
        var b = Selected;
        if (b is null) return;
        try
        {
            // The form is built from the full branch info, not from the grid row, so fields not
            // shown in the list are included.
            BranchInfo? info = await _db.GetBranchInfoAsync(b.Id);
            if (info is null)
            {
                UiStyle.ShowNotice(FindForm(), "⚠️", "신청서", "지점 정보를 불러오지 못했습니다.", UiStyle.Warning);
                return;
            }
            bool ownership = AdminBranchService.NeedsOwnershipFinish(b);
            string title = ownership ? "명의변경 신청서" : "맵토리 설치 신청서 (CMS)";
            string name = AdminBranchService.NewNameOf(b.BranchName);
            using Image template = BranchFormBuilder.LoadTemplate();
            var fields = BranchFormBuilder.Build(info, b.Id);
            // Cuts the name at every character that is invalid in a file name and joins the pieces
            // with underscores. Example: "가나/다" becomes "가나_다".
            string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            string fileName = $"{safeName}_{(ownership ? "명의변경신청서" : "설치신청서")}_{DateTime.Today:yyyyMMdd}.png";
            // The viewer is awaited, so the template image is disposed only after it closes.
            await UiStyle.ShowAsync(new ApplicationFormViewer(title, template, fields, fileName), () => true, FindForm());
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "신청서 열기 실패", ex.Message, UiStyle.Danger);
        }
    }

    async Task ShowHistoryAsync()
    {
        var b = Selected;
        if (b is null) return;
        // Loads up to 200 history entries and shows them under the new name of the branch.
        var history = await _svc.GetHistoryAsync(b.Id, 200);
        await UiStyle.ShowAsync(new BranchHistoryDialog(AdminBranchService.NewNameOf(b.BranchName), b.Id, history), () => true, FindForm());
    }

    async Task ShowLogAsync()
    {
        var b = Selected;
        if (b is null) return;
        await UiStyle.ShowAsync(new BranchLogDialog(AdminBranchService.NewNameOf(b.BranchName), b.Id), () => true, FindForm());
    }

    /// <summary>
    /// Works out old and new branch and owner names from the bracketed name text. When that holds
    /// no old values, the last history entry supplies them. It then clears the request and
    /// refreshes the strip and the list.
    /// </summary>
    async Task CompleteOwnershipAsync()
    {
        var b = Selected;
        if (b is null) return;
        string newName = AdminBranchService.NewNameOf(b.BranchName);
        string oldName = AdminBranchService.OldNameOf(b.BranchName);
        string newPres = AdminBranchService.NewNameOf(b.President);
        string oldPres = AdminBranchService.OldNameOf(b.President);
        // Old-style records keep the previous names only in a bracket inside the name, which is
        // why the confirm text warns that completing removes them.
        bool hasBracket = oldName.Length > 0 || oldPres.Length > 0;

        // 이름에 옛 정보가 없는 새 방식이면 변경 이력의 마지막 줄에서 가져온다.
        if (!hasBracket)
        {
            // Only the most recent history entry is read, and only to fill names the bracket did
            // not provide.
            var last = (await _svc.GetHistoryAsync(b.Id, 1)).FirstOrDefault();
            if (last is not null)
            {
                if (oldName.Length == 0) oldName = last.OldName;
                if (oldPres.Length == 0) oldPres = last.OldPresident;
            }
        }

        if (!UiStyle.ShowConfirm(FindForm(), "📝  명의변경 완료", UiStyle.Warning,
                "서류 확인이 끝났다면 마무리합니다.\n\n"
                + $"지점명 :  {(oldName.Length > 0 ? oldName : "(기록 없음)")}  →  {newName}\n"
                + $"대표자 :  {(oldPres.Length > 0 ? oldPres : "(기록 없음)")}  →  {newPres}\n\n"
                + (hasBracket
                    ? "이름 뒤에 붙은 [구:옛이름] 표시가 없어지고, 신청 접수 표시도 지워집니다.\n※ 이 지점은 예전 방식이라 옛 정보가 이름에만 남아 있습니다 — 떼면 사라집니다."
                    : "신청 접수 표시를 지웁니다.\n예전 사업자 정보는 [변경 이력] 에 그대로 남습니다."),
                "완료 처리", UiStyle.Warning, "취  소"))
            return;

        if (await _svc.CompleteOwnershipChangeAsync(b.Id))
        {
            UiStyle.ShowNotice(FindForm(), "✅", "명의변경 완료", "[" + newName + "] 명의변경을 마무리했습니다.", UiStyle.Success);
            await RefreshPendingBarAsync();
            await SearchAsync();
        }
        else
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "완료 처리하지 못했습니다.", UiStyle.Danger);
        }
    }

    /// <summary>_rows 로 목록을 다시 채운다 — 고르고 있던 지점은 그대로 고른다.</summary>
    void FillGrid()
    {
        // The selected id is remembered before clearing, so the same branch can be selected again
        // once the grid is rebuilt.
        string? keep = Selected?.Id;
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            bool ownership = AdminBranchService.NeedsOwnershipFinish(r);
            bool live = _online.Contains(r.Id);
            bool busy = live && _busy.Contains(r.Id);
            bool off = r.OnOff.Equals("off", StringComparison.OrdinalIgnoreCase);
            // Order of precedence: pending approval, then off, then billing pending (unscoped
            // accounts only), otherwise in use. A cancel request and then a schedule can replace
            // this text for branches that are not off.
            string state = r.IsPendingApproval ? "승인 대기"
                : off ? "정지"
                : r.IsCmsPending && !_svc.IsScoped ? "자동이체 미신청"
                : "사용";

            // Cancel requests may be keyed by branch name instead of id, so the name is tried when
            // the id misses.
            if (!_cancelReq.TryGetValue(r.Id, out var cancel))
                _cancelReq.TryGetValue(r.BranchName, out cancel);
            bool cancelAsked = cancel is not null;
            if (cancelAsked && !off) state = cancel + "중";

            _schedule.TryGetValue(r.Id, out var sched);
            // Example: a schedule with action 정지 due on 30 September shows "정지 예약 9/30" in the
            // state cell.
            if (sched is not null && !off) state = $"{sched.Action} 예약 {sched.Due:M/d}";

            // Values follow the column order set in the constructor. The phone column shows the
            // mobile number and falls back to the landline when it is empty.
            int i = _grid.Rows.Add(
                LiveCellText(r.Id, live, busy),
                WorkCellText(r.Id, busy),
                TodayCellText(r.Id),
                PcCellText(r.Id),
                r.Id,
                r.BranchName,
                r.RegDate,
                r.President,
                r.CellPhone.Length > 0 ? r.CellPhone : r.Phone,
                state,
                r.Grant,
                r.RegisteredMac,
                r.RegisteredIp,
                VerCellText(r.Id, r.Version),
                r.PayMethod,
                r.MonthlyFee,
                r.DueMonths > 0 ? $"{r.DueMonths}개월" : "",
                r.HasNotice ? "있음" : "",
                r.HasPasswordHash ? "해시" : "평문");
            var row = _grid.Rows[i];

            // Rows with unpaid months get a red bold due cell, with the note as its tooltip.
            if (r.DueMonths > 0)
            {
                var due = row.Cells["due"];
                due.Style.ForeColor = UiStyle.Danger;
                due.Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
                due.ToolTipText = r.DueNote;
            }
            // The Tag is what Selected, the CSV export and the restore of selection all read back.
            row.Tag = r;

            // Live cells get the same colour rule as UpdateLiveCells. A blocked-update tooltip
            // also turns the cell amber.
            if (live)
            {
                var cell = row.Cells["live"];
                cell.Style.ForeColor = !busy ? UiStyle.Success : BusyLooksReal(r.Id) ? BusyColor : IdleBusyColor;
                cell.Style.Font = LiveFont;
                if (busy) SetWorkCell(row.Cells["work"], WorkCellText(r.Id, true));
                string tip = LiveCellTip(r.Id);
                if (tip.Length > 0)
                {
                    cell.ToolTipText = tip;
                    if (_blockedWhy.ContainsKey(r.Id)) cell.Style.ForeColor = BusyColor;
                }
            }
            else if (_agentOnlyPc.TryGetValue(r.Id, out var agentPcs) && agentPcs > 0)
            {
                var cell = row.Cells["live"];
                cell.Style.ForeColor = IdleBusyColor;
                cell.Style.Font = LiveFont;
                cell.ToolTipText = "PC 는 켜져 있고 맵토리만 꺼져 있습니다(도우미가 살아 있습니다).\n· 원격지원이 붙고, 새 판도 도우미가 깔아 둡니다.\n· 접속 '켜짐' 은 맵토리가 1분마다 보내는 하트비트로 만듭니다.";
            }

            // A version tooltip appears only when behind-version data exists for the branch, and
            // the cell is then red and bold.
            string verTip = VerCellTip(r.Id);
            if (verTip.Length > 0)
            {
                var cell = row.Cells["ver"];
                cell.ToolTipText = verTip;
                cell.Style.ForeColor = UiStyle.Danger;
                cell.Style.Font = LiveFont;
            }

            // PC-count styling uses the same two-or-more rule as PcCellText. Mixed networks are
            // amber, others navy.
            if (_pcUsage.TryGetValue(r.Id, out var usage) && usage.Count >= 2)
            {
                var cell = row.Cells["pc"];
                cell.ToolTipText = usage.Detail;
                cell.Style.ForeColor = usage.MixedNetwork ? BusyColor : UiStyle.TitleNavy;
                cell.Style.Font = LiveFont;
            }

            // && binds tighter than ||, so billing pending counts only for unscoped accounts,
            // while pending approval counts for every account.
            if (r.IsPendingApproval || r.IsCmsPending && !_svc.IsScoped)
            {
                row.Cells["onoff"].Style.ForeColor = Color.FromArgb(200, 120, 0);
                row.Cells["onoff"].Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
            }
            else if (off)
            {
                row.Cells["onoff"].Style.ForeColor = UiStyle.Danger;
            }

            // A schedule's purple style and its due-date tooltip take priority over the
            // cancel-request style, matching the state text above.
            if (sched is not null && !off)
            {
                var cell = row.Cells["onoff"];
                cell.Style.ForeColor = Color.FromArgb(120, 60, 170);
                cell.Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
                cell.ToolTipText = $"{sched.Due:yyyy-MM-dd} 까지 쓰고 다음 날 {sched.Action}됩니다." + (sched.Note.Length > 0 ? "\n" + sched.Note : "");
            }
            else if (cancelAsked)
            {
                var cell = row.Cells["onoff"];
                cell.Style.ForeColor = UiStyle.Danger;
                cell.Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
                cell.ToolTipText = "[1:1 문의] 탭에서 해지요청 내용을 확인하고 답변하세요.\n확인 전까지 매장은 그대로 사용합니다.";
            }

            // Rows awaiting ownership completion get a light amber background and a bold amber
            // name.
            if (ownership)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 236);
                row.Cells["name"].Style.ForeColor = Color.FromArgb(170, 100, 20);
                row.Cells["name"].Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
            }
        }

        // Setting CurrentCell as well as Selected is what makes Selected return the kept branch
        // again.
        if (keep is not null)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Cells["id"].Value as string == keep)
                {
                    _grid.CurrentCell = row.Cells["name"];
                    row.Selected = true;
                    break;
                }
            }
        }
        // Row contents can change whether the vertical scrollbar shows, so the name column is
        // recomputed.
        StretchNameColumn();
    }

    /// <summary>치는 동안 잠깐 모았다가 찾는다 — 입력창을 코드로 비울 때는 찾지 않는다.</summary>
    void QueueLiveSearch()
    {
        // Restarting the timer on each change pushes the search back until typing pauses for 180
        // ms.
        if (_quiet) return;
        _typeTimer.Stop();
        _typeTimer.Start();
    }

    void ClearSearchQuietly()
    {
        // Suppresses the TextChanged search only while the box is cleared. The finally makes sure
        // the flag resets even if Clear throws.
        _quiet = true;
        try { _txtSearch.Clear(); }
        finally { _quiet = false; }
        _typeTimer.Stop();
    }

    /// <summary>아무것도 못 찾았을 때, 조건을 풀면 몇 곳이 나오는지 알려 준다.</summary>
    async Task<string> WhyNothingFoundAsync(string keyword, int fieldIndex, int beforeOnlineFilter)
    {
        // Builds a hint for an empty result: first the count before the online filter, then the
        // count across all fields when a specific field was used. Any error gives an empty hint.
        try
        {
            if (_onlineOnly && beforeOnlineFilter > 0)
                return $"  ·  [켜진 지점] 을 끄면 {beforeOnlineFilter}곳";
            if (fieldIndex != 0)
            {
                // Head office searches with a limit of 0 and agencies with 300, the same scope
                // split SearchAsync uses.
                var all = await _svc.SearchAsync(keyword, string.IsNullOrEmpty(_scopeAd) ? 0 : 300, "");
                if (_onlineOnly) all = all.Where(b => _online.Contains(b.Id)).ToList();
                if (all.Count > 0)
                    return $"  ·  검색 항목을 [전체] 로 바꾸면 {all.Count}곳" + $" (지금은 [{SearchFields[fieldIndex].Label}] 로만 찾는 중)";
            }
        }
        catch { }
        return "";
    }

    /// <summary>다른 화면에서 지점 하나를 열어 달라고 할 때 — 아이디가 있으면 아이디로, 없으면 지점명으로 찾는다.</summary>
    public async Task OpenBranchAsync(string branchId, string branchName)
    {
        try
        {
            // Index 1 is the id field and index 2 the branch-name field. A blank id falls back to
            // the name.
            bool byId = !string.IsNullOrWhiteSpace(branchId);
            _cboField.SelectedIndex = byId ? 1 : 2;
            _txtSearch.Text = byId ? branchId.Trim() : (branchName ?? "").Trim();
            // Online-only mode would hide an offline branch, so it is turned off first.
            if (_onlineOnly) SetOnlineOnly(false);
            await SearchAsync();
            // The first result is selected, and CurrentCell is set so Selected and the buttons
            // point at it.
            if (_grid.Rows.Count > 0)
            {
                _grid.ClearSelection();
                _grid.Rows[0].Selected = true;
                _grid.CurrentCell = _grid.Rows[0].Cells[_grid.Columns["name"].Index];
            }
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "지점을 여는 중 오류: " + ex.Message;
        }
    }

    async Task SearchAsync(bool live = false)
    {
        // Takes the next generation number. Every later check against _searchGeneration stops this
        // call if a newer search or view started meanwhile.
        int mine = ++_searchGeneration;
        _lblStatus.Text = "검색 중...";
        try
        {
            // Clamps the field index into SearchFields' range, so an index of -1 becomes 0.
            int fi = Math.Max(0, Math.Min(_cboField.SelectedIndex, SearchFields.Length - 1));
            bool hasKeyword = _txtSearch.Text.Trim().Length > 0;
            bool hq = string.IsNullOrEmpty(_scopeAd);
            // Head office, or any keyword, passes 0, which the status text treats as searching
            // everything. Scoped accounts without a keyword get 300, or 3000 in online-only mode,
            // so the filter has enough rows.
            int limit = hasKeyword || hq ? 0 : _onlineOnly ? 3000 : 300;
            var rows = await _svc.SearchAsync(_txtSearch.Text, limit, SearchFields[fi].Key);
            if (mine != _searchGeneration) return;
            await RefreshPresenceAsync();
            // Checked again after the presence refresh, since that await can also be overtaken.
            if (mine != _searchGeneration) return;

            // Count before the online filter, passed to WhyNothingFoundAsync so it can say how
            // many would show with the filter off.
            int beforeFilter = rows.Count;
            if (_onlineOnly) rows = rows.Where(b => _online.Contains(b.Id)).ToList();
            _rows = rows;
            FillGrid();

            string prefix = _onlineOnly ? "켜진 지점 중 " : "";
            // An empty result without a keyword shows the prompt text. A scoped list of 300 or
            // more without a keyword adds a note that only the most recent rows are listed.
            _lblStatus.Text = !hasKeyword && _rows.Count == 0
                ? "검색어를 넣으면 바로 나옵니다."
                : prefix + $"{_rows.Count:N0}곳"
                  + (!hq && !hasKeyword && _rows.Count >= 300 ? " (최근 300곳 · 검색어를 넣으면 전체에서 찾습니다)" : "");

            // Only searches with a keyword and no results get the hint, which is appended after
            // the count.
            if (_rows.Count == 0 && _txtSearch.Text.Trim().Length > 0)
            {
                string shown = _lblStatus.Text;
                _lblStatus.Text = shown + await WhyNothingFoundAsync(_txtSearch.Text.Trim(), fi, beforeFilter);
            }
        }
        catch (Exception ex)
        {
            // A stale failure changes nothing, so an old error cannot hide a newer search's
            // result.
            if (mine != _searchGeneration) return;
            _lblStatus.Text = "검색 실패";
            // Live searches fail quietly in the status line. An explicit search also shows a
            // notice owned by this panel.
            if (!live) UiStyle.ShowNotice(this, "❗", "검색 실패", ex.Message, UiStyle.Danger);
        }
        UpdateButtons();
    }

    /// <summary>
    /// Clears the registered MAC and IP after a confirm, so the next PC to log in becomes the
    /// registered one. The search is rerun to show the empty fields.
    /// </summary>
    async Task ResetPcAsync()
    {
        var b = Selected;
        if (b is null) return;
        if (!UiStyle.ShowConfirm(FindForm(), "🔄  인증 PC 초기화", UiStyle.Accent,
                "[" + b.BranchName + "] 의 인증 PC를 초기화할까요?\n\n등록된 MAC·IP가 지워져, 다음 로그인하는 PC가 새로 등록됩니다.",
                "초기화", UiStyle.Accent, "취  소"))
            return;
        try
        {
            if (await _svc.ResetPcAsync(b.Id))
            {
                UiStyle.ShowNotice(FindForm(), "✅", "초기화 완료", "[" + b.BranchName + "] 인증 PC를 초기화했습니다.\n지점에서 다시 로그인하면 그 PC로 등록됩니다.", UiStyle.Success);
                await SearchAsync();
            }
            else
            {
                UiStyle.ShowNotice(FindForm(), "❗", "실패", "초기화하지 못했습니다.", UiStyle.Danger);
            }
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger);
        }
    }

    /// <summary>
    /// Loads any existing schedule and the signup date for the dialog. Cancel, set and plain close
    /// lead to different branches below.
    /// </summary>
    async Task EditScheduleAsync()
    {
        var b = Selected;
        if (b is null) return;
        var already = await _sched.GetPendingAsync(b.Id);
        var signup = await _sched.GetSignupDateAsync(b.Id);
        var dlg = new ScheduleDialog(b.BranchName, already, signup);
        // Only an OK result continues. The dialog's own flags then tell a cancel request apart
        // from a new schedule.
        if (!await UiStyle.ShowAsync(dlg, () => dlg.DialogResult == DialogResult.OK, FindForm())) return;

        // Cancelling a schedule refreshes the list even when CancelAsync returns false.
        if (dlg.Canceled)
        {
            if (await _sched.CancelAsync(b.Id))
                UiStyle.ShowNotice(FindForm(), "✅", "예약 취소", "[" + b.BranchName + "] 의 예약을 취소했습니다.", UiStyle.Success);
            await SearchAsync();
            return;
        }

        if (dlg.Result is null) return;
        var (action, due, note) = dlg.Result.Value;

        // The mail checkbox sits under the confirm. Its checked state is read back after the
        // confirm closes.
        var mailOpt = await MakeMailOptionAsync(b.Id, "이 매장에 메일로도 알립니다");
        string when = $"[{b.BranchName}] — {due:yyyy년 M월 d일} 까지 쓰고 다음 날 {action}됩니다.";
        if (!UiStyle.ShowConfirm(FindForm(), "🗓  예약 걸기", UiStyle.Accent, when, "예약", UiStyle.Accent, "취  소", mailOpt))
            return;

        if (!await _sched.SetAsync(b.Id, action, due, note, _myId))
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "예약을 걸지 못했습니다.", UiStyle.Danger);
            return;
        }

        // The notice body is built before sending. Mail is sent only when the box was checked and
        // an email address exists.
        string text = $"맵토리 {action} 예약이 등록되었습니다. {due:yyyy년 M월 d일}까지 그대로 쓰시고, " + "다음 날부터 막힙니다. 문의는 010-1234-5678.";
        string how = "";
        try
        {
            string email = "";
            // A failed contact lookup leaves the email empty, which skips sending without an
            // error.
            try { email = (await new DatabaseService().GetBranchContactAsync(b.Id)).Item4; }
            catch { }
            bool sent = mailOpt.Checked && email.Length > 0;
            if (sent) sent = await _mail.SendNoticeMailAsync(email, "맵토리 " + action + " 예약", text);
            if (sent) how = "📧 매장에 메일로 알렸습니다 (" + email + ")";
        }
        catch { }

        UiStyle.ShowNotice(FindForm(), "🗓", "예약 완료", when + (how.Length > 0 ? "\n\n" + how : ""), UiStyle.Success);
        await SearchAsync();
    }

    /// <summary>확인 창 아래의 "메일로도 알립니다" 칸 — 등록된 이메일이 없으면 꺼 둔다.</summary>
    async Task<UiStyle.ConfirmOption> MakeMailOptionAsync(string branchId, string text)
    {
        // Item4 of the contact tuple is read as the email. The option starts unchecked and is
        // disabled with a reason when no email is found.
        string email = "";
        try { email = (await new DatabaseService().GetBranchContactAsync(branchId)).Item4; }
        catch { }
        return new UiStyle.ConfirmOption
        {
            Text = email.Length > 0 ? text + "  (" + email + ")" : text,
            Checked = false,
            DisabledWhy = email.Length > 0 ? null : "등록된 이메일이 없습니다"
        };
    }

    /// <summary>
    /// Returns a line for the result notice, either success with the address or a warning. Send
    /// errors become a warning text instead of being thrown.
    /// </summary>
    async Task<string> NotifyOnOffAsync(AdminBranchService.BranchRow b, bool enable)
    {
        string email = "";
        try { email = (await new DatabaseService().GetBranchContactAsync(b.Id)).Item4; }
        catch { }
        string body = enable
            ? "맵토리를 다시 쓰실 수 있습니다. 프로그램을 켜고 로그인해 주세요."
            : "맵토리 사용이 정지되었습니다. 문의는 010-1234-5678 로 주세요.";
        try
        {
            bool sent = email.Length > 0;
            if (sent) sent = await _mail.SendNoticeMailAsync(email, enable ? "맵토리 사용 재개" : "맵토리 사용 정지", body);
            if (sent) return "📧 매장에 메일로 알렸습니다 (" + email + ")";
            return "⚠️ 매장에 알리지 못했습니다 (등록된 이메일이 없거나 발송에 실패했습니다)";
        }
        catch (Exception ex)
        {
            return "⚠️ 알림 실패: " + ex.Message;
        }
    }

    /// <summary>
    /// Checks whether OTP is on before asking. Turning it off disables it, forgets the app devices
    /// and writes an admin log, in that order.
    /// </summary>
    async Task TurnOffBranchOtpAsync()
    {
        var b = Selected;
        if (b is null) return;
        // A new OtpAccountService is built with a null argument, as in the other audit-log calls
        // in this panel.
        var otp = new OtpAccountService(null);
        if (!(await otp.GetAsync(b.Id)).Enabled)
        {
            UiStyle.ShowNotice(FindForm(), "🔐", "휴대폰 OTP", "[" + b.BranchName + "] 은 휴대폰 OTP 를 쓰고 있지 않습니다.", UiStyle.Accent);
            return;
        }
        if (!UiStyle.ShowConfirm(FindForm(), "🔐  휴대폰 OTP 해제", UiStyle.Warning,
                "[" + b.BranchName + "] 의 휴대폰 OTP 를 풀어 줍니다.\n\n이제 비밀번호와 인증 PC 만으로 로그인합니다.\n본인이 맞는지 전화로 먼저 확인하세요.",
                "해제", UiStyle.Danger, "취  소"))
            return;
        await otp.DisableAsync(b.Id);
        await otp.ForgetDevicesAsync("app", b.Id);
        await otp.LogAsync("admin", _myId, "otp_off", b.Id, b.BranchName + " 지점 OTP 해제");
        UiStyle.ShowNotice(FindForm(), "✅", "해제 완료", "[" + b.BranchName + "] 의 휴대폰 OTP 를 풀었습니다.", UiStyle.Success);
    }

    /// <summary>
    /// Reads the failure count again at click time. Under 5 the branch is reported as not locked
    /// and nothing changes.
    /// </summary>
    async Task UnlockLoginAsync()
    {
        var b = Selected;
        if (b is null) return;
        int fails = await _db.ConsecutiveLoginFailsAsync(b.Id);
        if (fails < 5)
        {
            UiStyle.ShowNotice(FindForm(), "ℹ️", "잠겨 있지 않습니다",
                $"[{b.BranchName}] 은 지금 잠겨 있지 않습니다.\n" + $"마지막 로그인 뒤 비밀번호를 {fails}번 틀렸습니다(잠김은 5번).",
                UiStyle.Accent);
            return;
        }
        if (!UiStyle.ShowConfirm(FindForm(), "🔓  로그인 잠금 풀기", UiStyle.Warning,
                $"[{b.BranchName}] 의 로그인 잠금을 풀까요?\n\n" + $"비밀번호를 연속 {fails}번 틀려 잠겨 있습니다.\n"
                + "비밀번호는 그대로입니다 - 매장이 비번을 모르면 [비밀번호 초기화]를 같이 해 주세요.\n본인이 맞는지 전화로 먼저 확인하세요.",
                "잠금 풀기", UiStyle.Warning, "취  소"))
            return;
        // Unlocks and records who did it. The audit log afterwards may fail without blocking the
        // result notice.
        await DatabaseService.UnlockBranchLoginAsync(b.Id, "어드민 " + _myId);
        try
        {
            // Agency accounts are logged as "agency", others as "admin".
            await new OtpAccountService(null).LogAsync(_scopeAd.Length > 0 ? "agency" : "admin", _myId, "login_unlock", b.Id,
                $"로그인 잠금 풀기 — {b.BranchName} (연속 {fails}번)");
        }
        catch { }
        UiStyle.ShowNotice(FindForm(), "✅", "잠금 풀림", "[" + b.BranchName + "] 의 로그인 잠금을 풀었습니다.\n이제 지금 비밀번호로 로그인할 수 있습니다.", UiStyle.Success);
        await SearchAsync();
    }

    /// <summary>
    /// Issues a temporary password, unlocks the login so it can be used right away, logs the reset,
    /// and shows the temporary password in the notice for the admin to read out.
    /// </summary>
    async Task ResetPasswordAsync()
    {
        var b = Selected;
        if (b is null) return;
        if (!UiStyle.ShowConfirm(FindForm(), "🔑  비밀번호 초기화", UiStyle.Warning,
                "[" + b.BranchName + "] 의 비밀번호를 초기화할까요?\n\n임시 비밀번호가 새로 만들어집니다. 지금 쓰던 비밀번호는 즉시 못 쓰게 됩니다.",
                "초기화", UiStyle.Warning, "취  소"))
            return;
        // Null means no password was issued, so nothing is unlocked and a failure notice is shown.
        string? temp = await _db.IssueTempPasswordAsync(b.Id);
        // 잠긴 채로 임시 비밀번호를 주면 소용이 없다 — 잠금도 같이 푼다.
        if (temp is not null)
        {
            try { await DatabaseService.UnlockBranchLoginAsync(b.Id, "어드민 " + _myId + " 비밀번호 초기화"); }
            catch { }
        }
        if (temp is null)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "비밀번호를 초기화하지 못했습니다.", UiStyle.Danger);
            return;
        }
        try
        {
            await new OtpAccountService(null).LogAsync(_scopeAd.Length > 0 ? "agency" : "admin", _myId, "pw_reset", b.Id, "비밀번호 초기화 — " + b.BranchName);
        }
        catch { }
        // The temporary password is passed as the notice's extra value, not placed in the message
        // text.
        UiStyle.ShowNotice(FindForm(), "🔑", "임시 비밀번호",
            "[" + b.BranchName + "] 의 임시 비밀번호입니다.\n전화로 불러주시고, 로그인 후 [환경설정 → 사용자정보수정]에서\n바꾸도록 안내해 주세요.",
            UiStyle.Success, temp);
        await SearchAsync();
    }

    /// <summary>
    /// Pending signups go to approval. Otherwise "off" means re-enable and any other value means
    /// suspend.
    /// </summary>
    async Task ToggleOnOffAsync()
    {
        var b = Selected;
        if (b is null) return;
        if (b.IsPendingApproval)
        {
            await ApproveSignupAsync(b);
            return;
        }
        bool enable = b.OnOff.Equals("off", StringComparison.OrdinalIgnoreCase);

        // 하나뿐인 superadmin 을 정지시키면 아무도 관리자 프로그램에 못 들어온다.
        bool lastSuper = !enable && b.Grant.Trim().Equals("superadmin", StringComparison.OrdinalIgnoreCase);
        // Suspending a superadmin is blocked only when the server counts one or fewer superadmins,
        // so the count is asked for only in that case.
        if (lastSuper) lastSuper = await _svc.CountSuperadminsAsync() <= 1;
        if (lastSuper)
        {
            UiStyle.ShowNotice(FindForm(), "🔒", "마지막 관리자입니다",
                "[" + b.BranchName + "] 은(는) 지금 하나뿐인 관리자(superadmin) 계정입니다.\n정지시키면 아무도 관리자 프로그램에 들어올 수 없게 됩니다.\n\n다른 계정을 먼저 superadmin 으로 올린 뒤에 정지해 주세요.",
                UiStyle.Warning);
            return;
        }

        var mailOpt = await MakeMailOptionAsync(b.Id, "이 매장에 메일로도 알립니다");
        if (!UiStyle.ShowConfirm(FindForm(), enable ? "✅  사용가능으로" : "⛔  사용정지", enable ? UiStyle.Success : UiStyle.Danger,
                $"[{b.BranchName}] 을(를) {(enable ? "사용가능 상태로 되돌릴까요?" : "사용정지할까요?")}\n\n"
                + (enable ? "지점이 다시 로그인할 수 있게 됩니다." : "이 지점은 로그인할 수 없게 됩니다."),
                enable ? "사용가능" : "사용정지", enable ? UiStyle.Success : UiStyle.Danger, "취  소", mailOpt))
            return;

        // The third argument is null. Mail is sent only after the state change succeeds and only
        // if the box was checked.
        if (await _svc.SetOnOffAsync(b.Id, enable, null))
        {
            string how = mailOpt.Checked ? await NotifyOnOffAsync(b, enable) : "";
            UiStyle.ShowNotice(FindForm(), "✅", "변경 완료",
                $"[{b.BranchName}] 을(를) {(enable ? "사용가능" : "사용정지")} 상태로 바꿨습니다." + (how.Length > 0 ? "\n\n" + how : ""),
                UiStyle.Success);
            await SearchAsync();
        }
        else
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "상태를 바꾸지 못했습니다.", UiStyle.Danger);
        }
    }

    /// <summary>
    /// Approval makes login possible right away. The confirm and success texts remind the admin
    /// that the billing step is still open.
    /// </summary>
    async Task ApproveSignupAsync(AdminBranchService.BranchRow b)
    {
        string contact = b.CellPhone.Length > 0 ? b.CellPhone : b.Phone;
        if (!UiStyle.ShowConfirm(FindForm(), "✅  가입 승인", UiStyle.Success,
                $"[{b.BranchName}] 의 가입을 승인할까요?\n\n"
                + $"아이디  :  {b.Id}\n대표자  :  {b.President}\n연락처  :  {(contact.Length > 0 ? contact : "-")}\n\n"
                + "승인하면 바로 로그인할 수 있게 됩니다.\n상태는 '자동이체 미신청' 으로 남습니다 —\n자동이체를 걸고 나서 [자동이체 처리] 를 눌러 주세요.",
                "가입 승인", UiStyle.Success, "취  소"))
            return;
        if (await _svc.ApproveSignupAsync(b.Id))
        {
            UiStyle.ShowNotice(FindForm(), "✅", "가입 승인 완료",
                "[" + b.BranchName + "] 의 가입을 승인했습니다.\n이제 로그인할 수 있습니다.\n\n아직 할 일이 하나 남았습니다 — 자동이체를 건 뒤\n[자동이체 처리] 를 눌러야 '사용' 으로 바뀝니다.",
                UiStyle.Success);
            await SearchAsync();
            // The approval count on the filter button changes, so the counts are read again.
            await RefreshPendingCountAsync();
        }
        else
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "승인 처리를 하지 못했습니다.", UiStyle.Danger);
        }
    }

    /// <summary>
    /// Refuses rows already processed, confirms, then clears the billing-pending flag and logs the
    /// action as an admin action.
    /// </summary>
    async Task CompleteCmsAsync()
    {
        var b = Selected;
        if (b is null) return;
        if (!b.IsCmsPending)
        {
            UiStyle.ShowNotice(FindForm(), "ℹ️", "자동이체 처리", "[" + b.BranchName + "] 은(는) 이미 처리된 지점입니다.", UiStyle.Accent);
            return;
        }
        if (!UiStyle.ShowConfirm(FindForm(), "💳  자동이체 처리", UiStyle.Warning,
                $"[{b.BranchName}] 의 자동이체를 걸었습니까?\n\n" + $"아이디  :  {b.Id}\n대표자  :  {b.President}\n\n"
                + "누르면 '자동이체 미신청' 표시가 없어지고\n평범한 '사용' 지점이 됩니다.",
                "처리 완료", UiStyle.Warning, "취  소"))
            return;
        if (await _svc.CompleteCmsAsync(b.Id))
        {
            try { await new OtpAccountService(null).LogAsync("admin", _myId, "cms_done", b.Id, "자동이체 처리 완료 (" + b.BranchName + ")"); }
            catch { }
            UiStyle.ShowNotice(FindForm(), "✅", "자동이체 처리 완료", "[" + b.BranchName + "] 을(를) '사용' 으로 바꿨습니다.", UiStyle.Success);
            await SearchAsync();
            await RefreshPendingCountAsync();
        }
        else
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", "처리하지 못했습니다.", UiStyle.Danger);
        }
    }

    /// <summary>승인 대기·자동이체 미신청 버튼에 건수를 붙인다.</summary>
    async Task RefreshPendingCountAsync()
    {
        // Counts are limited to 1000 rows from each list. Failures leave the old button text, and
        // billing counts are skipped for scoped accounts.
        try
        {
            int n = (await _svc.GetPendingApprovalAsync(1000)).Count;
            _btnPending.Text = n > 0 ? $"⏳  승인 대기 {n}" : "⏳  승인 대기";
        }
        catch { }
        if (_svc.IsScoped) return;
        try
        {
            int n = (await _svc.GetCmsPendingAsync(1000)).Count;
            _btnCms.Text = n > 0 ? $"💳  자동이체 미신청 {n}" : "💳  자동이체 미신청";
        }
        catch { }
    }

    /// <summary>
    /// Reads the channel from the full detail for the picker. Picking nothing, or the same grant,
    /// ends without a server call.
    /// </summary>
    async Task ChangeGrantAsync()
    {
        var b = Selected;
        if (b is null) return;
        string channel = (await _svc.GetDetailAsync(b.Id))?.Channel ?? "";
        string? picked = await GrantPickDialog.AskAsync(FindForm(), b.BranchName, b.Grant, channel);
        if (picked is null || picked == b.Grant) return;

        // Only a change away from superadmin needs the superadmin count check.
        bool lastSuper = b.Grant.Trim().Equals("superadmin", StringComparison.OrdinalIgnoreCase)
                         && !picked.Equals("superadmin", StringComparison.OrdinalIgnoreCase);
        if (lastSuper) lastSuper = await _svc.CountSuperadminsAsync() <= 1;
        if (lastSuper)
        {
            UiStyle.ShowNotice(FindForm(), "🔒", "마지막 관리자입니다",
                "[" + b.BranchName + "] 은(는) 지금 하나뿐인 관리자(superadmin) 계정입니다.\n이 계정을 내리면 아무도 관리자 프로그램에 들어올 수 없게 됩니다.\n\n다른 계정을 먼저 superadmin 으로 올린 뒤에 바꿔주세요.",
                UiStyle.Warning);
            return;
        }

        var result = await _svc.SetGrantAsync(b.Id, picked);
        if (result == AdminBranchService.GrantResult.Ok)
        {
            UiStyle.ShowNotice(FindForm(), "✅", "권한 변경", $"[{b.BranchName}] 의 권한을 '{picked}' 로 바꿨습니다.", UiStyle.Success);
            await SearchAsync();
        }
        else
        {
            // The service may still refuse. Each result code is turned into the message that
            // explains it.
            string why = result switch
            {
                AdminBranchService.GrantResult.LastSuperadmin => "하나뿐인 관리자(superadmin) 계정이라 내릴 수 없습니다.\n다른 계정을 먼저 superadmin 으로 올려주세요.",
                AdminBranchService.GrantResult.NotAllowed => "대리점 관리자는 지점 등급(branch/office)만 바꿀 수 있습니다.",
                _ => "권한을 바꾸지 못했습니다."
            };
            UiStyle.ShowNotice(FindForm(), "❗", "권한을 바꾸지 못했습니다", why, UiStyle.Danger);
        }
    }

    /// <summary>
    /// 켜진 PC 를 판별로 세어 상태줄 끝 요약과 툴팁을 채운다.
    /// </summary>
    async Task RefreshLiveVersionsAsync()
    {
        // Counts live PCs per version and compares them with the required version. A failure keeps
        // the previous summary and tooltip.
        try
        {
            var vers = await _svc.LiveVersionsAsync();
            // No live versions clears the note and rewrites the status text without a suffix.
            if (vers.Count == 0) { _verNote = ""; ApplyBusyStatus(); return; }

            string req = "";
            try { req = (await AppUpdateService.RequiredVersionFromDbAsync())?.ToString() ?? ""; }
            catch { /* 서버를 못 읽으면 가장 많은 판으로 맞춘다 */ }
            // When the required version cannot be read, the first entry in the list stands in as
            // the required one.
            if (req.Length == 0) req = vers[0].Ver;

            // Example: required "2026.8.10" with entries (2026.8.10, 100 PCs) and (2026.8.1, 5)
            // gives hi 100, old 5, and the note "v8.10 100대 · 옛판 5대".
            int hi = 0, old = 0;
            foreach (var v in vers)
            {
                if (v.Ver == req) hi += v.Pcs; else old += v.Pcs;
            }

            // A "2026." prefix is removed from the label only. Comparisons still use the full
            // version string.
            string name = req.StartsWith("2026.", StringComparison.Ordinal) ? req[5..] : req;
            _verNote = old > 0 ? $"v{name} {hi:N0}대 · 옛판 {old:N0}대" : $"v{name} {hi:N0}대 모두 최신";

            // 툴팁 — 판별로 센 대수/지점 수.
            var tip = new System.Text.StringBuilder();
            // The tooltip lists each version with its PC and branch counts, and marks the required
            // version with a filled dot.
            tip.Append("지금 켜져 있는 PC 를 판별로 센 것 (최근 ").Append(3).Append("분)").AppendLine();
            foreach (var v in vers)
            {
                tip.AppendLine();
                tip.Append(v.Ver == req ? "● " : "○ ");
                tip.Append('v').Append(v.Ver).Append("   ")
                   .Append(v.Pcs.ToString("N0")).Append("대").Append(" / ").Append(v.Branches.ToString("N0")).Append("곳");
                if (v.Ver == req) tip.Append("   ← 지금 요구하는 판");
            }
            _tip.SetToolTip(_lblStatus, tip.ToString());
            ApplyBusyStatus();
        }
        catch (Exception) { /* 보이던 요약을 그대로 둔다 — 서버가 아직 표를 못 만들었을 수 있다 */ }
    }

    /// <summary>
    /// Scales a 96-DPI design value to the panel's current DPI. Example: at 144 DPI, S(100) is 150.
    /// </summary>
    int S(int v) => (int)(v * this.CurrentDpi / 96.0f);

    /// <summary>필터(특수 보기) 버튼 줄의 세로 자리.</summary>
    int FilterRowY => S(46);
    /// <summary>목록 위의 두 줄(검색줄 + 필터줄)이 차지하는 아래쪽 경계(px).</summary>
    int TopRowsBottom => S(84);
}
