/*
 * Provides four MainForm async routines. The first makes sure the WebView2 runtime exists before a
 * vendor login window, trying an install only while the _webView2TriedThisRun flag is unset. The
 * second exits the app when the database's required version is above the running one. The third
 * prepares a memory card and launches an external updater for the serial-only GiniMappy flow. The
 * fourth handles a vouchers-used-up popup by classifying the account and, for own accounts,
 * closing the updater and deleting the device row. They share form flags, report through
 * AppendLog, and record events with BranchEventService.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns true when the runtime is already present or the install succeeds. It returns
        /// false on an older OS, on a second attempt, on a failed install or on any exception.
        /// </summary>
        private async Task<bool> EnsureWebView2ReadyAsync()
        {
            try
            {
                if (!WebView2Runtime.IsMissing())
                {
                    return true;
                }

                // This returns before the flag is set, so every call on an older OS logs the skip
                // again.
                if (OsInfo.BelowWin10())
                {
                    AppendLog("[아이나비] " + OsInfo.Name() + " 라 WebView2 엔진을 깔 수 없습니다 - 깔기를 건너뜁니다.");
                    return false;
                }

                if (_webView2TriedThisRun)
                {
                    return false;
                }

                // The flag is set before anything else can fail, so a failed or thrown install is
                // not retried by later calls.
                _webView2TriedThisRun = true;
                AppendLog("[아이나비] 로그인 창에 필요한 WebView2 엔진이 없습니다 - 지금 깝니다.");
                try
                {
                    // The returned task is not awaited, so this catch only sees exceptions thrown
                    // synchronously by the call.
                    new BranchEventService().LogAsync("vendor_browser", _loginAccount?.Id ?? "(로그인전)", "아이나비|WebView2 없음", "설치 시작", false);
                }
                catch
                {
                }

                InaviWebLoginForm wait = InaviWebLoginForm.ShowWaitOnly(this, "", InaviStage.Preparing);
                Stopwatch sw = Stopwatch.StartNew();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 1000;
                string last = "";

                // Stays silent for the first 100 seconds, shows the "still in progress" line until
                // 160 seconds, then the "slow install" line. For example, a tick at 130s sets the
                // first text and a tick at 165s sets the second. The note and the log change only
                // when the text differs, and `last` keeps each text from being logged twice.
                void RefreshWaitNote()
                {
                    if (wait == null || wait.IsDisposed || sw.Elapsed.TotalSeconds < 100.0)
                    {
                        return;
                    }

                    // A null result leaves the note unchanged.
                    string? formattedLineResult =
                        InaviWebLoginForm.WaitLineTextFromDecodedString((sw.Elapsed.TotalSeconds >= 160.0) ? "설치가 늦습니다 - 기다려 주세요. 안 되면 나와서 다시 눌러 주세요" : "아직 진행 중입니다 - 기다려 주세요");
                    if (formattedLineResult != null && wait.GetWaitNote() != formattedLineResult)
                    {
                        wait.SetWaitNote(formattedLineResult);
                        if (formattedLineResult != last)
                        {
                            last = formattedLineResult;
                            AppendLog("[아이나비] WebView2 설치 대기 - " + formattedLineResult);
                        }
                    }
                }

                // A Windows Forms timer raises Tick on the message-loop thread, so RefreshWaitNote
                // touches the wait form from the thread that owns it.
                timer.Tick += delegate
                {
                    RefreshWaitNote();
                };
                try
                {
                    // Elapsed time is near zero here, so this first call returns at once.
                    RefreshWaitNote();
                    timer.Start();
                    try
                    {
                        // User input stays blocked for the whole install and is released in the
                        // finally block.
                        WindowAutomationService.BlockUserInput?.Invoke(true);
                    }
                    catch
                    {
                    }

                    bool ok = await WebView2Runtime.InstallAsync(delegate(string m)
                    {
                        AppendLog("[아이나비] " + m);
                    }, UrgentCheckSeconds);
                    // The timer is stopped before the wait form closes so no tick writes into a
                    // closing form.
                    timer.Stop();
                    try
                    {
                        wait.SetWaitNote("");
                        wait.Close();
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The duration is rounded to whole seconds; for example, 83.6 seconds is
                        // recorded as 84.
                        new BranchEventService().LogAsync("vendor_browser", _loginAccount?.Id ?? "(로그인전)", "아이나비|WebView2 없음", ((ok ? "설치 성공" : "설치 실패") + $" · {sw.Elapsed.TotalSeconds:0}초"), ok);
                    }
                    catch
                    {
                    }

                    if (ok)
                    {
                        AppendLog("[아이나비] WebView2 엔진을 깔았습니다 - 이어서 진행합니다.");
                        return true;
                    }

                    ShowWebView2FailedGuide();
                    return false;
                }
                finally
                {
                    // The finally block also runs after the returns above, so input is unblocked
                    // and the timer and wait form are disposed on success, failure or exception.
                    try
                    {
                        WindowAutomationService.BlockUserInput?.Invoke(false);
                    }
                    catch
                    {
                    }

                    try
                    {
                        timer.Dispose();
                    }
                    catch
                    {
                    }

                    try
                    {
                        wait.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from inside the inner try after its finally has
                // run, becomes a logged false.
                AppendLog("[아이나비] WebView2 엔진을 챙기는 중 문제가 생겼습니다: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Exits the application when the database requires a newer version than the running one.
        /// It backs off when an update is running, a startup hold applies or quiet updating is not
        /// allowed.
        /// </summary>
        private async Task CloseIfBehindRequiredVersionAsync()
        {
            try
            {
                // Because of these flags, a call arriving during the 3-second wait below, or
                // during an update, does nothing.
                if (_appUpdateInProgress || _closingForNewVersion)
                {
                    return;
                }

                // If the current version text cannot be parsed, no comparison is made and the app
                // stays open.
                if (!Version.TryParse(CurrentVersionText(), out Version? current))
                {
                    return;
                }

                Version? required = await AppUpdateService.RequiredVersionFromDbAsync();
                // A null requirement means no minimum is set. If Normalize leaves the values as
                // they are, 1.2.3 against a required 1.2.4 continues toward closing, while 1.2.4
                // against 1.2.4 returns.
                if (required == null || Normalize(current) >= Normalize(required))
                {
                    return;
                }

                // When a startup hold applies, the close is only noted and deferred.
                if (await StartupOnlyHoldsAsync(false))
                {
                    NoteStartupOnlyHold("업데이터 끝난 뒤 닫기");
                    return;
                }

                // When quiet updating is blocked, the reason is logged and reported instead of
                // closing.
                if (!CanUpdateQuietly(out string reason))
                {
                    AppendLog($"[새 판] v{required} 로 올라가려 했지만 지금은 지나갑니다 - {reason}.");
                    ReportQuietBlockIfBehind(reason);
                    return;
                }

                // The flag is set before the delay so overlapping calls return early at the first
                // check.
                _closingForNewVersion = true;
                AppendLog($"[새 판] 이 PC 는 v{current} 이고 서버는 v{required} 을 요구합니다 - 프로그램을 닫습니다.");
                Form? card = ClosingForNewVersionCard.Show(this, current.ToString(), required.ToString());
                // After the card has been visible for 3 seconds, the update flag is checked again.
                // If an update started meanwhile, the close is abandoned and the flag is cleared.
                await Task.Delay(3000);
                if (_appUpdateInProgress)
                {
                    try
                    {
                        card?.Close();
                    }
                    catch
                    {
                    }

                    _closingForNewVersion = false;
                    AppendLog("[새 판] 그 사이 업데이트가 시작돼 닫기를 그만둡니다 - 그쪽이 낫습니다.");
                    NoteUpdateSkip("닫으려다 그만둠 - 조용한 업데이트가 먼저 시작함", current.ToString(), required.ToString());
                    return;
                }

                new BranchEventService().LogAsync("update_skip", _loginAccount?.Id ?? "(로그인전)", $"v{current} → v{required}", "업데이터 끝난 뒤 뒤처져 있어 앱을 닫음(다시 열면 올라감)", true);
                // The skip event is logged as successful just before exit.
                Application.Exit();
            }
            catch (Exception ex)
            {
                // Errors, including those from the version query, are only logged; the app stays
                // open.
                AppendLog("[새 판] 닫기를 건너뜁니다: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears stored credentials, prepares a version file on the card when needed, and launches
        /// the GiniMappy updater. It then hands monitoring to WatchGiniUpdaterAsync on a background
        /// task.
        /// </summary>
        private async Task RunGiniSerialOnlyAsync(string? fixedModelCell, string? label, string? company)
        {
            try
            {
                _jobSeq++;
                AppendLog("[순정형지니] " + label + " - UpdateCenter 실행 준비...");
                // Existing updaters are killed first, and the 600 ms pause comes before the card
                // is touched.
                ExternalUpdaterService.KillAllExistingUpdaters(leaveIe: false, andBrowser: false);
                await Task.Delay(600);
                // The selected drive is used first; otherwise the first usable removable drive is
                // taken. A drive name of "E:\" yields "E", and if no drive qualifies the text
                // stays empty.
                string text = (cmbDrives.SelectedItem as DriveInfoModel)?.DriveLetter ?? "";
                if (text.Length == 0)
                {
                    foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                    {
                        if (DriveService.IsUsableRemovable(driveInfo))
                        {
                            text = driveInfo.Name.Substring(0, 1);
                            break;
                        }
                    }
                }

                _registrySyncService.ClearGiniMappyCredentials();
                AppendLog("[순정형지니] UpdateCenter 저장 계정을 지웠습니다.");
                if (fixedModelCell != null && text.Length > 0)
                {
                    try
                    {
                        // Both "E" and "E:\" become "E:\", because trailing backslashes and colons
                        // are trimmed before ":\" is appended.
                        string cardRoot = text.TrimEnd('\\', ':') + ":\\";
                        string? text2 = null;
                        string[] array = new string[4]
                        {
                            "SpeedNavi_GiNi",
                            "GNA",
                            "GNX",
                            "mappy"
                        };
                        // The first folder in this fixed order that already holds VersionInfo.ver
                        // is kept, and no new file is written.
                        foreach (string text3 in array)
                        {
                            if (File.Exists(Path.Combine(cardRoot, text3, "VersionInfo.ver")))
                            {
                                text2 = text3;
                                break;
                            }
                        }

                        if (text2 != null)
                        {
                            AppendLog("[순정형지니] 카드의 기존 " + text2 + "\\VersionInfo.ver를 그대로 사용합니다.");
                        }
                        else
                        {
                            // A cell starting with "GNA_" or "GNX_" (any case) selects "gna" or
                            // "gnx"; any other cell falls back to company, which may be null.
                            string? numberSel = fixedModelCell.StartsWith("GNA_", StringComparison.OrdinalIgnoreCase) ? "gna" : (fixedModelCell.StartsWith("GNX_", StringComparison.OrdinalIgnoreCase) ? "gnx" : company);
                            ExternalUpdaterService.PrepareGiniCardVersionFileAtRoot(cardRoot, fixedModelCell, numberSel, AppendLog, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged, and the updater launch below still
                        // proceeds.
                        AppendLog("[순정형지니] 버전파일 생성 실패: " + ex.Message);
                    }
                }

                NaviModelItem? matchedModel = null;
                if (fixedModelCell != null && text.Length > 0)
                {
                    // The model is looked up by cell name plus ".ver", so "GNA_X" is searched as
                    // "GNA_X.ver". This happens only when a drive is known; otherwise matchedModel
                    // stays null.
                    matchedModel = await _dbService.FindModelByMemoryVerAsync(fixedModelCell + ".ver", AppendLog);
                }

                PreWriteCardHistory(text, matchedModel, "");
                // Without a card drive the launch falls back to "C".
                bool ok = _updaterService.LaunchUpdaterProcess(VendorCategory.GiniMappy, (text.Length > 0) ? text : "C", out string message, "지니", "", "gini", "", "", "");
                AppendLog("[순정형지니] " + message);
                if (!ok)
                {
                    // The retry delegate reruns this method with the same three arguments.
                    await HandleLaunchFailureAsync(VendorCategory.GiniMappy, "지니 (UpdateCenter)", () => RunGiniSerialOnlyAsync(fixedModelCell, label, company));
                    return;
                }

                RecordInstallMonitor(new NaviModelItem
                {
                    ModelName = label
                });
                BeginUpdaterSession(VendorCategory.GiniMappy, text, matchedModel, false, null, "");
                // The watcher is started without awaiting, so this method returns as soon as the
                // session begins.
                _ = Task.Run(() => WatchGiniUpdaterAsync(fixedModelCell, label, company));
            }
            catch (Exception ex2)
            {
                AppendLog("[순정형지니] 오류: " + ex2.Message);
            }
        }

        /// <summary>
        /// Shows the paid-model notice when the vouchers-used-up popup appears. For an own account
        /// it closes the updater and deletes the device row; for another account it leaves the
        /// window and the row in place. It logs an event either way.
        /// </summary>
        private async Task ShowInaviVoucherUsedUpNoticeAsync(NaviModelItem? model)
        {
            // Only serial-only 3D models get a key. An empty key later skips deletion.
            string key = (model != null && WindowAutomationService.IsSerialOnlyInavi3d(model.ModelGubun, model.ModelName)) ? Inavi3dKeyFor(model) : "";
            // Adds ".ver" when missing, so "ABC123" becomes "ABC123.ver".
            string verKey = (key.Length > 0 && !key.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)) ? (key + ".ver") : key;
            string keyTail;
            // keyTail holds the last three characters without ".ver"; "ABC123.ver" gives "123".
            // Keys shorter than three characters give "".
            if (key.Length < 3)
            {
                keyTail = "";
            }
            else
            {
                string bare = verKey.EndsWith(".ver", StringComparison.OrdinalIgnoreCase) ? verKey.Substring(0, verKey.Length - 4) : verKey;
                int start = bare.Length - 3;
                keyTail = bare.Substring(start, bare.Length - start);
            }

            string modelName = model?.ModelName ?? "";
            AppendLog("[아이나비] '업그레이드 이용권을 모두 사용' 창이 떴습니다 - 유료 모델 안내를 띄웁니다 (" + ((modelName.Length > 0) ? modelName : "모델 모름") + ").");
            try
            {
                // Input is unblocked so the user can answer the notice.
                WindowAutomationService.BlockUserInput?.Invoke(false);
            }
            catch
            {
            }

            string account = _inaviPaidLoginId.Trim();
            string accountSource = "이번 로그인";
            // The row's RegId is used only when this login supplied no id and the store did not
            // log in itself. With self-login and no id, the account stays empty.
            if (account.Length == 0 && !_inaviPaidSelfLogin)
            {
                account = (model?.RegId ?? "").Trim();
                accountSource = "대장 줄";
            }

            bool ours = false;
            string why = _inaviPaidSelfLogin ? "매장이 매니저에 직접 로그인" : "계정 모름";
            if (account.Length > 0)
            {
                try
                {
                    (ours, why) = await _dbService.ClassifyInaviAccountAsync(account, _loginAccount?.BranchName ?? "");
                }
                catch (Exception ex)
                {
                    // If classification fails, the local account check decides instead, and the
                    // error text becomes the reason.
                    ours = DatabaseService.IsOurInaviAccount(account);
                    why = "가르기 실패 - " + ex.Message;
                }
            }

            AppendLog($"[아이나비] 계정 {((account.Length > 0) ? account : "(모름)")}({accountSource}) → {(ours ? "ralderex 계정" : "대리점 계정")} · {why}");
            // This flag marks the notice as open and is cleared in the finally block even if
            // showing it throws.
            _inaviPaidNoticeUp = true;
            int killed = 0;
            nint popup = IntPtr.Zero;
            // An own account has its updater killed and its login browsers closed without
            // awaiting. Any other account keeps its windows, and the popup handle is found so the
            // notice can sit beside it.
            if (ours)
            {
                killed = _updaterService.KillUpdater(VendorCategory.Inavi);
                _ = CloseVendorLoginBrowsersAsync(5);
                AppendLog($"[아이나비] ralderex 계정이라 아이나비를 닫았습니다 (프로그램 {killed}) - 유료 모델 안내를 띄웁니다.");
            }
            else
            {
                _inaviBrowserCloseHeld = true;
                popup = WindowAutomationService.FindInaviVoucherUsedUpPopup();
                AppendLog("[아이나비] 대리점 계정이라 아이나비 창은 그대로 두고 그 옆에 유료 모델 안내를 띄웁니다.");
            }

            try
            {
                // No owner is passed while the main form is minimized.
                Inavi3dPaidForm.ShowFor((WindowState != FormWindowState.Minimized) ? this : null, modelName, popup, ours);
            }
            finally
            {
                _inaviPaidNoticeUp = false;
                RestoreWindowFront();
            }

            int removed = 0;
            // Deletion happens only for an own account with a known key.
            if (!ours)
            {
                AppendLog("[아이나비] 대리점 계정이라 ralderex 서버 3D 대장은 그대로 둡니다.");
            }
            else if (verKey.Length > 0)
            {
                CancelLateInaviSerialReads();
                string branchName = _loginAccount?.BranchName ?? "";
                removed = await _dbService.DeleteInavi3dDeviceAsync(verKey, branchName, AppendLog, forceDelete: false, "유료 모델(이용권 모두 사용) 안내 뒤 지움");
                AppendLog((removed <= 0) ? "[아이나비] ralderex 서버 3D 대장에서 지운 줄이 없습니다." : $"[아이나비] 이 기기를 ralderex 서버 3D 대장에서 지웠습니다({removed}줄).");
                try
                {
                    string driveLetter = (cmbDrives.SelectedItem as DriveInfoModel)?.DriveLetter ?? "";
                    // Card history is cleared only when a drive is selected and at least one row
                    // was removed; errors are ignored.
                    if (driveLetter.Length > 0 && removed > 0)
                    {
                        CardHistoryService.ClearHistory(driveLetter, AppendLog);
                    }
                }
                catch
                {
                }
            }
            else
            {
                AppendLog("[아이나비] 이 카드의 3D 열쇠를 몰라 대장에서는 지우지 않습니다.");
            }

            // The event target prefers the key, then the model name, then a fixed label.
            string target = (verKey.Length > 0) ? verKey : ((modelName.Length > 0) ? modelName : "아이나비");
            new BranchEventService().LogAsync("inavi3d_reg", _loginAccount?.Id ?? "(로그인전)", target, $"{keyTail} · 유료 모델(이용권 모두 사용) 안내 · {(ours ? "ralderex 계정" : "대리점 계정")} {account} · {(ours ? $"아이나비 닫음 {killed} · 대장 지움 {removed}줄" : "아이나비 그대로 · 대장 그대로")}", true);
        }
    }
}
