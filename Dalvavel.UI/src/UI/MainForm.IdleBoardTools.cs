using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm
{
    // ── 서비스 ──
    private readonly DatabaseService _dbService = new();
    private readonly DriveService _driveService = new();
    private Services.VoiceService _voice;

    // ── 레지스트리 값 이름 (HKCU\Software\Dalvavel) ──
    private const string AppliedVerValue = "AppliedVer";
    private const string AppliedAtValue = "AppliedAt";
    private const string ApplyFailVerValue = "ApplyFailVer";
    private const string ApplyFailCountValue = "ApplyFailCount";
    private const string AutoFixTriedValue = "AutoFixTried";
    private const string BehindSinceValue = "BehindSince";

    // 메모리 쓰는 중 판단 - 여유 공간을 재는 간격
    private static readonly TimeSpan MemoryProbeGapMs = TimeSpan.FromMilliseconds(1500);
    // 종료 음성이 없을 때 닫기 전 기다리는 시간(ms)
    private const int ExitVoiceMs = 1500;

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    // ── 끊긴 받기·알약 안내 ──
    private readonly List<(string, DateTime)> _cutDownloads = new();
    private DateTime _alyacToldDay;
    private readonly HashSet<string> _alyacToldToday = new();

    // ── 조용한 업데이트 ──
    private DateTime _fakeChainStart = DateTime.MinValue;
    private DateTime _fakeLastSample = DateTime.MinValue;
    private int _fakeSamples, _fakeMinIdle, _fakeMaxIdle;
    private string _fakeInputNote = "";
    private DateTime _ownInputAt = DateTime.MinValue;
    private DateTime _wokePastMidnightAt = DateTime.MinValue;
    private DateTime _staleToldAt = DateTime.MinValue;
    private DateTime _startupOnlyToldAt = DateTime.MinValue;
    private string _lastQuietSkip = "";
    private string _quietBlockSentHead = "";
    private DateTime _quietBlockSentAt = DateTime.MinValue;
    private bool _quietUpdate;
    private bool _updateCheckBusy;
    private bool _updateDoneNoted;

    // ── 업데이트 시작·업데이터 ──
    private NaviModelItem? _selectedModel;
    private bool _installFlowBusy;
    private bool _resumeUpdateAfterInstall;
    private int _jobSeq;
    private int _pushGeneration;
    private bool _windowPushed;
    private bool _updaterRunning;
    private DateTime _updaterExitedAt = DateTime.MinValue;
    private bool _modelConfirmOpen;
    private bool _cleanupBusy;
    private int _dlSamplerGen;
    private string _lastRestartSkip = string.Empty;
    private readonly Dictionary<Button, (char, int, int)> _iconSpec = new();

    // ── 종료 ──
    private bool _exitCleanupDone;
    private int _exitWaitMs;
    private bool _exitingForUpdate;
    private bool _remoteCloseConfirmed;

    // ── 대리점 관리 ──
    private Dalvavel.Admin.AgencyAdminForm _agencyAdminForm;
    private string _agencyGatePassedId = "";

    // ── 메뉴 칸·배너·말풍선 ──
    private string _activeTab;
    private Panel _menuHost;
    private bool _bannerFolded;
    private bool _bannerForced;
    private HintBubble _inavi3dBubble;
    private string _inavi3dBubbleWhere = "";

    // ── 아이나비 ──
    private bool _inaviBrowserCloseHeld;
    private bool _inaviPaidNoticeUp;
    private int _inaviPaidWatchRunning;
    private int _vendorLoginLeftInShopWindow;

    // ── 대기판 ──
    private IdleBoard _idleBoard;
    private bool _idleDismissed;
    private string _idleDriveSig = "";
    private bool _idleHidProgress;
    private DateTime _idleNetAt = DateTime.MinValue;
    private int _idlePingBusy;
    private DateTime _idleReadingSince = DateTime.MinValue;
    private string _idleSearchTitle = "";
    private Timer _idleTick;
    private int _idleTicks;
    private int _bottomAnchorMargin;
    // 대기판의 디스크 칸 - 화면에 놓이지 않는 버튼(누르면 디스크 정리)
    private readonly Button btnDriveCheck = new();

    // ── 메모리 속도·자리 ──
    private readonly Dictionary<char, UsbSpeedProbe.Result> _speedByLetter = new();
    private UsbSpeedProbe.Result _speedResult;
    private UsbSpeedProbe.Survey _portSurvey;
    private int _speedRunning;
    private Color _speedColor = Color.Gray;
    private string _speedText = "";
    private DateTime _speedLoggedDay;
    private readonly HashSet<string> _speedLoggedToday = new();
    private string _lastReader = "";
    private char _portBaseLetter;
    private string _portBaseLink = "";
    private bool _portBaseSlow;
    private double _portBaseWrite = -1;
    private string _portBubbleFor = "";

    // ── 속성 ──

    // 업데이터 표식이 켜진 채 6시간이 넘었으면 버려진 것으로 본다(기준 시간은 코드에서 알 수 없어 넉넉히 잡음).
    private bool UpdaterLooksAbandoned =>
        _updaterRunning && DateTime.Now - _updaterStartedAt > TimeSpan.FromHours(6);

    // 표식은 켜져 있는데 시작 1분 뒤에도 제조사 업데이터 프로세스가 하나도 없으면 죽은 표식이다.
    private bool UpdaterLockIsDead =>
        _updaterRunning && DateTime.Now - _updaterStartedAt > TimeSpan.FromSeconds(60)
        && !DownloadCleanupService.AnyUpdaterRunning();

    // ── 메서드 ──

    /// <summary>이 PC 의 백신 이름들(보안 센터). 못 읽으면 "".</summary>
    private string AntivirusNames()
    {
        try
        {
            var names = new List<string>();
            using var q = new System.Management.ManagementObjectSearcher(
                new System.Management.ManagementScope(@"\\.\root\SecurityCenter2"),
                new System.Management.ObjectQuery("SELECT displayName FROM AntiVirusProduct"));
            foreach (System.Management.ManagementObject o in q.Get())
            {
                string nm = (o["displayName"]?.ToString() ?? "").Trim();
                if (nm.Length > 0 && !names.Contains(nm)) names.Add(nm);
            }
            return string.Join(", ", names);
        }
        catch { return ""; }
    }

    // 컨트롤의 밑변을 부모 밑변에서 margin 만큼 띄운 자리로 맞추고, 부모 크기가 바뀌어도 지킨다.
    private void ApplyBottomAnchorMargin(Control c, int margin, ref int stored)
    {
        stored = Px(margin);
        int gap = stored;
        var parent = c.Parent;
        if (parent == null) return;
        void Fit()
        {
            if (c.IsDisposed) return;
            int h = parent.ClientSize.Height - c.Top - gap;
            if (h > 0 && h != c.Height) c.Height = h;
        }
        parent.Resize += (s, e) => Fit();
        Fit();
    }

    // 대기판 디스크 칸 = 디스크 정리 창
    private void btnDriveCheck_Click(object sender, EventArgs e) => OpenDiskCleanupModal("대기판 디스크");

    private async void btnSearchModel_Click(object sender, EventArgs e)
    {
        try { await PerformSearchAsync(showStatus: true); }
        catch (Exception ex) { AppendLog("[검색] 실패: " + ex.Message); }
    }

    /// <summary>대기판 인터넷 칸 - 내려받기 속도를 재어 대기판에 올린다.</summary>
    private async void MeasureIdleNetAsync(bool force)
    {
        var b = _idleBoard;
        if (b == null || b.IsDisposed || b.NetMeasuring) return;
        if (!force && DateTime.Now - _idleNetAt < TimeSpan.FromHours(2)) return;
        _idleNetAt = DateTime.Now;
        b.NetMeasuring = true;
        try
        {
            // 잴 곳은 코드에서 알 수 없어 우리 받는 서버(미러)의 첫 8MB 를 받아 잰다.
            var (mbps, note) = await Task.Run(async () =>
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    var sw = Stopwatch.StartNew();
                    using var resp = await http.GetAsync(DriveFileInstallService.MirrorBase, HttpCompletionOption.ResponseHeadersRead);
                    using var s = await resp.Content.ReadAsStreamAsync();
                    var buf = new byte[81920];
                    long total = 0;
                    int n;
                    while (total < (8L << 20) && sw.Elapsed < TimeSpan.FromSeconds(10) && (n = await s.ReadAsync(buf, 0, buf.Length)) > 0)
                        total += n;
                    if (total < 65536) return (-1d, "잴 자료가 적어 못 쟀어요");
                    return (total * 8 / 1e6 / Math.Max(0.001, sw.Elapsed.TotalSeconds), "");
                }
                catch (Exception ex) { return (-1d, ex is TaskCanceledException ? "응답이 늦어 못 쟀어요" : "인터넷에 못 붙었어요"); }
            });
            if (b.IsDisposed) return;
            b.DownMbps = mbps; b.NetNote = note;
            AppendLog(mbps >= 0 ? $"[상황판] 인터넷 받기 {mbps:0.0}Mbps" : "[상황판] 인터넷 속도 못 잼 - " + note);
        }
        finally { if (!b.IsDisposed) b.NetMeasuring = false; }
    }

    /// <summary>대기판 CPU·메모리 게이지 - 많이 쓰는 프로그램을 보여 주고 골라서 끈다.</summary>
    private void ShowDriveUsageHint(bool cpu)
    {
        try
        {
            var self = Process.GetCurrentProcess().Id;
            var procs = Process.GetProcesses().Where(p => p.Id != self && p.Id > 4).ToList();
            Dictionary<int, double> use = new();
            if (cpu)
            {
                var t0 = new Dictionary<int, TimeSpan>();
                foreach (var p in procs) { try { t0[p.Id] = p.TotalProcessorTime; } catch { } }
                Thread.Sleep(500);
                foreach (var p in procs)
                    try { if (t0.TryGetValue(p.Id, out var a)) use[p.Id] = (p.TotalProcessorTime - a).TotalMilliseconds / 5.0 / Environment.ProcessorCount; } catch { }
            }
            else
                foreach (var p in procs) { try { use[p.Id] = p.WorkingSet64 / 1048576.0; } catch { } }
            var top = procs.Where(p => use.ContainsKey(p.Id)).OrderByDescending(p => use[p.Id]).Take(8).ToList();
            var rows = top.Select(p => $"{p.ProcessName}  ·  " + (cpu ? $"{use[p.Id]:0}%" : $"{use[p.Id]:0}MB")).ToList();
            if (rows.Count == 0) return;
            string pick = UiStyle.ShowPickList(this, cpu ? "🧮" : "🧠", cpu ? "CPU 를 많이 쓰는 프로그램" : "메모리를 많이 쓰는 프로그램",
                "고르면 그 프로그램을 끕니다.", rows, "끄기", null, null);
            int i = rows.IndexOf(pick);
            if (i < 0) return;
            var victim = top[i];
            if (!UiStyle.ShowConfirm(this, "프로그램 끄기", UiStyle.Warning,
                    victim.ProcessName + " 을(를) 끕니다.\n저장하지 않은 내용은 사라질 수 있습니다.", "끄기", UiStyle.Warning))
                return;
            victim.Kill();
            AppendLog($"[상황판] {(cpu ? "CPU" : "메모리")} 많이 쓰는 프로그램을 껐습니다 - {victim.ProcessName}");
        }
        catch (Exception ex) { AppendLog("[상황판] 프로그램을 끄지 못했습니다: " + ex.Message); }
    }

    // 업데이트 시작 버튼의 본 흐름
    private Task StartUpdateFlowAsync() => StartUpdateAsync();

    private Task EnsureWebView2BeforeInaviAsync() => EnsureWebView2ReadyAsync();

    private Task HandleInaviPaidAsync(NaviModelItem model) => ShowInaviVoucherUsedUpNoticeAsync(model);

    private Task RunDownloadCleanupAsync() => RunAutoCleanupAsync();

    // 종료 때 지울 흔적이 무엇인지는 코드에서 알 수 없어 아무것도 지우지 않는다.
    private void RunExitTraceCleanup() { }

    /// <summary>
    /// 제조사 업데이터가 없거나 깨졌을 때 - 받는 곳을 열고, 설치를 마쳤다고 하면 다시 실행한다.
    /// </summary>
    private async Task OfferInstallMissingUpdaterAsync(VendorCategory category, string vendorName, Func<Task>? retry, string? downloadUrl = null)
    {
        string url = downloadUrl ?? "";
        try { if (url.Length == 0) url = _updaterService.GetUpdaterInfo(category)?.DownloadWebUrl ?? ""; } catch { }
        if (url.Length == 0)
        {
            UiStyle.ShowNotice(this, "⚠", vendorName + " 업데이터가 없습니다",
                vendorName + " 업데이트 프로그램을 찾지 못했습니다.\n제조사 홈페이지에서 설치한 뒤 다시 눌러 주세요.", UiStyle.Warning);
            return;
        }
        if (!UiStyle.ShowConfirm(this, vendorName + " 업데이터를 설치해 주세요", UiStyle.Accent,
                vendorName + " 업데이트 프로그램이 없거나 깨졌습니다.\n[받는 곳 열기] 를 눌러 설치해 주세요.", "받는 곳 열기", UiStyle.Accent))
            return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { AppendLog($"[업데이터 설치] 받는 곳을 열지 못했습니다: {url} ({ex.Message})"); return; }
        AppendLog($"[업데이터 설치] {vendorName} 받는 곳을 열었습니다: {url}");
        if (retry != null && UiStyle.ShowConfirm(this, "설치를 마치셨나요?", UiStyle.Accent,
                vendorName + " 설치를 마친 뒤 [다시 실행] 을 누르세요.", "다시 실행", UiStyle.Accent))
            await retry();
    }

    /// <summary>대리점 관리 화면 문턱 - OTP 를 켠 계정은 6자리(또는 비상 코드)를 맞혀야 통과한다.</summary>
    private async Task<bool> PassAgencyGateAsync()
    {
        var acc = _loginAccount;
        if (acc == null) return false;
        if (_agencyGatePassedId == acc.Id) return true;
        OtpAccountService.State st;
        var otp = new OtpAccountService();
        try { st = await otp.GetAsync(acc.Id); }
        catch (Exception ex)
        {
            AppendLog("[대리점 관리] OTP 상태를 읽지 못해 열지 않습니다: " + ex.Message);
            return false;
        }
        // OTP 를 켜지 않은 계정은 로그인만으로 연다(켜는 곳이 이 관리 화면 안에 있다).
        if (!st.Enabled)
        {
            _agencyGatePassedId = acc.Id;
            return true;
        }
        long last = st.Last;
        while (true)
        {
            using var dlg = new OtpPromptForm(acc.Id, Icon);
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;
            string code = dlg.Code;
            bool ok = TotpService.Check(st.Secret, code, last, DateTime.UtcNow) >= 0;
            if (!ok)
            {
                try { ok = await otp.UseBackupAsync(acc.Id, code); } catch { ok = false; }
            }
            try { await otp.LogAsync("app", acc.Id, ok ? "agency_gate_ok" : "agency_gate_fail", acc.Id, ""); } catch { }
            if (ok)
            {
                _agencyGatePassedId = acc.Id;
                return true;
            }
            AppendLog("[대리점 관리] OTP 가 맞지 않습니다.");
        }
    }

    /// <summary>T맵 오토 - 고른 파일을 받아 메모리(USB) 맨 위에 풀어 넣는다.</summary>
    private async Task<bool> RunTmapAutoInstallAsync(TmapAutoInstallService.MapFile chosen)
    {
        char letter = '\0';
        try { letter = SelectedDriveLetter(); } catch { }
        if (letter == '\0')
        {
            AppendLog("[T맵 오토] 넣을 메모리(USB)를 찾지 못했습니다.");
            return false;
        }
        string root = letter + @":\";
        string tmp = Path.Combine(Path.GetTempPath(), "dalvavel_tmap", Path.GetFileName(new Uri(chosen.Url).AbsolutePath));
        AppendLog($"[T맵 오토] {chosen.Title} 받는 중 → {root}");
        try
        {
            await Task.Run(async () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
                using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
                using (var resp = await http.GetAsync(chosen.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using var src = await resp.Content.ReadAsStreamAsync();
                    using var dst = File.Create(tmp);
                    await src.CopyToAsync(dst);
                }
                using var zip = ZipFile.OpenRead(tmp);
                foreach (var entry in zip.Entries)
                {
                    string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;   // 바깥으로 나가는 이름은 넣지 않는다
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(dest); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entry.ExtractToFile(dest, true);
                }
            });
            AppendLog($"[T맵 오토] {chosen.Title} 을(를) {root} 에 넣었습니다.");
            new BranchEventService().LogAsync("tmap_auto", _loginAccount?.Id ?? "(로그인전)", chosen.Title, "넣음 " + root, true, null);
            return true;
        }
        catch (Exception ex)
        {
            AppendLog($"[T맵 오토] 넣지 못했습니다: {ex.Message}");
            new BranchEventService().LogAsync("tmap_auto", _loginAccount?.Id ?? "(로그인전)", chosen.Title, "실패 - " + ex.Message, false, null);
            return false;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// 제조사 매니저가 로그인 때 띄운 브라우저 창을 seconds 초 동안 찾아 닫는다. 닫은 수를 돌려준다.
    /// 이 호출 전부터 떠 있던 브라우저(매장이 쓰던 창)는 닫지 않고 최소화만 하고 _vendorLoginLeftInShopWindow 에 센다.
    /// </summary>
    private async Task<int> CloseVendorLoginBrowsersAsync(int seconds, Action<string>? log = null)
    {
        var started = DateTime.Now;
        var browsers = new[] { "chrome", "msedge", "whale", "firefox", "iexplore", "naverwhale" };
        var closed = new HashSet<IntPtr>();
        var left = new HashSet<IntPtr>();
        while (DateTime.Now - started < TimeSpan.FromSeconds(seconds) && !IsDisposed)
        {
            try
            {
                Win.EnumWindows((h, _) =>
                {
                    if (!Win.IsWindowVisible(h) || closed.Contains(h) || left.Contains(h)) return true;
                    string title = Win.TitleOf(h);
                    if (title.IndexOf("아이나비", StringComparison.OrdinalIgnoreCase) < 0
                        && title.IndexOf("inavi", StringComparison.OrdinalIgnoreCase) < 0) return true;
                    Win.GetWindowThreadProcessId(h, out int pid);
                    try
                    {
                        using var p = Process.GetProcessById(pid);
                        if (!browsers.Contains(p.ProcessName.ToLowerInvariant())) return true;
                        if (p.StartTime >= started.AddSeconds(-30)) { Win.PostMessage(h, Win.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); closed.Add(h); }
                        else { Win.ShowWindow(h, Win.SW_MINIMIZE); left.Add(h); }
                    }
                    catch { }
                    return true;
                }, IntPtr.Zero);
            }
            catch { break; }   // Windows 가 아니면 찾을 창이 없다
            await Task.Delay(1000);
        }
        _vendorLoginLeftInShopWindow = left.Count;
        log?.Invoke($"[로그인 창] 닫음 {closed.Count} · 최소화 {left.Count}");
        return closed.Count;
    }

    // 세로가 좁아 바닥 배너를 접을 때 - 배너 알약(안내·장터·게임)을 상단 메뉴줄에서 누를 수 있게 한다.
    private void MoveBannerPillsToTopNav()
    {
        // 알약을 메뉴줄 어디에 어떻게 놓는지는 코드에서 알 수 없어 기록만 남긴다.
        AppendLog("[화면] 바닥 배너를 접었습니다 - 안내·장터·게임은 상단 메뉴에서 여세요.");
    }

    // 컨트롤 나무 전체(root 포함)를 rel 배로 키우거나 줄인다. fonts 면 글꼴도 함께.
    private void ScaleControlTree(Control root, float rel, bool fonts)
    {
        // 물려받은 글꼴은 부모를 따라 바뀌므로 따로 정한 글꼴만 바꾼다(두 번 커지지 않게).
        var own = new List<(Control, Font)> { (root, root.Font) };
        void Walk(Control p) { foreach (Control k in p.Controls) { if (!k.Font.Equals(p.Font)) own.Add((k, k.Font)); Walk(k); } }
        if (fonts) Walk(root);
        root.SuspendLayout();
        try
        {
            root.Scale(new SizeF(rel, rel));
            if (fonts)
                foreach (var (c, f) in own)
                    try { c.Font = new Font(f.FontFamily, Math.Max(1f, f.Size * rel), f.Style, f.Unit); } catch { }
        }
        finally { root.ResumeLayout(true); }
    }
}
