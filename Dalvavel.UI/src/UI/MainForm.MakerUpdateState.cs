using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

/// <summary>메이커 업데이트 · 매장 로그인 자동화 · 설치 흐름에 쓰는 필드와 도우미.</summary>
public partial class MainForm
{
    // ---------- 상수 (InitializeComponent 도 크기·색 값으로 쓴다) ----------
    // 업데이터가 안 끝났을 때 카드 쓰기가 멎었다고 볼 시간 — 완료 문구의 '3분'.
    private const int UrgentCheckSeconds = 180;
    // LiveUpdater 가 한 번 보인 뒤 업데이터가 다 사라졌다고 볼 빈 확인 횟수(1초 간격). 값은 코드에 없어 90초로 둔다.
    private const int UpdaterAliveStartSeconds = 90;
    // 다른 디스크로 받는 자리를 옮길 때 그 디스크에 있어야 할 최소 여유(20GB).
    private const long RoomNeedBytes = 20L * 1024 * 1024 * 1024;
    // jymap 고정 링크 — 링크 값이 코드에 없다(jymap 은 어차피 전용 창으로 간다).
    private const string JyMapFileLink = "";

    // ---------- 서비스 ----------
    private readonly WindowAutomationService _automationService = new();
    private readonly RegistrySyncService _registrySyncService = new();
    private readonly RemovableMediaHealthService _mediaHealth = new();

    // ---------- 설계기 밖 컨트롤 ----------
    private System.ComponentModel.IContainer? components;
    // 제네시스 복구 모드 — 화면에 올리는 코드가 없어 꺼진 채로 있다.
    private readonly CheckBox chkGenesisRepairMode = new() { Checked = false };
    // 진행 시간을 보여 줄 상태 글 — 만드는 코드가 없어 비어 있으면 로그에만 남긴다.
    private Label? _stLeft;

    // ---------- 상태 ----------
    private bool _badPlaceAsked;
    private DateTime _blockerHuntAt = DateTime.MinValue;
    private DateTime _blockerNoticeAt = DateTime.MinValue;
    private int _browserPidsSeen;
    private int _browserWinsSeen;
    private bool _cardDetectBusy;
    private int _cardWatchGeneration;
    private string _defaultBrowser = "";
    private double _dlActiveBytes;
    private double _dlActiveSec;
    private DateTime _dlLastActiveAt = DateTime.MinValue;
    private double _dlPeak;
    private int _doneToastGen = -1;
    private int _fineNoProductWatch;
    private int _giniNoticeWatchSeq;
    private bool _historyCopyConfirmed;
    private bool _historyPickedByShop;
    private string _historyRewriteDirect = "";
    private string _historyRewriteDrive = "";
    private NaviModelItem? _historyRewriteModel;
    private bool _installFromAutoDetect;
    private bool _installWasAuto;
    private InstallingBanner? _installingBanner;
    private bool _lastProductOk;
    private string _lastVendorCardId = "";
    private int _loginBrowsersClosed;
    private bool _mediaHealthChecking;
    private string _oemCopyText = "";
    private int _productWarnGen = -1;
    private bool _searchResetAfterStart;
    private string _sessionCommercialName = "";
    private string? _sessionModel;
    private NaviModelItem? _sessionModelItem;
    private List<(string Model, string Prod)> _sessionSiblings = new();
    private DateTime _sessionStartAt = DateTime.MinValue;
    // 이번 실행의 제조사 갈래 — 세션 모델에서 읽는다.
    private VendorCategory _sessionCategory => _sessionModelItem?.Category ?? VendorCategory.Other;
    private bool _slowCheckPaused;
    private List<string> _unmatchedCardKeys = new();
    private bool _queryCovered;

    /// <summary>설치·업데이터·포맷 중 하나라도 돌고 있으면 true (카드 감지 흐름 안에서도 불리므로 감지 표시는 넣지 않는다).</summary>
    private bool IsGlobalBusy => _installFlowBusy || _updaterRunning || DriveService.IsFormatting;

    // ---------- 로그 도우미 ----------
    private void LogOk(string message) => AppendLog("  ✔ " + message);
    private void LogBad(string message) => AppendLog("  ✖ " + message);
    private void IdentityStep(string step, bool ok) => AppendLog($"  [{(ok ? "됨" : "안 됨")}] {step}");
    private void ShowListTitle(string title) => AppendLog("  ── " + title + " ──");

    private void SetBusy(bool busy)
    {
        _installFlowBusy = busy;
        try { UseWaitCursor = busy; } catch { }
    }

    /// <summary>시계를 켠다. 돌려받은 함수는 몇 번을 불러도 처음 멈춘 시간을 돌려준다.</summary>
    private Func<TimeSpan> BeginClock(Label? st, string what)
    {
        var sw = Stopwatch.StartNew();
        try { if (st != null) st.Text = what + " 진행 중…"; } catch { }
        return () =>
        {
            if (sw.IsRunning)
            {
                sw.Stop();
                try { if (st != null) st.Text = what + " " + Dur(sw.Elapsed); } catch { }
            }
            return sw.Elapsed;
        };
    }

    // 동글 유틸리티 — 그 프로그램 이름이 코드에 없어 닫을 대상을 알 수 없다.
    private void EnsureDongleUtilityClosed() { }

    // 카드 확인 동안 자동 카드 조회를 덮어 둔다 — 이 표시를 읽는 조회 코드는 아직 없다.
    private void SuppressQueryForCover() => _queryCovered = true;
    private void RestoreQueryAfterCover() => _queryCovered = false;

    /// <summary>네비 카드가 여럿일 때 동기화·갱신할 드라이브를 매장이 고른다. 고른 글자("E"), 취소면 null.</summary>
    private string? PickSyncTargetDrive(List<string> removables, List<char> naviLetters)
    {
        var items = removables.Select(r => r.Substring(0, 1).ToUpperInvariant())
            .Select(l => l + ":" + (naviLetters.Contains(l[0]) ? "  (네비 카드)" : "")).ToList();
        if (items.Count == 0) return null;
        using var f = new Form
        {
            Text = "드라이브 선택", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(320, 190), ShowInTaskbar = false
        };
        var lbl = new Label { Text = "동기화/메이커 업데이트할 메모리를 고르세요.", Location = new Point(12, 10), AutoSize = true };
        var list = new ListBox { Location = new Point(12, 34), Size = new Size(296, 110) };
        list.Items.AddRange(items.Cast<object>().ToArray());
        list.SelectedIndex = Math.Max(0, items.FindIndex(i => i.Contains("(네비")));
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(152, 152), Size = new Size(75, 28) };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(233, 152), Size = new Size(75, 28) };
        f.Controls.AddRange(new Control[] { lbl, list, ok, cancel });
        f.AcceptButton = ok; f.CancelButton = cancel;
        if (f.ShowDialog(this) != DialogResult.OK || list.SelectedItem == null) return null;
        return list.SelectedItem.ToString()!.Substring(0, 1);
    }

    // 지금 꽂혀 인식된 네비 카드 수.
    private int GetRecognizedMediaCount()
    {
        try
        {
            return DriveInfo.GetDrives().Count(d => d.DriveType == DriveType.Removable
                && (MemoryCardAnalyzer.IsInavi(d.Name.Substring(0, 1).ToUpperInvariant()) || MemoryCardAnalyzer.IsNaviRemovable(d.Name)));
        }
        catch { return 0; }
    }

    // 느린 카드 쓰기 경고 방식(0=쓰기 차단, 1=경고 끔, 2=물어봄). 고르는 설정이 코드에 없어 가장 엄한 0 을 쓴다.
    private int GetSlowCardWriteWarningMode() => 0;

    // 등록(체크) 방식(1=드라이브 직접, 2=창 전부 닫기, 3=그대로 진행). 고르는 설정이 코드에 없어 3 을 쓴다.
    private int GetUpdateAckChoice() => 3;

    /// <summary>느린 카드 알림을 띄우고, 로그에 남길 한 줄을 돌려준다.</summary>
    private string BuildSlowCardPromptToast(char dl)
    {
        string body = $"{dl}: 카드가 매우 느립니다. 쓰는 도중 멈추거나 카드가 망가질 수 있습니다.\n다른 카드로 바꾸시길 권합니다.";
        UiPost(() => { try { new SlowCardToast("느린 카드", dl + ":", "느림", body).ShowAtCorner(this); } catch { } });
        return $"  ※ 느린 카드 ({dl}:) — 알림을 띄웠습니다. 쓰기는 그대로 진행합니다.";
    }

    // ---------- 메이커 식별 보존 ----------
    private string _preservedIdentityDir = "";
    private char _preservedIdentityLetter;

    /// <summary>카드의 식별 파일(card.json)을 PC 쪽에 복사해 둔다. 복사했으면 true.</summary>
    private async Task<bool> PreserveMakerIdentityAsync(char letter)
    {
        return await Task.Run(() =>
        {
            try
            {
                string src = Path.Combine(letter + ":\\", "card.json");
                if (!File.Exists(src)) return false;
                string dir = Path.Combine(Path.GetTempPath(), "DALVAVEL", "maker_id", letter.ToString());
                Directory.CreateDirectory(dir);
                File.Copy(src, Path.Combine(dir, "card.json"), true);
                _preservedIdentityDir = dir;
                _preservedIdentityLetter = letter;
                return true;
            }
            catch { return false; }
        });
    }

    /// <summary>업데이트로 식별 파일이 사라졌으면 보존해 둔 것을 카드에 되돌려 놓는다.</summary>
    private void DeliverPreservedMakerIdentity()
    {
        try
        {
            if (_preservedIdentityDir.Length == 0) return;
            string saved = Path.Combine(_preservedIdentityDir, "card.json");
            string dst = Path.Combine(_preservedIdentityLetter + ":\\", "card.json");
            if (File.Exists(saved) && !File.Exists(dst))
            {
                File.Copy(saved, dst);
                AppendLog($"  카드 식별 파일(card.json)을 {_preservedIdentityLetter}: 에 되돌려 놓았습니다.");
            }
        }
        catch (Exception ex) { AppendLog("  ※ 카드 식별 파일 되돌리기 실패: " + ex.Message); }
    }

    private void RememberUpdatedCard(char letter, CardMakerId mk)
    {
        AppendLog($"  갱신한 카드: {letter}: {mk.Label}");
        _ = new BranchEventService().LogAsync("vendor_update", _loginAccount?.Id ?? "(로그인전)", mk.Label,
            $"{letter}: · {mk.Brand} · 신뢰도 {mk.Confidence}", true, null);
    }

    private async Task FinishVendorUpdateAsync(char letter, CardMakerId mk, string message, TimeSpan elapsed = default, Func<Task>? extraWork = null)
    {
        AppendLog($"=== [메이커 업데이트] 끝 — {mk.Label} ({letter}:) · {message} · 걸린 시간 {Dur(elapsed)} ===");
        if (extraWork == null) return;
        try { await extraWork(); }
        catch (Exception ex) { AppendLog("  ※ 이어지는 작업 실패: " + ex.Message); }
    }

    // 현대 계열 갱신 뒤 이어지는 콘텐츠 단계 — 단계 내용이 코드에 없어 아이나비 판을 보여 주는 것만 한다.
    private Task RunPostHyundaiContentStepsAsync(char letter, Action showPanel)
    {
        UiPost(() => { try { showPanel(); } catch { } });
        return Task.CompletedTask;
    }

    // 메이커 업데이트 모드 힌트 — 카드에서 본 메이커 갈래.
    private string MakerModeHint(CardMakerId mk) => mk.Category?.ToString() ?? mk.Brand.ToString();

    /// <summary>아이나비 카드면 3D 등록을 위해 카드 번호를 확인해 알린다.</summary>
    private Task AutoChain3DAfterVendorAsync(char letter)
    {
        if (!MemoryCardAnalyzer.IsInavi(letter)) return Task.CompletedTask;
        ReportVendorIdentity(letter + ":\\");
        return Task.CompletedTask;
    }

    /// <summary>카드의 맵 파일 경로(렉스녹스 data_*.mcd, 마리박스 newmaribox\real\*.db)에서 카드 번호를 찾는다. 없으면 "".</summary>
    private string FindVendorCardId(string root)
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(root.Length);
                var m = McdReLexnox.Match(rel);
                if (!m.Success) m = McdReMaribox.Match(rel);
                if (m.Success) return Path.GetFileNameWithoutExtension(m.Value);
            }
        }
        catch { }
        return "";
    }

    private DialogResult ShowInaviBackupReminderDialog() =>
        MessageBox.Show(this,
            "아이나비 매니저가 떠 있습니다.\n\n업데이트 전에 카드 백업을 마치셨나요?\n\n" +
            "[예] 백업을 마쳤습니다 — 등록창에 [예] 와 체크를 처리합니다.\n[아니오] 백업 방법 안내를 봅니다.\n[취소] 멈춥니다.",
            "아이나비 백업 확인", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

    /// <summary>매장이 안내를 본 뒤 매니저의 백업 확인창이 넘어가기를 기다린다(seconds 초).</summary>
    private async Task WaitInaviBackupUpdateProceedAsync(int seconds)
    {
        bool ack = await _automationService.ClickUpdateManagerBackupAckAsync(seconds);
        AppendLog(ack ? "  백업 확인창 [예] 처리." : $"  ({seconds}초 안에 백업 확인창이 없었습니다 — 그대로 진행합니다.)");
    }

    private async Task WaitInaviBackupProceedAsync(char letter)
    {
        bool ack = await _automationService.ClickUpdateManagerBackupAckAsync(15);
        if (ack) AppendLog($"  {letter}: 백업 확인창 [예] 처리.");
    }

    // ---------- 설치 흐름 ----------
    // 옛 드라이브 방식 모델을 따로 다루는 갈래 — 그 판정이 코드에 없어 일반 흐름으로 보낸다.
    private Task<bool> TryHandleLegacyDriveModelAsync() => Task.FromResult(false);

    /// <summary>같은 지사의 다른 PC 가 지금 작업 중이면 매장에 묻는다. 진행하면 true.</summary>
    private async Task<bool> CheckConcurrentLoginAsync()
    {
        string branch = BranchEventService.BranchId ?? "";
        if (branch.Length == 0) return true;
        List<PresenceService.PcOfBranch> pcs;
        try { pcs = await new PresenceService().PcsOfBranchAsync(branch); }
        catch { return true; }
        var others = pcs.Where(p => p.Live && p.Busy && !string.Equals(p.Guid, BranchEventService.PcGuid, StringComparison.OrdinalIgnoreCase)).ToList();
        if (others.Count == 0) return true;
        string names = string.Join(", ", others.Select(p => p.Host));
        AppendLog("[동시 로그인] 같은 지사의 다른 PC 가 작업 중: " + names);
        bool go = UiStyle.ShowConfirm(this, "다른 PC 에서 작업 중입니다", UiStyle.Warning,
            $"같은 계정으로 다른 PC({names})에서 지금 업데이트를 하고 있습니다.\n같은 제조사 계정을 동시에 쓰면 한쪽이 끊길 수 있습니다.\n\n그래도 진행할까요?",
            "진행", UiStyle.Warning, "취  소");
        _ = new BranchEventService().LogAsync("multi_login", branch, _selectedModel?.ModelName ?? "", names + (go ? " · 진행" : " · 멈춤"), go, null);
        return go;
    }

    // 업데이터를 죽이기 전 아이나비 일련번호 읽기 — 읽는 길이 코드에 없어 로그만 남긴다.
    private Task ReadInaviSerialOnceMoreBeforeKillAsync(NaviModelItem selectedModel)
    {
        if (selectedModel?.Category == VendorCategory.Inavi)
            AppendLog("[아이나비] 업데이터 정돈 전 일련번호 다시 읽기 - 건너뜀.");
        return Task.CompletedTask;
    }

    private void LogInaviPrep(string modelName)
    {
        if (_selectedModel?.Category != VendorCategory.Inavi) return;
        AppendLog($"[아이나비 준비] {modelName} · {ExternalUpdaterService.LastKillSummary}");
    }

    /// <summary>띄운 순정 업데이터가 1분 뒤에도 살아 있는지 보고 이력에 남긴다.</summary>
    private async Task VerifyOemLaunchAsync(string oemExe, string who, string what, BranchEventService evt, DateTime launchedAtUtc)
    {
        try
        {
            var wait = TimeSpan.FromSeconds(60) - (DateTime.UtcNow - launchedAtUtc);
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            string name = Path.GetFileNameWithoutExtension(oemExe);
            var ps = Process.GetProcessesByName(name);
            bool alive = ps.Length > 0;
            foreach (var p in ps) p.Dispose();
            if (!alive) AppendLogSafe($"[순정 실행] {name} 이 1분 안에 꺼졌습니다.");
            await evt.LogAsync("oem_launch", who, what, alive ? "1분 뒤 살아 있음" : "1분 안에 꺼짐", alive, null);
        }
        catch { }
    }

    private Task CheckDeepLinkLandingAsync(string oemExeForCheck, string who2, NaviModelItem startedModel, string deepExpect, DateTime launchedAtUtc) =>
        // 딥링크 출처는 여기로 넘어오지 않아 비워 둔다.
        OemDeepLinkCheck.WatchAsync(oemExeForCheck, launchedAtUtc, startedModel.ModelName, deepExpect, "",
            (what, detail, ok) => new BranchEventService().LogAsync("oem_deeplink_check", who2, what, detail, ok, null));

    // 지니 공지창 지켜보기 — 그 창의 모습이 코드에 없어 지켜볼 수 없다.
    private Task WatchGiniNoticeAsync(string gAcc, string gModel, int mySeq) => Task.CompletedTask;

    // 제조사 업데이터 로그인·차종 자동화 — 코어에 자동화 길이 없어 하지 못함(false)으로 돌려준다.
    private Task<bool> RunVendorAutomationAsync(NaviModelItem startedModel, string loginId, string loginPass)
    {
        AppendLogSafe($"[3단계] {startedModel.CategoryName} 로그인 자동화는 없습니다 - 업데이터 창에서 진행하세요.");
        return Task.FromResult(false);
    }

    // 파인 '제품 없음' 지켜보기 — 그 창의 모습이 코드에 없어 지켜볼 수 없다. 다음 시작이 다시 걸 수 있게 표시를 푼다.
    private Task WatchFineNoProductAsync(string fineWho, string fineAcc, string fineModel)
    {
        Interlocked.Exchange(ref _fineNoProductWatch, 0);
        return Task.CompletedTask;
    }

    /// <summary>우리 로그인 창으로 아이나비에 로그인하고 창이 닫힐 때까지 기다린다.</summary>
    private async Task ShowInaviWebLoginAsync(string loginId, string loginPass, NaviModelItem startedModel, string note)
    {
        var closed = new TaskCompletionSource<bool>();
        UiPost(() =>
        {
            try
            {
                var f = InaviWebLoginForm.ShowFor(this, startedModel.ModelName, loginId, loginPass, note);
                if (f.IsDisposed) closed.TrySetResult(true);
                else f.FormClosed += (s, e) => closed.TrySetResult(true);
            }
            catch (Exception ex) { AppendLog("[아이나비] 로그인 창을 열지 못했습니다: " + ex.Message); closed.TrySetResult(false); }
        });
        await closed.Task;
    }

    private async Task<string> Inavi3dLedgerCountTailAsync(NaviModelItem startedModel)
    {
        try
        {
            string code = (startedModel.MemoryVer ?? "").Trim();
            if (code.Length == 0) return "";
            int n = await _dbService.CountInavi3dDevicesByCodeAsync(code);
            return $" · 대장 {n}대";
        }
        catch { return ""; }
    }

    /// <summary>상용차(현대 상용 / 타타대우) 업데이터를 띄운다.</summary>
    private void LaunchCommercialUpdater(bool tata, bool recordHistory = false, bool visible = false)
    {
        try
        {
            string downloadPath = new AppSettingsService().Load().GetEffectiveDownloadPath(VendorCategory.Commercial);
            _registrySyncService.PrepareCommercialUpdater(downloadPath, tata);
            var drive = cmbDrives.SelectedItem as DriveInfoModel;
            string name = tata ? "타타대우 상용" : "현대 상용차";
            bool ok = _updaterService.LaunchUpdaterProcess(VendorCategory.Commercial, drive?.DriveLetter ?? "", out string msg,
                name, _selectedModel?.ModelName ?? name, tata ? "tata" : "hdbus", "", "", "");
            AppendLog("[상용차] " + msg);
            if (ok && visible) BringToFront();
            if (!ok) _ = HandleLaunchFailureAsync(VendorCategory.Commercial, name);
        }
        catch (Exception ex) { AppendLog("[상용차] 업데이터 실행 실패: " + ex.Message); }
    }

    // ---------- 업데이터 종료 뒤 ----------
    /// <summary>세션 모델을 DB 모델 이력에 남긴다(같은 메모리 버전).</summary>
    private async Task EnsureModelRecordAsync(string why)
    {
        try
        {
            var m = _sessionModelItem;
            if (m == null || string.IsNullOrWhiteSpace(m.MemoryVer)) return;
            await _dbService.RecordModelHistoryAsync(m.ModelName, m.MemoryVer);
            AppendLogSafe($"[모델 기록] {why} - '{m.ModelName}' 기록.");
        }
        catch { }
    }

    /// <summary>카드 mt.ini 의 기록을 업데이터 종료 시점으로 다시 적는다.</summary>
    private Task UpdateAumTimestampAsync(string histDrive, string histDirect, bool histPending)
    {
        try
        {
            var m = _sessionModelItem;
            if (m == null) return Task.CompletedTask;
            if (CardHistoryService.WriteHistory(histDrive, m, histDirect, histPending, false, _historyPickedByShop))
                AppendLogSafe($"[메모리 기록] 업데이터 종료 - {histDrive} mt.ini 에 '{m.ModelName}' 을 적었습니다{(histPending ? "(복사 확인 전)" : "")}.");
        }
        catch { }
        return Task.CompletedTask;
    }

    // 파인 홈페이지 창 닫기 — 그 브라우저 창을 가릴 글이 코드에 없어 닫지 않는다.
    private void CloseFineHomepageAfterExit(string model) { }

    // 순정 메모리 정보 창 — 그 창을 여는 코드가 없어 닫을 것이 없다.
    private void CloseOemMemoryInfo() { }

    private void CloseInstallingBanner()
    {
        var b = _installingBanner;
        _installingBanner = null;
        if (b != null && !b.IsDisposed) b.Close();
    }

    /// <summary>메뉴로 연 칸 창과 보조 창들을 닫는다(except 는 남긴다).</summary>
    private void CloseAllMenuWindows(Form? except)
    {
        CloseTransientChildWindows();
        foreach (Form f in _menuTabs.Values.ToList())
        {
            if (f == except || f.IsDisposed) continue;
            try { f.Close(); } catch { }
        }
    }

    // 닫기를 버틴 브라우저 창 수 — 세는 코드가 없다.
    private int ClosesResisted() => 0;

    /// <summary>완료 알림이 닫힌 뒤 지도 프로그램·상주 트레이를 닫고 로그인 흔적을 지운다. 닫은 수.</summary>
    private int RunAfterDoneCleanup(int gen, int seq)
    {
        if (gen != _pushGeneration || seq != _jobSeq) return 0;
        int n = 0;
        try { n += _updaterService.KillUpdater(_sessionCategory); } catch { }
        try { n += ExternalUpdaterService.KillResidentUpdaterTrays(); } catch { }
        if (_sessionCategory == VendorCategory.GiniMappy)
        {
            try { _registrySyncService.ClearGiniMappyCredentials(false); } catch { }
        }
        return n;
    }

    private static bool VendorWindowVisible(HashSet<string> set)
    {
        foreach (var p in Process.GetProcesses())
        {
            try { if (set.Contains(p.ProcessName) && p.MainWindowHandle != IntPtr.Zero) return true; }
            catch { }
            finally { p.Dispose(); }
        }
        return false;
    }

    private static bool VendorVisible(HashSet<string> set) => VendorWindowVisible(set);

    private static bool VendorAbsent(HashSet<string> set)
    {
        bool any = false;
        foreach (var p in Process.GetProcesses())
        {
            try { if (set.Contains(p.ProcessName)) any = true; }
            catch { }
            finally { p.Dispose(); }
        }
        return !any;
    }

    /// <summary>지금 매장 앞에 안내를 띄워도 되는지. 안 되면 그 까닭.</summary>
    private bool CanInterruptNow(out string reason)
    {
        reason = _updaterRunning ? "업데이터 실행 중"
            : _installFlowBusy ? "설치 진행 중"
            : _cardDetectBusy ? "카드 확인 중"
            : DriveService.IsFormatting ? "포맷 중"
            : AnyModalDialogOpen() ? "다른 창이 떠 있음"
            : "";
        return reason.Length == 0;
    }

    /// <summary>문자가 안 붙는 유령 디스크를 오프라인으로 떼어 본다. 뗐으면 true.</summary>
    private async Task<bool> TryCutGhostDiskAsync(string why, bool fromBlocker = false)
    {
        try
        {
            var scan = await Task.Run(() => GhostDiskService.Look());
            foreach (var g in scan.Ghosts)
            {
                if (!GhostDiskService.HasSettled(g) || GhostDiskService.TriedRecently(g)) continue;
                GhostDiskService.MarkTried(g);
                bool cut = await Task.Run(() => GhostDiskService.Offline(g, out string note));
                AppendLog($"[유령 디스크] {why} - {g} {(cut ? "떼어냈습니다" : "떼지 못했습니다")}.");
                _ = new BranchEventService().LogAsync("ghost_disk", _loginAccount?.Id ?? "(로그인전)", "장치",
                    why + " · " + g + (cut ? " · 끊음" : " · 못 끊음") + (fromBlocker ? " · 목록 붙잡음" : ""), cut);
                if (cut) return true;
            }
        }
        catch { }
        return false;
    }
}
