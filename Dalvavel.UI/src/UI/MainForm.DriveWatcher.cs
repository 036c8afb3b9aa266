/*
 * Shows branch-wide broadcast notices and watches removable memory cards for the main window.
 * Notices are fetched for a branch and held back while the app is busy. Once-per-day notices are
 * filtered by a registry date stamp, and each shown notice is marked read on the server. Card
 * changes come in two ways: WM_DEVICECHANGE volume messages in WndProc, and a 2-second poll that
 * probes removable letters off the UI thread and applies the result back on it. Both paths share
 * _knownRemovables and SlowMediaGuard's suspect set, send new letters to HandleCardInsertedAsync
 * and clean up removed ones. StartDriveWatcher must run before the poll and the slow-media events
 * have any effect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Microsoft.Win32;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Walks the branch's active notices in order. As soon as the app is busy, the whole pass
        /// stops and _broadcastDeferred is set, so the remaining notices wait for a later pass.
        /// Notices already shown in this session are only marked read again. An empty branchId
        /// skips every server read mark, and any exception ends the pass without a message.
        /// </summary>
        private async Task ShowBroadcastNoticesAsync(string branchId)
        {
            try
            {
                var svc = new BroadcastNoticeService();
                var list = await svc.GetActiveForBranchAsync(branchId);
                if (list.Count == 0) return;
                foreach (var n in list)
                {
                    // Busy means the global busy flag is set, CanInterruptNow refuses, or a drive
                    // install window exists and has not been disposed.
                    bool busyNow = IsGlobalBusy || !CanInterruptNow(out _)
                        || (_driveInstallForm is { IsDisposed: false });
                    if (busyNow)
                    {
                        _broadcastDeferred = true;
                        AppendLog("[전체공지] 지금은 작업 중이라 미룹니다 - 한가해지면 보여 드립니다.");
                        // Returns instead of continuing, so every later notice in the list is also
                        // held back, not just this one.
                        return;
                    }
                    if (_broadcastShown.Contains(n.Idx))
                    {
                        if (branchId.Length > 0) await svc.MarkReadAsync(n.Idx, branchId, CurrentVersionText());
                        continue;
                    }
                    if (!ShouldShowBroadcast(n)) continue;
                    // Prefers the notice's own Link and falls back to a link found in the body.
                    // NormalizeLink can turn this into null, which leaves the notice with no link
                    // target.
                    string okLink = NormalizeLink(n.Link.Length > 0 ? n.Link
                                                  : AdminBranchService.ExtractLink(n.Body));
                    if (n.HasImage)
                    {
                        var img = await GetBroadcastImageAsync(svc, n.Idx);
                        // A missing image skips the notice without recording it as shown or read,
                        // so a later pass tries it again.
                        if (img == null) continue;
                        AppendLog("[전체공지] " + n.Title);
                        ImageNoticeForm.Show(this, n.Title, img, okLink);
                    }
                    else
                    {
                        AppendLog("[전체공지] " + n.Title);
                        UiStyle.ShowNotice(this, "📣", n.Title, n.Body + this._noticeContactTail,
                                           UiStyle.Accent, null, okLink, "여기를 눌러 보세요");
                    }
                    // Bookkeeping after display: the in-session set, clearing the deferral, the
                    // daily registry stamp, then the server read mark.
                    _broadcastShown.Add(n.Idx);
                    _broadcastDeferred = false;
                    StampBroadcastShown(n);
                    if (branchId.Length > 0)
                        await svc.MarkReadAsync(n.Idx, branchId, CurrentVersionText());
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only OncePerDay notices are gated. The value named "N" plus Idx under
        /// BroadcastRegistryPath holds the last day the notice was shown, as yyyy-MM-dd, and the
        /// notice shows unless that equals today. Example: notice 12 stamped today gives N12 equal
        /// to today, so it returns false. A missing key or a registry error lets the notice show.
        /// </summary>
        private static bool ShouldShowBroadcast(BroadcastNoticeService.Live n)
        {
            if (!n.OncePerDay) return true;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(BroadcastRegistryPath);
                var v = key?.GetValue("N" + n.Idx) as string;
                return v != DateTime.Today.ToString("yyyy-MM-dd");
            }
            catch { return true; }
        }

        /// <summary>
        /// Writes the stamp that ShouldShowBroadcast compares. CreateSubKey makes the key if it is
        /// absent. Write failures are ignored, so the notice may appear again the same day.
        /// </summary>
        private static void StampBroadcastShown(BroadcastNoticeService.Live n)
        {
            if (!n.OncePerDay) return;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(BroadcastRegistryPath);
                key?.SetValue("N" + n.Idx, DateTime.Today.ToString("yyyy-MM-dd"));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Looks for a cached copy at BroadcastCacheDir/&lt;idx&gt;.img first. An unreadable or
        /// zero-length cache file falls through to a download. A null or empty download returns
        /// null. A failed cache write still returns the downloaded bytes.
        /// </summary>
        private static async Task<byte[]?> GetBroadcastImageAsync(BroadcastNoticeService svc, int idx)
        {
            string path = System.IO.Path.Combine(BroadcastCacheDir, idx + ".img");
            try
            {
                if (System.IO.File.Exists(path))
                {
                    var cached0 = await System.IO.File.ReadAllBytesAsync(path);
                    if (cached0.Length > 0) return cached0;
                }
            }
            catch (Exception) { }
            byte[]? bytes = await svc.GetImageAsync(idx);
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                System.IO.Directory.CreateDirectory(BroadcastCacheDir);
                await System.IO.File.WriteAllBytesAsync(path, bytes);
            }
            catch (Exception) { }
            return bytes;
        }

        private static string? NormalizeLink(string? link)
        {
            string l = (link ?? "").Trim();
            if (l.Length == 0) return null;
            if (l.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || l.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return l;
            if (!l.Contains('.')) return null;
            return "http://" + l;
        }

        #region 이동식 드라이브 감시 (DBT_DEVICEARRIVAL / REMOVECOMPLETE)

        /// <summary>
        /// Stale only when the busy flag is set, a start time was recorded, and that start is at
        /// least 10 minutes old. A start time of DateTime.MinValue counts as unknown and is never
        /// stale.
        /// </summary>
        private bool CardDetectBusyLooksStale =>
            _cardDetectBusy && _cardDetectBusySince != DateTime.MinValue
            && (DateTime.Now - _cardDetectBusySince).TotalMinutes >= 10;

        /// <summary>
        /// The combo text turns red only while a DriveInfoModel is selected. The wrapper registered
        /// for the combo in _inputWrappers is repainted as well, so its drawing follows the colour
        /// change.
        /// </summary>
        private void UpdateTargetDriveHighlight()
        {
            bool hot = cmbDrives.SelectedItem is DriveInfoModel;
            _targetDriveHot = hot;
            cmbDrives.ForeColor = hot ? Color.FromArgb(210, 30, 30) : Color.FromArgb(40, 45, 55);
            cmbDrives.Invalidate();
            if (_inputWrappers.TryGetValue(cmbDrives, out var wr)) wr.Invalidate();
        }

        /// <summary>
        /// DriveService and SlowMediaGuard raise their events outside this form, so every handler
        /// goes through UiPost before it touches controls or shared sets.
        /// </summary>
        private void StartDriveWatcher()
        {
            DriveService.LateArrived += m =>
                UiPost(() => InsertLateDrive(m));

            SlowMediaGuard.Recheck += (letter, sec) =>
                UiPost(() =>
                {
                    AppendLog($"[메모리 인식] {letter}: 처음엔 파일 시스템이 안 보였는데 다시 보니 붙어 있습니다 - 그대로 진행합니다.");
                    _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", $"{letter}:",
                        $"파일시스템 늦게 붙음 - 두 번째에 통과 ({sec:0.0}초)");
                });

            // A suspect letter is locked until it is pulled out: it is added to _knownRemovables
            // so later polls do not treat it as a fresh insertion, and the drive list is
            // refreshed. A slow but usable letter only gets a log line and a status text.
            SlowMediaGuard.Marked += (letter, sec, where) =>
                UiPost(() =>
                {
                    bool suspect = SlowMediaGuard.IsSuspect(letter);
                    if (suspect)
                    {
                        AppendLog($"[메모리 못 읽음] {letter}: {where} 가 {sec:0}초를 넘겨 이 메모리는 뺄 때까지 건드리지 않습니다 - "
                                  + "메모리 불량이거나 리더기 접촉 문제입니다. 포맷은 [SD카드 수동 포맷] 에서 그대로 됩니다 "
                                  + "(업데이트에 쓰려면 빼었다 꽂거나 [드라이브 새로고침]).");
                        _knownRemovables.Add(letter);
                        RefreshDrives();
                    }
                    else
                    {
                        AppendLog($"[메모리 느림] {letter}: {where} 가 {sec:0}초 걸립니다 - "
                                  + "그대로 쓰실 수 있고 막지 않았습니다. 자꾸 느리면 리더기나 메모리를 바꿔 보세요.");
                        // The status text depends on whether the slow step was a listing step,
                        // which is found by looking for the list word in where.
                        try { lblStatus.Text = where.IndexOf("목록", StringComparison.Ordinal) >= 0
                            ? $"{letter}: 읽는 데 {sec:0.0}초가 걸립니다 - 뒤에서 계속 읽는 중이고 다 읽히면 목록에 저절로 뜹니다."
                            : $"{letter}: 메모리가 느려 읽는 데 {sec:0}초 걸렸습니다 - 그대로 쓰실 수 있습니다."; }
                        catch { }
                    }
                    try { if (suspect) CardLockNoticeForm.Show(this, letter, false, where); }
                    catch { }
                    // For a slow listing step, the blocked-list handler is started without being
                    // awaited.
                    if (where.IndexOf("목록", StringComparison.Ordinal) >= 0) HandleDriveListBlockedAsync($"{where} {sec:0.0}초 초과", letter);
                    string sn = "";
                    try
                    {
                        // Reads the volume serial off the UI thread with a 1.5-second limit. On
                        // timeout the task keeps running, its fault is observed by the
                        // continuation, and sn stays empty.
                        var t = Task.Run(() => CardBackupService.ReadVolumeSerial($"{letter}:" + System.IO.Path.DirectorySeparatorChar));
                        if (t.Wait(1500)) sn = t.Result ?? "";
                        else t.ContinueWith(x => { _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                    catch { }
                    _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", $"{letter}:",
                        (suspect ? "불량 의심" : "느림 알림") + $" · {where} {sec:0}초 초과" +
                        (sn.Length > 0 ? " · 카드번호 " + sn : ""), false);
                    // Keeps the serial, or an empty string when it is unknown, keyed by drive
                    // letter.
                    _flaggedSerials[letter] = sn;
                });

            // A WinForms timer ticks on the UI thread every 2 seconds. Each tick starts a probe
            // and a media health check.
            _drivePollTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _drivePollTimer.Tick += (_, _) => { PollRemovableDrives(); CheckRemovableMediaHealthAsync(); };
            _drivePollTimer.Start();

            cmbDrives.SelectedIndexChanged += (_, _) => UpdateTargetDriveHighlight();

            try { InitCardSpeedPill(); } catch { }

            // The poll timer is stopped and disposed when the form closes, so no tick runs against
            // closed controls.
            FormClosed += (_, _) =>
            {
                _drivePollTimer.Stop();
                _drivePollTimer.Dispose();
            };
        }

        /// <summary>
        /// _drivePollRunning prevents overlapping probes when a probe takes longer than the
        /// 2-second tick. The flag is cleared only on the UI thread, after the result has been
        /// applied. Phantom cleanup is allowed only while no real work and no card detection are
        /// running. A failed probe is applied as an empty ProbeResult.
        /// </summary>
        private void PollRemovableDrives()
        {
            if (_drivePollRunning) return;
            _drivePollRunning = true;
            bool phantomOk = !IsBusyForReal && !_cardDetectBusy;
            _ = Task.Run(() => SlowMediaGuard.ProbeRemovableLetters(8000, null, phantomOk))
                .ContinueWith(t =>
                {
                    var res = t.IsCompletedSuccessfully ? t.Result : new SlowMediaGuard.ProbeResult();
                    UiPost(() =>
                    {
                        _drivePollRunning = false;
                        ApplyRemovablePoll(res);
                    });
                });
        }

        /// <summary>
        /// res.Ready holds the letters that answered as ready, res.Slow the letters that were too
        /// slow, and res.Phantom the letters Windows still lists after the card was pulled.
        /// </summary>
        private void ApplyRemovablePoll(SlowMediaGuard.ProbeResult res)
        {
            var noWin = res.Ready;
            try
            {
                bool busy = IsBusyForReal || _cardDetectBusy;

                var slowNow = new HashSet<char>();
                foreach (var (letter, sec) in res.Slow)
                {
                    slowNow.Add(letter);
                    // While the app is busy, slowness does not count and the letter's counter is
                    // reset.
                    if (busy) { _slowPolls.Remove(letter); continue; }
                    // A letter must be slow on 3 consecutive polls before it is marked. Example:
                    // slow on polls 1, 2 and 3 gives counts 1, 2 and 3, so Mark runs on the third
                    // poll and the counter is removed.
                    _slowPolls[letter] = _slowPolls.TryGetValue(letter, out var c) ? c + 1 : 1;
                    if (_slowPolls[letter] < 3) continue;
                    _slowPolls.Remove(letter);
                    SlowMediaGuard.Mark(letter, sec, "드라이브 살피기(IsReady) 연속 3회");
                }
                // Letters that were not slow on this poll lose their count, which keeps the 3
                // polls consecutive.
                foreach (var k in _slowPolls.Keys.ToList())
                    if (!slowNow.Contains(k)) _slowPolls.Remove(k);

                foreach (var pa in res.Phantom)
                {
                    char pl = pa.Item1;
                    int pr = pa.Item2;
                    // HashSet.Add returns false for a letter already reported, so each phantom is
                    // logged once until the letter shows up ready again.
                    if (_phantomTold.Add(pl))
                    {
                        AppendLog($"[드라이브 제거] {pl}: 메모리를 뺐는데 리더기가 윈도우에 알리지 않아 "
                                  + (pr == 0
                                     ? "윈도우 쪽 기억을 지웠습니다(순정·아이나비 업데이터도 이 드라이브를 더 안 봅니다)."
                                     : $"빠진 것으로만 봅니다(윈도우 쪽 지우기 실패 {pr})."));
                        _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)",
                            $"{pl}:", "뺐는데 윈도우가 있음으로 붙듦 - " + (pr == 0 ? "볼륨 내림" : $"볼륨 내리기 실패 {pr}"),
                            ok: pr == 0);
                    }
                }
                foreach (char kk in noWin) _phantomTold.Remove(kk);

                // The first poll only seeds the known set, so cards already inserted at startup
                // are not handled as insertions.
                if (!_drivePollSeeded)
                {
                    _drivePollSeeded = true;
                    _knownRemovables.UnionWith(noWin);
                    return;
                }

                // A known letter is gone when it is no longer ready and is not a suspect. A
                // suspect is gone only when Windows no longer lists its drive, and an enumeration
                // error counts as still present.
                var gone = new List<char>();
                foreach (char k in _knownRemovables)
                    if (!noWin.Contains(k) && !SlowMediaGuard.IsSuspect(k)) gone.Add(k);
                foreach (char k in SlowMediaGuard.Suspects)
                {
                    bool yes = false;
                    try { foreach (var di in DriveInfo.GetDrives())
                            if (char.ToUpperInvariant(di.Name[0]) == k) { yes = true; break; } }
                    catch { yes = true; }
                    if (!yes) gone.Add(k);
                }
                // Each removed letter clears its health tracking, suspect mark, lock notice and
                // running flow, closes the install toast and refreshes the combo.
                foreach (char l in gone)
                {
                    _knownRemovables.Remove(l);
                    _mediaHealth.NoteVolumeGone(l);
                    if (SlowMediaGuard.Clear(l))
                        AppendLog($"[메모리 불량 의심] {l}: 메모리를 뺐습니다 - 의심 표식을 풉니다.");
                    _lockToldLetters.Remove(l);
                    AppendLog($"[드라이브 제거] {l}: 드라이브가 제거되었습니다.");
                    ForgetRunningFlow();
                    InstallDoneToast.Current?.CloseSoftly();
                    RefreshDrives();
                }
                // Any ready letter not yet known is handled as a new insertion, without waiting
                // for the handler.
                foreach (char l in noWin)
                    if (!_knownRemovables.Contains(l)) _ = HandleCardInsertedAsync(l);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Treats the selected drive as freshly inserted. It removes the letter from the known set,
        /// clears its suspect mark and opens the 60-second manual redetect window before handing
        /// the letter to the insertion handler. With no drive selected it only logs.
        /// </summary>
        private void RedetectCurrentDrive()
        {
            RefreshDrives();
            char l = '\0';
            if (cmbDrives.SelectedItem is DriveInfoModel dm && dm.DriveLetter.Length > 0)
                l = char.ToUpperInvariant(dm.DriveLetter[0]);
            if (l == '\0')
            {
                AppendLog("[드라이브 새로고침] 인식된 이동식 드라이브가 없습니다.");
                return;
            }
            _knownRemovables.Remove(l);
            if (SlowMediaGuard.Clear(l))
                AppendLog($"[메모리 불량 의심] {l}: 새로고침을 눌러 의심 표식을 풀고 한 번 더 읽어 봅니다.");
            _manualRedetect = true;
            _manualRedetectAt = DateTime.Now;
            _ = HandleCardInsertedAsync(l);
        }

        private bool ManualRedetectActive =>
            _manualRedetect && (DateTime.Now - _manualRedetectAt).TotalSeconds < 60;

        /// <summary>
        /// The sys-command check closes the install toast when a minimized window is maximized
        /// (SC_MAXIMIZE 0xF030) or restored (SC_RESTORE 0xF120). The low four bits of wParam are
        /// masked off because Windows uses them internally.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_SYSCOMMAND = 0x0112;
            bool sysMove = m.Msg == WM_SYSCOMMAND
                           && WindowState == FormWindowState.Minimized
                           && (((int)m.WParam.ToInt64()) & 0xFFF0) is 0xF030 or 0xF120;
            if (sysMove) InstallDoneToast.Current?.CloseSoftly();
            // The base handler runs first, so normal message processing happens before any device
            // handling.
            base.WndProc(ref m);
            if (m.Msg != WM_DEVICECHANGE) return;

            long wp = m.WParam.ToInt64();
            const long DBT_DEVICEARRIVAL = 0x8000;
            const long DBT_DEVICEREMOVECOMPLETE = 0x8004;
            if (wp != DBT_DEVICEARRIVAL && wp != DBT_DEVICEREMOVECOMPLETE) return;
            // lParam points to a DEV_BROADCAST_HDR. Offset 4 is dbch_devicetype, read after the
            // 4-byte dbch_size, and only volume broadcasts carry a drive unit mask.
            if (m.LParam == IntPtr.Zero) return;

            const int DBT_DEVTYP_VOLUME = 0x2;
            int dbcvDevType = Marshal.ReadInt32(m.LParam, 4);
            if (dbcvDevType != DBT_DEVTYP_VOLUME) return;

            if (wp == DBT_DEVICEREMOVECOMPLETE) InstallDoneToast.Current?.CloseSoftly();

            var vol = Marshal.PtrToStructure<DEV_BROADCAST_VOLUME>(m.LParam);
            char letter = FirstDriveLetter(vol.dbcv_unitmask);
            if (letter == '\0') return;

            // On removal, a known letter gets its health tracking cleared and a log line. The
            // running flow is forgotten and the drive list is refreshed even for letters that were
            // not known.
            if (wp == DBT_DEVICEREMOVECOMPLETE)
            {
                ForgetRunningFlow();

                if (_knownRemovables.Remove(letter))
                {
                    _mediaHealth.NoteVolumeGone(letter);
                    AppendLog($"[드라이브 제거] {letter}: 드라이브가 제거되었습니다.");
                }
                RefreshDrives();
                return;
            }

            _ = HandleCardInsertedAsync(letter);
        }

        /// <summary>
        /// Returns the letter of the lowest set bit, where bit 0 is A. Example: mask 0x14 has bits
        /// 2 and 4 set, so it returns 'C'. A zero mask returns '\0'. Only one letter is reported
        /// when a message covers several volumes.
        /// </summary>
        private static char FirstDriveLetter(int unitmask)
        {
            for (int i = 0; i < 26; i++)
                if ((unitmask & (1 << i)) != 0) return (char)('A' + i);
            return '\0';
        }

        /// <summary>
        /// Shows the redetect guide at most once, using a flag saved in app settings. It shows only
        /// to a logged-in user whose card was removed within the last 90 seconds. _cardGoneAt is
        /// reset before the settings check, so one removal is considered only once.
        /// </summary>
        private void TellRedetectButtonOnce()
        {
            try
            {
                if (_loginAccount == null) return;
                if (_cardGoneAt == DateTime.MinValue) return;
                if ((DateTime.Now - _cardGoneAt).TotalSeconds > 90) return;
                _cardGoneAt = DateTime.MinValue;
                var s0 = new AppSettingsService();
                if (s0.GetRedetectTold()) return;
                s0.SetRedetectTold(true);
                AppendLog("[안내] 메모리를 뺐다 꽂으신 것을 보고 [메모리 다시 읽기] 단추를 한 번 알려 드렸습니다.");
                _ = new BranchEventService().LogAsync("menu_open", _loginAccount.Id, "다시읽기 안내", "뺐다 꽂은 뒤 한 번 알림");
                Dalvavel.UI.Forms.GuideCard.Show(this, "메모리를 빼지 않아도 됩니다",
                    "한 번만 알려 드립니다",
                    "카드를 바꾸거나 다시 읽히실 때는 아래 단추를 누르시면 됩니다.",
                    new[] {
                        "화면 아래 [🔄 메모리 다시 읽기] 를 누르세요",
                        "새로 꽂은 것처럼 메모리를 다시 읽습니다",
                        "카드를 뺐다 꽂는 것과 같은 일인데 더 빠릅니다" });
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Any visible modal form counts. An error while enumerating open forms returns false.
        /// </summary>
        private static bool AnyModalDialogOpen()
        {
            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f.Modal && f.Visible) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// True while a blackbox video, blackbox player or format window is open.
        /// </summary>
        private static bool CardWindowOpen()
        {
            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f is BlackboxVideoForm or BlackboxPlayerForm or FormatDriveForm) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The second item of the found viewer tuple is passed on as the installed viewer path.
        /// Play and track events are logged under the login id, and nothing is logged when no one
        /// is logged in.
        /// </summary>
        private void OpenBlackboxVideoList(char letter, string? brand, string? viewerExe, string? viewerUrl)
        {
            var viewer = BlackboxCardService.FindInstalledViewer(brand);
            string? installedExe = viewer?.Item2;
            string downloadPage = BlackboxCardService.ViewerDownloadPage(brand);

            if (_loginAccount != null)
                _ = new BranchEventService().LogAsync("card_unknown", _loginAccount.Id, $"{letter}:",
                    "블랙박스 영상 목록 열림" + (brand != null ? "(" + brand + ")" : "")
                    + (installedExe != null ? " - 설치된 뷰어 있음" : ""));

            var form = new BlackboxVideoForm($"{letter}:\\", brand, viewerExe, viewerUrl, downloadPage, installedExe,
                msg => AppendLog(msg),
                onFormat => OpenFormatWindow(onFormat, false),
                recordPlay: (ok, detail) =>
                {
                    if (_loginAccount != null)
                        _ = new BranchEventService().LogAsync("blackbox_play", _loginAccount.Id,
                            $"{letter}:", detail, ok);
                },
                recordTracks: (ok, detail) =>
                {
                    if (_loginAccount != null)
                        _ = new BranchEventService().LogAsync("bb_tracks", _loginAccount.Id, $"{letter}:", detail, ok);
                },
                branchId: _loginAccount?.Id);
            form.Show(this);
        }

        /// <summary>
        /// Searches in two passes. The first looks for a card that looks like a blackbox card and
        /// opens its video list. The second looks for a card that holds only a viewer installer and
        /// explains it. If neither is found, a not-found card is shown. Both passes skip suspects,
        /// non-removable or not-ready drives, physically backed drives and cards with an empty
        /// top-level listing.
        /// </summary>
        public void OpenBlackboxViewerFromMenu()
        {
            try
            {
                foreach (var di in DriveInfo.GetDrives())
                {
                    if (SlowMediaGuard.IsSuspect(char.ToUpperInvariant(di.Name[0]))) continue;
                    if (di.DriveType != DriveType.Removable || !di.IsReady
                        || DriveService.GetBacking(di.Name, out _) == DriveBacking.Physical) continue;
                    List<string> top = MemoryCardAnalyzer.ListCardTopEntries(di.Name);
                    if (top.Count == 0) continue;
                    if (MemoryCardAnalyzer.LooksLikeBlackboxCard(top))
                    {
                        char l = char.ToUpperInvariant(di.Name[0]);
                        string? brand = BlackboxCardService.IdentifyBrand(top);
                        // Takes the first top-level entry that does not end in a backslash, which
                        // marks a folder, ends in .exe and has viewer or player in its name.
                        string? viewerExe = top.Where(e => !e.EndsWith('\\') && e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                               .FirstOrDefault(e => e.Contains("viewer", StringComparison.OrdinalIgnoreCase)
                                                                    || e.Contains("player", StringComparison.OrdinalIgnoreCase));
                        string? viewerUrl = BlackboxCardService.FindViewerShortcut(top);
                        AppendLog($"[블랙박스 영상] {l}: 카드에서 영상 목록을 엽니다.");
                        OpenBlackboxVideoList(l, brand, viewerExe, viewerUrl);
                        return;
                    }
                }

                foreach (var di in DriveInfo.GetDrives())
                {
                    if (SlowMediaGuard.IsSuspect(char.ToUpperInvariant(di.Name[0]))) continue;
                    if (di.DriveType != DriveType.Removable || !di.IsReady
                        || DriveService.GetBacking(di.Name, out _) == DriveBacking.Physical) continue;
                    List<string> top = MemoryCardAnalyzer.ListCardTopEntries(di.Name);
                    if (top.Count == 0) continue;
                    char l = char.ToUpperInvariant(di.Name[0]);
                    string? installer = BlackboxCardService.FindViewerInstaller(top);
                    if (installer != null)
                    {
                        string layout = "";
                        bool pqc = false;
                        try
                        {
                            // Describes the card's partition layout. If that description contains
                            // the no-letter marker, the footage is in an area the computer cannot
                            // read directly, so the user is told to run the card's own viewer.
                            var dk = DriveService.GetPhysicalDiskOf($"{l}");
                            if (dk != null) layout = DriveService.DescribePartitionsOnDisk(dk.Index);
                        }
                        catch { }
                        pqc = layout.Contains("글자없음");
                        SettingsForm.ShowInfoCard(this,
                            "📀  블랙박스 뷰어 프로그램 카드입니다",
                            (pqc ? "이 메모리는 블랙박스가 영역을 나눠 쓰고 있어,"
                                  + "\n녹화 영상이 컴퓨터에서 바로 안 보이는 숨은 영역에 있습니다."
                                  + "\n\n카드에 들어 있는 전용 뷰어(" + installer + ")를 실행해"
                                  + "\n그 프로그램에서 영상을 확인해 주세요."
                                 : "이 메모리에는 블랙박스 PC 뷰어 설치 프로그램만 있고"
                                  + "\n녹화된 영상은 들어 있지 않습니다.\n\n영상이 녹화된 카드를 꽂아 주세요.")
                            + "\n(구성: " + (layout.Length > 0 ? layout : "확인 못 함") + ")",
                            UiStyle.Accent);
                        return;
                    }
                }

                SettingsForm.ShowInfoCard(this, "🎬  블랙박스 영상",
                    "꽂혀 있는 블랙박스 메모리를 찾지 못했습니다.\n\n"
                    + "블랙박스 SD 카드를 컴퓨터에 꽂은 뒤 다시 눌러 주세요.\n"
                    + "(카드 Lock 스위치가 위로 올라가 있어야 합니다)",
                    UiStyle.Accent);
            }
            catch (Exception ex)
            {
                AppendLog("[블랙박스 영상] 열기 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one pick item per removable letter, sorted by letter. Size is in GB with
        /// 1073741824 equal to 2^30, so 31914983424 bytes shows as 29.7GB. Kind starts as Other.
        /// Navi letters add the first analysis result's keyword or model text. Suspect letters skip
        /// the content check and stay Other. The rest become Blackbox, Empty or Other.
        /// </summary>
        private static List<MultiCardForm.CardItem> DescribeCardsForPick(
            List<char> removables, List<char> naviLetters, char justInserted)
        {
            var result = new List<MultiCardForm.CardItem>();

            foreach (char l in removables.OrderBy(x => x))
            {
                string size = "";
                try
                {
                    var di = new DriveInfo($"{l}:\\");
                    if (di.IsReady) size = $"{di.TotalSize / 1073741824.0:0.#}GB {di.DriveFormat}";
                }
                catch { }

                var kind = MultiCardForm.CardKind.Other;
                string note = "다른 자료가 들어 있음";
                if (naviLetters.Contains(l))
                {
                    kind = MultiCardForm.CardKind.Navi;
                    string kw = "";
                    try
                    {
                        var dt = MemoryCardAnalyzer.AnalyzeAll($"{l}:\\");
                        if (dt.Count > 0)
                            kw = dt[0].SearchKeyword.Length > 0 ? " · " + dt[0].SearchKeyword
                                 : (dt[0].ModelDescription.Length > 0 ? " · " + dt[0].ModelDescription : "");
                    }
                    catch { }
                    note = "내비 지도가 들어 있음" + kw;
                }
                else if (!SlowMediaGuard.IsSuspect(l))
                {
                    try
                    {
                        var eds = MemoryCardAnalyzer.ListCardTopEntries($"{l}:\\");
                        if (MemoryCardAnalyzer.LooksLikeBlackboxCard(eds))
                        {
                            kind = MultiCardForm.CardKind.Blackbox;
                            note = "블랙박스 영상 메모리";
                        }
                        else if (eds.Count == 0)
                        {
                            kind = MultiCardForm.CardKind.Empty;
                            note = "비어 있음";
                        }
                    }
                    catch { }
                }

                result.Add(new MultiCardForm.CardItem(l,
                    size.Length > 0 ? size : "크기 모름", kind, note, l == justInserted));
            }
            return result;
        }

        /// <summary>
        /// Selects the first item whose DriveLetter starts with the letter, ignoring case. With no
        /// match, the current selection stays as it is.
        /// </summary>
        private void SelectDriveInCombo(char letter)
        {
            for (int i = 0; i < cmbDrives.Items.Count; i++)
            {
                if (cmbDrives.Items[i] is DriveInfoModel dm
                    && dm.DriveLetter.StartsWith(letter.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    cmbDrives.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
