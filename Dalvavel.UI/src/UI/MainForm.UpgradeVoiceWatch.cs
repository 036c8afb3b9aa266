/*
 * Watches for the start and end of a map upgrade run by an outside updater, and reports each one
 * through the log, an event record and an optional voice clip; the same file also polls urgent
 * notices and checks whether vendor servers can be reached. WatchDownloadStartAsync treats an
 * upgrade as started once the downloaded bytes pass DownloadStartBytes. The end is found in one of
 * three ways: a finish line in an updater log, a done screen found by enumerating windows, or a
 * popup whose visible control IDs match a given set. AnnounceUpgradeStart and AnnounceUpgradeDone
 * share the _upgradeStartAnnounced and _upgradeDoneAnnounced flags, so each one speaks at most
 * once, and completion is refused until start has been announced. Background loops touch the form
 * only through UiPost, BeginInvoke or AppendLogSafe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        // 상용차 업데이터 로그(__DEBUG__.txt)에 onCopyFinish()가 찍히면 완료로 본다
        private async Task WatchCommercialDoneLogAsync(bool tdcv, CancellationToken ct)
        {
            // name is used only in log and announcement text, while sub selects the updater folder
            // under Program Files.
            string name = tdcv ? "타타대우" : "현대 상용차";
            string sub = tdcv
                ? @"Smart Update Partner TDCV\Updater"
                : @"Smart Update Partner\Updater";

            // The 32-bit Program Files folder is tried before the native one, and the first folder
            // that holds the log wins. If neither holds it, log stays empty and the watch ends
            // without announcing anything.
            string log = "";
            foreach (string pf in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     })
            {
                string cand = Path.Combine(pf, sub, "__DEBUG__.txt");
                if (File.Exists(cand)) { log = cand; break; }
            }
            if (log.Length == 0) return;

            long pos;
            // Reading starts at the current end of the log, so lines written earlier, including an
            // old finish line, are never matched.
            try { pos = new FileInfo(log).Length; } catch { return; }
            DateTime startedAt = DateTime.Now;

            try
            {
                // The watch runs for 5400 rounds of 2 seconds, which is up to 3 hours. Cancelling
                // ct ends the delay with OperationCanceledException, which is caught at the
                // bottom.
                for (int i = 0; i < 5400 && !ct.IsCancellationRequested; i++)
                {
                    await Task.Delay(2000, ct).ConfigureAwait(false);
                    // Another path has already announced completion, so this watch stops.
                    if (_upgradeDoneAnnounced) return;

                    long len;
                    // If the size cannot be read, this round is skipped and pos stays where it is.
                    try { len = new FileInfo(log).Length; } catch { continue; }
                    // A shrinking file means the log was recreated, so reading restarts from its
                    // beginning. For example, len 500 after pos 8000 sets pos to 0, and all 500
                    // bytes are read.
                    if (len < pos) pos = 0; // 새로 만들어짐

                    if (len == pos) continue;
                    byte[] chunk;
                    try
                    {
                        // Sharing ReadWrite and Delete lets the updater keep writing to the file,
                        // or replace it, while it is open here.
                        using var fs = new FileStream(log, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite | FileShare.Delete);
                        fs.Seek(pos, SeekOrigin.Begin);
                        // Only the bytes appended since the last read are fetched. The loop copes
                        // with Read returning fewer bytes than asked and stops early if the file
                        // ends sooner, so pos advances only by what was actually read.
                        chunk = new byte[len - pos];
                        int total = 0;
                        while (total < chunk.Length)
                        {
                            int n = fs.Read(chunk, total, chunk.Length - total);
                            if (n <= 0) break;
                            total += n;
                        }
                        pos += total;
                    }
                    catch { continue; }

                    // ASCII decoding is enough because the marker is ASCII; any other bytes become
                    // '?' and cannot create a false match.
                    string seen = Encoding.ASCII.GetString(chunk);
                    // When the marker is absent, the next read starts 32 bytes back. For example,
                    // after reading bytes 1000 to 1199, the next read starts at 1168. Chunks of 32
                    // bytes or fewer are not rewound, so pos always moves forward.
                    if (!seen.Contains("onCopyFinish()", StringComparison.Ordinal))
                    {
                        // 걸치는 줄을 놓치지 않게 살짝 되감아 본다
                        if (chunk.Length > 32) pos -= 32;
                        continue;
                    }
                    // A marker seen within 120 seconds of the watch start is skipped. Because pos
                    // has already moved past that marker, it is never seen again, and only a later
                    // marker can complete the watch.
                    if ((DateTime.Now - startedAt).TotalSeconds < 120) continue;

                    AppendLogSafe($"[안내] {name} 업데이트 완료(업데이터 로그 onCopyFinish)를 확인했습니다.");
                    try
                    {
                        // The form may be closing, so nothing is posted to a form without a
                        // handle.
                        if (IsDisposed || !IsHandleCreated) return;
                        // Start is announced first because AnnounceUpgradeDone refuses to speak
                        // until _upgradeStartAnnounced is set. AnnounceUpgradeStart returns at
                        // once if start was already announced, so it only fills the gap. Passing
                        // fromDoneScreen true lets this log line count as a done screen.
                        UiPost(() =>
                        {
                            // 업데이터는 시작 시점을 남기지 않아, 시작 안내를 놓친 경우 여기서 보정한다
                            AnnounceUpgradeStart($"{name} 완료(시작을 놓쳐 보정)");
                            AnnounceUpgradeDone($"{name} 완료 로그", fromDoneScreen: true);
                        });
                    }
                    catch { }
                    // The watch ends after the first accepted marker, whether or not the post
                    // succeeded.
                    return;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        // 지니 완료 화면: 'UpdateCenter' 창에 1303번 컨트롤이 보이면 완료
        private static DoneState GiniDoneState()
        {
            // sawWindow records that a visible window with the expected title existed at all. This
            // lets the caller tell a run still in progress (NotYet) from an updater that is closed
            // or was never opened (NoWindow).
            bool sawWindow = false, found = false;
            try
            {
                // A callback that returns true continues the enumeration and one that returns
                // false stops it, as with the Win32 callbacks. The outer callback stops as soon as
                // a child match has set found.
                Win.EnumWindows((h, _) =>
                {
                    if (!Win.IsWindowVisible(h)) return true;
                    if (Win.TitleOf(h) != "UpdateCenter") return true;
                    sawWindow = true;
                    Win.EnumChildWindows(h, (c, __) =>
                    {
                        // A child counts only if its control ID is 1303 and the child itself is
                        // visible, so a hidden control with that ID leaves the state at NotYet.
                        if (Win.GetDlgCtrlID(c) != 1303 || !Win.IsWindowVisible(c)) return true;
                        found = true;
                        return false;
                    }, IntPtr.Zero);
                    return !found;
                }, IntPtr.Zero);
            }
            catch { }
            // Exceptions during enumeration are swallowed, so a failure reads as NoWindow or
            // NotYet, never as Done.
            if (found) return DoneState.Done;
            return sawWindow ? DoneState.NotYet : DoneState.NoWindow;
        }

        // 완료 팝업창: 그 프로세스의 보이는 창 가운데 보이는 자식 컨트롤 ID가 wantIds와 꼭 같은 창
        private static bool DonePopupShown(string processName, int[] wantIds)
        {
            // Matching process IDs are collected first. A process that exits or denies access
            // while it is being read is skipped on its own.
            var pids = new HashSet<int>();
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)) pids.Add(p.Id);
                    }
                    catch { }
                }
            }
            catch { }
            // With no running process of that name, no window can match.
            if (pids.Count == 0) return false;

            bool found = false;
            try
            {
                Win.EnumWindows((h, _) =>
                {
                    if (!Win.IsWindowVisible(h)) return true;
                    Win.GetWindowThreadProcessId(h, out int pid);
                    if (!pids.Contains(pid)) return true;
                    var ids = new List<int>();
                    // Visible child control IDs are gathered, and enumeration stops once the list
                    // grows past wantIds.Length + 4. For example, with 3 wanted IDs it stops after
                    // the 8th visible child, and the count check below then rejects the window.
                    Win.EnumChildWindows(h, (c, __) =>
                    {
                        if (Win.IsWindowVisible(c)) ids.Add(Win.GetDlgCtrlID(c));
                        return ids.Count <= wantIds.Length + 4;
                    }, IntPtr.Zero);
                    // The match must be exact but can be in any order: the counts must be equal,
                    // and the two sorted lists must then agree element by element. For example,
                    // want {1,2} matches visible IDs {2,1} but not {1,1} or {1,2,3}.
                    if (ids.Count != wantIds.Length) return true;
                    ids.Sort();
                    // wantIds is cloned before sorting so that the caller's array keeps its order.
                    int[] want = (int[])wantIds.Clone();
                    Array.Sort(want);
                    for (int i = 0; i < want.Length; i++)
                    {
                        if (ids[i] != want[i]) return true;
                    }
                    found = true;
                    return false;
                }, IntPtr.Zero);
            }
            catch { }
            return found;
        }

        // 아이나비 업데이트 완료 화면: '창닫기' + '최신정보보기' 단추가 있고 '중지' 단추가 없다. 진행 중에는 '중지'가 있다
        private static bool InaviDonePageShown()
        {
            // Processes are filtered the same way as in DonePopupShown, but against a fixed
            // process name.
            var pids = new HashSet<int>();
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.ProcessName.Equals("INAVIUpgradeManager", StringComparison.OrdinalIgnoreCase)) pids.Add(p.Id);
                    }
                    catch { }
                }
            }
            catch { }
            if (pids.Count == 0) return false;

            bool found = false;
            try
            {
                Win.EnumWindows((h, _) =>
                {
                    if (!Win.IsWindowVisible(h)) return true;
                    Win.GetWindowThreadProcessId(h, out int pid);
                    // Besides belonging to one of those processes, the top-level window must carry
                    // the expected caption text.
                    if (!pids.Contains(pid) || ControlText(h) != "아이나비 매니저") return true;
                    bool close = false, info = false, stop = false;
                    // Every visible child is scanned (the callback always returns true) so that a
                    // stop button anywhere in the window can rule out completion. The close button
                    // must also have control ID 1046, while the info and stop buttons are matched
                    // by text alone.
                    Win.EnumChildWindows(h, (c, __) =>
                    {
                        if (!Win.IsWindowVisible(c)) return true;
                        string text = ControlText(c);
                        if (Win.GetDlgCtrlID(c) == 1046 && text == "창닫기") close = true;
                        else if (text == "최신정보보기") info = true;
                        else if (text == "중지") stop = true;
                        return true;
                    }, IntPtr.Zero);
                    // Done means the close and info buttons are present and the stop button is
                    // absent.
                    if (close && info && !stop)
                    {
                        found = true;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return found;
        }

        private void EndUpgradeVoiceSession()
        {
            // Cancelling signals the token of _downloadWatchCts. A null source is skipped, and an
            // exception from Cancel, such as on a disposed source, is swallowed.
            try { _downloadWatchCts?.Cancel(); } catch { }
        }

        private void AnnounceUpgradeStart(string how = "")
        {
            // The flag is set in every branch, so any later call returns immediately. The first
            // category checked sets only the flag. The four genuine categories also record the
            // start time but stay silent. All others record the time, log, speak and run
            // CheckProductChoice. An empty how is logged as unknown.
            if (_upgradeStartAnnounced) return;
            if (_upgradeVoiceCategory == Dalvavel.Core.Models.VendorCategory.Inavi)
            {
                // 아이나비는 시작을 목소리로 알리지 않음
                LogUpgradeVoice("아이나비 - 시작 안내 안 함(" + (how.Length > 0 ? how : "미상") + ")", true);
                // No start time is stored here, so Since in a later completion line uses whatever
                // _upgradeVoiceStartAt held before.
                _upgradeStartAnnounced = true;
                return;
            }
            if (_upgradeVoiceCategory == Dalvavel.Core.Models.VendorCategory.GenuineHyundai
                || _upgradeVoiceCategory == Dalvavel.Core.Models.VendorCategory.GenuineKia
                || _upgradeVoiceCategory == Dalvavel.Core.Models.VendorCategory.GenuineGenesis
                || _upgradeVoiceCategory == Dalvavel.Core.Models.VendorCategory.GenuineMulti)
            {
                // 순정은 시각만 기록하고 시작 안내는 하지 않음
                LogUpgradeVoice("순정 - 시작 안내 안 함(" + (how.Length > 0 ? how : "미상") + ") · 실행 후 " + Since(_upgradeVoiceSessionAt), true);
                _upgradeStartAnnounced = true;
                _upgradeVoiceStartAt = DateTime.Now;
                return;
            }
            _upgradeStartAnnounced = true;
            _upgradeVoiceStartAt = DateTime.Now;
            LogUpgradeVoice("시작(" + (how.Length > 0 ? how : "미상") + ") · 실행 후 " + Since(_upgradeVoiceSessionAt), true);
            // The key selects a built-in clip set, and the text goes to the on-screen log.
            SpeakUpgrade("upgrade_start", "업그레이드가 시작되었습니다.");
            CheckProductChoice("시작", true);
        }

        private void AnnounceUpgradeDone(string why = "", bool fromDoneScreen = false)
        {
            // Only a caller that saw a done screen can complete the upgrade; every other signal is
            // logged and dropped. For categories listed by VendorHasDoneScreen, such a signal is
            // logged as not ok. Once start has been announced, it is also passed to
            // NoteCutDownload while _upgradeDoneAnnounced stays false.
            if (_upgradeDoneAnnounced) return;
            if (!fromDoneScreen)
            {
                if (!VendorHasDoneScreen(_upgradeVoiceCategory))
                {
                    if (!_upgradeStartAnnounced)
                    {
                        // _startWatchWhy holds the last state of the download watcher, so the
                        // record explains why start was never detected.
                        LogUpgradeVoice("완료 신호(" + (why.Length > 0 ? why : "미상") + ")가 왔으나 시작 안내 전 - 말하지 않음 · " + _startWatchWhy, ok: false);
                        return;
                    }
                    LogUpgradeVoice("완료 신호(" + (why.Length > 0 ? why : "미상") + ") - 이 제조사는 완료 화면이 없어 말하지 않음", true);
                    return;
                }
                LogUpgradeVoice("완료 신호(" + (why.Length > 0 ? why : "미상") + ")가 왔으나 완료 화면이 아님 - 말하지 않음", ok: false);
                if (_upgradeStartAnnounced) NoteCutDownload(why);
                return;
            }
            if (!_upgradeStartAnnounced)
            {
                LogUpgradeVoice("완료 신호(" + (why.Length > 0 ? why : "미상") + ")가 왔으나 시작 안내 전 - 말하지 않음 · " + _startWatchWhy, ok: false);
                return;
            }
            // The flag is set before anything else, so the log watcher and any later calls stop
            // announcing.
            _upgradeDoneAnnounced = true;
            ShowInstallDoneToast(_upgradeVoiceCategory);
            if (_upgradeVoiceCategory == Dalvavel.Core.Models.VendorCategory.FineDrive)
                CloseFineHomepageAfterExit(_sessionModel ?? ""); // 파인드라이브는 끝난 뒤 홈페이지 창을 닫음
            // Once completion is accepted, the session's download watch token is cancelled.
            EndUpgradeVoiceSession();
            LogUpgradeVoice("완료(" + (why.Length > 0 ? why : "미상") + ") · 시작 후 " + Since(_upgradeVoiceStartAt), true);
            // The reason, when given, is appended in parentheses to the logged text only.
            SpeakUpgrade("upgrade_done", "업그레이드가 끝났습니다." + (why.Length > 0 ? " (" + why + ")" : ""));
        }

        // 경과시간 표기용
        private static string Since(DateTime from)
        {
            // DateTime.MinValue marks a time that was never set. A time in the future, for example
            // after a clock change, also gives the unknown text.
            if (from == DateTime.MinValue) return "시각 모름";
            TimeSpan span = DateTime.Now - from;
            if (span.TotalSeconds < 0) return "시각 모름";
            // Minutes are truncated. For example, 125.7 seconds gives 2 minutes 5 seconds, and 45
            // seconds gives seconds only.
            int minutes = (int)span.TotalMinutes;
            if (minutes <= 0) return $"{span.Seconds}초";
            return $"{minutes}분 {span.Seconds}초";
        }

        // 완료 화면으로 끝을 확인하는 제조사: 지니·아틀란·파인드라이브
        private static bool VendorHasDoneScreen(Dalvavel.Core.Models.VendorCategory c)
        {
            // For these three categories, AnnounceUpgradeDone treats a signal from anything other
            // than a done screen as a possibly cut download.
            return c == Dalvavel.Core.Models.VendorCategory.GiniMappy
                || c == Dalvavel.Core.Models.VendorCategory.Atlan
                || c == Dalvavel.Core.Models.VendorCategory.FineDrive;
        }

        private void LogUpgradeVoice(string detail, bool ok)
        {
            try
            {
                // Nothing is recorded before login, because the record needs the account ID.
                if (_loginAccount == null) return;
                string target;
                // A commercial session name, when set, takes the place of the category label.
                if (_sessionCommercialName.Length > 0)
                {
                    target = _sessionCommercialName;
                }
                else
                {
                    switch (_upgradeVoiceCategory)
                    {
                        case Dalvavel.Core.Models.VendorCategory.GiniMappy: target = "지니"; break;
                        case Dalvavel.Core.Models.VendorCategory.Atlan: target = "아틀란"; break;
                        case Dalvavel.Core.Models.VendorCategory.FineDrive: target = "파인드라이브"; break;
                        case Dalvavel.Core.Models.VendorCategory.Inavi: target = "아이나비"; break;
                        case Dalvavel.Core.Models.VendorCategory.GenuineHyundai: target = "현대(순정)"; break;
                        case Dalvavel.Core.Models.VendorCategory.GenuineKia: target = "기아(순정)"; break;
                        case Dalvavel.Core.Models.VendorCategory.GenuineGenesis: target = "제네시스(순정)"; break;
                        case Dalvavel.Core.Models.VendorCategory.GenuineMulti: target = "현대기아(순정)"; break;
                        default: target = _upgradeVoiceCategory.ToString(); break;
                    }
                }
                bool voiceOn = true;
                // If the settings cannot be read, voice is assumed to be on. When voice is off,
                // the detail notes it, which explains a silent run in the record.
                try { voiceOn = new AppSettingsService().Load().GreetingVoice; } catch { }
                string text = voiceOn ? detail : detail + " · 매장이 음성 꺼둠";
                // A null volume description adds nothing to the text.
                string volume = Dalvavel.UI.Services.SystemVolumeReader.Describe();
                if (volume != null) text = text + " · " + volume;
                // The task from LogAsync is neither awaited nor inspected here.
                new Dalvavel.Core.Services.BranchEventService().LogAsync("upgrade_voice",
                    _loginAccount.Id, target, text, ok);
            }
            catch (Exception) { }
        }

        private void SpeakUpgrade(string baseName, string logText)
        {
            try
            {
                // The log line and playback both run on the UI thread. The voice setting is
                // re-read on every call, and the voice service is created on first use and then
                // reused.
                UiPost(() =>
                {
                    AppendLog("[안내] " + logText);
                    try
                    {
                        if (!new AppSettingsService().Load().GreetingVoice) return;
                        if (_voice == null) _voice = new Dalvavel.UI.Services.VoiceService();
                        _voice.PlayBuiltInRandom(baseName);
                    }
                    catch (Exception) { }
                });
            }
            catch (Exception) { }
        }

        // 다운로드 폴더에 받은 파일이 문턱(DownloadStartBytes)을 넘으면 업그레이드 시작으로 본다
        private async Task WatchDownloadStartAsync(Dalvavel.Core.Models.VendorCategory category, CancellationToken ct)
        {
            // _startWatchWhy is updated at each stage, so its last value shows how far the watch
            // got for a later refused completion.
            try
            {
                string dir;
                try { dir = new AppSettingsService().Load().GetEffectiveDownloadPath(category); }
                catch
                {
                    _startWatchWhy = "감시 못 검(설정 읽기 실패)";
                    return;
                }
                if (string.IsNullOrWhiteSpace(dir))
                {
                    _startWatchWhy = "감시 못 검(다운로드 경로 비어 있음)";
                    return;
                }

                // Up to 24 waits of 5 seconds give the folder 2 minutes to appear.
                for (int i = 0; i < 24 && !Directory.Exists(dir); i++)
                    await Task.Delay(5000, ct).ConfigureAwait(false);
                if (!Directory.Exists(dir))
                {
                    _startWatchWhy = "감시 못 검(폴더가 2분 안에 안 생김)";
                    return;
                }

                try
                {
                    string root = Path.GetPathRoot(dir) ?? "";
                    // If the drive type check throws, the error is ignored and the watch
                    // continues.
                    if (root.Length > 0 && new DriveInfo(root).DriveType == DriveType.Removable)
                    {
                        AppendLog("[업그레이드 안내] 다운로드 경로가 이동식이라 파일 감시를 걸지 않습니다 (카드 포맷을 막지 않기 위해서).");
                        _startWatchWhy = "감시 못 검(다운로드 경로가 이동식: " + root + ")";
                        return;
                    }
                }
                catch { }

                // A long path keeps its last 59 characters after an ellipsis, for 60 characters in
                // all.
                string shortDir = dir.Length <= 60 ? dir : "…" + dir.Substring(dir.Length - 59);
                // best holds the largest total seen so far and is used only to refresh the reason
                // text when the total grows.
                long best = 0;
                _startWatchWhy = "감시 걸었으나 받은 것이 문턱 미만(" + shortDir + " · 아무 파일도 안 생김)";
                // Watcher events arrive on other threads, so touched is locked both here and where
                // the loop copies it. Case-insensitive keys keep one entry per path.
                var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                FileSystemEventHandler onTouched = (s, e) =>
                {
                    // Video files are excluded so that videos written into the same folder do not
                    // count toward the threshold.
                    if (IsBlackboxVideo(e.FullPath)) return;
                    lock (touched) touched.Add(e.FullPath);
                };

                // Subfolders are watched, and the 64 KB buffer lowers the chance of losing events
                // in bursts. Only Created and Changed are handled, so files deleted later stay in
                // touched and count as zero.
                using var fsw = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                };
                fsw.Created += onTouched;
                fsw.Changed += onTouched;
                fsw.EnableRaisingEvents = true;

                // The loop runs 2160 rounds of 5 seconds, which is up to 3 hours, and stops early
                // once any path has announced start.
                for (int i = 0; i < 2160 && !ct.IsCancellationRequested; i++)
                {
                    await Task.Delay(5000, ct).ConfigureAwait(false);
                    if (_upgradeStartAnnounced) return;

                    string[] files;
                    lock (touched)
                    {
                        // A snapshot is taken under the lock so that the file sizes can be read
                        // without holding up the watcher.
                        files = new string[touched.Count];
                        touched.CopyTo(files);
                    }
                    if (files.Length == 0) continue;

                    // Current sizes are summed across all touched files, so the total can drop if
                    // files shrink or are deleted. Summing stops as soon as the threshold is
                    // reached.
                    long total = 0;
                    foreach (string f in files)
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            if (fi.Exists) total += fi.Length;
                        }
                        catch { }
                        if (total >= DownloadStartBytes) break;
                    }
                    if (total > best)
                    {
                        best = total;
                        // The reason shows the file count and the largest total in megabytes with
                        // at most one decimal. For example, 52428800 bytes shows as 50MB.
                        _startWatchWhy = $"감시 걸었으나 받은 것이 문턱 미만({shortDir} · 파일 {files.Length}개 · 최대 {best / 1024d / 1024d:0.#}MB)";
                    }
                    if (total >= DownloadStartBytes)
                    {
                        AppendLogSafe("[다운로드] 지도를 내려받고 있습니다 (" + dir + ").");
                        // AnnounceUpgradeStart sets the flag that also ends this loop.
                        AnnounceUpgradeStart("다운로드 시작");
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// A path is excluded if it contains the folder name or has one of the listed video
        /// extensions, compared without regard to case. If the check throws, the file counts as not
        /// video.
        /// </summary>
        private static bool IsBlackboxVideo(string path)
        {
            try
            {
                if (path.Contains("블랙박스영상", StringComparison.Ordinal)) return true;
                string ext = Path.GetExtension(path);
                return ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".avi", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".mov", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".ts", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".nx3", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private void AppendLogSafe(string text)
        {
            try
            {
                // Can be called from any thread. Nothing is posted once the form is disposed or
                // has no handle, and errors are swallowed.
                if (IsDisposed || !IsHandleCreated) return;
                UiPost(() => AppendLog(text));
            }
            catch { }
        }

        // 긴급공지는 3분 안에 떠야 해서 가게공지와 별도로 폴링
        private void StartUrgentNoticeWatch()
        {
            // Only one timer is ever created, so later calls do nothing. A Windows Forms timer
            // ticks on the UI thread, so each check starts there.
            if (_urgentTimer != null) return;
            _urgentTimer = new System.Windows.Forms.Timer { Interval = 180000 };
            _urgentTimer.Tick += async (s, e) => await CheckUrgentNoticeAsync();
            _urgentTimer.Start();
        }

        private async Task CheckUrgentNoticeAsync()
        {
            try
            {
                // Without a login the branch ID is empty. Notices are still fetched, but
                // MarkReadAsync is skipped.
                string branchId = _loginAccount?.Id ?? "";
                var svc = new Dalvavel.Core.Services.BroadcastNoticeService("");
                foreach (var n in await svc.GetActiveForBranchAsync(branchId))
                {
                    // At most one notice is shown per check, because every path that shows one
                    // ends in break. A notice already in _urgentShown is passed over to reach the
                    // next one.
                    if (!n.Urgent || _urgentShown.Contains(n.Idx)) continue;
                    if (_broadcastShown.Contains(n.Idx))
                    {
                        // 가게공지로 이미 띄운 긴급공지는 다시 띄우지 않음
                        _urgentShown.Add(n.Idx);
                        continue;
                    }
                    // While any of these conditions holds, the notice is held back and not marked
                    // as shown, so the next tick tries it again. The conditions are: card
                    // detection is running or ended less than 10 seconds ago, an install is
                    // running, the app is closing for a new version, or a modal or card window is
                    // open.
                    if (_closingForNewVersion || _cardDetectBusy || _installFlowBusy || (DateTime.Now - _cardDetectEndedAt).TotalSeconds < 10 || AnyModalDialogOpen() || CardWindowOpen())
                    {
                        // 메모리·설치 작업 중(모달 창 포함)에는 다음 확인 때 띄움
                        AppendLog("[긴급공지] 지금은 메모리·설치 작업 중이라 다음 확인 때 띄웁니다 - " + n.Title);
                        break;
                    }
                    // The notice is marked in both sets before it is displayed, so neither watch
                    // shows it again, even if the display fails.
                    _urgentShown.Add(n.Idx);
                    _broadcastShown.Add(n.Idx);
                    AppendLog("[긴급공지] " + n.Title);
                    // An explicit link wins; otherwise a link is extracted from the body.
                    string link = NormalizeLink(n.Link.Length > 0 ? n.Link : Core.Services.AdminBranchService.ExtractLink(n.Body));
                    try { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; } catch { }
                    try { Activate(); } catch { }
                    // If the image cannot be fetched, nothing is displayed, but the notice is
                    // still marked shown and read.
                    if (n.HasImage)
                    {
                        var png = await GetBroadcastImageAsync(svc, n.Idx);
                        if (png != null)
                        {
                            Dalvavel.UI.Forms.ImageNoticeForm.Show(this, n.Title, png, link);
                        }
                    }
                    else
                    {
                        Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "🚨", n.Title,
                            n.Body + _noticeContactTail, Dalvavel.UI.Forms.UiStyle.Danger,
                            link: link, linkLabel: "여기를 눌러 보세요");
                    }
                    // The read receipt carries the current version text.
                    if (branchId.Length > 0) await svc.MarkReadAsync(n.Idx, branchId, CurrentVersionText());
                    break;
                }
            }
            catch (Exception) { }
        }

        // 제조사 서버 상태 - 응답시간 표시 + 3회 이상 못 붙으면 기록
        private void ProbeVendorsIfDue()
        {
            // Probes run only while the idle board is visible, at most once a minute, and never
            // overlapping. Interlocked.Exchange returns the old flag, so a second caller sees 1
            // and leaves, and the finally block resets it.
            var board = _idleBoard;
            if (board == null || board.IsDisposed || !board.Visible) return;
            if (DateTime.Now - _vendorProbeAt < TimeSpan.FromMinutes(1)) return;
            if (Interlocked.Exchange(ref _vendorProbeBusy, 1) == 1) return;
            // The probe time is stored before the run, so even a failed run waits a full minute
            // before the next one.
            _vendorProbeAt = DateTime.Now;
            Task.Run(async () =>
            {
                try
                {
                    Dalvavel.UI.Forms.IdleBoard.VendorStat[] results;
                    try
                    {
                        results = await Task.WhenAll(VendorServers.Select(async v =>
                        {
                            // 서버 하나라도 못 붙으면 -1
                            var msAll = await Task.WhenAll(v.ports.Select(t => TcpMsAsync(t.host, t.port)));
                            int[] ms = msAll;
                            string bad = string.Join(",", v.ports.Where((t, i) => ms[i] < 0)
                                .Select(t => t.port == 80 || t.port == 443 ? t.host.Split('.')[0] : t.port.ToString()));
                            return new Dalvavel.UI.Forms.IdleBoard.VendorStat(v.name, ms.Any(m => m < 0) ? -1 : ms.Max(), bad, -1);
                        }));
                        // BeginInvoke does not wait, so the busy flag may be cleared before the
                        // board shows the results.
                        BeginInvoke(new Action(() =>
                        {
                            if (board.IsDisposed) return;
                            // 받기 속도는 오늘 잰 값만 붙임
                            var today = DateTime.Today;
                            board.Vendors = results.Select(r =>
                            {
                                // A stored download speed is attached only if its date (Item2) is
                                // today.
                                if (_vendorDlToday.TryGetValue(r.Name, out var dl) && dl.Item2.Date == today)
                                    return r with { DlMBps = dl.Item1 };
                                return r;
                            }).ToList();
                            // Outage counting runs on the UI thread right after the board is
                            // updated.
                            NoteVendorOutage(results);
                        }));
                    }
                    catch { return; }
                }
                finally { Interlocked.Exchange(ref _vendorProbeBusy, 0); }
            });
        }

        // TCP 응답시간(ms) - 끝까지 기다려 쌓는 대기를 막으려고 3초 제한.
        private static async Task<int> TcpMsAsync(string host, int port)
        {
            try
            {
                // The measured time covers the host lookup and the TCP connect, up to 3 seconds.
                var sw = Stopwatch.StartNew();
                using var c = new TcpClient();
                var connect = c.ConnectAsync(host, port);
                // The exception of a connect that faults after the timeout is observed here, so it
                // does not surface as an unobserved task exception.
                _ = connect.ContinueWith(x => { _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                var done = await Task.WhenAny(connect, Task.Delay(3000));
                // -1 covers a timeout, a connect that completed without connecting, and any
                // exception.
                if (done != connect || !c.Connected) return -1;
                return (int)sw.ElapsedMilliseconds;
            }
            catch { return -1; }
        }

        // 3분(3사이클) 넘게 이어져 못 붙는 서버만 기록함.
        private void NoteVendorOutage(IEnumerable<Dalvavel.UI.Forms.IdleBoard.VendorStat> results)
        {
            // Logged names are cleared on the first call of each new day, so an outage that is
            // still going on is logged again once a day.
            if (_vendorOutageDay != DateTime.Today) { _vendorOutageDay = DateTime.Today; _vendorOutageLogged.Clear(); }
            foreach (var r in results)
            {
                // A success ends a vendor's failure run, and each failure adds one to it. For
                // example, fail, fail, ok, fail leaves a run of 1.
                if (r.Ms >= 0) _vendorFailRun.Remove(r.Name);
                else _vendorFailRun[r.Name] = _vendorFailRun.GetValueOrDefault(r.Name) + 1;
            }
            // A run is recorded once it reaches 3, which is about 3 minutes at the 1-minute probe
            // spacing. HashSet.Add allows only one record per vendor per day.
            foreach (var r in results.Where(r => r.Ms < 0 && _vendorFailRun.GetValueOrDefault(r.Name) >= 3))
            {
                if (_vendorOutageLogged.Add(r.Name))
                {
                    AppendLog($"[상황판] {r.Name} 서버에 못 붙습니다 ({r.Bad}).");
                    new Dalvavel.Core.Services.BranchEventService().LogAsync("net_speed",
                        _loginAccount?.Id ?? "(로그인전)", "제조사 서버 못 붙음 · " + r.Name,
                        "못 붙은 곳 " + r.Bad + " · 3초 제한 TCP · 1분 간격 3번 내리",
                        false);
                }
            }
        }

        // 제조사 응답시간 한 줄 요약
        private string VendorSummary()
        {
            var b = _idleBoard;
            // Returns an empty string when there is no board or no results. A failed vendor shows
            // X followed by its failed ports, for example "A 120ms B X(443)".
            if (b == null || b.IsDisposed || b.Vendors.Count == 0) return "";
            return " · 제조사 " + string.Join(" ", b.Vendors.Select(v =>
                v.Name + " " + (v.Ms >= 0 ? v.Ms + "ms" : "X(" + v.Bad + ")")));
        }
    }
}
