/*
 * Four UI jobs live on MainForm here: settling an administrator restart command, offering and
 * writing safe-driving section data onto a memory card, logging the monitor setup once a day, and
 * drawing attention to an empty search box. For the section data, RefreshSafeRoadButtonAsync
 * caches the current release in _safeRoadRelease. RunSafeRoadCoreAsync, reached from the button or
 * from the automatic card pass, reuses that release and guards itself with _safeRoadBusy. It then
 * finds replaceable files, keeps the stale ones, asks the user, downloads the zip and applies it.
 * The search nudge methods share one tooltip and one timer, which StopSearchNudge tears down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm
{
    // ===== 관리자 재시작 요청 =====

    private async Task<bool> HandleRestartCommandAsync(PresenceService.PendingCommand cmd, bool retry = false)
    {
        // Returns true when the command is settled (skipped, restarted or failed) and false only
        // when it is put off because work is running. With retry set, a put-off pass neither logs
        // nor reports, so repeated checks stay quiet.
        string branch = _loginAccount?.Id ?? "(로그인전)";
        try
        {
            // The stuck flag is read before any await, so this decision uses the value at entry.
            bool stuckFlag = _updaterRunning;
            var required = await AppUpdateService.RequiredVersionFromDbAsync();
            // Outdated only when the database gives a required version, the current version
            // parses, and it is lower after Normalize. A null required version or an unparsable
            // current version counts as up to date.
            bool outdated = required != null && Version.TryParse(CurrentVersionText(), out var current)
                            && Normalize(current) < Normalize(required);
            // Nothing to repair, so the stamp is written and the command counts as handled without
            // restarting.
            if (!outdated && !stuckFlag)
            {
                WriteHandledCommandStamp(cmd.Stamp);
                AppendLog("[관리자] 재시작 요청을 받았지만 이 PC 는 이미 최신 판이고 갇힌 표시도 없습니다 - 지나갑니다.");
                ReportRestart(branch, "건너뜀 - 이미 최신 판이고 갇힘 없음", true);
                return true;
            }

            var install = _driveInstallForm;
            // An install form counts only while it exists, is not disposed and reports
            // IsInstalling.
            bool installing = install != null && !install.IsDisposed && install.IsInstalling;
            // Our own app update or map install wins; unlike the skip and restart paths, no stamp
            // is written here.
            if (_appUpdateInProgress || installing)
            {
                if (!retry)
                {
                    AppendLog("[관리자] 재시작 요청을 받았지만 지금 우리 작업이 돌고 있어 미룹니다 (끝나면 다시 봅니다).");
                    ReportRestart(branch, "미룸 - 우리 작업 중(" + (_appUpdateInProgress ? "앱 업데이트" : "지도 설치") + ")", false);
                }
                return false;
            }

            // A running manufacturer updater blocks the restart only while it is writing to a
            // memory drive; otherwise it is treated as abandoned and the restart goes ahead.
            if (ExternalUpdaterService.AnyUpdaterRunning())
            {
                string? busyDrive = await BusyMemoryDriveAsync();
                if (busyDrive != null)
                {
                    if (!retry)
                    {
                        AppendLog("[관리자] 재시작 요청을 받았지만 지금 카드(" + busyDrive + ")에 쓰는 중이라 미룹니다 (끝나면 다시 봅니다).");
                        ReportRestart(branch, "미룸 - 카드에 쓰는 중(" + busyDrive + ")", false);
                    }
                    return false;
                }
                AppendLog("[관리자] 제조사 업데이터가 떠 있지만 카드에 쓰는 것이 없습니다 - 버려진 창으로 보고 재시작합니다.");
                ReportRestart(branch, "업데이터는 떠 있으나 카드에 쓰지 않음 - 버려진 것으로 봄", true);
            }

            if (_updaterRunning)
                AppendLog("[관리자] 작업중 표시가 남아 있었지만 도는 업데이터가 하나도 없습니다 - 재시작합니다.");

            // The stamp is written before restarting, because Application.Exit ends the process
            // right after.
            WriteHandledCommandStamp(cmd.Stamp);
            AppendLog("[관리자] 재시작 요청을 받았습니다 - 앱을 껐다 켭니다.");
            ReportRestart(branch, "재시작 시작" + (_updaterRunning ? " (헛 작업중 표시를 풀려고)" : ""), true);
            // Short pauses, 1.2 s and then 0.4 s, separate the report, RestartOnly and
            // Application.Exit.
            await Task.Delay(1200);
            new AppUpdateService(false).RestartOnly(AppendLog);
            await Task.Delay(400);
            Application.Exit();
            return true;
        }
        catch (Exception ex)
        {
            // A failure still returns true, so it is reported as failed rather than deferred; no
            // stamp is written on this path.
            AppendLog("[관리자] 재시작하지 못했습니다: " + ex.Message);
            ReportRestart(branch, "★실패 - " + ex.Message, false);
            return true;
        }
    }

    // ===== 아이나비 안전운행(단속구간) 자료 — 메모리 팩의 같은 이름 검색구간 갈아끼우기 =====

    private void BuildSafeRoadButton()
    {
        // A failure while building leaves the button absent or partly set up but does not stop the
        // form.
        try
        {
            // Size scales from a 96-dpi base: at 144 dpi the 180x36 button becomes 270x54.
            _btnSafeRoad = Forms.UiStyle.MakeCardButton(
                "아이나비 안전운전", new Point(0, 0),
                new Size((int)(180 * this.CurrentDpi / 96f), (int)(36 * this.CurrentDpi / 96f)),
                Color.FromArgb(228, 238, 250));
            _btnSafeRoad.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            _btnSafeRoad.ForeColor = Color.FromArgb(210, 35, 40);
            // A click runs the manual flow on the drive picked in the combo box.
            _btnSafeRoad.Click += async (_, _) => await RunSafeRoadAsync();
            (grpDriveInfo?.Parent ?? pnlSearchArea).Controls.Add(_btnSafeRoad);
            BarSkin.ApplyTo(_btnSafeRoad);
            // Brought to the front so it draws over sibling controls in the same parent.
            _btnSafeRoad.BringToFront();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Fetches the current release, caches it for RunSafeRoadCoreAsync, labels the button, and
    /// decides whether the button should signal new data.
    /// </summary>
    private async Task RefreshSafeRoadButtonAsync()
    {
        try
        {
            if (_btnSafeRoad == null) return;
            _safeRoadRelease = await new SafeRoadService().GetCurrentAsync();
            if (_safeRoadRelease == null) return;

            // The tag is the first bracketed text of 1 to 20 characters in the title, e.g. a title
            // containing "[A12]" gives "A12". Without one, the posted date as MM-dd is used, or an
            // empty string.
            var m = System.Text.RegularExpressions.Regex.Match(_safeRoadRelease.Title ?? "", @"\[([^\]]{1,20})\]");
            string tag = m.Success ? m.Groups[1].Value : (_safeRoadRelease.PostedOn?.ToString("MM-dd") ?? "");
            _safeRoadTag = tag;

            if (tag.Length > 0 && !_btnSafeRoad.IsDisposed)
                _btnSafeRoad.Text = "아이나비 안전운전 (" + tag + ")";

            string last = _loginAccount == null ? "" : await new SafeRoadService().GetLastAppliedAsync(_loginAccount.Id);
            // Data counts as fresh when the last file this account applied differs from the
            // release file name, ignoring case. Before login, last is empty, so any named release
            // counts as fresh.
            bool fresh = !string.Equals(last, _safeRoadRelease.FileName, StringComparison.OrdinalIgnoreCase);
            // Side art is redrawn only when the flag actually changes.
            if (_safeRoadNotify != fresh)
            {
                _safeRoadNotify = fresh;
                RefreshSideArt();
            }
            if (!_btnSafeRoad.IsDisposed)
                _btnSafeRoad.ForeColor = fresh ? Color.FromArgb(210, 35, 40) : Forms.UiStyle.TitleNavy;
            // This line is logged on every refresh for as long as the data stays fresh.
            if (fresh) AppendLog("[안전운행] 새 자료가 나왔습니다 - " + _safeRoadRelease.Title);
        }
        catch (Exception) { }
    }

    private async Task RunSafeRoadAsync()
    {
        string root = "";
        // Root is the drive letter with exactly one trailing backslash: both "E:" and "E:\" give
        // "E:\".
        if (cmbDrives?.SelectedItem is DriveInfoModel info && !string.IsNullOrWhiteSpace(info.DriveLetter))
            root = info.DriveLetter.TrimEnd('\\') + "\\";

        // With no drive chosen or a missing directory, the user is asked to insert memory instead.
        if (root.Length < 2 || !System.IO.Directory.Exists(root))
        {
            SettingsForm.ShowInfoCard(this, "💾  메모리를 먼저 꽂아 주세요",
                "안전운행 구간 자료를 넣을 메모리(SD·USB)를 꽂고\n드라이브를 고른 뒤 다시 눌러 주세요.",
                Forms.UiStyle.Warning);
            return;
        }
        await RunSafeRoadCoreAsync(root, false);
    }

    /// <summary>
    /// 자동 패스 — 단속구간 자료가 낡은 카드면 한 번 물어본다.
    /// 이미 최신이면 조용히 지나감. 버튼을 누르지 않아도 된다.
    /// </summary>
    private async Task OfferSafeRoadForEolCardAsync(string root)
    {
        // Normalised the same way as the manual path; a null root becomes "\", which fails the
        // length check.
        root = (root ?? "").TrimEnd('\\') + "\\";
        if (root.Length < 2 || !System.IO.Directory.Exists(root)) return;
        await RunSafeRoadCoreAsync(root, true);
    }

    /// <summary>
    /// 안전운행 단일 본체 — 버튼(수동)과 자동 패스가 같은 흐름을 탄다.
    /// quiet=true: 자동 패스 — 할 일이 없으면 안내 없이 기록만 남기고, 묻을 때는 종료모델 안내 문구를 곁들인다.
    /// </summary>
    private async Task RunSafeRoadCoreAsync(string root, bool quiet)
    {
        // Re-entry guard shared by the button and the automatic pass; a second call during a run
        // returns at once. The finally block clears it and re-enables the button.
        if (_safeRoadBusy) return;
        _safeRoadBusy = true;
        if (_btnSafeRoad != null && !_btnSafeRoad.IsDisposed) _btnSafeRoad.Enabled = false;
        // engaged also decides whether an exception shows a card or only reaches the log.
        bool engaged = !quiet; // 자동 패스는 할 일이 없으면 옆에 말없이 / 수동(버튼)은 조용히 두지 않음

        try
        {
            var svc = new SafeRoadService();
            AppendLog("[안전운행] " + root + " 확인 중…");
            // The target search runs off the UI thread. An empty list means the card has no
            // existing file to replace.
            var targets = await Task.Run(() => svc.FindTargets(root));
            if (targets.Count == 0)
            {
                if (quiet)
                {
                    AppendLog("[안전운행] " + root + " 넣을 자리 없음 - 자동 안내 생략");
                    return;
                }
                SettingsForm.ShowInfoCard(this, "🛣  넣을 자리가 없습니다",
                    "이 메모리에는 안전운행 구간 자료를 넣을 자리가 없습니다.\n\n" +
                    "이 자료는 카드에 이미 있는 파일을 갈아끼우는 방식이라,\n" +
                    "그 파일이 없는 카드(또는 이 기능을 안 쓰는 모델)에는 넣지 않습니다.",
                    Forms.UiStyle.Warning);
                return;
            }

            // Uses the release cached by RefreshSafeRoadButtonAsync when present, otherwise
            // fetches one. A release without DataAt is treated as not ready.
            var rel = _safeRoadRelease ?? await svc.GetCurrentAsync();
            if (rel == null || rel.DataAt == null)
            {
                if (quiet)
                {
                    AppendLog("[안전운행] 자료가 아직 준비 안 됨 - 자동 안내 생략");
                    return;
                }
                SettingsForm.ShowInfoCard(this, "🛣  자료를 아직 못 받았습니다",
                    "안전운행 구간 자료가 아직 준비되지 않았습니다.\n잠시 뒤 다시 눌러 주세요.",
                    Forms.UiStyle.Warning);
                return;
            }
            _safeRoadRelease = rel;

            // Only targets that IsStale reports for this release are offered; their distinct kinds
            // form the "what" text.
            var stale = System.Linq.Enumerable.Where(targets, t => svc.IsStale(t, rel))
                                              .ToList();
            if (stale.Count == 0)
            {
                if (quiet)
                {
                    AppendLog("[안전운행] " + root + " 이미 최신 - 자동 안내 생략");
                    return;
                }
                SettingsForm.ShowInfoCard(this, "✅  이미 최신입니다",
                    rel.Title + "\n\n이 메모리의 안전운행 구간 자료는 이미 최신입니다.\n" +
                    "(" + string.Join(", ", System.Linq.Enumerable.Distinct(
                            System.Linq.Enumerable.Select(targets, t => t.Kind))) + ")",
                    Forms.UiStyle.Accent);
                AppendLog("[안전운행] " + root + " 이미 최신 (" + rel.Title + ")");
                return;
            }

            string what = string.Join(", ",
                System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(stale, s => s.Kind)));
            string when = rel.PostedOn?.ToString("yyyy-MM-dd") ?? "";
            AppendLog("[안전운행] " + root + " 낡은 자료 " + stale.Count + "개 (" + what + ") - " + rel.Title);

            if (quiet)
            {
                // 한 메모리당 한 번 — 이미 물은 카드는 다시 묻지 않는다(꽂았다 뺐다 반복에도 귀찮지 않게).
                string offerKey = root + "|" + rel.FileName;
                // The key joins root and release file name, so a newer release is offered again on
                // the same card.
                if (_safeRoadOffered.Contains(offerKey)) return;
                // 다른 작업과 같이 떠 카드/드라이브 상태가 틀어지지 않도록 잠깐 기다린다.
                if (!await WaitUntilInterruptibleAsync(TimeSpan.FromMinutes(2), () => _updaterRunning))
                {
                    // The wait allows up to two minutes with _updaterRunning as the busy test; on
                    // false, the key is left unrecorded.
                    AppendLog("[안전운행] " + root + " 작업 중이라 이번에는 묻지 않습니다 - 다시 꽂거나 [아이나비 안전운전]으로 넣을 수 있습니다.");
                    return; // 못 물었으니 기억하지 않는다 — 다음 꽂기/수동 버튼에서 다시 물을 수 있게
                }
                // Recorded before the prompt, so declining also counts as already asked.
                _safeRoadOffered.Add(offerKey);
            }

            // From here on, an error shows a card even on the automatic pass, because the user has
            // now seen a prompt.
            engaged = true;
            if (!Forms.UiStyle.ShowConfirm(this, "🛣  안전운행 구간 자료가 새로 나왔습니다",
                    Forms.UiStyle.Accent,
                    rel.Title + (when.Length > 0 ? "  (" + when + ")" : "") + "\n\n" +
                    (quiet ? "지도 업그레이드는 종료된 모델이지만,\n" +
                             "안전운행(단속) 구간 자료는 계속 새로 나옵니다.\n\n" : "") +
                    "이 메모리의 안전운행 구간 자료가 오래됐습니다.\n" +
                    "바꿀 것: " + what + "\n\n" +
                    "지금 최신 자료로 넣어 드릴까요?",
                    "🛣  넣기", Forms.UiStyle.Accent, "취  소"))
            {
                AppendLog("[안전운행] 매장이 넣지 않기를 골랐습니다.");
                // Declining is logged as a successful event, so the offer itself is on record.
                LogSafeRoad(rel, quiet ? "안내함(종료모델 자동) - 넣지 않음" : "안내함 - 넣지 않음", true);
                return;
            }

            var prog = new SafeRoadProgressForm();
            try
            {
                prog.Show(this);
                // Progress<string> is created on the UI thread, so its step callbacks reach the
                // progress form on that thread.
                var step = new Progress<string>(s => prog.SetStep(s));
                var zip = await svc.EnsureZipAsync(rel, step);
                // A null zip means the download did not arrive; the progress window closes before
                // the warning card appears.
                if (zip == null)
                {
                    prog.Close();
                    SettingsForm.ShowInfoCard(this, "⚠  자료를 받지 못했습니다",
                        "안전운행 구간 자료를 받지 못했습니다.\n인터넷 연결을 확인한 뒤 다시 눌러 주세요.",
                        Forms.UiStyle.Warning);
                    LogSafeRoad(rel, "내려받기 실패", false);
                    return;
                }

                prog.SetStep("메모리에 넣는 중…");
                // Apply runs on a worker thread. Its log callback and the returned notes both go
                // into the log.
                var res = await Task.Run(() => svc.Apply(root, rel, zip,
                    m => AppendLog("[안전운행] " + m)));
                foreach (var n in res.Notes) AppendLog("[안전운행] " + n);
                // FinishAsync runs only on full success; any failure closes the window at once.
                if (res.Failed == 0) await prog.FinishAsync();
                else prog.Close();

                if (res.Failed == 0)
                {
                    SettingsForm.ShowInfoCard(this, "✅  안전운행 구간을 넣었습니다",
                        rel.Title + "\n\n" + res.Done + "개 자료를 최신으로 바꿨습니다.\n" +
                        "메모리를 안전하게 제거한 뒤 차량에 꽂아 주세요.",
                        Forms.UiStyle.Accent);
                    LogSafeRoad(rel, "넣음 " + res.Done + "개 (" + what + ")", true);
                    // Refreshing re-reads the last applied file, which can turn the button back
                    // from the new-data colour.
                    await RefreshSafeRoadButtonAsync();
                }
                else
                {
                    // The card shows at most the first five notes; all of them are already in the
                    // log.
                    SettingsForm.ShowInfoCard(this, "⚠  일부를 넣지 못했습니다",
                        rel.Title + "\n\n" +
                        "넣음 " + res.Done + "개 · 실패 " + res.Failed + "개\n\n" +
                        string.Join("\n", System.Linq.Enumerable.Take(res.Notes, 5)),
                        Forms.UiStyle.Warning);
                    LogSafeRoad(rel, "넣음 " + res.Done + " 실패 " + res.Failed, false);
                }
            }
            finally { prog.Dispose(); }
        }
        catch (Exception ex)
        {
            AppendLog("[안전운행] 확인 중 오류: " + ex.Message);
            // Before the prompt, errors on the automatic pass stay in the log only.
            if (engaged)
                SettingsForm.ShowInfoCard(this, "⚠  안전운행 자료를 넣지 못했습니다",
                    "진행 중 문제가 생겨 멈췄습니다.\n" + ex.Message + "\n\n" +
                    "카드가 빠졌거나 쓰기가 막혔을 수 있습니다.\n카드를 다시 꽂고 한 번 더 눌러 주세요.",
                    Forms.UiStyle.Warning);
        }
        finally
        {
            _safeRoadBusy = false;
            if (_btnSafeRoad != null && !_btnSafeRoad.IsDisposed) _btnSafeRoad.Enabled = true;
        }
    }

    private void LogSafeRoad(SafeRoadService.Release rel, string detail, bool ok)
    {
        // Nothing is logged before login. LogAsync is started without being awaited.
        if (_loginAccount == null) return;
        new BranchEventService().LogAsync("saferoad", _loginAccount.Id, rel.FileName, detail, ok);
    }

    // ---- 화면 읽기 (진단용 — 드라이버/EDID/DPI가 매장마다 어떻게 찍혔는지) ------

    private static (int w, int h) MonitorMaxMode(Screen s)
    {
        try
        {
            // The DEVMODE name strings are pre-filled to 32 characters and dmSize is set before
            // EnumDisplaySettingsA is called.
            var dm = new DEVMODE_A { dmDeviceName = new string(' ', 32), dmFormName = new string(' ', 32) };
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE_A));
            int bw = 0, bh = 0;
            // Walks mode indexes until the call fails, capped at 400, and keeps the mode with the
            // largest pixel area. Area is computed in long: 1920x1080 (2,073,600) beats 2560x720
            // (1,843,200). Any exception yields (0,0).
            for (int i = 0; i < 400; i++)
            {
                if (!EnumDisplaySettingsA(s.DeviceName, i, ref dm)) break;
                if ((long)dm.dmPelsWidth * dm.dmPelsHeight > (long)bw * bh)
                {
                    bw = dm.dmPelsWidth;
                    bh = dm.dmPelsHeight;
                }
            }
            return (bw, bh);
        }
        catch { return (0, 0); }
    }

    private static List<(int w, int h)> EdidNatives()
    {
        var outList = new List<(int, int)>();
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY");
            if (k == null) return outList;
            foreach (var vendor in k.GetSubKeyNames())
            {
                using var vk = k.OpenSubKey(vendor);
                if (vk == null) continue;
                foreach (var inst in vk.GetSubKeyNames())
                {
                    try
                    {
                        using var d = vk.OpenSubKey(inst + @"\Device Parameters");
                        var edid = d?.GetValue("EDID") as byte[];
                        // Bytes 56–61 belong to the first detailed timing descriptor. Width is
                        // byte 56 plus the high nibble of byte 58 as bits 8–11, and height comes
                        // the same way from bytes 59 and 61. Example: 0x80 with 0x70 gives 128 +
                        // 0x700 = 1920.
                        if (edid == null || edid.Length < 62) continue;
                        int w = edid[56] | (((edid[58] & 0xF0) << 4));
                        int h = edid[59] | (((edid[61] & 0xF0) << 4));
                        // Sizes outside 640x480 up to 16384 are dropped; an unreadable instance is
                        // skipped by the inner catch.
                        if (w >= 640 && h >= 480 && w <= 16384 && h <= 16384) outList.Add((w, h));
                    }
                    catch { }
                }
            }
        }
        catch { }
        return outList;
    }

    private static int MonitorScalePercent(Screen s)
    {
        try
        {
            // The monitor is looked up at the screen's centre with flag 2 (nearest), and type 0
            // asks for effective DPI. Example: 144 dpi gives 150%; 0 means unknown.
            var h = MonitorFromPoint(new System.Drawing.Point(s.Bounds.Left + s.Bounds.Width / 2,
                                                             s.Bounds.Top + s.Bounds.Height / 2), 2);
            if (GetDpiForMonitor(h, 0, out uint dx, out _) == 0 && dx > 0)
                return (int)Math.Round(dx * 100.0 / 96.0);
        }
        catch { }
        return 0;
    }

    /// <summary>모니터 구성을 '날마다 한 번' 남긴다. 실제·드라이버광고·EDID + 창 크기·DPI.</summary>
    private void LogScreenInfoOncePerDay()
    {
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            string mark = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Dalvavel", "screen-logged.txt");
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The marker file holds the date of the last log; today's date ends the call. A read
            // error falls through and logs again.
            try { if (System.IO.File.Exists(mark) && System.IO.File.ReadAllText(mark).Trim() == today) return; }
            catch { }

            var here = Screen.FromControl(this);
            var sb = new System.Text.StringBuilder();
            var all = Screen.AllScreens;
            sb.Append($"모니터 {all.Length}대: ");
            sb.Append(string.Join(" · ", all.Select(s =>
                (s.Primary ? "[주]" : "") + $"{s.Bounds.Width}x{s.Bounds.Height} {MonitorScalePercent(s)}%" +
                (s.DeviceName == here.DeviceName ? $" 작업 {s.WorkingArea.Width}x{s.WorkingArea.Height}" : ""))));
            var mode = MonitorMaxMode(here);
            if (mode.w > 0) sb.Append($" · 드라이버최대 {mode.w}x{mode.h}");
            var nats = EdidNatives();
            if (nats.Count > 0) sb.Append(" · 본래 " + string.Join(",", nats.Select(n => $"{n.w}x{n.h}")));
            // Marked as running below native resolution when the single screen's one EDID size
            // exceeds its bounds. With no EDID, the test is whether the driver's largest mode
            // exceeds them. Example: EDID 1920x1080 on a 1366x768 screen.
            bool injected = (all.Length == 1 && nats.Count == 1 &&
                             (nats[0].w > here.Bounds.Width || nats[0].h > here.Bounds.Height)) ||
                            (nats.Count == 0 && mode.w > 0 && (mode.w > here.Bounds.Width || mode.h > here.Bounds.Height));
            if (injected) sb.Append(" · 낮춰 씀");
            sb.Append(" · 맵토리 창 " + Width + "x" + Height + (WindowState == FormWindowState.Maximized ? "(최대화)" : ""));
            if (_screenClampNote.Length > 0) sb.Append(" · " + _screenClampNote);

            string pill = $"{MonitorScalePercent(here)}% · {here.Bounds.Width}x{here.Bounds.Height}";
            // The event is sent as ok only when the screen is not flagged as lowered. The branch
            // id falls back to the service's id, then to a placeholder.
            _ = new BranchEventService().LogAsync("screen_info",
                _loginAccount?.Id ?? BranchEventService.BranchId ?? "(로그인전)",
                pill, sb.ToString(), injected == false);
            AppendLog("[화면 기록] " + pill + " · " + sb);

            try
            {
                // Written after logging; if writing fails, the next call logs again.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(mark)!);
                System.IO.File.WriteAllText(mark, today);
            }
            catch { }
        }
        catch { }
    }

    // ---- 글상자가 비고 멈춰 있을 때 짚어 주기 -----------------------------------------
    // 글상자가 비어 있으면 매장은 "어디에 뭘 넣는지" 모른다.
    // 그때 살짝 깜빡이고 안내 풍선을 띄워 "여기에 쓰세요"를 알려 준다. 지도 작업 중에는 건드리지 않는다.

    /// <summary>다른 창이 막고 있지 않을 때 글상자를 짚어 준다.</summary>
    private void NudgeSearchBox(string why, string? text = null)
    {
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            // Re-enters on the UI thread when called from a timer or a worker callback.
            if (InvokeRequired) { BeginInvoke(() => NudgeSearchBox(why, text)); return; }
            // Runs before the busy and visibility checks, so it is called even when no nudge
            // appears.
            NoteIdleCardState(why);
            if (_updaterRunning) return; // 지도 설치·점검 도는 동안은 짚지 않는다.
            if (!Visible || WindowState == System.Windows.Forms.FormWindowState.Minimized || AnyModalDialogOpen()) return;
            // Any earlier nudge is stopped first, so only one timer and one balloon exist.
            StopSearchNudge();
            _searchNudgeText = text ?? SearchNudgeText;
            // 방금(30초 안) 메모리에서 본 기기 어휘가 있으면 그 어휘로 짚어 준다.
            if (text == null && _cardHintKeyword.Length > 0 &&
                Environment.TickCount64 - _cardHintAt < 30_000)
                _searchNudgeText = "이 메모리는 '" + _cardHintKeyword +
                    "' 쪽으로 보입니다 - 기기에 적힌 모델명을 넣어 찾으세요\n" + SearchNudgeText;
            // The card hint is consumed here whether or not it was recent enough to use.
            _cardHintKeyword = "";
            AppendLog("[안내] 검색 칸을 짚어 드렸습니다 (" + why + ").");

            // 창이 비활성(다른 창 뒤)일 때 Select/SelectAll이 InvalidOperationException
            // ("창이 비활성화되어, 텍스트를 변경할 수 없습니다")을 던지면 타이머 콜백이 그대로
            // 스레드 예외가 돼 맵토리 전체를 죽일 수 있다.
            // 선택·포커스는 '창이 앞에 있을 때'로 한정한다.
            if (ActiveForm == this)
            {
                txtSearchModel.Focus();
                txtSearchModel.SelectAll();
            }

            var panel = LayoutOf(txtSearchModel);
            _searchNudgeTip = new ToolTip { IsBalloon = true, ToolTipIcon = ToolTipIcon.Info, ToolTipTitle = "검색은 여기서 합니다" };
            _searchNudgeTip.Show(string.Empty, panel, 0);
            // The balloon gets 12 seconds from now; ShowSearchNudgeTip shows it for whatever time
            // is left.
            _searchNudgeEnd = Environment.TickCount64 + 12000;
            ShowSearchNudgeTip(); // 바로 보여 준다

            // 창이 움직이거나 크기가 바뀌면 풍선이 글상자를 따라붙는다.
            Move -= SearchNudge_Move;
            // Removing the handler before adding it keeps repeated nudges from attaching it twice.
            Move += SearchNudge_Move;
            Resize -= SearchNudge_Move;
            Resize += SearchNudge_Move;

            // 테두리 깜빡. 8회 뒤 켜진 채로 둔다.
            _searchNudgeTicks = 0;
            // At 400 ms per tick, the border toggles for the first 8 ticks (3.2 s) and then stays
            // lit. The nudge stops at tick 30 (12 s), matching the balloon time.
            _searchNudgeTimer = new System.Windows.Forms.Timer { Interval = 400 };
            _searchNudgeTimer.Tick += (_, _) =>
            {
                _searchNudgeTicks++;
                _searchHot = _searchNudgeTicks <= 8 ? !_searchHot : true;
                LayoutOf(txtSearchModel).Invalidate();
                if (_searchNudgeTicks >= 30) StopSearchNudge();
            };
            _searchNudgeTimer.Start();

            txtSearchModel.TextChanged -= SearchNudge_TextChanged;
            // Typing anything in the box ends the nudge.
            txtSearchModel.TextChanged += SearchNudge_TextChanged;
        }
        catch { }
    }

    private void SearchNudge_TextChanged(object? sender, EventArgs e) => StopSearchNudge();

    /// <summary>아직 뜰 자리(몇 초)가 남아 있으면 보여 준다.</summary>
    private void ShowSearchNudgeTip()
    {
        if (_searchNudgeTip == null) return;
        // Under 300 ms left is not shown. Otherwise the balloon sits just below the box, offset by
        // Px(40), for the remaining time.
        int remain = (int)(_searchNudgeEnd - Environment.TickCount64);
        if (remain < 300) return;
        var panel = LayoutOf(txtSearchModel);
        _searchNudgeTip.Show(_searchNudgeText, panel, Px(40), panel.Height - Px(4), remain);
    }

    private void SearchNudge_Move(object? sender, EventArgs e)
    {
        if (_searchNudgeTip == null) return;
        // Minimising ends the nudge; any other move or resize re-shows the balloon in place for
        // the time left.
        if (WindowState == FormWindowState.Minimized) { StopSearchNudge(); return; }
        ShowSearchNudgeTip();
    }
}
