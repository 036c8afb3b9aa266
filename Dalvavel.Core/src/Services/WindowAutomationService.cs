using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// 제조사 업데이터 창 다루기(UI Automation·user32, 윈도우 전용) — 아이나비 창 찾기·막기, 제품 이름 맞추기.
/// </summary>
public class WindowAutomationService
{
    /// <summary>업데이터 로그인 결과.</summary>
    public enum VendorLoginVerdict { Unknown, Success, Failed }

    /// <summary>사람 입력 막기/풀기(UI 가 넣는다 — true = 막기).</summary>
    public static Action<bool>? BlockUserInput;

    /// <summary>아이나비 화면을 가린 안내창을 치운 누적 횟수.</summary>
    public static int InaviCoverNoticeCleared;

    static readonly string[] InaviProcesses = { "INAVILAUNCHER", "INAVIMANAGER", "INAVIUpgradeManager" };

    [DllImport("user32.dll")] static extern bool EnableWindow(IntPtr hWnd, bool enable);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    static IEnumerable<IntPtr> InaviMainWindows()
    {
        foreach (var n in InaviProcesses)
            foreach (var p in Process.GetProcessesByName(n))
            {
                IntPtr h = IntPtr.Zero;
                try { h = p.MainWindowHandle; } catch { }
                p.Dispose();
                if (h != IntPtr.Zero) yield return h;
            }
    }

    /// <summary>아이나비 런처 창을 누를 수 있게(true)/못 누르게(false) 한다. 창을 바꿨으면 true.</summary>
    public static bool SetInaviLauncherClickable(bool a0)
    {
        bool any = false;
        foreach (var h in InaviMainWindows())
        {
            EnableWindow(h, a0);
            any = true;
        }
        return any;
    }

    /// <summary>아이나비 기기 창(매니저 본창)의 화면 자리. 못 찾으면 빈 사각형.</summary>
    public static Rectangle InaviDeviceWindowRect()
    {
        foreach (var h in InaviMainWindows())
            if (IsWindowVisible(h) && GetWindowRect(h, out var r) && r.Right > r.Left)
                return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        return Rectangle.Empty;
    }

    /// <summary>아이나비의 '이용권을 다 썼다' 안내창 — 그 글이 든 최상위 창의 손잡이, 없으면 0.</summary>
    public static IntPtr FindInaviVoucherUsedUpPopup()
    {
        try
        {
            var pids = InaviProcesses.SelectMany(n => Process.GetProcessesByName(n)).Select(p => { int id = p.Id; p.Dispose(); return id; }).ToHashSet();
            if (pids.Count == 0) return IntPtr.Zero;
            foreach (AutomationElement w in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                if (!pids.Contains(w.Current.ProcessId)) continue;
                var texts = w.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
                foreach (AutomationElement t in texts)
                {
                    string s = t.Current.Name ?? "";
                    if (s.Contains("이용권") && (s.Contains("모두 사용") || s.Contains("소진") || s.Contains("남아 있지"))) return new IntPtr(w.Current.NativeWindowHandle);
                }
            }
        }
        catch { }
        return IntPtr.Zero;
    }

    /// <summary>일련번호만으로 등록하는 아이나비3D 기종인가 — 구분이나 모델명에 3D 가 들고 '시리얼'·'serial' 표식이 있다.</summary>
    public static bool IsSerialOnlyInavi3d(string modelGubun, string modelName)
    {
        string t = (modelGubun ?? "") + " " + (modelName ?? "");
        return t.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0
               && (t.IndexOf("시리얼", StringComparison.Ordinal) >= 0 || t.IndexOf("serial", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// 업데이터가 고른 제품(actual)이 우리 모델인가 — 띄어쓰기·대소문자·'-'·'_' 를 빼고 보아,
    /// 메모리 칸(prod)이나 모델명(sessionModel)이 actual 에 들어 있거나 actual 이 모델명에 들어 있으면 같다.
    /// </summary>
    public static bool ProductMatches(string actual, string prod, string? sessionModel)
    {
        static string N(string? s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()).ToUpperInvariant();
        string a = N(actual);
        if (a.Length == 0) return false;
        string p = N(prod), m = N(sessionModel);
        if (p.Length > 0 && (a.Contains(p) || p.Contains(a))) return true;
        return m.Length > 0 && (a.Contains(m) || m.Contains(a));
    }

    /// <summary>
    /// '@' 없는 옛 아이나비 계정 확인. 옛 통로가 답을 주지 않으면 null(호출 쪽이 그대로 진행한다).
    /// </summary>
    public static Task<bool?> VerifyInaviLegacyIdAsync(string id, string pw) =>
        Task.FromResult<bool?>(null);

    // ── 이번 판의 업데이터 로그인·기기 결과. 로그인 창을 모는 단계가 채우고 화면이 읽는다 ──

    /// <summary>마지막 업데이터 로그인 결과.</summary>
    public VendorLoginVerdict LastLoginVerdict;
    /// <summary>파인 '아이디 또는 패스워드가 잘못되었습니다' 창을 몇 번까지 받고 손을 뗄지(평소 2, 다시 켠 뒤 1).</summary>
    public int FineStrikeLimit = 2;
    /// <summary>파인 틀림창이 한도만큼 떠 손을 뗐다.</summary>
    public bool FineGaveUp;
    /// <summary>파인 틀림창 뒤 다시 넣은 횟수.</summary>
    public int FineWrongPwRetries;
    /// <summary>지니 '아이디 또는 비밀번호가 정확하지 않습니다' 창이 떴다.</summary>
    public bool GiniWrongPwSeen;
    /// <summary>아이나비가 웹 로그인으로 넘어가야 한다(WithoutWindow = 업데이터 창을 못 찾은 채로).</summary>
    public bool InaviWebLoginNeeded, InaviWebLoginWithoutWindow;
    /// <summary>아이나비 로그인이 안 됐다, 그때 안내창이 한 말.</summary>
    public bool InaviLoginFailed;
    public string InaviLoginSaid = "";
    /// <summary>아이나비 기기 확인 결과 한 줄(없으면 ""), 잘 됐는가, 이 계정에 기기가 없는가, 기기 목록을 끝까지 읽었는가.</summary>
    public string InaviDeviceOutcome = "";
    public bool InaviDeviceOk, InaviDeviceNotRegistered, InaviDeviceListComplete;
    /// <summary>제품등록 안내창이 뜬 수, 그중 닫아 준 수.</summary>
    public int InaviRegPopupSeen, InaviRegPopupClosed;
    /// <summary>오작동 중지 확인창에서 [중지]를 골랐다 / 매니저가 멈췄다(점검 안내를 띄웠다).</summary>
    public bool InaviFlowAbandoned, InaviStalled;
    /// <summary>업데이터의 제품을 우리가 골랐다(아니면 매장이 골랐다).</summary>
    public bool ProductPickedByUs;

    /// <summary>진행 문구(화면 상태판이 넣는다).</summary>
    public Action<string>? OnStatus;

    void Status(string s) { try { OnStatus?.Invoke(s); } catch { } }

    /// <summary>새 판 — 제품 고름 기록을 비운다.</summary>
    public void ResetProductChoice() => ProductPickedByUs = false;

    /// <summary>
    /// 업데이터 창의 제품 콤보박스에 골라진 이름. 코드는 '제품 콤보박스' 라고만 하므로 업데이터 프로세스 창들에서
    /// 값이 든 콤보박스가 한 가지 값일 때만 그것을 제품으로 본다. 못 읽거나 여럿이면 "".
    /// </summary>
    public string ReadProductChoice()
    {
        var values = new List<string>();
        try
        {
            var pids = ExternalUpdaterService.UpdaterProcesses.SelectMany(n => Process.GetProcessesByName(n)).Select(p => { int id = p.Id; p.Dispose(); return id; }).ToHashSet();
            if (pids.Count == 0) return "";
            foreach (AutomationElement w in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                if (!pids.Contains(w.Current.ProcessId)) continue;
                foreach (AutomationElement c in w.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox)))
                    values.Add(ComboText(c));
            }
        }
        catch { return ""; }
        return PickProductChoice(values);
    }

    static string ComboText(AutomationElement c)
    {
        try
        {
            if (c.TryGetCurrentPattern(ValuePattern.Pattern, out var v)) return ((ValuePattern)v).Current.Value ?? "";
            if (c.TryGetCurrentPattern(SelectionPattern.Pattern, out var sel))
                return ((SelectionPattern)sel).Current.GetSelection().FirstOrDefault()?.Current.Name ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>읽은 콤보박스 값들 가운데 빈 것을 빼고 한 가지 값만 남으면 그 값, 아니면 "".</summary>
    internal static string PickProductChoice(IEnumerable<string> values)
    {
        // 람다 없이 — 이 클래스의 람다 묶음은 UI Automation 형식을 품어, 그 어셈블리가 없는 곳에서는 못 올라온다
        string one = "";
        foreach (var raw in values)
        {
            string v = (raw ?? "").Trim();
            if (v.Length == 0) continue;
            if (one.Length == 0) one = v;
            else if (!string.Equals(one, v, StringComparison.OrdinalIgnoreCase)) return "";
        }
        return one;
    }

    /// <summary>
    /// 순정 업데이터(exePath)가 seconds 초 안에 창을 띄우는지 본다 — 비회원 자동 로그인이라 로그인 창의 글은 코드에 없어,
    /// 알 수 있는 것(프로그램이 떴다·창이 떴다·창 없이 꺼졌다)만 report(말, 됨) 으로 남긴다.
    /// </summary>
    public async Task WatchOemLoginAsync(string exePath, int seconds, Action<string>? log, CancellationToken ct, Func<string, bool, Task>? report)
    {
        try
        {
            string name = Path.GetFileNameWithoutExtension(exePath ?? "");
            if (name.Length == 0) return;
            bool sawProcess = false;
            string said = "";
            bool ok = false;
            var until = DateTime.UtcNow.AddSeconds(Math.Max(1, seconds));
            while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
            {
                var ps = Process.GetProcessesByName(name);
                string title = "";
                bool window = false;
                foreach (var p in ps)
                {
                    try
                    {
                        if (p.MainWindowHandle != IntPtr.Zero) { window = true; title = p.MainWindowTitle ?? ""; }
                    }
                    catch { }
                    p.Dispose();
                }
                if (ps.Length > 0) sawProcess = true;
                if (window) { said = "창 뜸" + (title.Length > 0 ? " '" + title + "'" : ""); ok = true; break; }
                if (sawProcess && ps.Length == 0) { said = "창이 뜨기 전에 꺼짐"; break; }
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
            if (ct.IsCancellationRequested) return;
            if (said.Length == 0) said = sawProcess ? $"{seconds}초 안에 창이 안 뜸" : $"{seconds}초 안에 프로그램이 안 뜸";
            log?.Invoke("[순정 로그인] " + name + " - " + said);
            if (report != null) await report(said, ok).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { try { log?.Invoke("[순정 로그인] 지켜보기 오류: " + ex.Message); } catch { } }
    }

    CancellationTokenSource? _syncCts;
    Action<CancellationToken>? _onSyncSuccess;

    /// <summary>
    /// 꽂힘 동기화 결과를 기다릴 자리를 잡는다(cts 가 취소되면 놓는다). 성공을 알리는 창·글은 코드에 없어
    /// 여기서는 성공을 가릴 수 없다 — onSuccess 는 쥐고만 있고, OnSyncFail 이 놓는다.
    /// </summary>
    public void BeginSyncSuccessWatcher(CancellationTokenSource cts, Action<CancellationToken> onSuccess)
    {
        _syncCts = cts;
        _onSyncSuccess = onSuccess;
        try { cts.Token.Register(() => { if (ReferenceEquals(_syncCts, cts)) { _syncCts = null; _onSyncSuccess = null; } }); } catch { }
    }

    /// <summary>동기화 확인을 그만둔다(취소·실패).</summary>
    public void OnSyncFail()
    {
        bool was = _onSyncSuccess != null;
        _syncCts = null;
        _onSyncSuccess = null;
        if (was) Status("아이나비 동기화 확인을 멈췄습니다");
    }

    /// <summary>업데이트를 권하는 창 닫기 — 그 창의 제목·글이 코드에 없어 여기서는 가릴 수 없다(아무것도 닫지 않는다).</summary>
    public Task CloseSuggestedUpdateWindowsAsync() => Task.CompletedTask;

    // 메이커 매니저(운영창) 프로세스 — 호출 쪽이 떠 있는지 보는 이름들
    static readonly string[] UpdateManagerProcesses = { "MtMMClientUI", "ImageMdmIntegratedV2", "GMwebmanager", "GMwebmanager_UNICODE", "GMwebmanager_UNICODE_NK" };

    /// <summary>
    /// seconds 초 안에 매니저의 백업 확인창('백업' 글과 [예] 단추가 든 창)이 뜨면 체크상자를 켜고 [예]를 누른다. 눌렀으면 true.
    /// </summary>
    public async Task<bool> ClickUpdateManagerBackupAckAsync(int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(Math.Max(1, seconds));
        while (DateTime.UtcNow < until)
        {
            try
            {
                var pids = UpdateManagerProcesses.SelectMany(n => Process.GetProcessesByName(n)).Select(p => { int id = p.Id; p.Dispose(); return id; }).ToHashSet();
                if (pids.Count > 0)
                    foreach (AutomationElement w in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
                    {
                        if (!pids.Contains(w.Current.ProcessId)) continue;
                        var all = w.FindAll(TreeScope.Descendants, Condition.TrueCondition).Cast<AutomationElement>().ToList();
                        if (!all.Any(e => (e.Current.Name ?? "").Contains("백업"))) continue;
                        var yes = all.FirstOrDefault(e => e.Current.ControlType == ControlType.Button && (e.Current.Name ?? "").Trim() == "예");
                        if (yes == null || !yes.TryGetCurrentPattern(InvokePattern.Pattern, out var inv)) continue;
                        foreach (var box in all.Where(e => e.Current.ControlType == ControlType.CheckBox))
                            if (box.TryGetCurrentPattern(TogglePattern.Pattern, out var tg) && ((TogglePattern)tg).Current.ToggleState != ToggleState.On)
                                ((TogglePattern)tg).Toggle();
                        ((InvokePattern)inv).Invoke();
                        return true;
                    }
            }
            catch { }
            await Task.Delay(500).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>names 가운데 떠 있는 첫 프로세스 이름 — waitMs 동안 intervalMs(0 이하면 50ms)마다 다시 본다. 없으면 null.</summary>
    public async Task<string?> GetFirstPresentProcessAsync(string[] names, int waitMs, int intervalMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(Math.Max(0, waitMs));
        while (true)
        {
            foreach (var n in names)
            {
                var ps = Process.GetProcessesByName(n);
                bool any = ps.Length > 0;
                foreach (var p in ps) p.Dispose();
                if (any) return n;
            }
            if (DateTime.UtcNow >= until) return null;
            await Task.Delay(intervalMs > 0 ? intervalMs : 50).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 카드의 메이커 업데이터를 띄우고 seconds 초 안에 창이 뜨는지 본다. 쓰기가 막힌 카드면 띄우지 않는다.
    /// 계정은 넘기지 않는다(순정은 비회원 자동 로그인).
    /// </summary>
    static async Task<VendorLaunchResult> LaunchMakerAsync(VendorCategory category, char letter, bool allowWrite, string label)
    {
        if (!allowWrite) return new VendorLaunchResult(false, $"{label} - 카드 쓰기가 막혀 있어 업데이터를 띄우지 않았습니다 ({letter}:)");
        var updater = new ExternalUpdaterService();
        bool ok = updater.LaunchUpdaterProcess(category, letter + ":\\", out string msg, label, "", "", "", "", "");
        if (!ok) return new VendorLaunchResult(false, msg);
        var info = updater.GetUpdaterInfo(category);
        bool window = await WaitWindowAsync(info?.ProcessNames ?? new List<string>(), 30).ConfigureAwait(false);
        return new VendorLaunchResult(window, window ? msg : $"{label} 업데이터가 30초 안에 창을 띄우지 않았습니다: {updater.LastLaunchTargetPath}");
    }

    static async Task<bool> WaitWindowAsync(IEnumerable<string> processNames, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            foreach (var n in processNames)
                foreach (var p in Process.GetProcessesByName(n))
                {
                    bool w = false;
                    try { w = p.MainWindowHandle != IntPtr.Zero; } catch { }
                    p.Dispose();
                    if (w) return true;
                }
            await Task.Delay(1000).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>현대(ccNC) 카드 — 현대 업데이터를 띄운다.</summary>
    public Task<VendorLaunchResult> RunHyundaiCcncUpdateAsync(char letter, bool allowWrite) =>
        LaunchMakerAsync(VendorCategory.Hyundai, letter, allowWrite, "현대");

    /// <summary>기아(GMS) 카드 — 기아 업데이터를 띄운다.</summary>
    public Task<VendorLaunchResult> RunKiaUpdateAsync(char letter, bool allowWrite) =>
        LaunchMakerAsync(VendorCategory.Kia, letter, allowWrite, "기아");

    /// <summary>기아 업데이터 창의 BTN_UPDATE(자동화 ID 또는 이름)를 30초 안에 찾아 누른다. 눌렀으면 true.</summary>
    public async Task<bool> RunKiaServerUpdateAsync(char letter, bool allowWrite)
    {
        if (!allowWrite) return false;
        var names = new ExternalUpdaterService().GetUpdaterInfo(VendorCategory.Kia)?.ProcessNames ?? new List<string>();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            try
            {
                var pids = names.SelectMany(n => Process.GetProcessesByName(n)).Select(p => { int id = p.Id; p.Dispose(); return id; }).ToHashSet();
                var byId = new OrCondition(new PropertyCondition(AutomationElement.AutomationIdProperty, "BTN_UPDATE"), new PropertyCondition(AutomationElement.NameProperty, "BTN_UPDATE"));
                if (pids.Count > 0)
                    foreach (AutomationElement w in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
                    {
                        if (!pids.Contains(w.Current.ProcessId)) continue;
                        var btn = w.FindFirst(TreeScope.Descendants, byId);
                        if (btn != null && btn.TryGetCurrentPattern(InvokePattern.Pattern, out var inv)) { ((InvokePattern)inv).Invoke(); return true; }
                    }
            }
            catch { }
            await Task.Delay(1000).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>제네시스 이미지 MDM 등록 — 그 창의 모습이 코드에 없어 여기서는 할 수 없다(안 됨으로 돌려준다).</summary>
    public Task<VendorLaunchResult> RunGvSimgMdmUpdateAsync(char letter, bool allowWrite) =>
        Task.FromResult(new VendorLaunchResult(false, $"제네시스 이미지 MDM 등록은 자동으로 할 수 없습니다 ({letter}:)"));

    /// <summary>
    /// 카드 표식으로 본 메이커(mk.Category, 없으면 현대)의 업데이터를 띄운다. 모드 힌트·내비 복구 값을 업데이터에
    /// 넘기는 길은 코드에 없어 쓰지 않는다.
    /// </summary>
    public Task<VendorLaunchResult> RunVendorAutoUpdateAsync(char letter, bool allowWrite, CardMakerId mk, string modeHint, string naviRepair) =>
        LaunchMakerAsync(mk.Category ?? VendorCategory.Hyundai, letter, allowWrite, mk.Label.Length > 0 ? mk.Label : "메이커");
}
