/*
 * Watches a memory card and an external updater during a navigation map install, and decides when
 * the copy starts and when it ends. Each watcher stores a generation number when it starts, and a
 * newer install changes that number so the older watcher stops acting. The card watch polls used
 * space every 10 seconds and can also use a file watcher to record file sizes on the card. For OEM
 * models it holds off the completion decision while _updaterRunning is set.
 * MonitorUpdaterExitAndRestoreAsync clears that flag when the updater exits, then does cleanup and
 * brings the window back to the front.
 */
using System.Diagnostics;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    // 카드 사용량 변화와 파일 변동으로 지도 복사를 감시하고, 카드 쓰기가 멎으면 업그레이드 완료를 알린다.
    private async Task WatchCopyAndWriteHistoryAsync(string driveLetter, NaviModelItem model, string direct = "")
    {
        // Incrementing the shared counter makes this watch the newest one, so an older watch loop
        // sees the mismatch on its next poll and stops.
        int myGen = ++_cardWatchGeneration;
        try
        {
            var cardTouched = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            DateTime lastWriteAt = DateTime.Now;
            // Turns input such as "E", "E:" or "E:\" into the root "E:\".
            string root = driveLetter.TrimEnd('\\', ':') + ":\\";
            DriveInfo drive;
            try
            {
                drive = new DriveInfo(root);
                // A missing or not-ready drive ends the watch quietly, with nothing announced.
                if (!drive.IsReady) { return; }
            }
            catch { return; }
            // startUsed stays fixed to measure growth since the watch began, while lastUsed moves
            // forward each round to measure growth per round.
            long lastUsed = drive.TotalSize - drive.TotalFreeSpace;
            long startUsed = lastUsed;
            bool started = false;

            FileSystemWatcher? fsw = null;
            // 지니는 파일 감시를 걸지 않는다 — 감시 핸들이 카드에 남으면 차량이 카드를 포맷하지 못한다.
            var giniSession = model.Category == VendorCategory.GiniMappy || (model.Company ?? "").Trim().ToLowerInvariant().StartsWith("gini");
            if (giniSession) { AppendLog("[복사 감시] 지니는 파일 감시를 걸지 않습니다 - 카드 포맷을 막지 않기 위해서입니다."); }
            try
            {
                // Throwing here jumps to the catch below, so fsw stays null and the loop depends
                // only on drive-space polling.
                if (giniSession) { throw new OperationCanceledException(); }
                fsw = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536
                };
                // The time is taken on the event thread and the file check is handed to the thread
                // pool, so these handlers run alongside the polling loop.
                fsw.Created += (_, e) => { var at = DateTime.Now; Task.Run(() => RecordCardWrite(e.FullPath, at)); };
                fsw.Changed += (_, e) => { var at = DateTime.Now; Task.Run(() => RecordCardWrite(e.FullPath, at)); };
                fsw.Deleted += (_, e) => { var at = DateTime.Now; Task.Run(() => RecordCardWrite(e.FullPath, at)); };
                fsw.EnableRaisingEvents = true;
            }
            catch { fsw = null; }

            // The lock guards both the dictionary and lastWriteAt, which the polling loop reads. A
            // file that cannot be read, for example a deleted one, counts as length 0 but still
            // moves the write time forward.
            void RecordCardWrite(string fullPath, DateTime at)
            {
                long len = 0;
                try { len = new FileInfo(fullPath).Length; } catch { }
                lock (cardTouched)
                {
                    // Only the largest length seen for each path is kept, so a file that later
                    // shrinks or is deleted still adds its earlier size to the total.
                    if (!cardTouched.TryGetValue(fullPath, out var known) || len > known) { cardTouched[fullPath] = len; }
                    lastWriteAt = at;
                }
            }

            // Adds up the largest size recorded for each file. Because overwritten files still
            // count, copy detection can succeed even when free space barely changes.
            long TouchedSinceSession()
            {
                lock (cardTouched)
                {
                    long total = 0;
                    foreach (var size in cardTouched.Values) { total += size; }
                    return total;
                }
            }

            try
            {
            // 1080 rounds of 10 seconds make the three-hour limit named in the timeout message.
            for (int i = 0; i < 1080; i++)
            {
                await Task.Delay(10000);
                if (_cardWatchGeneration != myGen) { AppendLog("[복사 감시] 새 설치가 시작되어 앞선 감시를 거둡니다."); return; }  // 새 설치가 시작되면 이 감시는 물러난다
                try
                {
                    drive = new DriveInfo(root);
                    // A drive that stops being ready is treated as a removed card, and the watch
                    // ends with a completion announcement.
                    if (!drive.IsReady) { AnnounceUpgradeDone("카드를 뽑음", false); return; }
                    long used = drive.TotalSize - drive.TotalFreeSpace;
                    // Example: started at 1000 MB, 1500 MB last round, 1500.5 MB now, so
                    // quietDelta is 500.5 MB and roundDelta is 0.5 MB.
                    long quietDelta = used - startUsed;
                    long roundDelta = used - lastUsed;
                    if (!started)
                    {
                        // The copy counts as started once either used space or the watcher's
                        // recorded sizes pass the same byte threshold. This happens only once, and
                        // it sets _historyCopyConfirmed, which the updater monitor reads.
                        if (quietDelta > 30408704L || TouchedSinceSession() >= 30408704L)
                        {
                            started = true;
                            _historyCopyConfirmed = true;
                            AppendLog("[메모리 기록] 지도 복사를 확인했습니다 - mt.ini 는 업그레이드가 끝난 뒤에 기록합니다.");
                            RecordInstallDone("지도 복사 확인");
                            AnnounceUpgradeStart("카드 복사 시작");
                        }
                    }
                    if (started)
                    {
                        bool updaterDone = !_updaterRunning;
                        // 업데이터로 설치하는 차종은 업데이터가 끝난 뒤에만 완료를 판단한다.
                        var gatedByUpdater = !updaterDone && model.Category is VendorCategory.HyundaiOem or VendorCategory.KiaOem or VendorCategory.Genesis or VendorCategory.Agidriver;
                        if (gatedByUpdater)
                        {
                            // lastUsed keeps moving while waiting, so the first round after the
                            // wait measures only that round's change.
                            lastUsed = used;
                            continue;
                        }
                        var quietWait = updaterDone ? ResumeWaitSeconds : UrgentCheckSeconds; // 업데이터 종료 뒤에는 카드 쓰기 멎음을 30초만 기다린다
                        // Both conditions must hold: under 1 MiB of growth this round and no
                        // watcher event for quietWait seconds. With no watcher, lastWriteAt keeps
                        // its start value, so only the byte check matters. Example: roundDelta 500
                        // KB with the last event 40 s ago and quietWait 30 gives done.
                        if (roundDelta < 1048576 && (DateTime.Now - lastWriteAt).TotalSeconds >=quietWait)
                        {
                            AnnounceUpgradeDone(updaterDone ? "업데이터가 끝나고 카드 쓰기도 멎음" : "카드 쓰기가 3분간 멎음", false);
                            return;
                        }
                    }
                    lastUsed = used;
                }
                catch { return; }
            }
            // On timeout, completion is announced only if the copy started, this watch is still
            // the newest and no OEM updater is still running.
            bool watchUpdater = _updaterRunning && model.Category is VendorCategory.HyundaiOem or VendorCategory.KiaOem or VendorCategory.Genesis or VendorCategory.Agidriver;
            if (started && _cardWatchGeneration == myGen && !watchUpdater)
            {
                AnnounceUpgradeDone("감시 시간(3시간) 다 됨", false);
            }
            }
            finally
            {
                // This runs on every exit path, including the early returns, so the watcher's
                // handle on the card is released.
                try { if (fsw != null) { fsw.EnableRaisingEvents = false; fsw.Dispose(); } } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Takes a snapshot of _pushGeneration so that shared state and follow-up steps are changed
    /// only if no newer push has started.
    /// </summary>
    private async Task MonitorUpdaterExitAndRestoreAsync(VendorCategory category, IReadOnlyList<string>? explicitProcessNames = null)
    {
        int myGeneration = _pushGeneration;
        try
        {
            // Explicit names replace both the service lookup and the default names below; a null
            // lookup gives an empty list.
            var targetProcessNames = explicitProcessNames != null
                ? new List<string>(explicitProcessNames)
                : (_updaterService.GetUpdaterInfo(category)?.ProcessNames is { } procFromInfo
                    ? new List<string>(procFromInfo)
                    : new List<string>());
            if (explicitProcessNames == null)
            {
                if (category == VendorCategory.HyundaiOem || category == VendorCategory.KiaOem || category == VendorCategory.Genesis || category == VendorCategory.Agidriver)
                {
                    targetProcessNames.Add("Navigation Updater");
                    targetProcessNames.Add("NavigationUpdater");
                    targetProcessNames.Add("NaU");
                }
                if (category == VendorCategory.AwmStandV6)
                {
                    targetProcessNames.Add("AumLiveUpdate");
                    targetProcessNames.Add("AumTmpUpdate");
                }
            }
            // The OEM family always adds these two names, even when explicit names are given.
            bool oemFamily = category is VendorCategory.HyundaiOem or VendorCategory.KiaOem or VendorCategory.Genesis or VendorCategory.Agidriver;
            if (oemFamily)
            {
                targetProcessNames.Add("LiveUpdater");
                targetProcessNames.Add("vcredist");
            }

            bool MatchesTargetProcess(string processName)
            {
                foreach (var name in targetProcessNames)
                {
                    if (string.Equals(processName, name, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
                return false;
            }

            bool processFound = false;
            // Twenty tries with 500 ms waits give about 10 seconds.
            for (int i = 0; i < 20; i++) // 업데이터가 잠시 뒤에 기동되는 경우를 위해 10초까지 찾는다
            {
                Process[] procs = Process.GetProcesses();
                foreach (Process target in procs)
                {
                    // Reading ProcessName can throw for a process that exits during the scan; such
                    // a process is skipped.
                    try
                    {
                        if (MatchesTargetProcess(target.ProcessName)) { processFound = true; break; }
                    }
                    catch { }
                }
                if (processFound) { break; }
                await Task.Delay(500);
            }
            // If the updater never appears, it is marked not running for the current generation,
            // and the cleanup and window restore are skipped.
            if (!processFound) { if (myGeneration == _pushGeneration) _updaterRunning = false; return; }

            // 대상 프로세스 전부 안 보이는 상태가 N초 연속일 때만 "종료"로 판단
            int emptyPolls = 0;
            // Once a LiveUpdater process is seen in the OEM family, the required run of empty
            // polls becomes UpdaterAliveStartSeconds instead of 20.
            bool sawSelfUpdate = false;
            while (true)
            {
                await Task.Delay(1000);
                bool anyTargetAlive = false;
                Process[] procs = Process.GetProcesses();
                foreach (Process target in procs)
                {
                    try
                    {
                        if (MatchesTargetProcess(target.ProcessName))
                        {
                            anyTargetAlive = true;
                            if (oemFamily && target.ProcessName.Contains("LiveUpdater", StringComparison.OrdinalIgnoreCase))
                            {
                                sawSelfUpdate = true;
                            }
                            // Only the first matching process is checked each poll.
                            break;
                        }
                    }
                    catch { }
                }
                // Any sighting resets the count, so the absence must be unbroken. Example: a
                // non-OEM updater needs 4 empty one-second polls in a row, and a relaunch at poll
                // 3 restarts the count.
                if (anyTargetAlive) { emptyPolls = 0; }
                else
                {
                    int required = oemFamily
                        ? (sawSelfUpdate ? UpdaterAliveStartSeconds : 20)
                        : 4;
                    if (++emptyPolls >= required) { break; }
                }
            }

            // When this is false, the flags, idle board, retry, records and cleanup are skipped,
            // but the exit time, log line, CloseOemMemoryInfo and history task still run.
            bool stillCurrent = myGeneration == _pushGeneration;
            if (stillCurrent)
            {
                _updaterRunning = false;
                UpdateIdleBoard();
            }
            if (stillCurrent) { RetryAutoFreeAfterUpdater(); }
            _updaterExitedAt = DateTime.Now;
            AppendLog("🎉 [업데이트 종료] 업데이터 프로그램이 종료되었습니다.");

            if (stillCurrent) { _ = Task.Run(() => EnsureModelRecordAsync("업데이팅 세션 종료")); }
            if (stillCurrent && !_legacyMonitorWritten)
            {
                // RecordInstallDone runs only when the updater ran at least 60 seconds since
                // _updaterStartedAt and no legacy record was written.
                if ((DateTime.Now - _updaterStartedAt).TotalSeconds >= 60)
                {
                    RecordInstallDone("업데이터가 60초 넘게 돌았음");
                }
            }
            if (stillCurrent && ExternalUpdaterService.KillResidentUpdaterTrays() > 0)
            {
                AppendLog("[업데이트 종료] 업데이터가 남긴 상주 프로세스(트레이 등)를 종료했습니다.");
            }
            if (stillCurrent && category == VendorCategory.FineDrive)
            {
                CloseFineHomepageAfterExit(_sessionModel ?? "");
            }
            CloseOemMemoryInfo();
            // The history values are read before they are cleared, so the background task keeps
            // them. histPending is true when the card watch never confirmed the copy. The drive is
            // never cleared here.
            NaviModelItem? histModel = stillCurrent ? _historyRewriteModel : null;
            string histDrive = _historyRewriteDrive;
            string histDirect = _historyRewriteDirect;
            bool histPending = !_historyCopyConfirmed;
            if (stillCurrent) { _historyRewriteModel = null; _historyRewriteDirect = ""; }
            if (histModel != null && histDrive.Length > 0)
            {
                _ = Task.Run(() => UpdateAumTimestampAsync(histDrive, histDirect, histPending));
            }
            if (stillCurrent && category == VendorCategory.GiniMappy)
            {
                try
                {
                    // The log line is written only if clearing does not throw; errors are ignored.
                    _registrySyncService.ClearGiniMappyCredentials(false);
                    AppendLog("[보안 정리] UpdateCenter에 저장된 로그인 계정을 지웠습니다.");
                }
                catch
                {
                }
            }
            // 완료 알림이 이미 떠 있으면 창을 앞으로 가져오지 않는다
            if (_doneToastGen == myGeneration)
            {
                // The window stays where it is, and _windowPushed is reset only if this push is
                // still the newest.
                AppendLog("[업데이트 종료] 완료 알림을 띄웠으니 맵토리 창은 그대로 둡니다.");
                if (myGeneration == _pushGeneration) { _windowPushed = false; }
                return;
            }
            // RestoreWindowFront works on the form, so after the awaits the call is sent to the UI
            // thread through UiPost when needed.
            if (InvokeRequired) { UiPost(() => RestoreWindowFront(myGeneration)); }
            else { RestoreWindowFront(myGeneration); }
        }
        catch (Exception)
        {
            // Any error clears the running flag for the current generation, so card watches
            // waiting on it are not held until their timeout.
            if (myGeneration == _pushGeneration) { _updaterRunning = false; }
        }
    }

    private Rectangle WorkAreaForWindow()
    {
        // 창이 놓인 모니터의 작업 영역 — 주 모니터로 고정하지 않는다
        return Screen.FromControl(this).WorkingArea;
    }

    private bool CustomerWantsOwnWindow()
    {
        try
        {
            var workArea = WorkAreaForWindow();
            // A zero height is treated as unknown and gives false, the same as any exception.
            return workArea.Height > 0 && workArea.Height < Px(900);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Releases the component container before the base form is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
