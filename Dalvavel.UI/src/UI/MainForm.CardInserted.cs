using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Microsoft.Win32;

namespace Dalvavel.UI;

/// <summary>
/// 카드 꽂힘·인식 흐름, 드라이브 감시, 아이나비3D 등록, 받는 자리의 멤버들.
/// </summary>
public partial class MainForm
{
    #region 전체공지

    private const string BroadcastRegistryPath = @"Software\Dalvavel\Broadcast";
    private static readonly string BroadcastCacheDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvavel", "broadcast");

    /// <summary>작업 중이라 미룬 공지가 있다.</summary>
    private bool _broadcastDeferred;
    /// <summary>이번 실행에서 이미 띄운 공지 번호.</summary>
    private readonly HashSet<int> _broadcastShown = new();
    /// <summary>공지 본문 끝에 붙는 문의처.</summary>
    private readonly string _noticeContactTail =
        Environment.NewLine + Environment.NewLine + "문의: " + ContactInfo.Who + " 고객센터 " + ContactInfo.Tel;

    #endregion

    #region 이동식 드라이브 감시

    private const int WM_DEVICECHANGE = 0x0219;

    private DateTime _cardDetectBusySince = DateTime.MinValue;
    private DateTime _cardGoneAt = DateTime.MinValue;
    private DriveInstallForm? _driveInstallForm;
    private bool _drivePollRunning;
    private bool _drivePollSeeded;
    private Timer _drivePollTimer = null!;
    private readonly Dictionary<char, string> _flaggedSerials = new();
    /// <summary>둥근 입력칸 — 컨트롤 → 그 둘레(RoundInput 이 만든 것).</summary>
    private readonly Dictionary<Control, Control> _inputWrappers = new();
    private readonly HashSet<char> _knownRemovables = new();
    private readonly HashSet<char> _lockToldLetters = new();
    private bool _manualRedetect;
    private DateTime _manualRedetectAt = DateTime.MinValue;
    private readonly HashSet<char> _phantomTold = new();
    private readonly Dictionary<char, int> _slowPolls = new();
    private readonly WeatherService _weatherService = new();
    private bool _stealthStarted;

    /// <summary>정말 작업 중 — 설치 흐름, 업데이터, 포맷(카드 읽기는 따로 본다).</summary>
    private bool IsBusyForReal => _installFlowBusy || _updaterRunning || DriveService.IsFormatting;

    /// <summary>
    /// 이동식 드라이브가 새로 붙었다 — 목록을 새로 하고 고른 뒤 카드를 읽어 모델을 찾는다.
    /// 같은 글자를 다시 부르지 않게 먼저 아는 글자로 적는다.
    /// </summary>
    private async Task HandleCardInsertedAsync(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        _knownRemovables.Add(letter);
        _lastSeenRemovableDrive = letter;
        bool manual = ManualRedetectActive;
        _manualRedetect = false;
        if (SlowMediaGuard.IsSuspect(letter))
        {
            AppendLog($"[메모리 불량 의심] {letter}: 뺄 때까지 읽지 않습니다 - [드라이브 새로고침] 으로 다시 읽을 수 있습니다.");
            RefreshDrives();
            return;
        }
        if (_cardDetectBusy && !CardDetectBusyLooksStale)
        {
            AppendLog($"[메모리 인식] {letter}: 다른 카드를 읽는 중이라 목록에만 올립니다.");
            RefreshDrives();
            return;
        }
        _cardDetectBusy = true;
        _cardDetectBusySince = DateTime.Now;
        try
        {
            AppendLog(manual ? $"[메모리 인식] {letter}: 다시 읽습니다." : $"[메모리 인식] {letter}: 이동식 드라이브가 꽂혔습니다.");
            TellRedetectButtonOnce();
            RefreshDrives();
            string root = $"{letter}:\\";
            // 하드처럼 물리 디스크로 붙은 것은 카드가 아니다.
            if (DriveService.GetBacking(root, out _) == DriveBacking.Physical)
            {
                AppendLog($"[메모리 인식] {letter}: 이동식 디스크(하드)라 카드로 읽지 않습니다.");
                return;
            }
            // 여러 장이 꽂혀 있으면 쓸 카드 하나만 남기게 한다.
            var removables = _knownRemovables.Where(l => !SlowMediaGuard.IsSuspect(l)).ToList();
            if (removables.Count > 1)
            {
                var naviLetters = await Task.Run(() => removables.Where(l => MemoryCardAnalyzer.AnalyzeAll($"{l}:\\").Count > 0).ToList());
                if (naviLetters.Count > 1)
                {
                    char kept = MultiCardForm.ShowAndPick(this, DescribeCardsForPick(removables, naviLetters, letter), _loginAccount?.Id ?? "");
                    if (kept == '\0') { AppendLog("[메모리 인식] 카드가 여러 장이라 멈췄습니다 - 쓸 카드 하나만 꽂아 주세요."); return; }
                    letter = kept;
                    root = $"{letter}:\\";
                    RefreshDrives();
                }
            }
            SelectDriveInCombo(letter);
            UpdateTargetDriveHighlight();
            try { StartCardSpeedProbe(letter, allowWrite: true); } catch { }
            var top = await Task.Run(() => MemoryCardAnalyzer.ListCardTopEntries(root));
            if (MemoryCardAnalyzer.LooksLikeBlackboxCard(top))
            {
                AppendLog($"[블랙박스 영상] {letter}: 블랙박스 메모리입니다 - [블랙박스 영상] 에서 영상을 볼 수 있습니다.");
                return;
            }
            var dets = await Task.Run(() => MemoryCardAnalyzer.AnalyzeAll(root));
            if (dets.Count == 0)
            {
                AppendLog($"[메모리 인식] {letter}: 내비 지도 표식이 없습니다 - 모델을 검색해 골라 주세요.");
                return;
            }
            await FillSearchFromDetectionsAsync(dets, letter);
        }
        catch (Exception ex)
        {
            AppendLog($"[메모리 인식] {letter}: 읽기 오류 - " + ex.Message);
        }
        finally
        {
            _cardDetectBusy = false;
            _cardDetectBusySince = DateTime.MinValue;
        }
    }

    #endregion

    #region 꽂힘 동기화 흐름 (CardFlow)

    /// <summary>꽂힘 동기화 흐름이 쓰는 자동 설정(첫 커밋에 채우는 곳이 없다 — 비어 있으면 자동 아님).</summary>
    private sealed class CardFlowSettings
    {
        public bool FullAutoMode { get; set; }
    }

    /// <summary>왼쪽 칸 바꾸기 — 지금 보이는 칸 이름만 든다(칸 묶음 자체는 첫 커밋에 없다).</summary>
    private sealed class PanelSwitcher
    {
        public string Current { get; private set; } = "ready";
        public bool IsInSubProcess => Current != "ready";
        public void Show(string name) => Current = string.IsNullOrEmpty(name) ? "ready" : name;
    }

    /// <summary>조용해지기를 기다리는 중 [취소] 로 멈추게 하는 표.</summary>
    private sealed class SmartQuietAbort
    {
        private volatile bool _aborted;
        public bool Aborted => _aborted;
        public void RequestAbort() => _aborted = true;
    }

    private PanelSwitcher? _panelSwitcher = new();
    private Label? _mediaStatusPanel;
    private SmartQuietAbort? _smartQuietAbort;
    private CancellationTokenSource? _updateCheckCts;
    private CardFlowSettings? _settings;
    private Stage _stage = Stage.Idle;
    private char _lastSeenRemovableDrive;
    private string? _lastDrivePolicyData;
    private int _keyWindowCount;
    private bool IsCardAutoSyncStart;
    private volatile bool _shutdownCanceled;

    private void AppendIaviLinkLog(string s)
    {
        if (_kociInaviLogPaused) return;
        AppendLog(s);
    }

    private void AppendReadySyncLog(string s) => AppendLog(s);

    /// <summary>카드가 새로 시작할 수 있는 단계 — 쉬는 중이거나 오류 뒤.</summary>
    private bool IsCardStartStage(Stage stage) => stage is Stage.Idle or Stage.Error;

    /// <summary>꽂힘 뒤 바로 받는 흐름 — 첫 커밋에 그 규칙이 없어 자동으로 이어 받지 않는다.</summary>
    private bool ApplyCardInsertWorkflow(char letter) => false;

    /// <summary>그 글자가 지금 준비된 이동식 카드인가.</summary>
    private bool isCardLike(char letter)
    {
        if (letter == '\0') return false;
        try
        {
            var d = new DriveInfo($"{letter}:\\");
            return d.DriveType == DriveType.Removable && d.IsReady;
        }
        catch { return false; }
    }

    /// <summary>사용자가 [메모리 다시 읽기] 로 바꾼 카드는 한 번 누름으로 본다.</summary>
    private bool ShouldTreatCardChangeAsOneClick(char letter) =>
        letter != '\0' && ManualRedetectActive;

    /// <summary>업데이터를 띄우기 직전 창 — 설치 흐름이 막 시작됐는데 업데이터는 아직 안 떴다.</summary>
    private bool IsPreUpdateWindowActive() => _installFlowBusy && !_updaterRunning;

    private void EnsureMediaStatusPanel()
    {
        // 따로 그릴 칸이 첫 커밋에 없어 상태 줄을 그 자리로 쓴다.
        _mediaStatusPanel ??= lblStatus;
    }

    private void RefreshMediaStatusPanel(MediaStatusPanelState state) =>
        OnUi(() => { if (_mediaStatusPanel != null) _mediaStatusPanel.Text = state.Text; });

    private void RestoreMediaStatusPanelToInitialState()
    {
        _stage = Stage.Idle;
        OnUi(() => { if (_mediaStatusPanel != null) _mediaStatusPanel.Text = ""; });
    }

    private void ResetSyncFlowToInitialAfterFullReset()
    {
        RestoreMediaStatusPanelToInitialState();
        _panelSwitcher?.Show("ready");
    }

    /// <summary>쉬는 때라 미뤄 둔 부팅 재시도 기록은 따로 모으지 않는다 — 흐름만 처음으로 둔다.</summary>
    private void DrainIaviBootRetryLogWhenQuiet()
    {
        if (!_cardDetectBusy && !IsBusyForReal) _kociInaviLogPaused = false;
    }

    /// <summary>카드 읽기·작업이 끝나 조용해질 때까지(최대 30초) 기다린다. [취소] 면 바로 끝난다.</summary>
    private async Task WaitForSmartQuietAsync()
    {
        var abort = _smartQuietAbort = new SmartQuietAbort();
        try
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < until && !abort.Aborted && (_cardDetectBusy || IsBusyForReal))
                await Task.Delay(250);
        }
        finally
        {
            if (ReferenceEquals(_smartQuietAbort, abort)) _smartQuietAbort = null;
        }
    }

    /// <summary>아이나비 매니저와 바로 잇는 통로 확인 — 그 통로가 첫 커밋에 없어 기록만 남긴다.</summary>
    private Task EnsureDirectIfaceCapability(CancellationTokenSource cts) => EnsureDirectIfaceCapability(cts.Token);

    private Task EnsureDirectIfaceCapability(CancellationToken ct)
    {
        if (!ct.IsCancellationRequested) AppendIaviLinkLog("[아이나비 연결] 바로 잇는 통로는 쓰지 않습니다.");
        return Task.CompletedTask;
    }

    /// <summary>업데이트 관리기 설정을 범위 동안 바꾸는 규칙은 첫 커밋에 없다 — 되돌릴 것도 없다.</summary>
    private void ReflectVendorManagerSetting(bool on, bool? prevBusyChecks) { }

    private void ReflectVendorManagerSetting(bool on, out bool? prevBusyChecks) => prevBusyChecks = null;

    /// <summary>동기화 합계를 어디서 읽는지 첫 커밋에 없다 — 늘 "읽지 못함".</summary>
    private static Task<(bool Valid, string SyncTotal)> ReadSyncTotalAsync(string src) =>
        Task.FromResult((false, ""));

    /// <summary>합계의 모양이 첫 커밋에 없다 — 읽을 줄 없음(null).</summary>
    private Dictionary<string, (bool?, long)>? ParseSyncResultList(string syncTotal) => null;

    /// <summary>마지막 카드가 아직 준비돼 있는지 ms 안에 본다.</summary>
    private Task<bool> CheckCardPresenceForIfChip(int ms)
    {
        char l = _lastSeenRemovableDrive;
        return Task.Run(async () =>
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            do
            {
                if (isCardLike(l)) return true;
                await Task.Delay(150);
            } while (DateTime.UtcNow < until);
            return false;
        });
    }

    private static bool ProcessAlive(string name)
    {
        try
        {
            var ps = Process.GetProcessesByName(name);
            foreach (var p in ps) p.Dispose();
            return ps.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>아이나비 클라이언트가 안 떠 있으면 남은 닫기 칩은 쓸모가 없다 — 흐름을 처음으로.</summary>
    private void ShowStaleCloseIfIfChipLattice()
    {
        AppendIaviLinkLog("[아이나비 판단] 아이나비 클라이언트가 떠 있지 않습니다.");
        ResetSyncFlowToInitialAfterFullReset();
    }

    private void HideOrphanedCloseChip() => OnUi(() => { if (_mediaStatusPanel != null) _mediaStatusPanel.Text = ""; });

    /// <summary>카드가 없다고 보일 때 꽂힌 드라이브를 바로 다시 살핀다.</summary>
    private Task CheckKociInsertImmediately()
    {
        OnUi(() => PollRemovableDrives());
        return Task.CompletedTask;
    }

    /// <summary>카드가 있으니 그 카드로 인식 흐름을 다시 탄다.</summary>
    private async Task kociDirectInaviLinkThenDecideCard()
    {
        char l = _lastSeenRemovableDrive;
        if (l == '\0') return;
        var tcs = new TaskCompletionSource<bool>();
        OnUi(() => { _ = HandleCardInsertedAsync(l).ContinueWith(_ => tcs.TrySetResult(true)); });
        await tcs.Task;
    }

    #endregion

    #region 아이나비3D 등록

    private const string Inavi3dSnoozeRegistryPath = @"Software\Dalvavel\Inavi3dSnooze";

    private readonly HashSet<int> _browserPidsBefore = new();

    private bool Inavi3dSnoozed(string uidLine)
    {
        if (string.IsNullOrWhiteSpace(uidLine)) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Inavi3dSnoozeRegistryPath);
            return key?.GetValue(uidLine.Trim()) != null;
        }
        catch { return false; }
    }

    /// <summary>이 지사 기록에서 이 기기의 마지막 미룸이 마지막 풂보다 뒤인가.</summary>
    private async Task<bool> Inavi3dSnoozedOnServerAsync(string uidLine)
    {
        if (_loginAccount == null || string.IsNullOrWhiteSpace(uidLine)) return false;
        try
        {
            var ev = new BranchEventService();
            string t = uidLine.Trim();
            var snoozes = await ev.RecentAsync("inavi3d_snooze", _loginAccount.Id, 365, 200);
            var unsnoozes = await ev.RecentAsync("inavi3d_unsnooze", _loginAccount.Id, 365, 200);
            var s = snoozes.Where(r => r.Target == t).Select(r => r.At).DefaultIfEmpty(DateTime.MinValue).Max();
            var u = unsnoozes.Where(r => r.Target == t).Select(r => r.At).DefaultIfEmpty(DateTime.MinValue).Max();
            return s != DateTime.MinValue && s > u;
        }
        catch { return false; }
    }

    private void UnsnoozeInavi3d(string uidLine)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Inavi3dSnoozeRegistryPath, true);
            key?.DeleteValue(uidLine.Trim(), false);
        }
        catch { }
    }

    private async Task UnsnoozeInavi3dOnServerAsync(string uidLine)
    {
        if (_loginAccount == null) return;
        await new BranchEventService().LogAsync("inavi3d_unsnooze", _loginAccount.Id, uidLine.Trim(), "매장이 재등록을 눌러 미룸을 풂");
    }

    private void ShowSnoozedInavi3dHint(string what, string code, string uidLine) =>
        OnUi(() => lblSelectedModelInfo.Text = $"{what} · 3D 등록을 미뤄 둔 기기 - [재등록] 으로 다시 할 수 있습니다");

    /// <summary>자동 등록 통로는 첫 커밋에 없다 — 늘 false 라 아래 안내가 이어 받는다.</summary>
    private Task<bool> TryInavi3dAutoRegisterAsync(string what, string code, string uidLine, Action<string, bool>? setLine = null)
    {
        setLine?.Invoke("", false);
        return Task.FromResult(false);
    }

    /// <summary>3D 대장에 넣고, 이미 있으면 이 매장 줄의 계정을 고친다.</summary>
    private async Task<bool> SaveOrFixInavi3dAsync(string uidLine, string code, string registerId, string pw, string serial, Action<string, bool> setLine)
    {
        string shop = _loginAccount?.BranchName ?? "";
        setLine?.Invoke("대장에 등록하는 중…", false);
        bool ok = await _dbService.InsertInavi3dDeviceAsync(uidLine, code, registerId, pw, shop, "", AppendLog, serial);
        if (!ok) ok = await _dbService.UpdateInavi3dDeviceAsync(uidLine, shop, "", registerId, pw, AppendLog) > 0;
        setLine?.Invoke(ok ? "대장에 등록됨" : "대장에 넣지 못함", ok);
        return ok;
    }

    private async Task ShowInavi3dRegisterWebAsync(string what, string code, string uidLine)
    {
        await Task.Yield();
        OnUi(() => UiStyle.ShowNotice(this, "🌐", "아이나비에서 제품을 등록해 주세요",
            $"{what} 기기({code})는 아이나비 업데이터에서 직접 3D 제품 등록을 하셔야 합니다." + Environment.NewLine +
            "업데이터에 고객님 아이나비 계정으로 로그인한 뒤 [제품 등록] 을 눌러 주세요." + _noticeContactTail,
            UiStyle.Accent));
    }

    /// <summary>업데이터와 이 창을 나란히 놓는 규칙은 첫 커밋에 없다 — 이 창을 앞으로만 올린다.</summary>
    private Task ShowInaviFixPairAsync()
    {
        OnUi(() => { try { if (WindowState != FormWindowState.Minimized) Activate(); } catch { } });
        return Task.CompletedTask;
    }

    /// <summary>지금 떠 있는 웹브라우저 프로세스를 적어 둔다(뒤에 새로 뜬 창과 가르기 위해).</summary>
    private void SnapshotBrowserWindows()
    {
        _browserPidsBefore.Clear();
        foreach (var n in new[] { "chrome", "msedge", "iexplore", "whale", "firefox" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(n)) { _browserPidsBefore.Add(p.Id); p.Dispose(); }
            }
            catch { }
        }
    }

    private void CloseInaviManagerAfterLater()
    {
        try
        {
            int n = new ExternalUpdaterService().KillUpdater(VendorCategory.Inavi);
            if (n > 0) AppendLog("[3D 등록] 나중에 하기로 해 아이나비 업데이터를 내렸습니다.");
        }
        catch { }
    }

    private void LaunchInaviUpdaterForShop(string why, bool force = false)
    {
        try
        {
            if (!force && ExternalUpdaterService.AnyUpdaterRunning()) return;
            char l = SelectedDriveLetter();
            bool ok = new ExternalUpdaterService().LaunchUpdaterProcess(VendorCategory.Inavi, l == '\0' ? "" : l + ":", out string msg,
                "아이나비", "", "", "", "", "");
            AppendLog($"[아이나비] 업데이터 {(ok ? "띄움" : "못 띄움")} ({why})" + (msg.Length > 0 ? " - " + msg : ""));
        }
        catch (Exception ex) { AppendLog("[아이나비] 업데이터 실행 오류: " + ex.Message); }
    }

    private void ShowInavi3dCardInfo(string modelName, string inaviUidLine, string? memoryVersion) =>
        OnUi(() => lblSelectedModelInfo.Text = "아이나비3D · " + modelName
            + (string.IsNullOrEmpty(memoryVersion) ? "" : " · " + memoryVersion));

    private string Trim60(string? s)
    {
        s = (s ?? "").Trim();
        return s.Length <= 60 ? s : s.Substring(0, 60);
    }

    /// <summary>기증 모델로 3D 등록을 잇는 흐름은 첫 커밋에 없다 — 시작 못 함(false, 결과 없음).</summary>
    private Task<(bool donorOk, string donorResult)> TryInavi3dDonorFlowAsync(string typedModel) =>
        Task.FromResult((false, ""));

    /// <summary>고르는 창이 첫 커밋에 없다 — 고른 것 없음(null)으로 돌아가 검색창으로 넘긴다.</summary>
    private Task<string?> PickInavi3dModelAsync(string hint) => Task.FromResult<string?>(null);

    #endregion

    #region 순정

    /// <summary>DB 줄이 현대/기아 묶음이면 버전 파일 이름으로 브랜드를 정한다.</summary>
    private void ApplyOemBrandByName(NaviModelItem found, string candidate)
    {
        var brand = MemoryCardAnalyzer.DeduceOemBrandFromVerName(candidate);
        if (brand == null) return;
        if (found.Category is VendorCategory.HyundaiKia or VendorCategory.Oem or VendorCategory.HyundaiOem or VendorCategory.KiaOem)
            found.Category = brand.Value;
    }

    private string OemBrandName(VendorCategory value) => value switch
    {
        VendorCategory.Hyundai or VendorCategory.OemHyundai or VendorCategory.HyundaiOem or VendorCategory.GenuineHyundai => "현대자동차",
        VendorCategory.Kia or VendorCategory.OemKiaGenesis or VendorCategory.KiaOem or VendorCategory.GenuineKia => "기아자동차",
        VendorCategory.Genesis or VendorCategory.OemGenesis or VendorCategory.GenuineGenesis => "제네시스",
        _ => value.ToString(),
    };

    /// <summary>USB 로 받는 순정 차인가 — 모델 이름과 카드의 버전 파일로 본다.</summary>
    private async Task<(bool, string)> CheckOemUsbSiteAsync(NaviModelItem found, string root)
    {
        bool usb = await OemSiteCatalog.IsUsbCarAsync(found.ModelName, found.Description);
        return (usb, usb ? found.ModelName : "");
    }

    /// <summary>순정 업데이터를 그 브랜드로 띄운다.</summary>
    private async Task LaunchOemBrandAsync(VendorCategory brand, string key, string name)
    {
        await Task.Yield();
        char l = SelectedDriveLetter();
        bool ok = _updaterService.LaunchUpdaterProcess(brand, l == '\0' ? "" : l + ":", out string msg,
            name, "", name, "", "", "");
        AppendLog($"[순정] {name}({key}) 업데이터 {(ok ? "띄움" : "못 띄움")}" + (msg.Length > 0 ? " - " + msg : ""));
        if (_loginAccount != null)
            _ = new BranchEventService().LogAsync("install", _loginAccount.Id, "oem:" + key, ok ? "바로실행" : "바로실행 실패 " + msg, ok);
        if (!ok) await HandleLaunchFailureAsync(brand, name, () => LaunchOemBrandAsync(brand, key, name));
    }

    /// <summary>[순정차량 바로실행] — 고른 타일을 그 브랜드의 업데이터(또는 그 차의 창)로.</summary>
    private async Task OpenHdkiaAsync()
    {
        using var f = new HdkiaForm();
        f.ShowDialog(this);
        switch (f.Selected)
        {
            case HdkiaForm.PageAction.Hyundai: await LaunchOemBrandAsync(VendorCategory.Hyundai, "hdall", "현대자동차"); break;
            case HdkiaForm.PageAction.Kia: await LaunchOemBrandAsync(VendorCategory.Kia, "kiaall", "기아자동차"); break;
            case HdkiaForm.PageAction.Genesis: await LaunchOemBrandAsync(VendorCategory.Genesis, "genall", "제네시스"); break;
            case HdkiaForm.PageAction.CommercialHyundai: LaunchCommercialUpdater(false, visible: true); break;
            case HdkiaForm.PageAction.CommercialTata: LaunchCommercialUpdater(true, visible: true); break;
            case HdkiaForm.PageAction.Volkswagen: OpenVolkswagen(""); break;
            case HdkiaForm.PageAction.Chevrolet: OpenTelenavFromSearch(); break;
            // 지니 줄과 쌍용은 순정형지니(UpdateCenter) — 어느 모델 파일인지는 타일이 말하지 않는다(null).
            case HdkiaForm.PageAction.GiniPorter2New: await RunGiniSerialOnlyAsync(null, "포터2(19년9월이후버전)", null); break;
            case HdkiaForm.PageAction.GiniPorter2Old: await RunGiniSerialOnlyAsync(null, "포터2(19년8월이전버전)", null); break;
            case HdkiaForm.PageAction.GiniBonggoNew: await RunGiniSerialOnlyAsync(null, "봉고3(19년9월이후버전)", null); break;
            case HdkiaForm.PageAction.GiniBonggoOld: await RunGiniSerialOnlyAsync(null, "봉고3(19년8월이전버전)", null); break;
            case HdkiaForm.PageAction.GiniVeracruz: await RunGiniSerialOnlyAsync(null, "베라크루즈 지니모델", null); break;
            case HdkiaForm.PageAction.GiniSsangyong: await RunGiniSerialOnlyAsync(null, "쌍용자동차", null); break;
            case HdkiaForm.PageAction.SearchSamsung: txtSearchModel.Text = "르노삼성"; DismissIdleBoard("르노삼성 타일"); await PerformSearchAsync(); break;
            case HdkiaForm.PageAction.ToyotaLexus: await LaunchOemBrandAsync(VendorCategory.Inavi3d, "inavi3d", "토요타/렉서스 아이나비3D"); break;
        }
    }

    #endregion

    #region 화면 도움

    /// <summary>UI 스레드에서 돌린다(이미 UI 스레드면 바로).</summary>
    private void OnUi(Action a)
    {
        try
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }
        catch { }
    }

    private string FormatBytes(long bytes)
    {
        if (bytes >= 1L << 30) return $"{bytes / 1073741824.0:0.0}GB";
        if (bytes >= 1L << 20) return $"{bytes / 1048576.0:0}MB";
        if (bytes >= 1L << 10) return $"{bytes / 1024.0:0}KB";
        return bytes + "B";
    }

    #endregion

    #region 카드 속도·지니 카드

    /// <summary>지니 기기가 쓰는 카드 최대(32GB, 나열 용량 기준으로 넉넉히 2^30 단위).</summary>
    private const long GiniCardMaxBytes = 32L * 1024 * 1024 * 1024;

    private BusyToast? _giniBusyToast;
    private char _speedLetter;
    private PillControl? _speedPill;
    private ToolTip? _speedTip;

    private Task RunCardSpeedProbeAsync(char letter, bool allowWrite, bool force) => CheckCardSpeedAsync(letter, allowWrite, force);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string lpRootPathName, StringBuilder? lpVolumeNameBuffer, int nVolumeNameSize,
        out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags,
        StringBuilder? lpFileSystemNameBuffer, int nFileSystemNameSize);

    #endregion

    #region 받는 자리

    /// <summary>받는 자리를 물을 여유 — 큰 지도가 30GB 라 그만큼.</summary>
    private const long RoomAskBytes = 30L * 1024 * 1024 * 1024;
    /// <summary>설치 직전에 물을 기본 여유(20GB).</summary>
    private const long InstallRoomAskBytes = 20L * 1024 * 1024 * 1024;
    /// <summary>[그냥 진행] 뒤 이 값보다 줄기 전엔 다시 묻지 않는다(0 = 없음).</summary>
    private long _roomSnoozeBelow;

    /// <summary>설치·업데이터·카드 읽기 중 하나라도 돌고 있다.</summary>
    private bool IsWorkRunning() => IsBusyForReal || _cardDetectBusy || UpdaterProcessRunning();

    private bool UpdaterProcessRunning()
    {
        try { return ExternalUpdaterService.AnyUpdaterRunning(); }
        catch { return false; }
    }

    #endregion
}
