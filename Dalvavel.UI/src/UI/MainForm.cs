/*
 * Decides when a background ("quiet") app update may proceed and reports why it is held back,
 * weighing other running work, how long the user has been idle, and a night-time check for input
 * that looks machine-generated. It also records update outcomes across restarts and walks the user
 * through downloading an installer by hand when an old version is blocked. A separate path notices
 * repeated download interruptions and shows antivirus exclusion guidance. Results go to the form
 * log and to BranchEventService events, and most throttling timestamps live in fields of this
 * form. Applied version, failure counts and day counts persist under HKCU\Software\Dalvavel and in
 * a stamp file: MarkUpdateApplied writes them before a restart, and NoteApplyOutcome,
 * NoteUpdateDoneTiming and ReportAppInstallHealth read them back through ReadApplied after it.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.Core.Utils;
using Dalvavel.UI.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;
using Microsoft.Win32;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// 받는 도중에 끊긴 지도 종류를 적습니다. 30분 안에 같은 종류가 두 번 끊기면
    /// 알약이 받던 파일을 지웠을 수 있다고 안내합니다.
    /// </summary>
    private void NoteCutDownload(string why)
    {
        // The whole body is wrapped so that no failure here ever reaches the caller that reported
        // the interruption.
        try
        {
            // Only reasons containing this marker phrase are counted. Any other interruption text
            // returns without being recorded.
            if (!why.Contains("업데이터가 진짜 끝남"))
                return;
            var model = _selectedModel?.ModelName ?? "";
            // The key pairs the upgrade voice category with the model name, so the same model
            // under a different category counts separately. With no selected model the key ends in
            // "|".
            var key = _upgradeVoiceCategory + "|" + model;
            var now = DateTime.Now;
            // Entries older than 30 minutes are pruned before the check, so cuts 31 minutes apart
            // never form a pair.
            _cutDownloads.RemoveAll(x => (now - x.Item2).TotalMinutes > 30);
            // This is decided before the current cut is added, so the first cut for a key is only
            // recorded.
            bool second = _cutDownloads.Any(x => x.Item1 == key);
            // Every cut is recorded, so a third cut inside the window also counts as a repeat; the
            // per-day set below stops it from notifying again.
            _cutDownloads.Add((key, now));
            if (!second)
                return;

            // 같은 지도는 하루에 한 번만 말씀드립니다.
            if (_alyacToldDay != DateTime.Today)
            {
                _alyacToldDay = DateTime.Today;
                _alyacToldToday.Clear();
            }
            // HashSet.Add returns false when the key is already present, so each key shows the
            // guide at most once per day.
            if (!_alyacToldToday.Add(key))
                return;                                  // 오늘 이 지도는 이미 말씀드림

            // The category and model are captured on the UI thread before the background task
            // reads them.
            var cat = _selectedModel?.Category ?? _upgradeVoiceCategory;
            // This runs fire-and-forget on the thread pool, so the antivirus lookup and settings
            // load do not block the UI.
            _ = Task.Run(() =>
            {
                var av = AntivirusNames();
                // The product name is matched exactly in Korean, and in Latin letters ignoring
                // case.
                bool hasAlyac = av.Contains("알약") || av.IndexOf("ALYac", StringComparison.OrdinalIgnoreCase) >= 0;
                string folder = "";
                // If the settings fail to load, the folder stays empty and the notice later gets
                // no folder value.
                try { folder = new AppSettingsService().Load().GetEffectiveDownloadPath(cat); } catch { }
                // The event is logged whether or not the antivirus is present; only the label text
                // and the final flag differ.
                _ = new BranchEventService().LogAsync("av_guide", _loginAccount?.Id ?? "(로그인전)",
                    (hasAlyac ? "알약 안내 · " : "알약 없음 · ") + model,
                    "30분 안 두 번 끊김 · 받는 폴더 " + folder + " · 백신 " + (av.Length > 0 ? av : "모름"),
                    hasAlyac);
                if (!hasAlyac)
                    return;                              // 알약이 없는 분께는 안내를 하지 않습니다
                try
                {
                    // BeginInvoke marshals the notice back to the UI thread. If the form handle is
                    // gone, the exception is swallowed.
                    BeginInvoke(new Action(() => ShowAlyacGuide(folder)));
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// 알약 예외 설정 안내를 이 폼 위에 띄웁니다.
    /// </summary>
    private void ShowAlyacGuide(string folder)
    {
        try
        {
            // Logging comes before the notice, so the log has a record even if showing the notice
            // throws.
            AppendLog("[알약] 같은 지도가 30분 안에 두 번 중간에 끊겼습니다 - 알약 예외 안내를 띄웁니다(받는 폴더 " + folder + ").");
            // The folder is passed as its own argument only when it is non-empty; otherwise null
            // is passed.
            UiStyle.ShowNotice(this, "🛡", "알약이 지도 파일을 지웠을 수 있습니다",
                AlyacGuideText(folder), Color.FromArgb(216, 67, 21), folder.Length > 0 ? folder : null,
                null, null, null, true);
        }
        catch { }
    }

    /// <summary>
    /// Builds the fixed step-by-step guide text. The folder path is not part of this text;
    /// ShowAlyacGuide passes it separately.
    /// </summary>
    internal static string AlyacGuideText(string folder) =>
        "같은 지도가 두 번 연달아 받는 도중에 끊겼습니다.\n" +
        "이 PC 의 알약 백신이 받던 지도 파일을 지웠을 수 있습니다.\n\n" +
        "1) 화면 오른쪽 아래 알약 아이콘을 열고 [환경 설정]\n" +
        "2) [예외 설정] 에서 [폴더 추가]\n" +
        "3) 아래 칸의 폴더를 넣고 [확인]  ([복사] 를 누른 뒤 붙여 넣으세요)\n\n" +
        "넣은 뒤 [선택된 모델 맵 설치 시작] 을 다시 눌러 주세요.\n" +
        "그래도 안 되면 010-0000-0000 로 전화 주세요.";

    /// <summary>
    /// 마지막 입력 뒤 이만큼이 지나야 조용한 업데이트가 손을 댑니다.
    /// HKCU\Software\Dalvavel\QuietIdleSeconds 로 바꿀 수 있습니다(초 단위, 최대 3600).
    /// </summary>
    private static int IdleThresholdSeconds()
    {
        // Any registry failure falls through to the built-in default.
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Dalvavel");
            // The value must be a DWORD, read back as a boxed int. A string value, or a number
            // outside the range (for example 5000), falls back to the default.
            if (k?.GetValue("QuietIdleSeconds") is int v && v >= QuietBlockReportGapMinutes && v <= 3600)
                return v;
        }
        catch { }
        return IdleSecondsBeforeUpdate;
    }

    /// <summary>
    /// 마지막 입력 뒤로 지난 초.
    /// </summary>
    private static int SecondsSinceLastInput()
    {
        // GetLastInputInfo requires cbSize to be set to the struct size before the call.
        var v = new LASTINPUTINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<LASTINPUTINFO>() };
        // On failure this reports 0 seconds, which looks like fresh input and so blocks the quiet
        // update.
        if (!GetLastInputInfo(ref v)) return 0;
        // dwTime and TickCount are both milliseconds since boot. For example, a 125000 ms gap
        // gives 125 seconds.
        return (Environment.TickCount - (int)v.dwTime) / 1000;
    }

    // 조용한 업데이트가 지금 손대도 됩니까?
    private bool CanUpdateQuietly() => CanUpdateQuietly(out _);

    private bool CanUpdateQuietly(out string reason)
    {
        // Passes false, so every rule applies, including the idle-time rule.
        return CanUpdateQuietly(out reason, false);
    }

    /// <summary>
    /// justFinishedUpdater=true 이면 '마지막 입력' 규칙 하나만 면제합니다.
    /// 앱 업데이트·메모리 설치·웹하드 업로드·제조사 업데이터·메모리 점검·게임 중 보호는 면제하지 않습니다.
    /// </summary>
    private bool CanUpdateQuietly(out string reason, bool justFinishedUpdater)
    {
        // The reason stays empty only when the update is allowed. The checks below run in order,
        // and the first one that blocks sets the reason.
        reason = string.Empty;
        if (_appUpdateInProgress)
            { reason = "앱 업데이트가 이미 도는 중"; return false; }
        // The property pattern blocks only when the install form exists, is not disposed, and is
        // installing.
        if (_driveInstallForm is { IsDisposed: false, IsInstalling: true })
            { reason = "메모리에 지도를 넣는 중"; return false; }
        // 웹하드에 올리는 중에 앱을 끄면 올리던 자료가 덜 올라간 채 남습니다.
        if (_menuTabs.TryGetValue("webhard", out var wfBase)
            && !wfBase.IsDisposed
            && wfBase is WebhardForm wf
            && wf.IsUploading)
        {
            reason = "웹하드에 자료를 올리는 중";
            return false;
        }
        // A running updater flag is ignored when the updater looks abandoned or its lock looks
        // dead.
        if (_updaterRunning && !UpdaterLooksAbandoned && !UpdaterLockIsDead)
            { reason = "제조사 업데이터가 도는 중"; return false; }
        if (_cardDetectBusy && !CardDetectBusyLooksStale)
            { reason = "메모리를 살펴보는 중"; return false; }
        // While the busy flag looks stale, this log line is written on every call.
        if (CardDetectBusyLooksStale)
            AppendLog($"[조용한 업데이트] '메모리 살펴보는 중' 표가 {10}분 넘게 켜져 있어 버려진 것으로 보고 지나갑니다.");
        // 게임 중이고 10분 안에 입력이 있었으면 손대지 않습니다.
        if (_menuTabs.TryGetValue("games", out var gamesTab) && !gamesTab.IsDisposed
            && gamesTab is GameForm gameForm && gameForm.GameActive
            && SecondsSinceLastInput() < 10 * 60)
            { reason = "게임방에서 게임 중"; return false; }

        int idle = SecondsSinceLastInput();
        int threshold = IdleThresholdSeconds();
        // Idle time is enough on its own once it reaches the threshold. Below it, the update may
        // still go ahead just after the updater finishes, or if the input looks fake. Because of
        // short-circuiting, LooksLikeFakeInput only runs in this below-threshold, non-exempt case.
        // Example: idle 40, threshold 300 means blocked.
        if (idle < threshold && !justFinishedUpdater && !LooksLikeFakeInput(idle))
            { reason = $"사람이 쓰는 중 (마지막 조작 {idle}초 전, {threshold}초는 지나야 함)"; return false; }
        return true;
    }

    /// <summary>
    /// 마지막 입력이 계속 10초 안쪽으로만 보이는 것이 가짜 입력(커서 흔들기 프로그램 등)인지 판단합니다.
    /// 새벽 1~6시에, 2시간 넘게 10분마다 세 번 이상 그렇게 보였고, 그동안 맵토리 창에서
    /// 사람이 손댄 흔적이 없으면 가짜 입력으로 봅니다.
    /// </summary>
    private bool LooksLikeFakeInput(int idle)
    {
        var now = DateTime.Now;
        // Any idle time over 10 seconds ends the chain and resets all state, so a single real
        // pause restarts the two-hour count.
        if (idle > 10)
        {
            _fakeChainStart = DateTime.MinValue;
            _fakeSamples = 0;
            _fakeInputNote = "";
            return false;
        }
        // The chain starts here. Resetting the last-sample time makes this first call count as a
        // sample straight away.
        if (_fakeChainStart == DateTime.MinValue)
        {
            _fakeChainStart = now;
            _fakeLastSample = DateTime.MinValue;
            _fakeSamples = 0;
            _fakeMinIdle = idle;
            _fakeMaxIdle = idle;
        }
        // At most one sample is taken per 10 minutes, which records the lowest and highest idle
        // seen.
        if (now - _fakeLastSample >= TimeSpan.FromMinutes(10))   // 10분마다 한 번만 셉니다
        {
            _fakeSamples++;
            _fakeLastSample = now;
            _fakeMinIdle = Math.Min(_fakeMinIdle, idle);
            _fakeMaxIdle = Math.Max(_fakeMaxIdle, idle);
        }
        // Only hours 1 through 5 qualify. Outside that window, samples still accumulate but the
        // answer is false.
        if (now.Hour < 1 || now.Hour >= 6)
            return false;
        // _ownInputAt is set by NoteOwnInput. Any counted key or click in this app's windows since
        // the chain began vetoes the fake-input call.
        if (_ownInputAt >= _fakeChainStart)
            return false;                          // 맵토리 창에서 사람이 손댄 적이 있음
        // Both conditions must hold. Example: a chain started at 01:10 with 13 samples returns
        // true at 03:15; the same chain at 02:00 does not.
        if (_fakeSamples < 3 || now - _fakeChainStart < TimeSpan.FromHours(2))
            return false;
        var note = $"가짜 입력으로 봄({_fakeSamples}번 내리 마지막 조작 {_fakeMinIdle}~{_fakeMaxIdle}초 전 · "
                 + $"{(now - _fakeChainStart).TotalHours:0.#}시간째 · 맵토리 조작 없음)";
        // A line is logged only when the note text differs from the previous one.
        if (note != _fakeInputNote)                // 같은 줄은 되풀이해 적지 않습니다
            AppendLogSafe("[조용한 업데이트] " + note + " - 새벽이라 받습니다.");
        _fakeInputNote = note;
        return true;
    }

    /// <summary>
    /// 이 앱의 창에 들어온 사람의 입력 시각을 적습니다. 수식 키·잠금 키·F13~F24 는 세지 않습니다.
    /// </summary>
    private void NoteOwnInput(int msg, nint wParam)
    {
        // WM_KEYDOWN carries the virtual-key code in wParam.
        if (msg == 0x0100)                          // WM_KEYDOWN
        {
            int vk = (int)wParam;
            // Presses of these keys do not count as human input, so they never move _ownInputAt.
            bool ignored = vk is (>= 0x7C and <= 0x87)   // F13~F24
                              or (>= 0x10 and <= 0x12)   // Shift·Ctrl·Alt
                              or 0x90 or 0x91            // NumLock·ScrollLock
                              or (>= 0xA0 and <= 0xA3);  // 왼쪽·오른쪽 Shift·Ctrl
            if (!ignored)
                _ownInputAt = DateTime.Now;
        }
        else if (msg is 0x0201 or 0x0204 or 0x020A)  // 왼쪽·오른쪽 버튼, 휠
            _ownInputAt = DateTime.Now;
    }

    /// <summary>
    /// '켤 때만' 배포 중이면 true. 다만 절전한 채 자정을 넘겨 깨어난 지 3시간이 안 됐으면
    /// 밤의 방아쇠를 놓친 것으로 보고 기다리지 않습니다.
    /// </summary>
    private async Task<bool> StartupOnlyHoldsAsync(bool fresh = false)
    {
        // When the release is not startup-only, there is nothing to hold.
        if (!await AppUpdateService.StartupOnlyAsync(fresh))
            return false;
        // For 3 hours after waking from sleep past midnight the hold is lifted. For example, a
        // wake at 07:00 is exempt until 10:00.
        if (_wokePastMidnightAt != DateTime.MinValue
            && DateTime.Now - _wokePastMidnightAt < TimeSpan.FromHours(3))
        {
            // The log line is limited to once every 30 minutes, but the hold is lifted on every
            // call in the window.
            if ((DateTime.Now - _staleToldAt).TotalMinutes >= 30)
            {
                _staleToldAt = DateTime.Now;
                AppendLogSafe("[새 판] '켤 때만' 배포 중이지만 절전한 채 자정을 넘겨 밤의 방아쇠를 놓쳤으므로 기다리지 않고 받습니다.");
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// '켤 때만' 배포 때문에 새 판을 받지 않고 있다는 것을 30분에 한 번 기록하고 본사에 알립니다.
    /// </summary>
    private void NoteStartupOnlyHold(string where)
    {
        try
        {
            // The timestamp is set before the version check, so a call where the app turns out to
            // be current still uses up the 30 minutes.
            if ((DateTime.Now - _startupOnlyToldAt).TotalMinutes < 30)
                return;
            _startupOnlyToldAt = DateTime.Now;
            // The account and version are captured on the calling thread before the task starts.
            var who = _loginAccount?.Id ?? "(로그인전)";
            var cur = CurrentVersionText();
            _ = Task.Run(async () =>
            {
                try
                {
                    var required = await AppUpdateService.RequiredVersionFromDbAsync();
                    // Nothing is logged when the required version is unknown, our own version does
                    // not parse, or we are already at or above the required version.
                    if (required == null || !Version.TryParse(cur, out var mine)
                        || Normalize(mine) >= Normalize(required))
                        return;
                    AppendLogSafe($"[새 판] v{required} 이 있지만 '켤 때만' 배포 중이라 지금은 받지 않습니다 - 다음에 맵토리를 켤 때 받습니다({where}).");
                    await new BranchEventService().LogAsync("update_skip", who,
                        "켤 때만 배포", $"켜져 있는 PC 는 방아쇠까지 기다림 · {where} · v{cur} → v{required}", true);
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// 조용한 업데이트를 미룬 사유를 (바뀔 때만) 기록하고, 헌 판이면 본사에 알립니다.
    /// </summary>
    private void NoteQuietSkip(string reason)
    {
        // The skip is logged only when the reason text changes. Reporting runs on every call
        // because ReportQuietBlockIfBehind throttles itself.
        if (_lastQuietSkip != reason)
        {
            _lastQuietSkip = reason;
            AppendLog("[조용한 업데이트] 미룸 - " + reason);
        }
        ReportQuietBlockIfBehind(reason);
    }

    /// <summary>
    /// 조용한 업데이트가 막혀 요구 판보다 낮은 판에 머물러 있을 때 본사에 알립니다.
    /// 같은 사유는 한 시간에 한 번만 보냅니다.
    /// </summary>
    private void ReportQuietBlockIfBehind(string reason)
    {
        try
        {
            // 괄호 앞쪽만 사유로 봅니다(초 수 같은 값이 바뀌어도 같은 사유로 봄).
            int sp = reason.IndexOf(" (", StringComparison.Ordinal);
            // Only the part before " (" is kept, so "사람이 쓰는 중 (마지막 조작 40초 전…)" and the same text
            // with other seconds share one head. A reason that starts with " (" is kept whole
            // because sp must be above 0.
            var head = (sp > 0 ? reason[..sp] : reason).Trim();
            // The empty reason that an allowed check returns is never reported.
            if (head.Length == 0) return;
            // The throttle is per head: alternating reasons A, B, A sends each time, because only
            // the latest head is remembered.
            if (head == _quietBlockSentHead
                && (DateTime.Now - _quietBlockSentAt).TotalMinutes < 60)
                return;                                          // 같은 사유는 한 시간에 한 번
            // Head and time are stored before the background check, so a failed or unneeded send
            // still uses up the hour.
            _quietBlockSentHead = head;
            _quietBlockSentAt = DateTime.Now;
            var branch = _loginAccount?.Id ?? "(로그인전)";
            _ = Task.Run(async () =>
            {
                try
                {
                    var required = await AppUpdateService.RequiredVersionFromDbAsync();
                    // When the database read returns null, the last known required version is used
                    // instead.
                    var required2 = required ?? AppUpdateService.LastKnownRequired;
                    if (required2 == null)
                    {
                        AppendLogSafe("[문턱 계측] 요구 판을 못 읽어 안 보냅니다.");
                        return;
                    }
                    var cur = CurrentVersionText();
                    if (!Version.TryParse(cur, out var mine))
                    {
                        AppendLogSafe($"[문턱 계측] 내 판을 못 읽었습니다('{cur}') - 안 보냅니다.");
                        return;
                    }
                    if (Normalize(mine) >= Normalize(required2))
                        return;                                  // 최신 판 - 알릴 것이 없습니다
                    // The full reason, including seconds, goes into the event, while the log line
                    // shows only the head.
                    await new BranchEventService().LogAsync("update_skip", branch,
                        $"v{mine} → v{required2}", "조용한 업데이트 문턱 - " + reason, false);
                    AppendLogSafe($"[문턱 계측] 본사에 알렸습니다 - v{mine} → v{required2} · {head}");
                }
                catch (Exception ex) { AppendLogSafe("[문턱 계측] 못 보냈습니다: " + ex.Message); }
            });
        }
        catch { }
    }

    /// <summary>
    /// 쓰고 있는 메모리 드라이브가 있으면 그 이름을 돌려줍니다. 세 번 간격을 두고
    /// 여유 공간을 재어 변했으면 쓰는 중으로 봅니다. 메모리를 꽂거나 뺐어도 알립니다.
    /// </summary>
    private static async Task<string?> BusyMemoryDriveAsync()
    {
        var prev = RemovableFreeBytes();
        // With no removable drive, this returns null at once without waiting.
        if (prev.Count == 0) return null;
        // There are up to three probes, each after MemoryProbeGapMs, so the worst case waits three
        // gaps.
        for (int i = 0; i < 3; i++)
        {
            // ConfigureAwait(true) resumes on the captured context.
            await Task.Delay(MemoryProbeGapMs).ConfigureAwait(true);
            var now = RemovableFreeBytes();
            // A drive present in both snapshots whose free space changed is returned by name, for
            // example "E:\".
            foreach (var kv in prev)
                if (now.TryGetValue(kv.Key, out var b) && b != kv.Value)
                    return kv.Key;                               // 여유 공간이 변했다 = 쓰는 중
            // A change in drive count is reported as a plug-in or removal rather than as a drive
            // name.
            if (now.Count != prev.Count)
                return "메모리를 꽂거나 뺐다";
            // Each round compares against the previous snapshot, not the first one.
            prev = now;
        }
        return null;
    }

    // 쓸 수 있는 이동식 드라이브별 여유 공간.
    private static Dictionary<string, long> RemovableFreeBytes()
    {
        // Keys ignore case, so drive names differing only in case share an entry.
        var m = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // Each drive has its own try, so one failing drive does not drop the others.
                try
                {
                    if (!Dalvavel.Core.Services.DriveService.IsUsableRemovable(d)) continue;
                    m[d.Name] = d.AvailableFreeSpace;
                }
                catch { }
            }
        }
        catch { }
        return m;
    }

    // 방금 적용한 판 표식 파일.
    private static string AppliedStampPath =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                  "Dalvavel"), "update-applied.txt");

    // 적용한 판과 시각을 레지스트리와 표식 파일에 남깁니다.
    private static void MarkUpdateApplied(string ver)
    {
        // The stored form is "version|yyyy-MM-dd HH:mm:ss" in local time.
        var when = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Dalvavel");
            k?.SetValue(AppliedVerValue, ver);
            k?.SetValue(AppliedAtValue, when);
        }
        catch { }
        // This is a separate try, so a registry failure does not stop the stamp file from being
        // written.
        try
        {
            var stamp = AppliedStampPath;
            Directory.CreateDirectory(Path.GetDirectoryName(stamp)!);
            File.WriteAllText(stamp, ver + "|" + when);
        }
        catch { }
    }

    /// <summary>
    /// 업데이트 뒤 다시 켜졌을 때, 적용부터 로그인까지 걸린 시간을 한 번만 본사에 알립니다.
    /// 적용 표식이 지금 판과 같고 30분 안일 때만 잽니다.
    /// </summary>
    private void NoteUpdateDoneTiming(string who)
    {
        try
        {
            // Runs at most once per process, and only when the program started after an update.
            if (_updateDoneNoted || !Dalvavel.UI.Program.StartedAfterUpdate)
                return;
            // The flag is set before the checks, so a failed check is not retried.
            _updateDoneNoted = true;
            var applied = ReadApplied();
            // Timing is reported only when the stamp's version, after Normalize, equals the
            // running version.
            if (applied == null
                || !Version.TryParse(applied.Value.Item1, out var ver)
                || !Version.TryParse(CurrentVersionText(), out var cur)
                || Normalize(ver) != Normalize(cur))
                return;
            var sec = (DateTime.Now - applied.Value.Item2).TotalSeconds;
            // The window is 0 to 1800 seconds; a negative value, as when the clock moved back, is
            // dropped.
            if (sec < 0 || sec > 1800)
                return;
            // Process uptime is subtracted from the total in the text to show how long the app
            // took from start to login.
            var proc = (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds;
            var mode = _stealthStarted ? "숨어서" : (_quietRestartCardSkip ? "조용히" : "보통");
            _ = new BranchEventService().LogAsync("update_done", who,
                "v" + applied.Value.Item1,
                $"설치+다시 켜기+로그인 {sec:0}초 (그중 앱 뜬 뒤 로그인까지 {proc:0}초) · {mode}", true);
        }
        catch { }
    }

    /// <summary>
    /// 적용 표식보다 지금 판이 낮으면 설치 실패 횟수를 늘리고, 그렇지 않으면 실패 기록을 지웁니다.
    /// </summary>
    private static void NoteApplyOutcome()
    {
        try
        {
            var applied = ReadApplied();
            if (applied == null) return;
            if (!Version.TryParse(applied.Value.Item1, out var ver)) return;
            if (!Version.TryParse(CurrentVersionText(), out var cur)) return;
            // "Behind" means the running version is lower than the one last stamped as applied.
            bool behind = Normalize(cur) < Normalize(ver);
            var st = ReadApplyFail();
            if (behind)
            {
                // Failures are counted per version. Repeats of the same version add one; a new
                // version restarts at 1. So the third failed start on the same stamp gives 3.
                WriteApplyFail(applied.Value.Item1, st.ver == applied.Value.Item1 ? st.count + 1 : 1);
            }
            else if (st.count != 0)
            {
                WriteApplyFail("", 0);
            }
        }
        catch { }
    }

    // 오늘 처음이면 표시하고 true, 이미 오늘 했으면 false.
    private static bool MarkAutoFixTriedToday()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Dalvavel");
            if (k == null)
                return false;
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // The comparison is on the date string, so the flag resets at local midnight.
            if ((k.GetValue(AutoFixTriedValue) as string ?? "") == today)
                return false;
            k.SetValue(AutoFixTriedValue, today);
            return true;
        }
        catch { return false; }
    }

    // 헌 판에 머문 날 수. 헌 판이 아니면 기록을 지우고 0.
    private static int NoteBehindDays(bool behind)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Dalvavel");
            if (k == null)
                return 0;
            if (!behind)
            {
                // Passing false makes DeleteValue quiet when the value is absent.
                k.DeleteValue(BehindSinceValue, false);
                return 0;
            }
            // The first behind day stores the date and returns 0.
            if (!DateTime.TryParse(k.GetValue(BehindSinceValue) as string ?? "", out var since))
            {
                k.SetValue(BehindSinceValue, DateTime.Now.ToString("yyyy-MM-dd"));
                return 0;
            }
            // Counts calendar days, so a date stored three days earlier gives 3 whatever the time
            // of day.
            return (int)(DateTime.Now.Date - since.Date).TotalDays;
        }
        catch { return 0; }
    }

    /// <summary>
    /// 옛 판이 막혔다고 알린 뒤 설치본을 받아 그 자리를 열어 드립니다.
    /// </summary>
    private async Task ShowUpdateStuckAsync(AppUpdateService updater, string mine, string want, int days)
    {
        try
        {
            using (var stuck = new UpdateStuckForm(mine, want, days))
            {
                // ShowDialog blocks until the user closes the notice; only then does the download
                // start.
                stuck.ShowDialog(this);
            }
            AppendLog($"[업데이트] 옛 판 - 설치본을 받아 드립니다 (v{mine} → v{want}).");
            _ = new BranchEventService().LogAsync("update", _loginAccount?.Id ?? "(로그인전)",
                days > 0 ? $"구버전 차단 {days}일째" : "구버전 차단",
                $"v{mine} → v{want} · 설치본 받기", true);
            // An empty path means nothing usable was obtained.
            var setup = await DownloadInstallerForHandAsync(updater, mine, want);
            if (setup.Length == 0)
            {
                UiStyle.ShowNotice(this, "❗", "받지 못했습니다",
                    "설치 파일을 받지 못했습니다.\n\n인터넷이 잠깐 끊겼을 수 있습니다. 프로그램을 껐다 켜 보시고,\n계속 안 되면 홈페이지(dalvavel.example)에서 직접 받아 주세요.",
                    UiStyle.Warning, null, null, null, null, false);
                return;
            }
            // The /select switch opens Explorer with the installer highlighted.
            try { Process.Start("explorer.exe", "/select,\"" + setup + "\""); } catch { }
            bool onDesktop = false;
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The notice wording depends on whether the installer's folder is the desktop.
                onDesktop = desktop.Length > 0
                    && string.Equals(Path.GetDirectoryName(setup), desktop, StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            UiStyle.ShowNotice(this, "📂", "이 파일을 두 번 눌러 주세요",
                (onDesktop ? "설치 파일을 바탕화면에 놓아 드렸습니다.\n" : "설치 파일이 있는 자리를 열어 드렸습니다.\n")
                + "방금 열린 창에서 파랗게 골라진 파일을 두 번 눌러 주세요.\n\n"
                + "설치 중에 \"이 앱이 장치를 변경하도록 허용하시겠습니까\" 가 뜨면\n"
                + "반드시 [예] 를 눌러 주셔야 설치가 끝납니다.\n\n"
                + Path.GetFileName(setup),
                UiStyle.Accent, null, null, null, null, false);
        }
        catch (Exception ex)
        {
            AppendLog("[업데이트] 옛 판 안내 중 오류: " + ex.Message);
            UiStyle.ShowNotice(this, "❗", "받지 못했습니다",
                "설치 파일을 받지 못했습니다.\n홈페이지(dalvavel.example)에서 직접 받아 주세요.\n\n" + ex.Message,
                UiStyle.Warning, null, null, null, null, false);
        }
    }

    /// <summary>
    /// 바탕화면이나 임시 폴더에 이미 받아 둔, 원하는 판의 서명된 설치본이 있으면 그 경로를 돌려줍니다.
    /// </summary>
    private string FindReadyInstaller(Version want)
    {
        // The desktop is checked before the temp folder, so a desktop copy wins when both qualify.
        var name = AppUpdateService.SetupFileName;
        var candidates = new List<string>();
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (desktop.Length > 0)
                candidates.Add(Path.Combine(desktop, name));
        }
        catch { }
        try { candidates.Add(Path.Combine(Path.GetTempPath(), name)); } catch { }
        string? why = null;
        foreach (var path in candidates)
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                // Files under 5 MB are treated as partial downloads.
                if (new FileInfo(path).Length < 5L * 1024 * 1024)
                    continue;                            // 받다 만 파일
                // A missing FileVersion becomes "" and fails to parse, so that file is skipped.
                if (!Version.TryParse((FileVersionInfo.GetVersionInfo(path).FileVersion ?? "").Trim(), out var ver))
                    continue;
                if (Normalize(ver) != Normalize(want))
                    continue;
                // On failure, the verifier fills why through ref, and the file is skipped.
                if (!CodeSignatureVerifier.Verify(path, ref why))
                {
                    AppendLog($"[업데이트] 받아 둔 설치본을 믿을 수 없어 건너뜁니다: {path} ({why})");
                    continue;
                }
                AppendLog("[업데이트] 이미 받아 둔 설치본을 씁니다 (다시 받지 않음): " + path);
                return path;
            }
            catch { }
        }
        // An empty string means no ready installer was found.
        return "";
    }

    // 받은 설치본을 바탕화면에 복사합니다. 못 하면 받은 자리를 그대로 돌려줍니다.
    private string PlaceOnDesktop(string got)
    {
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (desktop.Length == 0 || !Directory.Exists(desktop))
                return got;
            var target = Path.Combine(desktop, Path.GetFileName(got));
            // If the file is already on the desktop, it is not copied onto itself.
            if (string.Equals(target, got, StringComparison.OrdinalIgnoreCase))
                return got;
            // Overwrites any earlier copy with the same name.
            File.Copy(got, target, true);
            AppendLog("[업데이트] 설치 파일을 바탕화면에 놓았습니다: " + target);
            return target;
        }
        catch (Exception ex)
        {
            AppendLog("[업데이트] 바탕화면에 두지 못했습니다(" + ex.Message + ") - 받은 자리를 엽니다.");
            return got;
        }
    }

    /// <summary>
    /// 손으로 설치할 설치본을 받습니다. 자동 업데이트가 받는 중이면 끝날 때까지 기다리고,
    /// 이미 받아 둔 것이 있으면 그것을 씁니다.
    /// </summary>
    private async Task<string> DownloadInstallerForHandAsync(AppUpdateService updater, string mine, string want)
    {
        // Polls once a second while an update check or app update is busy, up to
        // UrgentCheckSeconds rounds.
        for (int i = 0; i < UrgentCheckSeconds && (_updateCheckBusy || _appUpdateInProgress); i++)
            await Task.Delay(1000);
        if (_updateCheckBusy || _appUpdateInProgress)
        {
            AppendLog("[업데이트] 자동 업데이트가 3분 넘게 받는 중이라 설치본 받기를 건너뜁니다.");
            return "";
        }
        // An unparsable target version skips the ready-file search and goes straight to
        // downloading.
        if (Version.TryParse(want, out var wantVer))
        {
            var ready = FindReadyInstaller(wantVer);
            if (ready.Length > 0)
                return PlaceOnDesktop(ready);
        }
        // Sets the same busy flag polled above, so a concurrent hand download waits behind this
        // one. The finally block clears it even when the download throws.
        _updateCheckBusy = true;
        try
        {
            return await DownloadInstallerForHandCoreAsync(updater, mine, want);
        }
        finally
        {
            _updateCheckBusy = false;
        }
    }

    private async Task<string> DownloadInstallerForHandCoreAsync(AppUpdateService updater, string mine, string want)
    {
        // A modeless card that shows progress; the using statement disposes it after the finally
        // block closes it.
        using var dlg = new UpdateProgressCard
        {
            Title = "설치 파일 받는 중",
            FromVer = mine,
            ToVer = want,
            Phase = 0,
            Percent = 0,
            Status = "설치 파일을 받는 중",
            ShowSteps = false,
            FootNote = "다 받으면 파일이 있는 자리를 열어 드립니다 · 끄지 말고 잠시만 기다려 주세요"
        };
        dlg.Show(this);
        try
        {
            // Progress<T> posts updates to the context it was created on, so the card is updated
            // on the UI thread.
            var progress = new Progress<AppUpdateService.DownloadStatus>(st =>
            {
                // Percent is capped at 100.
                dlg.Percent = Math.Min(100, st.Percent);
                // With an unknown total, the size detail is left blank.
                dlg.DetailLeft = st.TotalMb > 0 ? $"{st.DoneMb:N0}MB / {st.TotalMb:N0}MB" : "";
                dlg.DetailRight = st.Eta;
            });
            var path = await updater.DownloadFullInstallerAsync(progress, AppendLog);
            // A null, blank or missing path counts as failure.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return "";
            return PlaceOnDesktop(path);
        }
        finally
        {
            try { dlg.Close(); } catch { }
        }
    }

    // 설치 실패로 기록된 판과 횟수.
    private static (string ver, int count) ReadApplyFail()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Dalvavel");
            var ver = k?.GetValue(ApplyFailVerValue) as string ?? "";
            // Only a DWORD read as an int counts; any other type gives 0.
            var cnt = k?.GetValue(ApplyFailCountValue) is int i ? i : 0;
            return (ver, cnt);
        }
        catch { return ("", 0); }
    }

    private static void WriteApplyFail(string ver, int count)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Dalvavel");
            k?.SetValue(ApplyFailVerValue, ver);
            // Writing explicitly as DWORD keeps the int pattern in ReadApplyFail matching.
            k?.SetValue(ApplyFailCountValue, count, RegistryValueKind.DWord);
        }
        catch { }
    }

    // 같은 판 설치가 세 번 넘게 실패했는지.
    private static bool ApplyKeepsFailing(string serverVer)
    {
        var (f, c) = ReadApplyFail();
        // True once the count reaches 3 and the recorded version equals the server version.
        return c >= 3 && f == serverVer;
    }

    /// <summary>
    /// 옛 설치본을 한 번 치우고, 설치 자리가 둘이거나 적용 표식보다 낮은 판이 돌고 있으면
    /// 그 상태를 기록하고 본사에 알립니다.
    /// </summary>
    private void ReportAppInstallHealth(string branchId)
    {
        try
        {
            var cleanNote = "";
            try
            {
                // The cleaner's outcome is attached only when it reports that it cleaned
                // something.
                if (StaleInstallCleaner.TryCleanOnce(AppendLog))
                    cleanNote = StaleInstallCleaner.Outcome;
            }
            catch (Exception ex)
            {
                AppendLog("[옛 벌] 치우지 못했습니다: " + ex.Message);
            }
            var spots = AppInstallScanner.Scan();
            var verNow = CurrentVersionText();
            var two = AppInstallScanner.HasTwoInstalls(spots);
            var gap = false;
            var gapVer = "";
            var applied = ReadApplied();                 // 적용 표식보다 지금 판이 낮다 = 예전 벌이 돌고 있다
            // A gap means the stamp says a newer version was applied than the one now running.
            if (applied != null && Version.TryParse(applied.Value.Item1, out var aV)
                && Version.TryParse(verNow, out var nV))
            { gapVer = applied.Value.Item1; gap = Normalize(nV) < Normalize(aV); }
            var runNotMine = false;
            // Flags any running install at the spot labelled "실행자리".
            foreach (var s in spots) if (s.IsRunning && s.Label == "실행자리") runNotMine = true;
            // A healthy state with nothing cleaned sends nothing.
            if (!two && !gap && !runNotMine && cleanNote.Length == 0)
                return;                                  // 정상은 보고하지 않습니다

            var text = AppInstallScanner.Describe(spots, verNow);
            // The final text is built as gap note, then cleaning note, then scan description, then
            // the recent install outcome.
            if (cleanNote.Length > 0)
                text = "★" + cleanNote + " · " + text;
            if (gap)
                text = $"적용표식 v{gapVer} 인데 지금 v{verNow} · " + text;
            var outcomeInfo = AppInstallScanner.ReadLastInstallOutcome(24);
            if (outcomeInfo.Length > 0)
                text += " · " + outcomeInfo;

            var realPath = "";
            // The last running spot in scan order wins; with none running, the app's base
            // directory is used.
            foreach (var s in spots)
                if (s.IsRunning) realPath = s.Path;
            if (realPath.Length == 0)
                realPath = AppContext.BaseDirectory;
            AppendLog("[설치 점검] " + text);
            _ = new BranchEventService().LogAsync("app_paths", branchId, realPath, text, false);
        }
        catch { }
    }
}
