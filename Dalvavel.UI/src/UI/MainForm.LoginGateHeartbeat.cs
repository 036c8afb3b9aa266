using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Microsoft.Win32;

namespace Dalvavel.UI;

// 로그인과 그 관문, 접속 신호, 시작 작업, 공지, 앱 업데이트, 업그레이드 안내 음성.
public partial class MainForm
{
    // ── 서비스 ─────────────────────────────────────────
    private readonly FormMailService _formMailService = new();
    private readonly GreetingService _greetingService = new();
    private readonly ExternalUpdaterService _updaterService = new();
    private readonly MachineIdentity _machineIdentity = new();
    private CustomerCrmService? _crmService;
    private LibraryService? _librarySvc;
    private NoticeService? _noticeSvc;

    // ── 로그인 ─────────────────────────────────────────
    private bool IsLoggedIn => _loginAccount != null;
    private bool _loginBusy;
    private string _lastFailedId = "";
    private int _sameIdFailCount;
    private int _freezeDepth;
    private bool _preLoginExtrasLoaded;
    private Panel? _loginCard;
    private Panel? _stepStrip;
    private TextBox? _rsId;
    private Form? _coverForm;
    private readonly Dictionary<string, Form> _menuTabs = new();

    // ── 앱 업데이트 ────────────────────────────────────
    private bool _appUpdateInProgress;
    private bool _closingForNewVersion;
    private const string ReinstallCause = "재설치";
    private const int StuckGraceCount = 3;   // 방금 판을 받은 PC 를 봐주는 횟수

    // ── 화면 배치 ──────────────────────────────────────
    private bool _bodyLayoutReady;
    private int _resultsBaseHeight;
    private int _resultsChrome;
    private Button? _btnBlackbox;
    private const int EditBottomPad = 540;
    private static readonly Color Arrow_BTN_LAST_BG = Color.FromArgb(232, 238, 247);
    private static readonly Color Ln_LINK_IDLE_BG = Color.FromArgb(245, 248, 252);
    private static uint Ln_LINK_IDLE_BORDER = 0x00E8DCCD;   // COLORREF(0x00BBGGRR) = RGB(205, 220, 232)
    private const int DWMWA_BORDER_COLOR = 34;

    // ── 설치 흐름 ──────────────────────────────────────
    private NaviModelItem? _lastInstallModel;
    private bool _legacyMonitorWritten;
    private DateTime _updaterStartedAt;
    private string _runningFlowModel = "";
    private DateTime _runningFlowAt;
    private DateTime _cardDetectEndedAt;
    private readonly Dictionary<string, int> _jyDeclined = new();
    private string _inavi3dSuppressVer = "";
    private string _inaviPaidLoginId = "";
    private bool _inaviPaidSelfLogin;
    private bool _webView2TriedThisRun;
    private Timer? _inputBlockGuard;

    // ── 업그레이드 안내 음성 ───────────────────────────
    private const long DownloadStartBytes = 20L << 20;   // 받은 파일이 20MB 를 넘으면 시작으로 본다
    private CancellationTokenSource? _downloadWatchCts;
    private bool _upgradeStartAnnounced;
    private bool _upgradeDoneAnnounced;
    private VendorCategory _upgradeVoiceCategory = VendorCategory.Other;
    private DateTime _upgradeVoiceSessionAt;
    private DateTime _upgradeVoiceStartAt;
    private string _startWatchWhy = "";

    // ── 공지 ───────────────────────────────────────────
    private string _noticeShownText = "";
    private readonly HashSet<int> _urgentShown = new();
    private Timer? _urgentTimer;
    private bool _qnaNoticeOpen;
    private bool _qnaNoticeSnoozed;
    private Timer? _qnaAlertTimer;
    private bool _quietRestartCardSkip;

    // ── 제조사 서버 점검 ───────────────────────────────
    private readonly Dictionary<string, (double, DateTime)> _vendorDlToday = new();
    private readonly Dictionary<string, int> _vendorFailRun = new();
    private DateTime _vendorOutageDay;
    private readonly HashSet<string> _vendorOutageLogged = new();
    private DateTime _vendorProbeAt;
    private int _vendorProbeBusy;

    // ── 시작 작업 ──────────────────────────────────────
    private Timer? _presenceTimer;
    private Timer? _idleUpdateTimer;
    private Timer? _marketTimer;

    // ── Win32 ──────────────────────────────────────────
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, bool wParam, int lParam);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int w, int h);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref uint value, int size);

    private const string AppRegKey = @"Software\Dalvavel";

    private static string CurrentVersionText() =>
        ((System.Reflection.Assembly.GetEntryAssembly() ?? typeof(MainForm).Assembly).GetName().Version ?? new Version(0, 0)).ToString();

    private int N(int v) => (int)(v * this.CurrentDpi / 96f);

    private static string ControlText(IntPtr h)
    {
        int len = Win.GetWindowTextLength(h);
        if (len <= 0) return "";
        var sb = new System.Text.StringBuilder(len + 1);
        Win.GetWindowText(h, sb, len + 1);
        return sb.ToString();
    }

    // ══════════════════════════ 로그인 관문 ══════════════════════════

    /// <summary>[구버전 차단] 이 판이 요구 판보다 낮으면 true(로그인 중단).</summary>
    private Task<bool> BlockIfOutdatedAsync() => CheckExeBlockAsync();

    /// <summary>
    /// 이 PC 가 지점에 등록된 PC 인가. 등록된 PC(MAC 또는 PC 번호)가 없으면(새 PC·인증 초기화 뒤) 이 PC 를 등록한다.
    /// 등록된 PC 가 있는데 맞지 않으면 false.
    /// </summary>
    private async Task<bool> VerifyAndRegisterMachineAsync(BranchAccount account)
    {
        string mac = _machineIdentity.GetMacAddress();
        string guid = _machineIdentity.GetPcGuid();
        var macs = account.AllRegisteredMacs;
        string regGuid = (account.RegisteredPcGuid ?? "").Trim();
        if (macs.Count > 0 || regGuid.Length > 0)
        {
            bool macOk = mac.Length > 0 && macs.Contains(mac, StringComparer.OrdinalIgnoreCase);
            bool guidOk = regGuid.Length > 0 && string.Equals(regGuid, guid, StringComparison.OrdinalIgnoreCase);
            return macOk || guidOk;
        }
        // 등록할 MAC 을 못 읽으면 등록하지 않는다.
        if (mac.Length == 0) return false;
        string ip = await _machineIdentity.GetPublicIpAsync();
        bool ok = await _dbService.RegisterMachineAsync(account.Id, mac, guid, ip);
        if (ok) AppendLog("[인증] 이 PC 를 " + account.DisplayName + " 의 인증 PC 로 등록했습니다.");
        return ok;
    }

    /// <summary>OTP 를 켠 지점이면 6자리(또는 비상 코드)를 맞혀야 통과. 끄면 그냥 통과.</summary>
    private async Task<bool> PassBranchOtpAsync(string id)
    {
        var otp = new OtpAccountService();
        var st = await otp.GetAsync(id);
        if (!st.Enabled) return true;
        string pc = _machineIdentity.GetPcGuid();
        if (await otp.IsDeviceRememberedAsync("app", id, pc)) return true;   // "30일 묻지 않기"로 기억한 PC
        using var dlg = new OtpPromptForm(id, Icon);
        // 다섯 번 틀리면 이번 로그인은 멈춘다.
        for (int tries = 0; tries < 5; tries++)
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;
            string code = dlg.Code;
            bool ok = TotpService.Check(st.Secret, code, st.Last, DateTime.UtcNow) >= 0
                      || (code.Count(char.IsDigit) == 8 && await otp.UseBackupAsync(id, code));
            // 쓴 칸 기록은 이 빌드의 OtpAccountService 에 쓸 곳이 없어 남기지 않는다.
            await otp.LogAsync("app", id, ok ? "otp_ok" : "otp_fail", id, "");
            if (ok && dlg.Remember) await otp.RememberDeviceAsync("app", id, pc);
            if (ok) return true;
            dlg.ShowError("번호가 맞지 않습니다. 다시 입력해 주세요.");
        }
        return false;
    }

    /// <summary>
    /// 새 판이 있으면 받아 설치하고 true(그 뒤 작업은 멈춘다). 없거나 미루면 false.
    /// overrideBlock: 구버전 차단에서 부를 때 — 작업 중이어도 미루지 않는다.
    /// </summary>
    private async Task<bool> CheckForAppUpdateAsync(bool userInitiated = false, bool allowSkippedRetry = false,
        bool overrideBlock = false, bool forceFull = false)
    {
        if (_appUpdateInProgress || _closingForNewVersion) return true;
        try
        {
            var curText = CurrentVersionText();
            if (!Version.TryParse(curText, out var cur)) return false;
            var svc = new AppUpdateService();
            var newer = await svc.CheckForUpdateAsync(cur);
            if (newer == null) return false;
            // 사용 중이면 사용자가 부른 경우나 차단 해제가 아니면 다음 확인으로 미룬다.
            if (!userInitiated && !overrideBlock && IsLoggedIn && !CanInterruptNow(out _))
            {
                AppendLog($"[업데이트] v{newer} 이 있지만 작업 중이라 다음에 받습니다.");
                return false;
            }
            // forceFull 과 allowSkippedRetry 는 이 빌드의 설치 흐름(StartAppUpdateAsync)에 갈래가 없다.
            AppendLog($"[업데이트] v{cur} → v{newer} 새 판을 받습니다.");
            await StartAppUpdateAsync(svc, curText, newer, overrideBlock ? "구버전 차단" : "");
            return true;
        }
        catch (Exception ex)
        {
            _appUpdateInProgress = false;
            _exitingForUpdate = false;
            Show();   // 로그인 전 받기에 숨겼던 창을 다시 띄운다
            AppendLog("[업데이트] 확인 실패: " + ex.Message);
            return false;
        }
    }

    /// <summary>cond 가 참인 동안, 손을 놓는 때(CanInterruptNow)까지 기다린다. 시간이 넘거나 cond 가 거짓이면 false.</summary>
    private async Task<bool> WaitUntilInterruptibleAsync(TimeSpan max, Func<bool> cond)
    {
        var until = DateTime.Now + max;
        while (true)
        {
            if (IsDisposed || !cond()) return false;
            if (CanInterruptNow(out _)) return true;
            if (DateTime.Now > until) return false;
            await Task.Delay(3000);
        }
    }

    private static async Task WaitAtMostAsync(Task task, int ms)
    {
        try { await Task.WhenAny(task, Task.Delay(ms)); } catch { }
    }

    // ══════════════════════════ 자동 로그인 ══════════════════════════

    private void LoadAutoLoginSetting()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(AppRegKey);
            if (k == null) return;
            chkSaveId.Checked = (k.GetValue("SaveId") as string) == "1";
            chkSavePw.Checked = (k.GetValue("SavePw") as string) == "1";
            chkAutoLogin.Checked = (k.GetValue("AutoLogin") as string) == "1";
            if (chkSaveId.Checked) txtLoginId.Text = k.GetValue("LoginId") as string ?? "";
            if (chkSavePw.Checked) txtLoginPw.Text = UnprotectSavedPw(k.GetValue("LoginPw") as string ?? "");
        }
        catch { }
        // 자동 로그인도 같은 관문(TryLoginAsync)을 그대로 지난다.
        if (chkAutoLogin.Checked && txtLoginId.Text.Length > 0 && txtLoginPw.Text.Length > 0)
            InvokeAfterHandle(async () => await TryLoginAsync());
    }

    private void SaveAutoLoginSetting()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(AppRegKey);
            k.SetValue("SaveId", chkSaveId.Checked ? "1" : "0");
            k.SetValue("SavePw", chkSavePw.Checked ? "1" : "0");
            k.SetValue("AutoLogin", chkAutoLogin.Checked ? "1" : "0");
            k.SetValue("LoginId", chkSaveId.Checked ? txtLoginId.Text.Trim() : "");
            k.SetValue("LoginPw", chkSavePw.Checked ? ProtectSavedPw(txtLoginPw.Text) : "");
        }
        catch { }
    }

    /// <summary>사용자 정보 창에서 비밀번호를 바꾸면 저장된 비밀번호도 맞춘다.</summary>
    public void ApplyPasswordChanged(string loginId)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(AppRegKey, true);
            if (k == null) return;
            // 저장된 아이디가 그 계정이면 저장된 비밀번호는 더 이상 맞지 않으니 지우고 자동 로그인을 끈다.
            if (!string.Equals(k.GetValue("LoginId") as string, loginId, StringComparison.OrdinalIgnoreCase)) return;
            k.SetValue("LoginPw", "");
            k.SetValue("SavePw", "0");
            k.SetValue("AutoLogin", "0");
        }
        catch { }
        chkSavePw.Checked = false;
        chkAutoLogin.Checked = false;
        txtLoginPw.Text = "";
    }

    private static string ProtectSavedPw(string s)
    {
        if (s.Length == 0) return "";
        var b = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(s), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(b);
    }

    private static string UnprotectSavedPw(string s)
    {
        if (s.Length == 0) return "";
        try
        {
            var b = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(s), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(b);
        }
        catch { return ""; }
    }

    private void InvokeAfterHandle(Action a)
    {
        if (IsHandleCreated) BeginInvoke(a);
        else HandleCreated += (_, _) => BeginInvoke(a);
    }

    // ══════════════════════════ 접속 신호 ══════════════════════════

    /// <summary>로그인하면 1분마다 접속 신호를 보내고, 돌아온 명령(재시작·업데이트·중지·공지)을 처리한다.</summary>
    private void StartPresenceHeartbeat()
    {
        if (_presenceTimer != null) return;
        _presenceTimer = new Timer { Interval = PresenceService.HeartbeatSeconds * 1000 };
        _presenceTimer.Tick += async (_, _) => await PresenceBeatAsync();
        _presenceTimer.Start();
        _ = PresenceBeatAsync();
    }

    private bool _presenceBeatBusy;
    private async Task PresenceBeatAsync()
    {
        var acc = _loginAccount;
        if (acc == null || _presenceBeatBusy) return;
        _presenceBeatBusy = true;
        try
        {
            string ip = await _machineIdentity.GetPublicIpAsync();
            var cmd = await new PresenceService().TouchAsync(acc.Id, acc.BranchName, Environment.MachineName, ip,
                CurrentVersionText(), !CanInterruptNow(out _), _machineIdentity.GetPcGuid());
            if (_loginAccount?.Id != acc.Id) return;
            if (cmd.Suspended)
            {
                // 접속 중에 지사가 중지되면 로그인을 풀어 로그인 관문으로 돌려보낸다.
                AppendLog("[접속] " + acc.DisplayName + " - 사용 정지되어 로그아웃합니다.");
                _loginAccount = null;
                ApplyLoginState();
                return;
            }
            if (cmd.Notice.Length > 0) await ShowAdminNoticeAsync(acc, cmd.Notice, "접속 중");
            if (cmd.Command == PresenceService.CmdRestart && cmd.Stamp != ReadHandledCommandStamp()) await HandleRestartCommandAsync(cmd);
            else if (cmd.Command == PresenceService.CmdUpdate || cmd.Command == PresenceService.CmdUpdateTest)
                await CheckForAppUpdateAsync(false, false);
        }
        catch { }
        finally { _presenceBeatBusy = false; }
    }

    /// <summary>쉬는 동안 새 판을 살핀다(30분마다).</summary>
    private void StartIdleUpdateWatch()
    {
        if (_idleUpdateTimer != null) return;
        _idleUpdateTimer = new Timer { Interval = 30 * 60 * 1000 };
        _idleUpdateTimer.Tick += async (_, _) =>
        {
            if (_appUpdateInProgress || !CanInterruptNow(out _)) return;
            await CheckForAppUpdateAsync(false, false);
        };
        _idleUpdateTimer.Start();
    }

    /// <summary>절전에서 깨어나면 새 판을 한 번 살핀다.</summary>
    private void StartResumeWatch()
    {
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode != PowerModes.Resume || IsDisposed || !IsHandleCreated) return;
                UiPost(async () => await CheckForAppUpdateAsync(false, false));
            };
        }
        catch { }
    }

    // 무엇을 살피는 자리인지 호출하는 쪽에서 알 수 없다 — 아무 것도 걸지 않는다.
    private void HookLaunchProbe() { }

    /// <summary>윗줄 메뉴 단추를 누를 때마다 어떤 메뉴인지 남긴다.</summary>
    private void HookTopMenuTelemetry(List<Button> btns)
    {
        foreach (var b in btns)
        {
            var btn = b;
            btn.Click += (_, _) => LogMenuOpen(StripEmoji(btn.Text).Trim());
        }
    }

    // ══════════════════════════ 시작 작업 ══════════════════════════

    private void CenterIpLabels()
    {
        try
        {
            var parent = lblIpValue.Parent;
            if (parent == null) return;
            // 제목·값·꼬리를 한 줄로 보고 가운데에 둔다(제목과 값 사이는 디자이너대로 5px).
            int w = lblIpTitle.Width + Px(5) + lblIpValue.Width + lblIpSuffix.Width;
            lblIpTitle.Left = Math.Max(0, (parent.ClientSize.Width - w) / 2);
            lblIpValue.Left = lblIpTitle.Right + Px(5);
            lblIpSuffix.Left = lblIpValue.Right;
        }
        catch { }
    }

    /// <summary>진행 칸 안의 막대를 칸 폭에 맞춘다.</summary>
    private void bpi()
    {
        try
        {
            int w = grpProgress.ClientSize.Width - prgBar.Left * 2;
            if (w > 0) prgBar.Width = w;
        }
        catch { }
    }

    private async Task PerformSearchAsync(bool suggest = true, bool showStatus = true)
    {
        string keyword = txtSearchModel.Text.Trim();
        string scope = cmbSearchGubun.SelectedItem as string ?? "전체";
        int gen = ++_searchGeneration;
        if (showStatus) lblStatus.Text = "검색 중...";
        List<NaviModelItem> found;
        try { found = await _dbService.SearchModelsFromDbAsync(keyword, scope); }
        catch (Exception ex)
        {
            AppendLog("[검색] 실패: " + ex.Message);
            if (showStatus) lblStatus.Text = "검색하지 못했습니다.";
            return;
        }
        if (gen != _searchGeneration || IsDisposed) return;
        _allModels = found;
        _filteredModels = found;
        dgvModels.DataSource = null;
        dgvModels.DataSource = _filteredModels;
        ConfigureGridColumns();
        FitMainBody();
        if (showStatus) lblStatus.Text = $"{found.Count}건 찾았습니다.";
        if (found.Count == 0 && suggest && keyword.Length > 0)
            await ShowSearchSuggestionsAsync(keyword);
    }

    /// <summary>로그인한 지점 주소로 날씨를 받아 둔다.</summary>
    private async Task StartWeatherAsync()
    {
        try
        {
            var id = _loginAccount?.Id;
            if (id == null) return;
            var info = await _dbService.GetBranchInfoAsync(id);
            await FetchWeatherAsync(info?.Address ?? "");
            await SpeakGreetingAsync(info?.President ?? "");   // 인사말은 날씨를 받은 뒤(날씨를 말에 넣는다)
        }
        catch { }
    }

    /// <summary>장터에 새 글이 올라오면(10분마다 확인) 로그에 알린다.</summary>
    private void StartMarketWatch()
    {
        if (_marketTimer != null) return;
        DateTime? seen = null;
        _marketTimer = new Timer { Interval = 10 * 60 * 1000 };
        _marketTimer.Tick += async (_, _) =>
        {
            try
            {
                var latest = await new MarketService().LatestAtAsync();
                if (latest != null && seen != null && latest > seen) AppendLog("[장터] 새 글이 올라왔습니다.");
                if (latest != null) seen = latest;
            }
            catch { }
        };
        _marketTimer.Start();
    }

    // ══════════════════════════ 조용한 재시작 ══════════════════════════

    private static void MarkQuietRestart() => WriteAppReg("QuietRestartAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

    private static void MarkStealthRestart() => WriteAppReg("StealthRestartAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

    /// <summary>조용한 업데이트로 다시 켜졌으면(표식 10분 안) 한 번만 true. 메모리 첫 인식도 한 번 건너뛰게 한다.</summary>
    private bool TakeQuietRestartFlag()
    {
        var s = ReadAppReg("QuietRestartAt");
        if (s.Length == 0) return false;
        WriteAppReg("QuietRestartAt", "");
        if (!DateTime.TryParse(s, out var at) || (DateTime.Now - at).TotalMinutes > 10) return false;
        _quietRestartCardSkip = true;
        return true;
    }

    private static (string Ver, DateTime At)? ReadApplied()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(AppRegKey);
            if (k?.GetValue(AppliedVerValue) is string v && k.GetValue(AppliedAtValue) is string a
                && DateTime.TryParse(a, out var at))
                return (v, at);
        }
        catch { }
        try
        {
            var parts = File.ReadAllText(AppliedStampPath).Trim().Split('|');
            if (parts.Length == 2 && DateTime.TryParse(parts[1], out var at)) return (parts[0], at);
        }
        catch { }
        return null;
    }

    private bool LastAppliedWithinHours(double hours)
    {
        var a = ReadApplied();
        return a != null && (DateTime.Now - a.Value.At).TotalHours <= hours;
    }

    /// <summary>요구 판마다 StuckGraceCount 번까지 봐준다. 봐주면 남은 횟수, 다 썼으면 null.</summary>
    private int? TakeStuckGrace(string requiredVer)
    {
        int left = StuckGraceCount;
        if (ReadAppReg("StuckGraceVer") == requiredVer && int.TryParse(ReadAppReg("StuckGraceLeft"), out var n)) left = n;
        if (left <= 0) return null;
        left--;
        WriteAppReg("StuckGraceVer", requiredVer);
        WriteAppReg("StuckGraceLeft", left.ToString());
        return left;
    }

    private static string ReadAppReg(string name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(AppRegKey);
            return k?.GetValue(name) as string ?? "";
        }
        catch { return ""; }
    }

    private static void WriteAppReg(string name, string value)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(AppRegKey);
            k.SetValue(name, value);
        }
        catch { }
    }

    private void NoteUpdateSkip(string what, string cur, string required) =>
        _ = new BranchEventService().LogAsync("update_skip", _loginAccount?.Id ?? "(로그인전)", $"v{cur} → v{required}", what);

    // ══════════════════════════ 공지 ══════════════════════════

    private Task ShowBranchNoticeAsync(BranchAccount account, string notice, string via) =>
        ShowAdminNoticeAsync(account, notice, via);

    /// <summary>확인 단추가 있는 안내는 하루 한 번만, 독촉은 매번 띄운다.</summary>
    private bool ShouldShowNotice(string id, string text)
    {
        if (!AdminBranchService.IsOncePerDayNotice(text)) return true;
        string key = id + "|" + DateTime.Today.ToString("yyyyMMdd") + "|" + text.GetHashCode().ToString("x");
        if (ReadAppReg("NoticeShown") == key) return false;
        WriteAppReg("NoticeShown", key);
        return true;
    }

    private async Task AcknowledgeNoticeAsync(BranchAccount account, string text)
    {
        var preview = AdminBranchService.StripNoticeMark(text);
        if (preview.Length > 60) preview = preview.Substring(0, 60);
        await new BranchEventService().LogAsync("notice_ack", account.Id, account.BranchName, preview);
    }

    /// <summary>공지 띠를 그릴 칸이 이 빌드의 화면에 없다 — 할 일이 없다.</summary>
    private Task LoadNoticeTickerAsync() => Task.CompletedTask;

    /// <summary>1:1 문의 창을 닫은 뒤 5분마다 새 관리자 답변을 살펴 알린다.</summary>
    private void BeginQnaAlertPoll()
    {
        if (_qnaAlertTimer != null) return;
        _qnaAlertTimer = new Timer { Interval = 5 * 60 * 1000 };
        _qnaAlertTimer.Tick += async (_, _) => await ShowQnaAnswerNoticeAsync();
        _qnaAlertTimer.Start();
    }

    // ══════════════════════════ 1:1 문의 창 ══════════════════════════

    /// <summary>첨부 단추 줄 — 고른 파일 이름을 옆에 보여 준다. 단추들을 돌려준다.</summary>
    private List<Button> BuildAttachRow(Form form, Control card, int x, int y, string title)
    {
        var btn = UiStyle.MakeFlatButton("📎 파일 첨부", new Point(x, y), new Size(Sc(110), Sc(30)), UiStyle.Surface, UiStyle.TitleNavy);
        var lbl = UiStyle.MakeLabel("", UiStyle.Small, UiStyle.TextGray);
        lbl.Location = new Point(x + btn.Width + Sc(10), y + Sc(6));
        lbl.AutoSize = true;
        btn.Click += (_, _) =>
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog { Title = title, Multiselect = true };
            if (dlg.ShowDialog(form) != DialogResult.OK) return;
            btn.Tag = dlg.FileNames;
            lbl.Text = string.Join(", ", dlg.FileNames.Select(Path.GetFileName));
        };
        card.Controls.Add(btn);
        card.Controls.Add(lbl);
        return new List<Button> { btn };
    }

    private static void SetWizardFlat(Form form)
    {
        form.FormBorderStyle = FormBorderStyle.FixedSingle;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.BackColor = UiStyle.Surface;
    }

    // ══════════════════════════ 설치 흐름 ══════════════════════════

    private static void NoteJyMapStep(string step, bool ok, BranchEventService log, string who) =>
        _ = log.LogAsync("jy_map", who, "JY 네비게이션", step, ok);

    private void ReportReregister(string code, string ver, string what, bool ok) =>
        _ = new BranchEventService().LogAsync("inavi3d_rereg", _loginAccount?.Id ?? "(로그인전)", code + " · " + ver, what, ok);

    private static async Task SendInstallDoneAsync(NaviModelItem? model, BranchAccount? account, string why)
    {
        if (model == null) return;
        await new BranchEventService().LogAsync("install_done", account?.Id ?? "(로그인전)", model.ModelName, why, true);
    }

    /// <summary>지연된 아이나비 시리얼 읽기는 이 빌드에서 예약되지 않는다 — 취소할 것이 없다.</summary>
    private void CancelLateInaviSerialReads() { }

    /// <summary>업데이터를 띄우기 전에 카드에 작업 기록(진행 중)을 먼저 적는다.</summary>
    private void PreWriteCardHistory(string driveLetter, NaviModelItem? model, string direct)
    {
        if (model == null || driveLetter.Length == 0) return;
        try
        {
            if (CardHistoryService.SkipsCardFileFor(model, direct)) return;
            CardHistoryService.WriteHistory(driveLetter, model, direct, pending: true, beforeLaunch: true);
        }
        catch (Exception ex) { AppendLog("[카드 기록] 먼저 적지 못했습니다: " + ex.Message); }
    }

    /// <summary>업데이터 한 번의 세션 — 시작·완료 안내 감시, 받는 속도, 종료 감시, 카드 복사 감시를 건다.</summary>
    private void BeginUpdaterSession(VendorCategory category, string driveLetter, NaviModelItem? model, bool isOem,
        IReadOnlyList<string>? processNames, string direct)
    {
        _updaterRunning = true;
        _upgradeVoiceCategory = category;
        _upgradeStartAnnounced = false;
        _upgradeDoneAnnounced = false;
        _upgradeVoiceSessionAt = DateTime.Now;
        _startWatchWhy = "";
        try { _downloadWatchCts?.Cancel(); } catch { }
        var cts = new CancellationTokenSource();
        _downloadWatchCts = cts;
        _ = Task.Run(() => WatchDownloadStartAsync(category, cts.Token));
        StartVendorDlSampler(category, model?.ModelName ?? "");
        _ = MonitorUpdaterExitAndRestoreAsync(category, processNames);
        if (model != null && driveLetter.Length > 0)
            _ = WatchCopyAndWriteHistoryAsync(driveLetter, model, direct);
        AppendLog($"[업데이터] {category}{(isOem ? " (순정)" : "")} 세션을 시작합니다.");
    }

    /// <summary>지니 업데이터가 끝날 때까지 기다렸다가 끝났음을 남긴다.</summary>
    private async Task WatchGiniUpdaterAsync(string? fixedModelCell, string? label, string? company)
    {
        var names = _updaterService.GetUpdaterInfo(VendorCategory.GiniMappy)?.ProcessNames ?? new List<string>();
        if (names.Count == 0) return;
        await Task.Delay(5000);
        while (names.Any(n => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(n)).Length > 0))
            await Task.Delay(2000);
        AppendLogSafe($"[순정형지니] 업데이터가 끝났습니다 - {label ?? fixedModelCell ?? ""} ({company ?? ""})");
    }

    private void ShowDriveInstallWindow(string? initialLink, string? initialSearch,
        IReadOnlyList<(string graph, string search)>? plan, string planTitle, string splitTop, bool overwrite,
        bool giniCardLayout, string headerTitle, long[]? splitBytes, string marker, bool replaceTop,
        NaviModelItem? selectedModel)
    {
        var form = new DriveInstallForm(AppendLog, initialLink, initialSearch, headerTitle)
        {
            AutoPlan = plan,
            AutoPlanTitle = planTitle,
            AutoPlanSplitTop = splitTop,
            AutoPlanOverwrite = overwrite,
            AutoPlanGiniCardLayout = giniCardLayout,
            AutoPlanSplitBytes = splitBytes ?? Array.Empty<long>(),
            AutoPlanSplit = splitBytes is { Length: > 0 },
            AutoPlanMarker = marker,
            AutoPlanReplaceTop = replaceTop,
        };
        BindCardHistory(form, selectedModel);
        form.Show(this);
    }

    /// <summary>사용자 정보 수정 창을 연다(embedded: 본문 칸에 끼워 띄운다).</summary>
    private void ShowBranchInfoWindow(bool embedded, string id)
    {
        var f = new UserInfoForm(id, embedded);
        if (embedded) OpenMenuTab("userinfo", () => f, true);
        else f.Show(this);
    }

    // ══════════════════════════ 이 PC 정보 ══════════════════════════

    /// <summary>이 PC 의 MAC·PC 번호·사설/공인 IP.</summary>
    private sealed class MachineIdentity
    {
        private string? _publicIp;

        public string GetPcGuid() => BranchEventService.PcGuid;

        /// <summary>켜져 있는 첫 실제 랜카드의 MAC(AA-BB-…). 못 읽으면 "".</summary>
        public string GetMacAddress()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                    .FirstOrDefault(b => b.Length == 6);
                return nic == null ? "" : string.Join("-", nic.Select(b => b.ToString("X2")));
            }
            catch { return ""; }
        }

        public string GetLocalIpAddress()
        {
            try
            {
                foreach (var a in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return a.ToString();
            }
            catch { }
            return "";
        }

        /// <summary>DB 서버가 보는 이 PC 의 주소(공인 IP). 못 읽으면 "".</summary>
        public async Task<string> GetPublicIpAsync()
        {
            if (!string.IsNullOrEmpty(_publicIp)) return _publicIp!;
            try { _publicIp = await DatabaseService.GetClientAddressAsync(); }
            catch { _publicIp = ""; }
            return _publicIp ?? "";
        }
    }
}
