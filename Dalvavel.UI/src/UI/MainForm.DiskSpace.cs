/*
 * Keeps the download folder usable and stops the disks from filling up. At login it first restores
 * a download folder that was moved away because its device was missing. If nothing was restored,
 * it moves an unusable folder to a roomy fixed drive. It then reports free space once a day,
 * clears saved maps when room is low, and may offer the cleanup window for C:. State lives in
 * small files under the roaming application data folder: a tab-separated record of the original
 * and moved-to folders, and day stamps that keep the report and the auto-free from repeating. The
 * auto-free pass publishes the bytes it could still free through Interlocked, and the C: check
 * reads that value to decide whether to prompt.
 */
using System.Text;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI
{
    /// <summary>
    /// Main app window.
    /// </summary>
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Set when auto-free is put off because the updater is running. RetryAutoFreeAfterUpdater
        /// clears it and schedules a single retry.
        /// </summary>
        private volatile bool _autoFreeDeferred;
        /// <summary>
        /// Signed-in account. While it is null, event logs fall back to the branch id and then to a
        /// not-logged-in placeholder.
        /// </summary>
        private BranchAccount? _loginAccount;
        /// <summary>
        /// Bytes of saved maps that auto-free found it could still clear. It is written and read
        /// through Interlocked so other threads never see a torn 64-bit value. It is zeroed below
        /// 200 MB and, after deleting, set to whatever remains.
        /// </summary>
        private long _autoFreeCanFreeBytes;
        /// <summary>
        /// Last reason passed to the cleanup window, reused when a later call gives none.
        /// </summary>
        private string _cleanupReason = "";

        /// <summary>설치 직전에 물을 여유 - 이동식 대상이면 쓰인 양의 1.1배(최대 64GB)까지 늘립니다.</summary>
        private long InstallRoomNeed()
        {
            // Starts from the base ask. With no selected drive, a non-removable drive, a drive
            // that is not ready, or any drive error, this value is returned unchanged.
            long need = InstallRoomAskBytes;
            try
            {
                char letter = SelectedDriveLetter();
                // The '\0' letter means no drive is selected.
                if (letter == '\0') return need;
                var drive = new DriveInfo(letter + ":\\");
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                {
                    // Used space is total size minus free space. For example, 40 GB used asks for
                    // 44 GB, while 70 GB used gives 77 GB, which is capped to 64 GB. The result
                    // never drops below the base ask.
                    long used = drive.TotalSize - drive.AvailableFreeSpace;
                    if (used > 0)
                        need = Math.Max(need, Math.Min((long)(used * 1.1), 64L * 1024 * 1024 * 1024));
                }
            }
            catch { }
            return need;
        }

        /// <summary>
        /// Writes one download_room event. The call is not awaited, and the try only catches errors
        /// thrown while starting it.
        /// </summary>
        private void NoteRoom(string why, string detail, bool moved)
        {
            try
            {
                new BranchEventService().LogAsync("download_room", _loginAccount?.Id ?? "(로그인전)", why, detail, moved, null);
            }
            catch { }
        }

        /// <summary>받는 자리를 옮기기 전 원래 자리와 옮긴 자리를 적어 두는 파일.</summary>
        private static string OriginalPlaceFile
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalvavel", "download-original.txt");

        /// <summary>
        /// Overwrites any earlier record, so only the latest move is kept. Both paths are trimmed
        /// and joined by a tab, then written as UTF-8 without a byte order mark.
        /// </summary>
        private static void RememberOriginalDownloadPlace(string original, string movedTo)
        {
            try
            {
                // WriteAllText does not create folders, so the app data subfolder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(OriginalPlaceFile)!);
                File.WriteAllText(OriginalPlaceFile, original.Trim() + "\t" + movedTo.Trim(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>장치가 없어 옮겼던 받는 자리가 다시 붙었으면 원래대로 돌립니다.</summary>
        private bool TryRestoreOriginalDownloadPlace(string when)
        {
            // Returns true only when the settings were saved pointing back at the original folder.
            try
            {
                if (!File.Exists(OriginalPlaceFile)) return false;
                // A record without a tab cannot be used, so it is deleted.
                string[] parts = File.ReadAllText(OriginalPlaceFile).Split('\t');
                if (parts.Length < 2)
                {
                    File.Delete(OriginalPlaceFile);
                    return false;
                }
                string original = parts[0].Trim();
                string movedTo = parts[1].Trim();
                DalvavelSettings settings = new AppSettingsService().Load();
                // If the download path no longer equals the moved-to folder, the record is stale
                // and deleted. The comparison ignores case and trailing backslashes, so
                // "D:\DALVAVEL\" matches "D:\DALVAVEL".
                if (!string.Equals((settings.DownloadPath ?? "").Trim().TrimEnd('\\'), movedTo.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(OriginalPlaceFile);
                    return false;
                }
                string root = Path.GetPathRoot(original) ?? "";
                // These checks return false but keep the record, so a later login retries once the
                // original drive is back as a ready, fixed, local drive with the folder present
                // and usable.
                if (root.Length == 0) return false;
                var drive = new DriveInfo(root);
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed) return false;
                if (DriveService.GetBacking(root, out _) != DriveBacking.Local) return false;
                if (!Directory.Exists(original)) return false;
                if (!AppSettingsService.IsUsableDownloadPath(original)) return false;

                settings.DownloadPath = original;
                // The record is deleted only after a successful save. On failure the event is
                // still logged, marked as a save failure, and false is returned.
                bool saved = new AppSettingsService().Save(settings);
                if (saved)
                    File.Delete(OriginalPlaceFile);
                AppendLogSafe($"[받는 자리] {original} 가 다시 붙어 받는 자리를 원래대로 돌렸습니다 ({movedTo} → {original}).");
                string account = _loginAccount?.Id ?? BranchEventService.BranchId ?? "(로그인전)";
                new BranchEventService().LogAsync("download_room", account, "되돌림·" + when,
                    movedTo + " → " + original + (saved ? "" : " · ★저장 실패"), saved, null);
                return saved;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>받는 자리와 각 내비 데이터 자리의 여유를 하루 한 번 기록합니다.</summary>
        private void ReportDownloadPlaceDaily()
        {
            try
            {
                // Stamp file beside the original-place record that holds the local date of the
                // last report.
                string stamp = Path.Combine(Path.GetDirectoryName(OriginalPlaceFile)!, "download-place-reported.txt");
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                try
                {
                    // An unreadable stamp counts as not yet reported.
                    if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == today) return;
                }
                catch { }

                // An empty path gives an empty root. DriveInfo then throws, so type and free stay
                // "?".
                string path = (new AppSettingsService().Load().DownloadPath ?? "").Trim();
                string root = Path.GetPathRoot(path) ?? "";
                string type = "?";
                string free = "?";
                // The value -1 marks free space as unknown, so the roomy flag stays false unless
                // the drive was actually read.
                long freeBytes = -1;
                try
                {
                    var drive = new DriveInfo(root);
                    type = drive.DriveType.ToString();
                    if (drive.IsReady)
                    {
                        freeBytes = drive.AvailableFreeSpace;
                        // Converts bytes to GiB with one decimal, so 53687091200 bytes shows as
                        // "50.0GB".
                        free = (freeBytes / 1024d / 1024d / 1024d).ToString("0.0") + "GB";
                    }
                    else
                    {
                        free = "장치없음";
                    }
                }
                catch { }

                string cFree = "?";
                try
                {
                    var c = new DriveInfo("C:\\");
                    if (c.IsReady)
                        cFree = (c.AvailableFreeSpace / 1024d / 1024d / 1024d).ToString("0.0") + "GB";
                }
                catch { }

                // The event's success flag records whether the download drive has at least
                // RoomAskBytes free.
                bool roomy = freeBytes >= RoomAskBytes;
                string others = "";
                try
                {
                    DalvavelSettings s = new AppSettingsService().Load();
                    var dataPaths = new[]
                    {
                        ("지니", s.GiniMappyDataPath),
                        ("아이나비", s.InaviDataPath),
                        ("아틀란파인", s.AtlanFineDataPath),
                        ("순정", s.HyundaiKiaDataPath),
                        ("엔나비", s.EnnaviDataPath),
                    };
                    foreach (var (name, dataPath) in dataPaths)
                    {
                        // Unset data paths are skipped.
                        if (string.IsNullOrWhiteSpace(dataPath)) continue;
                        string otherRoot = Path.GetPathRoot(dataPath.Trim()) ?? "";
                        // Data folders on the same drive as the download folder are skipped,
                        // because that drive's free space is already in the report.
                        if (string.Equals(otherRoot, root, StringComparison.OrdinalIgnoreCase)) continue;
                        string otherFree = "?";
                        try
                        {
                            var other = new DriveInfo(otherRoot);
                            otherFree = other.IsReady
                                ? (other.AvailableFreeSpace / 1024d / 1024d / 1024d).ToString("0.0") + "GB"
                                : "장치없음";
                        }
                        catch { }
                        // Each other data folder is appended with its name, path and its drive's
                        // free space, or a no-device marker.
                        others += $" · {name} {dataPath.Trim()}({otherFree})";
                    }
                }
                catch { }

                string account = _loginAccount?.Id ?? BranchEventService.BranchId ?? "(로그인전)";
                new BranchEventService().LogAsync("download_room", account, "받는자리",
                    $"{(path.Length > 0 ? path : "(비어 있음)")} · {type} · 여유 {free} · C: 여유 {cFree}{others}", roomy, null);
                // The stamp is written only after the log call starts. An earlier exception in the
                // outer try skips it, so the report is tried again next time.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(stamp)!);
                    File.WriteAllText(stamp, today);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Order matters here. Restoring comes first, and the fix runs only if nothing was
        /// restored, so a just-restored folder is not replaced. Auto-free runs before the C: check
        /// so the shared freeable-bytes value is fresh.
        /// </summary>
        private void AutoFixBadDownloadPlaceAtLogin()
        {
            if (!TryRestoreOriginalDownloadPlace("로그인"))
                AutoFixBadDownloadPlaceCore();
            ReportDownloadPlaceDaily();
            AutoFreeLowRoom();
            // The C: prompt is posted to the form's thread with BeginInvoke. If that throws, the
            // prompt is silently skipped.
            try { BeginInvoke(new Action(OfferDiskCleanupIfCFull)); } catch { }
        }

        /// <summary>
        /// Atomic read of the 64-bit freeable-bytes value.
        /// </summary>
        private long AutoFreeCanFree => Interlocked.Read(ref _autoFreeCanFreeBytes);

        /// <summary>업데이터 때문에 미뤘던 자동 비움을 1분 뒤 다시 합니다.</summary>
        private void RetryAutoFreeAfterUpdater()
        {
            // Does nothing unless a deferral is pending. The flag is cleared before scheduling, so
            // a second call finds it already cleared.
            if (!_autoFreeDeferred) return;
            _autoFreeDeferred = false;
            Task.Run(async () =>
            {
                // Waits 60 seconds on the thread pool, then runs the whole pass again. That pass
                // rechecks the updater and may defer once more.
                await Task.Delay(60000);
                AutoFreeLowRoom();
            });
        }

        /// <summary>하드가 좁으면 받아 둔 지도를 비웁니다(모드 1 = 기록만, 2 = 비움). 하루 한 번.</summary>
        private void AutoFreeLowRoom()
        {
            try
            {
                // Blocks on the async mode lookup. Any value other than 1 or 2 switches the
                // feature off.
                int mode = DownloadCleanupService.AutoFreeModeAsync().GetAwaiter().GetResult();
                if (mode != 1 && mode != 2) return;

                string stamp = Path.Combine(Path.GetDirectoryName(OriginalPlaceFile)!, "autofree-done.txt");
                // The stamp joins the date and the mode, so changing the mode on the same day
                // allows another run.
                string today = DateTime.Now.ToString("yyyy-MM-dd") + "|" + mode;
                try
                {
                    if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == today) return;
                }
                catch { }

                // Each target is a tuple of folder, freeable bytes, and free space on that
                // folder's drive.
                var targets = DownloadCleanupService.LowRoomTargets(new AppSettingsService().Load());
                long canFree = targets.Sum(t => t.Item2);
                Interlocked.Exchange(ref _autoFreeCanFreeBytes, canFree);
                // Under 200 MB in total is not worth clearing. The counter is zeroed and the day
                // is marked done.
                if (canFree < 200L * 1024 * 1024)
                {
                    Interlocked.Exchange(ref _autoFreeCanFreeBytes, 0L);
                    MarkDone();
                    return;
                }

                string list = string.Join(", ", targets.Select(t => $"{t.Item1} {FormatBytes(t.Item2)}(그 하드 여유 {FormatBytes(t.Item3)})"));
                string account = _loginAccount?.Id ?? BranchEventService.BranchId ?? "(로그인전)";
                // While the updater runs, nothing is marked done, so the retry or the next login
                // tries again.
                if (UpdaterProcessRunning())
                {
                    _autoFreeDeferred = true;
                    new BranchEventService().LogAsync("download_room", account, "자동비움·미룸", "업데이터가 떠 있음 · " + list, false, null);
                    return;
                }

                // The day is marked done before deleting, so an interrupted pass does not repeat
                // the same day.
                MarkDone();
                // Mode 1 only logs, and the counter keeps the full freeable amount.
                if (mode == 1)
                {
                    AppendLog("[하드 정리] 하드가 좁아 비울 수 있는 받아 둔 지도 " + FormatBytes(canFree) + " (기록만): " + list);
                    new BranchEventService().LogAsync("download_room", account, "자동비움·기록만", FormatBytes(canFree) + " · " + list, true, null);
                    return;
                }

                DateTime lastCheck = DateTime.MinValue;
                bool stopped = false;
                // StopRequested is checked between folders and is also handed to DeleteKeeping, so
                // a starting job halts deletion at either level.
                foreach (var (dir, _, _) in targets)
                {
                    if (StopRequested()) break;
                    DownloadCleanupService.DeleteKeeping(dir, StopRequested);
                }
                if (stopped)
                    AppendLog("[하드 정리] 비우는 중에 작업이 시작돼 멈췄습니다.");

                // Remaining bytes are measured again, so the counter matches what is actually left
                // even after an early stop.
                long left = targets.Sum(t => DownloadCleanupService.ContentBytes(t.Item1));
                Interlocked.Exchange(ref _autoFreeCanFreeBytes, left);
                // Takes the first two characters of each folder, such as "D:" from "D:\maps", and
                // reports each distinct drive's free space once.
                string drives = string.Join(", ", targets.Select(t => t.Item1.Substring(0, 2)).Distinct().Select(r =>
                {
                    try { return r + " 여유 " + FormatBytes(new DriveInfo(r + "\\").AvailableFreeSpace); }
                    catch { return r; }
                }));
                AppendLog($"[하드 정리] 하드가 좁아 받아 둔 지도를 비웠습니다 - {FormatBytes(canFree)} → 남은 것 {FormatBytes(left)} · {drives}");
                // The success flag is true when anything was actually removed.
                new BranchEventService().LogAsync("download_room", account, "자동비움",
                    $"{FormatBytes(canFree)} → {FormatBytes(left)} · {drives}" + (stopped ? " · 작업이 시작돼 멈춤" : "") + " · " + list,
                    left < canFree, null);

                // Writes today's date and mode to the stamp, ignoring write errors.
                void MarkDone()
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(stamp)!);
                        File.WriteAllText(stamp, today);
                    }
                    catch { }
                }

                // 비우는 중에 작업이 시작됐는지 - 몇 초에 한 번만 봅니다.
                bool StopRequested()
                {
                    // Once work has been seen, the stop sticks for the rest of the pass.
                    if (stopped) return true;
                    // IsWorkRunning is checked at most every five seconds. Because lastCheck
                    // starts at MinValue, the first call checks right away.
                    if (DateTime.Now - lastCheck < TimeSpan.FromSeconds(5)) return false;
                    lastCheck = DateTime.Now;
                    stopped = IsWorkRunning();
                    return stopped;
                }
            }
            catch { }
        }

        /// <summary>받는 자리가 쓸 수 없는 자리면 가장 넉넉한 고정 디스크의 DALVAVEL 폴더로 고칩니다(좁으면 그대로 둠).</summary>
        private void AutoFixBadDownloadPlaceCore()
        {
            // Formats bytes as GiB with one decimal.
            static string Gb(long bytes) => (bytes / 1024d / 1024d / 1024d).ToString("0.0") + "GB";

            // Labels the problem for the logs. Null and any unlisted value fall to the empty-path
            // label.
            static string IssueName(AppSettingsService.DownloadPathIssue? issue) => issue switch
            {
                AppSettingsService.DownloadPathIssue.Network => "네트워크",
                AppSettingsService.DownloadPathIssue.Removable => "이동식",
                AppSettingsService.DownloadPathIssue.Missing => "장치없음",
                AppSettingsService.DownloadPathIssue.NotWritable => "못씀",
                _ => "비어있음",
            };

            try
            {
                DalvavelSettings settings = new AppSettingsService().Load();
                string current = settings.DownloadPath ?? "";
                // Null means the current path is usable, so nothing is changed.
                AppSettingsService.DownloadPathIssue? issue = AppSettingsService.DownloadPathProblem(current);
                if (issue == null) return;
                if (issue == AppSettingsService.DownloadPathIssue.Missing || issue == AppSettingsService.DownloadPathIssue.NotWritable)
                {
                    // 장치가 늦게 붙는 경우가 있어 45초 뒤 다시 봅니다.
                    Thread.Sleep(45000);
                    // After the wait, settings and the problem are read again so the recheck sees
                    // the current saved state.
                    settings = new AppSettingsService().Load();
                    current = settings.DownloadPath ?? "";
                    issue = AppSettingsService.DownloadPathProblem(current);
                    if (issue == null) return;
                }

                string best = "";
                long bestFree = 0;
                try
                {
                    var c = new DriveInfo("C:\\");
                    // C:\DALVAVEL wins whenever C: has at least RoomAskBytes free, even if another
                    // drive has more.
                    if (c.IsReady && c.AvailableFreeSpace >= RoomAskBytes && AppSettingsService.IsUsableDownloadPath("C:\\DALVAVEL"))
                    {
                        best = "C:\\DALVAVEL";
                        bestFree = c.AvailableFreeSpace;
                    }
                }
                catch { }
                // Otherwise the fixed drive with the most free space is picked, skipping
                // cloud-sync volumes and unusable folders.
                if (best.Length == 0)
                {
                    foreach (var d in DriveInfo.GetDrives())
                    {
                        try
                        {
                            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                            string label = d.VolumeLabel + " " + d.DriveFormat;
                            // Volumes whose label or format mentions Google or OneDrive are never
                            // chosen.
                            if (label.IndexOf("Google", StringComparison.OrdinalIgnoreCase) >= 0
                                || label.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            // Only a strictly larger free space wins, so on a tie the earlier
                            // drive stays.
                            if (d.AvailableFreeSpace <= bestFree) continue;
                            string candidate = Path.Combine(d.Name, "DALVAVEL");
                            if (!AppSettingsService.IsUsableDownloadPath(candidate)) continue;
                            best = candidate;
                            bestFree = d.AvailableFreeSpace;
                        }
                        catch { }
                    }
                }

                // Nothing is moved when no target was found or the best one has less than
                // RoomAskBytes. The hold is logged with the success flag set.
                if (best.Length == 0 || bestFree < RoomAskBytes)
                {
                    string why = IssueName(issue);
                    AppendLogSafe($"[받는 자리] 로그인 점검 - {current} 은(는) 쓸 수 없는 자리({why})지만 옮길 곳이 좁아 그대로 둡니다"
                        + (best.Length > 0 ? $" ({best} {Gb(bestFree)})." : "."));
                    string holdAccount = _loginAccount?.Id ?? BranchEventService.BranchId ?? "(로그인전)";
                    new BranchEventService().LogAsync("download_room", holdAccount, "고침보류·" + why,
                        current + " · 옮길 곳 " + (best.Length > 0 ? best + "(" + Gb(bestFree) + ")" : "없음") + " - 좁아서 안 옮김", true, null);
                    return;
                }

                // A failure to create the folder is ignored, and the save still runs.
                try { Directory.CreateDirectory(best); } catch { }
                settings.DownloadPath = best;
                bool saved = new AppSettingsService().Save(settings);
                // Only a Missing device is recorded for later restore. Network, removable,
                // not-writable and empty paths are moved without a record.
                if (saved && issue == AppSettingsService.DownloadPathIssue.Missing)
                    RememberOriginalDownloadPlace(current, best);
                string reason = IssueName(issue);
                AppendLogSafe($"[받는 자리] 로그인 점검 - {current} 은(는) 쓸 수 없는 자리({reason})라 {best} 로 고쳤습니다.");
                string account = _loginAccount?.Id ?? BranchEventService.BranchId ?? "(로그인전)";
                new BranchEventService().LogAsync("download_room", account, "자동고침·" + reason,
                    $"{current} → {best}({Gb(bestFree)})" + (saved ? "" : " · ★저장 실패"), saved, null);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so login continues.
                AppendLogSafe("[받는 자리] 로그인 점검 중 오류(무시): " + ex.Message);
            }
        }

        private void OpenDiskCleanupModal(string reason = "")
        {
            // A non-empty reason replaces the stored one, and an empty reason reuses the previous
            // one.
            if (reason.Length > 0)
                _cleanupReason = reason;
            try
            {
                // The modal is disposed after it closes. AppendLog is passed in so the window
                // writes to the same log.
                using var form = new DiskCleanupForm(AppendLog, _cleanupReason);
                form.ShowDialog(this);
            }
            catch (Exception ex)
            {
                AppendLog("[디스크 정리] 창을 열지 못했습니다: " + ex.Message);
            }
        }

        /// <summary>받을 자리가 좁은데 옮길 디스크가 없을 때 - 정리 창을 권합니다.</summary>
        private void OfferDiskCleanupForRoom(string here, long free)
        {
            // After this prompt, the snooze threshold is set to half of the current free space, at
            // least 1. For example, 6 GB free suppresses repeats until free space drops below 3
            // GB.
            string freeText = (free / 1024d / 1024d / 1024d).ToString("0.0") + "GB";
            // ShowNotice returns true when the user chooses the open-cleanup button.
            bool open = UiStyle.ShowNotice(this, "💽", "지도 받을 자리가 좁습니다",
                $"지금 지도를 컴퓨터 {here} 에 받는데 {freeText} 밖에 안 남았습니다.\n"
                + "지도는 큰 것이 16~30GB 라 받다가 멈출 수 있습니다.\n※ 메모리 카드 문제가 아닙니다 - 카드를 포맷해도 해결되지 않습니다.\n\n옮길 만한 다른 디스크가 없습니다.\n[디스크 정리 열기] 로 임시파일·받아 둔 지도·큰 파일을 비워 주세요.",
                UiStyle.Warning, null, null, null, "디스크 정리 열기", false);
            // 정리 창을 [나중에 하기] 한 뒤 - 여유가 이 값보다 더 줄기 전엔 다시 묻지 않는다.
            _roomSnoozeBelow = Math.Max(1L, free / 2L);
            NoteRoom("좁음·옮길곳없음", here + " " + freeText + " · 정리 창 " + (open ? "엶" : "안 엶"), open);
            if (open)
                OpenDiskCleanupModal("설치직전좁음");
        }

        /// <summary>C: 가 거의 찼고 우리가 비울 것도 없으면 정리 창을 권합니다.</summary>
        private void OfferDiskCleanupIfCFull()
        {
            try
            {
                // No prompt while the updater runs, the window is hidden or minimized, or the
                // stealth start is active.
                if (_updaterRunning || !Visible || WindowState == FormWindowState.Minimized) return;
                if (_stealthStarted) return;
                var c = new DriveInfo("C:\\");
                if (!c.IsReady) return;
                long free = c.AvailableFreeSpace;
                // C: with at least RoomAskBytes free needs no prompt.
                if (free >= RoomAskBytes) return;
                // If auto-free still has 200 MB or more it could clear, only a log entry is
                // written and no window is shown.
                if (AutoFreeCanFree >= 200L * 1024 * 1024)
                {
                    NoteRoom("C좁음·우리가비움",
                        $"C: {free / 1024d / 1024d / 1024d:0.0}GB · 비울 것 {AutoFreeCanFree / 1024d / 1024d / 1024d:0.0}GB 남아 안 부름", false);
                    return;
                }
                string freeText = (free / 1024d / 1024d / 1024d).ToString("0.0") + "GB";
                // Shown only once the app's own freeable maps are below the threshold and C: is
                // still short.
                bool open = UiStyle.ShowNotice(this, "💽", "C: 드라이브가 거의 찼습니다",
                    "C: 에 " + freeText + " 밖에 안 남았습니다.\n맵토리가 받아 둔 지도는 이미 다 비웠는데도 이만큼입니다.\n이대로면 지도 받기뿐 아니라 윈도우·맵토리 업데이트도 멈출 수 있습니다.\n\n[디스크 정리 열기] 로 임시파일·큰 파일을 비워 주세요.\n※ 정리해도 10GB 가 안 넘으면 본사로 전화 주세요 - 원격으로 봐 드립니다.",
                    UiStyle.Warning, null, null, null, "디스크 정리 열기", false);
                NoteRoom("C거의참", "C: " + freeText + " · 정리 창 " + (open ? "엶" : "안 엶"), open);
                // The window opens only if the user accepted the notice.
                if (open)
                    OpenDiskCleanupModal("C거의참");
            }
            catch { }
        }
    }
}
