/*
 * Opens the signed-in store's board, library and customer-management screens inside MainForm. A
 * tab already cached in _menuTabs under its key is reused instead of building a new form, and
 * permissions come from the grade CustomerCrmService returns for the login id. Install start and
 * finish are sent to the event-history service; RecordInstallMonitor resets the shared fields that
 * RecordInstallDone reads, so one finish record follows each start. The remaining methods handle
 * models whose maker no longer updates maps: after a confirm dialog they hand a server archive to
 * ShowDriveInstallWindow, or open a web page in a WebView2Form or the shell.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using Dalvavel.Admin;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Opens a board tab keyed "board:" plus the board id. The flags passed to NoticeBoardForm
        /// depend on that id and on whether the account has grade 255 or above.
        /// </summary>
        private async Task ShowNativeBoardAsync(string board, string title, string icon)
        {
            // Without a login it shows a notice and returns before any child window is closed or
            // any tab is opened.
            if (_loginAccount == null)
            {
                UiStyle.ShowNotice(this, icon, title, "로그인한 뒤에 볼 수 있습니다. 위쪽에서 매장 아이디로 로그인해 주세요.",
                    UiStyle.Accent);
                return;
            }
            CloseTransientChildWindows();

            // 같은 게시판 창이 이미 있으면 그 창을 다시 보여 준다 — 열 때마다 새로 만들지 않는다.
            string key = "board:" + board;
            if (_menuTabs.TryGetValue(key, out var cached) && !cached.IsDisposed)
            {
                // The factory hands back the cached form, so OpenMenuTab only shows it again. The
                // list is reloaded without awaiting so posts added since the last view appear. Its
                // permission flags stay as they were on first open.
                OpenMenuTab(key, () => cached, scaleContent: false);
                if (cached is NoticeBoardForm nb0) nb0.ReloadListAsync();
                return;
            }

            // Created once and kept in the field, so every board and later reopen share the same
            // NoticeService.
            if (_noticeSvc == null) _noticeSvc = new NoticeService();

            // 관리자(grade 255)면 글 등록·수정이 가능하고, 대리점명이 있으면 그 이름으로 쓴다.
            bool isAdmin = false;
            // Falls back to the fixed admin label when BranchName is null. An admin with a
            // non-blank Agency overrides it below.
            string writer = _loginAccount?.BranchName ?? "관리자";
            try
            {
                if (_loginAccount != null)
                {
                    if (_crmService == null) _crmService = new CustomerCrmService();
                    var admin = await _crmService.GetAdminAsync(_loginAccount.Id);
                    // Any exception from the lookup is swallowed below, leaving isAdmin false and
                    // the branch name as writer.
                    if (admin.Found && admin.Grade >= 255)
                    {
                        isAdmin = true;
                        if (!string.IsNullOrWhiteSpace(admin.Agency)) writer = admin.Agency;
                    }
                }
            }
            catch { }

            // Example: a non-admin on "navistory" gets create and comments but no modify. A
            // non-admin on any other id gets none of these, and "fw_m" additionally opens in
            // archive mode.
            bool canCreate = board == "navistory" || isAdmin;
            bool canModify = isAdmin;
            bool allowComment = board == "navistory";
            bool archive = board == "fw_m";
            bool showSearch = true;

            OpenMenuTab(key, () => new NoticeBoardForm(
                _noticeSvc, AppendLog, writer, board, title, icon,
                canCreate, canModify, allowComment, showSearch, archive), scaleContent: false);
        }

        /// <summary>
        /// Opens the library tab. A null category leaves the form's own selection. No login is
        /// required, but upload rights (isAdmin) are granted only for a logged-in account with
        /// grade 255 or above.
        /// </summary>
        private async Task ShowLibraryAsync(string? category = null)
        {
            CloseTransientChildWindows();

            // 이미 열린 자료실이 있으면 그 창을 다시 보여 준다 — 열 때마다 새로 만들지 않는다.
            if (_menuTabs.TryGetValue("library", out var cached) && !cached.IsDisposed)
            {
                OpenMenuTab("library", () => cached, scaleContent: false);
                if (cached is LibraryForm lf0)
                {
                    // The category is applied before the reload so the list loads for the
                    // requested category.
                    if (category != null) lf0.SelectCategory(category);
                    lf0.ReloadListAsync();
                }
                return;
            }

            if (_librarySvc == null) _librarySvc = new LibraryService();

            // 올리기 권한은 관리자(등급 255)만.
            bool isAdmin = false;
            try
            {
                if (_loginAccount != null)
                {
                    if (_crmService == null) _crmService = new CustomerCrmService();
                    var admin = await _crmService.GetAdminAsync(_loginAccount.Id);
                    if (admin.Found && admin.Grade >= 255) isAdmin = true;
                }
            }
            catch { }

            // The factory runs only when no live cached tab exists, and it selects the category
            // before the form is first shown.
            OpenMenuTab("library", () =>
            {
                var f = new LibraryForm(_librarySvc, AppendLog, isAdmin);
                if (category != null) f.SelectCategory(category);
                return f;
            }, scaleContent: false);
        }

        /// <summary>
        /// Opens customer management after a grade check. It returns silently when nobody is logged
        /// in, and reuses an existing cover window or tab before doing any server lookup.
        /// </summary>
        private async Task ShowCustomerWindowAsync()
        {
            if (_loginAccount == null) return;
            CloseTransientChildWindows();

            // 이미 떠 있으면 중복 검증/생성 방지 (잘못 눌러도 창 하나만)
            if (_coverForm is CustomerForm already && !already.IsDisposed)
            {
                // A form covering the whole window is checked before the tab cache; failures while
                // bringing it forward are ignored.
                try { already.BringToFront(); already.Focus(); } catch { }
                return;
            }

            // 이미 탭으로 열린 고객관리가 있으면 창을 새로 만들지 않고 그 탭으로 다시 보여 준다.
            if (_menuTabs.TryGetValue("customer", out var cachedCust) && !cachedCust.IsDisposed)
            {
                OpenMenuTab("customer", () => cachedCust, scaleContent: false);
                return;
            }

            // 이 계정의 고객관리 등급/지점 조회
            if (_crmService == null) _crmService = new CustomerCrmService();
            // Every path below assigns admin: a direct answer, a retry, an automatic registration,
            // or a substitute value built in the catch block.
            CustomerCrmService.AdminInfo admin;
            try
            {
                admin = await _crmService.GetAdminAsync(_loginAccount.Id);
                // 일시 실패(Failed) — 한 번 더 시도한다.
                if (admin.Failed)
                {
                    AppendLog("[고객관리] 고객관리 서버 응답이 없어 한 번 더 시도합니다...");
                    // The retry runs once, after a 1.2 second pause, and only when the first
                    // answer was Failed. A second failure falls through to the connection notice
                    // below.
                    await Task.Delay(1200);
                    admin = await _crmService.GetAdminAsync(_loginAccount.Id);
                }
                // 응답은 됐지만 이 ID 가 없으면 새 지점으로 보고 고객관리에 자동 등록한다.
                if (!admin.Found && !admin.Failed)
                {
                    // Runs only when the server answered but the id is unknown. The registration
                    // result replaces admin, so a failed registration leaves Found false and the
                    // grade check below refuses access.
                    admin = await _crmService.EnsureAdminAsync(
                        _loginAccount.Id, _loginAccount.BranchName);
                    if (admin.Found)
                    {
                        AppendLog("[고객관리] 신규 지점 - 고객관리 DB에 자동 등록했습니다 ("
                                  + admin.Agency + ").");
                    }
                    else if (!string.IsNullOrEmpty(admin.Error))
                    {
                        AppendLog("[고객관리] 신규 지점 자동 등록에 실패했습니다 - " + admin.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog($"[고객관리] 권한 확인 실패: {ex.Message}");
                // A thrown lookup is logged and replaced by a constructed AdminInfo, so the checks
                // below still have a value to test.
                admin = new CustomerCrmService.AdminInfo(false, 0, 0, "", true, null);
            }

            if (admin.Failed)
            {
                AppendLog("[고객관리] 고객관리 서버에 연결하지 못했습니다."
                          + (String.IsNullOrEmpty(admin.Error) ? "" : " (" + admin.Error + ")"));
                UiStyle.ShowNotice(this, "⚠️", "고객관리", "고객관리 서버에 연결하지 못했습니다.\n"
                                   + "잠시 후 다시 눌러 주세요.\n\n"
                                   + "계속 안 되면 본사로 연락 주세요.", UiStyle.Warning);
                return;
            }
            // Example: grade 150 passes and is scoped to its own agency, while grade 99 or an
            // unknown id is refused here.
            if (!admin.Found || admin.Grade < 100)
            {
                AppendLog($"[고객관리] 고객목록 권한이 없습니다 (등급 {admin.Grade}).");
                UiStyle.ShowNotice(this, "🔒", "고객관리", "이 계정은 고객관리를 쓸 수 있는 권한이 없습니다.\n본사로 연락 주세요.",
                    UiStyle.Warning);
                return;
            }

            // 등급 200 이상은 전체 지점, 그 아래는 자기 대리점 지점만.
            string? scope = admin.Grade >= 200 ? null : admin.Agency;
            // Example: grade 200 gives a null scope, logged as all branches; grade 150 with agency
            // X gives scope X.
            AppendLog($"[고객관리] 고객 CRM 창을 엽니다. (등급 {admin.Grade}, {scope ?? "전체"})");

            CustomerForm? shown;
            // The cover path builds the form with showAdminLauncher true. The tab path uses the
            // constructor's default for it, and the factory is ignored if a tab already exists.
            if (CustomerWantsOwnWindow())
            {
                var newForm = new CustomerForm(_crmService, AppendLog, scope, admin.Idx,
                                               admin.Agency, admin.Grade, showAdminLauncher: true);
                AppendLog($"[고객관리] 세로가 좁아(작업 {WorkAreaForWindow().Height}) 탭 대신 창 전체를 덮어 띄웁니다.");
                CoverWholeWindow(newForm);
                shown = newForm;
            }
            else
            {
                // 탭(메뉴 옆)으로 띄운다.
                shown = OpenMenuTab("customer", () => new CustomerForm(_crmService, AppendLog, scope,
                                               admin.Idx, admin.Agency, admin.Grade), scaleContent: false)
                    as CustomerForm;
            }

            // 비어 있으면 첫 손님 안내를 모달로 — 닫기는 직원이 고른다.
            if (shown != null && admin.Grade < 200 && !string.IsNullOrWhiteSpace(admin.Agency))
                _ = ShowCustomerWelcomeAsync(shown, admin.Agency);
        }

        // 등록된 손님이 없을 때만 첫 손님 안내를 모달로 띄운다.
        private async Task ShowCustomerWelcomeAsync(CustomerForm cf, string agency)
        {
            // Launched fire-and-forget only for grades below 200 with a non-blank agency. Every
            // exception, including the lookup, is swallowed so the customer screen stays usable.
            // The null-forgiving operator relies on the caller having created _crmService.
            try
            {
                bool hasAny = await _crmService!.HasCustomersAsync(agency);
                // The form may have been closed or hidden while the lookup was awaited, so no
                // dialog is shown then.
                if (!hasAny && !cf.IsDisposed && cf.Visible)
                {
                    AppendLog("[고객관리] 등록된 손님이 없어 사용 안내를 띄웁니다.");
                    using var welcome = new CustomerWelcomeForm(_loginAccount?.BranchName ?? "");
                    var r = welcome.ShowDialog(this);
                    // The modal dialog can outlive the form, so disposal is checked again before
                    // acting. OK starts a new customer, Yes starts an upload, and any other result
                    // only closes the dialog.
                    if (cf.IsDisposed) return;
                    if (r == DialogResult.OK) cf.StartNewCustomer();
                    else if (r == DialogResult.Yes) cf.StartUpload();
                }
            }
            catch { }
        }

        // 입력 막기 안전장치: 시간이 지나면 스스로 풀어 손님 PC를 잠근 채 두지 않는다.
        private void InputBlockGuardTick(object sender, EventArgs e)
        {
            // The timer is stopped first so the guard acts once per start. Input is released only
            // if it is still blocked. The 60 seconds in the log is fixed text, not read from the
            // timer.
            try
            {
                _inputBlockGuard?.Stop();
                if (RemoteSupport.InputBlocker.IsBlocked)
                {
                    RemoteSupport.InputBlocker.Set(false);
                    AppendLog("[안내] 입력 막기가 60초를 넘겨 스스로 풀렸습니다.");
                }
            }
            catch { }
        }

        // ---- 설치 모니터링 ---------------------------------------------
        // 설치 시작을 기록한다 — 모델·카드 정보와 함께 이력 서버에 남긴다.
        private void RecordInstallMonitor(NaviModelItem model, bool auto = false)
        {
            // Without a login nothing is recorded and the shared fields keep their previous
            // values.
            if (_loginAccount == null) return;
            var account = _loginAccount;
            // Resets the state RecordInstallDone reads. Clearing _legacyMonitorWritten re-arms the
            // single finish record for this model.
            _lastInstallModel = model;
            _legacyMonitorWritten = false;
            _updaterStartedAt = DateTime.Now;

            string cardInfo = "";
            try
            {
                // The root is built from the first letter of the drive, e.g. "e" gives "E:\". The
                // size is divided by 2^30: 31914983424 bytes becomes "29.7GB", followed by the
                // file system name. Any error leaves cardInfo empty.
                if (cmbDrives.SelectedItem is DriveInfoModel drive && drive.DriveLetter.Length > 0)
                {
                    var info = new DriveInfo(char.ToUpperInvariant(drive.DriveLetter[0]) + ":\\");
                    if (info.IsReady)
                        cardInfo = $" · 카드 {info.TotalSize / 1073741824.0:0.#}GB {info.DriveFormat}";
                }
            }
            catch { }

            // The send runs on the thread pool with model and account captured as locals, so a
            // later login or install does not change this record. Errors are discarded.
            _ = Task.Run(async () =>
            {
                try
                {
                    int sinceStart = (int)(DateTime.Now - Program.StartedAt).TotalSeconds;
                    string how = auto ? " · 자동인식" : " · 매장이 누름";
                    // The startup note is added only within 120 seconds of launch. Example: 45
                    // seconds after an update restart appends "앱 시작 45초 뒤(업데이트 재시작)".
                    if (sinceStart <= 120)
                    {
                        how += " · 앱 시작 " + sinceStart + "초 뒤"
                               + (Program.StartedAfterUpdate ? "(업데이트 재시작)" : "");
                    }
                    string updater = "";
                    if (model.Category == VendorCategory.GiniMappy)
                    {
                        // An empty updater version is shown as unknown rather than left blank.
                        string ver = _updaterService.GetUpdaterFileVersion(VendorCategory.GiniMappy);
                        updater = " · 지니판 " + (ver.Length > 0 ? ver : "모름");
                    }
                    await new BranchEventService().LogAsync("install", account.Id, model.ModelName,
                        $"카드버전={model.MemoryVer}{how}{updater}{cardInfo}", true, null);
                    // The recent-work list is reloaded only after the log call finishes, so it can
                    // include this entry.
                    await LoadRecentWorkAsync(true);
                }
                catch (Exception) { }
            });
        }

        // 설치 끝을 한 번만 기록한다.
        private void RecordInstallDone(string why)
        {
            // The flag is set before the task starts, so a second call arriving while the first
            // send is pending still returns here. Nothing is sent unless both a start model and a
            // login exist.
            if (_legacyMonitorWritten) return;
            var model = _lastInstallModel;
            var account = _loginAccount;
            if (model == null || account == null) return;
            _legacyMonitorWritten = true;
            _ = Task.Run(() => SendInstallDoneAsync(model, account, why));
        }

        private bool ShowInstallModelConfirm(NaviModelItem m)
        {
            // Asks with a 7 second limit. A timeout is only logged here, and the returned ok
            // decides whether the install proceeds.
            var (ok, timedOut) = InstallConfirmCard.Ask(this, m.CategoryName ?? "", m.ModelName ?? "", 7);
            if (timedOut)
                AppendLog("[설치 확인] 7초가 지나 저절로 설치를 시작합니다 - " + m.ModelName);
            return ok;
        }

        internal void ForgetRunningFlow()
        {
            _runningFlowModel = "";
            _runningFlowAt = DateTime.MinValue;
        }

        /// <summary>
        /// A missing login passes a null grant to IsAgencyAdmin.
        /// </summary>
        private bool IsAgencyAdminAccount => AgencyAdminForm.IsAgencyAdmin(_loginAccount?.Grant);

        private async void ShowJyMapInstall()
        {
            if (IsDisposed) return;
            AppendLog("[JY 지도] 통짜 JyMap.zip 을 받습니다(ralderex 서버에 있으면 받으면서 넣습니다).");
            // Opens the install window with no model or drive and the JyMapPlan file list.
            ShowDriveInstallWindow(null, null, JyMapPlan, "JY 네비게이션 (최종 버전)", "", false, false, "",
                null, "", true, null);
        }

        /// <summary>
        /// Runs the card flow in order: log recognition, require a target drive, read the volume
        /// serial, skip cards declined twice today, confirm, then open the install window.
        /// NoteJyMapStep records each step with its success flag.
        /// </summary>
        private async Task HandleJyMapAsync(DriveInfoModel targetDrive)
        {
            var log = new BranchEventService();
            string who = _loginAccount?.Id ?? "(로그인전)";
            AppendLog("[JY 지도] JY 네비게이션 카드입니다 - 서비스가 끝난 모델이라 최종 버전 지도를 넣어 드립니다.");
            NoteJyMapStep("카드 인식", true, log, who);

            if (targetDrive == null)
            {
                AppendLog("[JY 지도] 중단 - 넣을 메모리가 없습니다.");
                UiStyle.ShowNotice(this, "💾", "메모리 선택", "지도를 넣을 메모리를 꽂고 목록에서 골라 주세요.",
                    UiStyle.Warning);
                NoteJyMapStep("넣을 메모리 없음", false, log, who);
                return;
            }

            string serial = "";
            try
            {
                // Takes up to the first two characters of the drive letter plus a backslash, e.g.
                // "E:" becomes "E:\". A read failure leaves serial empty, which turns off decline
                // counting for this card.
                serial = CardBackupService.ReadVolumeSerial(
                    targetDrive.DriveLetter.Substring(0, Math.Min(2, targetDrive.DriveLetter.Length)) + "\\");
            }
            catch { }

            // 같은 카드를 오늘 두 번 취소했으면 더 묻지 않는다.
            string declineKey = DateTime.Today.ToString("yyyyMMdd") + "|" + serial;
            // The key joins the date as yyyyMMdd with the serial, so counts start over the next
            // day. After the first cancel the count is 1 and the user is asked again; after the
            // second it is 2, and later inserts stop here.
            if (serial.Length > 0 && _jyDeclined.TryGetValue(declineKey, out int declined) && declined >= 2)
            {
                AppendLog("[JY 지도] 이 메모리는 오늘 두 번 [취소] 하셔서 더 묻지 않습니다. 넣으시려면 검색 칸에 JY 를 쳐서 고르세요.");
                NoteJyMapStep("오늘 취소한 카드 - 다시 안 물음", false, log, who);
                return;
            }

            string message = "JY 네비게이션 [제이와이커스텀(주)]\n\n"
                             + "이 모델은 제조사 업데이트 서비스가 끝났습니다.\n"
                             + "맵토리가 보관 중인 <최종 버전> 지도를 메모리에 넣어 드립니다.\n\n"
                             + $"메모리: {targetDrive.DriveLetter}  (전체 {targetDrive.TotalSizeFormatted})\n\n"
                             + "  ① [지도 넣기] 를 누르면 최종 버전 지도를 받아 압축을 풀어 넣습니다\n"
                             + "  ② 다 되면 메모리를 빼서 내비게이션에 꽂으면 됩니다\n\n"
                             + "지도가 커서(10.6GB) 다 넣기까지 20분 넘게 걸립니다.\n"
                             + "막대가 천천히 가도 멈춘 것이 아니니 창을 닫거나 메모리를 뽑지 마세요.";
            // ShowConfirm returns false for the cancel button or for closing the dialog.
            if (!UiStyle.ShowConfirm(this, "JY 네비게이션 (서비스 종료 모델)", UiStyle.Accent, message,
                    "지도 넣기", UiStyle.Accent, "취  소"))
            {
                AppendLog("[JY 지도] 매장이 [취소] 를 눌렀습니다.");
                NoteJyMapStep("매장이 취소", false, log, who);
                if (serial.Length > 0)
                    _jyDeclined[declineKey] = (_jyDeclined.TryGetValue(declineKey, out int prev) ? prev : 0) + 1;
                return;
            }

            AppendLog("[JY 지도] 보관 중인 최종 버전 지도를 받습니다...");
            NoteJyMapStep("설치 창 띄움", true, log, who);
            ShowJyMapInstall();
            // The install proceeds through ShowJyMapInstall; this await only completes the async
            // method.
            await Task.CompletedTask;
        }

        private static bool IsTmapAutoModel(NaviModelItem m)
        {
            // Spaces are removed before matching, so a model name with spaces between the marker
            // words still matches, in any letter case.
            string name = (m.ModelName ?? "").Replace(" ", "");
            return name.Contains("순정T-MAP", StringComparison.OrdinalIgnoreCase)
                   || name.Contains("순정TMAP", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOurServerMapUrl(string url)
        {
            // True only for a .zip address under one of four fixed prefixes, compared
            // case-insensitively.
            return url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                   && (url.StartsWith("http://dl.dalvavel.example/mirror/eol/", StringComparison.OrdinalIgnoreCase)
                       || url.StartsWith("http://www.dalvavel.example/eol/", StringComparison.OrdinalIgnoreCase)
                       || url.StartsWith("https://r2.dalvavel.example/eol/", StringComparison.OrdinalIgnoreCase)
                       || url.StartsWith("https://pub.dalvavel.example/eol/", StringComparison.OrdinalIgnoreCase));
        }

        // 본사 서버에 있는 지도 압축이면 받아서 메모리에 풀어 넣는다.
        private bool TryInstallEolMapFromOurServer(NaviModelItem m, string url)
        {
            // False means the caller must handle the model another way. True means it was handled,
            // which includes a cancel.
            if (!IsOurServerMapUrl(url)) return false;

            // The last path segment is unescaped, e.g. a name ending in "My%20Map.zip" gives "My
            // Map.zip". An empty name returns false.
            string fileName = Uri.UnescapeDataString(url.Substring(url.LastIndexOf('/') + 1));
            if (fileName.Length == 0) return false;

            var eolLog = new BranchEventService();
            string who = _loginAccount?.Id ?? "(로그인전)";
            void Note(string step, bool ok)
            {
                // Each step is logged fire-and-forget under the "eol_map" event without waiting
                // for the server.
                _ = eolLog.LogAsync("eol_map", who, m.ModelName, step, ok, null);
            }

            // This flag chooses the log tag, dialog title, dialog text and install window title.
            bool vendorZip = m.IsVendorZipMap;
            string tag = vendorZip ? "제조사지도" : "종료모델";
            string title = vendorZip ? "제조사가 지도파일로 주는 모델입니다" : "서비스 종료 모델입니다";
            string nl = Environment.NewLine;
            string body = vendorZip
                ? m.ModelName + nl + nl
                  + "이 모델은 제조사가 지도를 <내려받는 파일>로 줍니다." + nl
                  + "맵토리가 그 파일을 대신 받아 메모리에 풀어 넣어 드립니다." + nl
                  + "서비스가 끝난 모델이 아니며, 새 지도가 나오면 또 받으실 수 있습니다." + nl + nl
                  + "  1) [지도 넣기] 를 누르면 지도를 받아 압축을 풀어 넣습니다" + nl
                  + "  2) 다 되면 메모리를 빼서 내비게이션에 꽂으면 됩니다" + nl + nl
                  + "받는 동안 메모리를 뽑지 마세요."
                : m.ModelName + nl + nl
                  + "이 모델은 제조사 지도 업데이트 서비스가 끝났습니다." + nl
                  + "맵토리가 보관 중인 <최종 버전> 지도를 메모리에 넣어 드립니다." + nl
                  + "이 지도가 마지막이며, 앞으로 더 새 지도는 나오지 않습니다." + nl + nl
                  + "  1) [지도 넣기] 를 누르면 최종 버전 지도를 받아 압축을 풀어 넣습니다" + nl
                  + "  2) 다 되면 메모리를 빼서 내비게이션에 꽂으면 됩니다" + nl + nl
                  + "받는 동안 메모리를 뽑지 마세요.";

            if (!UiStyle.ShowConfirm(this, title, UiStyle.Accent, body, "지도 넣기", UiStyle.Accent, "취  소"))
            {
                AppendLog("[" + tag + "] 매장이 [취소] 를 눌렀습니다 - " + m.ModelName);
                Note("매장이 취소", false);
                // Cancel still returns true so the caller does not fall back to opening the
                // maker's site.
                return true;
            }

            AppendLog($"[{tag}] {(vendorZip ? "제조사 지도파일로" : "본사 보관본으로")} 넣습니다: {m.ModelName} ({fileName})");
            Note((vendorZip ? "제조사 지도파일" : "본사 보관본") + " 설치 창 - " + fileName, true);
            // The install start is recorded before the window opens, arming the later finish
            // record.
            RecordInstallMonitor(m, false);
            // The plan has a single entry: an empty first item and the archive file name.
            ShowDriveInstallWindow(null, null, new (string, string)[] { ("", fileName) },
                vendorZip ? m.ModelName + " (제조사 지도)" : m.ModelName + " (최종 버전)",
                "", false, false, vendorZip ? "지도 설치" : "", null, "", false, null);
            return true;
        }

        // 서비스 종료 모델 — 본사 보관본이 있으면 넣고, 없으면 제조사 지도 받는 곳을 연다.
        private bool TryOpenVendorEolSite(NaviModelItem m)
        {
            // A null model or a missing site address returns false.
            string? url = m?.VendorSiteUrl;
            if (m == null || url == null) return false;
            // Addresses on this one host return false, leaving them to the caller.
            if (url.Contains("tmapmobility.com", StringComparison.OrdinalIgnoreCase)) return false;
            if (TryInstallEolMapFromOurServer(m, url)) return true;

            AppendLog("[종료모델] 제조사 사이트로 안내합니다: " + m.ModelName + " - " + url);
            _ = new BranchEventService().LogAsync("eol_map", _loginAccount?.Id ?? "(로그인전)", m.ModelName,
                "제조사 사이트 안내 - " + url, true, null);
            RecordInstallMonitor(m, false);

            string note = "이 모델은 맵토리에서 설치하지 않습니다. 위 제조사 페이지에서 내 기기에 맞는 지도를 직접 받으세요."
                          + Environment.NewLine
                          + "받은 파일은 압축을 풀어 SD/USB 메모리에 넣고 기기에 꽂으면 됩니다. (문의: 제조사 고객센터)";
            // The page opens in a WebView2Form sized like the main window, keyed by its address,
            // with the note text shown.
            ShowSingleBoardWindow(url, () => new WebView2Form(url, m.ModelName + " - 제조사 지도 받는 곳", note)
            {
                Size = Size
            });
            // Once this point is reached the model counts as handled even though nothing was
            // installed.
            return true;
        }

        private void ShowLegacyTmapPage(NaviModelItem m, string tmapPage)
        {
            // Company values starting with "sshard" open a fixed page on the company server; all
            // others open tmapPage through the shell.
            string company = m.Company.Trim();
            if (company.StartsWith("sshard", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the six-letter prefix. Example: "sshard" gives "sshard.htm", "sshard1"
                // gives "sshard2.htm", and "sshard3" gives "sshard3.htm".
                string suffix = company.Substring(6).Trim();
                string page = suffix switch
                {
                    "" => "sshard.htm",
                    "1" => "sshard2.htm",
                    _ => "sshard" + suffix + ".htm"
                };
                string legacy = "http://dalvavel.example/" + page;
                AppendLog("[T맵 오토] 예전 방식 - " + legacy + " 페이지를 엽니다.");
                ShowSingleBoardWindow(legacy, () => new WebView2Form(legacy, "삼성자동차 업그레이드") { Size = Size });
                return;
            }

            AppendLog("[T맵 오토] 예전 방식 - 제조사 페이지를 엽니다: " + tmapPage);
            try
            {
                // UseShellExecute opens the address with the system's default handler; a failure
                // is only logged.
                Process.Start(new ProcessStartInfo(tmapPage) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppendLog("[T맵 오토] 페이지를 열지 못했습니다: " + ex.Message);
            }
        }
    }
}
