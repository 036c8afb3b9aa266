/*
 * Runs the login side of the main window. Before login it fills the screen with a public IP badge,
 * an embedded logo and a private-network hint. Pressing Enter goes through TryLoginAsync, which
 * blocks overlapping attempts and attempts during an update, then calls TryLoginCoreAsync. That
 * method checks the input, then runs the server checks in order: blocked MAC, locked id, password,
 * scheduled stop, suspension, restriction, PC registration, OTP. Each failure records a login-fail
 * entry and returns early. Only after every check passes is _loginAccount set, background work
 * started and ApplyLoginState run. BeginFreeze and EndFreeze share a depth counter, so nested
 * freezes repaint once, at the outermost end.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Win32 message that switches a window's redrawing off (wParam false) or back on (wParam
    /// true).
    /// </summary>
    private const int WM_SETREDRAW = 0x000B;

    /// <summary>
    /// Runs at most once, started without awaiting from ApplyLoginState. The IP lookup sits outside
    /// the try block, so only the logo part is guarded by its catch.
    /// </summary>
    private async Task LoadPreLoginExtrasAsync()
    {
        var ip = await _machineIdentity.GetPublicIpAsync();
        // An empty string counts as a failed lookup, and both labels are cleared so the badge
        // shows nothing.
        if (ip.Length > 0)
            lblIpValue.Text = ip;
        else { lblIpValue.Text = ""; lblIpSuffix.Text = ""; }   // 조회 실패면 배지 숨김
        CenterIpLabels();   // 값 텍스트 폭에 맞춰 가운데 정렬

        // 로고는 임베드 리소스에서 로드한다.
        try
        {
            var asm = typeof(MainForm).Assembly;
            // The name must match the embedded resource exactly. A mismatch returns null, which
            // hides the logo instead of throwing.
            using var stream = asm.GetManifestResourceStream("Dalvavel.UI.Resources.dalvavel_watermark.png");
            if (stream is not null)
            {
                picLogo.BackColor = Color.Transparent;
                picLogo.SizeMode = PictureBoxSizeMode.Zoom;
                // The size is set before centering because CenterPreLoginLogo positions the logo
                // from picLogo.Width and Height.
                picLogo.Size = new Size(Px(380), Px(103));
                picLogo.Image = Dalvavel.UI.Forms.UiImage.Load(stream);
                CenterPreLoginLogo();
            }
            else
                picLogo.Visible = false;
        }
        catch { picLogo.Visible = false; }
    }

    /// <summary>로고를 공지 영역 "가장 아래" 바싹 붙여서 가운데에 둔다.
    ///  영역 높이가 바뀌어도 항상 하단(-24px)에 유지한다.</summary>
    private void CenterPreLoginLogo()
    {
        // Returning early when there is no image makes calls before the logo has loaded harmless.
        if (picLogo.Image == null) return;
        // For example, a 800-wide area and a 380-wide logo give Left = (800 - 380) / 2 = 210.
        picLogo.Left = (pnlNoticeArea.ClientSize.Width - picLogo.Width) / 2;
        // For example, an area 600 high and a logo 103 high give Top = 600 - 103 - 24 = 473.
        picLogo.Top = pnlNoticeArea.ClientSize.Height - picLogo.Height - 24;
    }

    /// <summary>사내망(라우터 안) 접속 여부 — 공유기/사내 LAN 환경 안내 표시용</summary>
    private static bool IsBehindRouter()
    {
        // Any exception while listing adapters is swallowed, and the result falls through to
        // false.
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are not up are skipped, so a disconnected LAN card with a stale
                // address does not count.
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are tested; IPv6 addresses are skipped.
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    var b = addr.Address.GetAddressBytes();
                    // Returns true at the first private IPv4 address found on any adapter that is
                    // up.
                    if (b[0] == 192 && b[1] == 168) return true;                 // 192.168.x.x
                    if (b[0] == 10) return true;                                 // 10.x.x.x
                    // The second octet is checked inclusively, so 172.16.x.x and 172.31.x.x match,
                    // but 172.15.x.x and 172.32.x.x do not.
                    if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;    // 172.16~31.x.x
                }
            }
        }
        catch { }
        return false;
    }

    private async void LoginField_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // Suppressing the key press keeps Enter from reaching the text box as a character.
        e.SuppressKeyPress = true;
        // This is an async void handler. Pressing Enter again during an attempt is ignored because
        // of TryLoginAsync's _loginBusy check.
        await TryLoginAsync();
    }

    private static void FreezePaint(nint handle, bool allow)
    {
        // Passes allow as wParam, so false stops painting of the window and true allows it again.
        SendMessage(handle, WM_SETREDRAW, allow, 0);
    }

    /// <summary>
    /// Only the step from depth 0 to 1 stops painting. Before the handle exists, the call does
    /// nothing and is not counted.
    /// </summary>
    private void BeginFreeze()
    {
        if (!IsHandleCreated) return;
        // Example: ApplyLoginState inside TryLoginCoreAsync's freeze takes the depth 1 to 2, its
        // EndFreeze takes it 2 to 1 with no repaint, and the outer EndFreeze takes it 1 to 0 and
        // repaints.
        if (_freezeDepth++ == 0)
            FreezePaint(Handle, false);
    }

    private void EndFreeze()
    {
        if (!IsHandleCreated) return;
        // The > 0 guard keeps an unmatched EndFreeze from driving the depth negative.
        if (_freezeDepth > 0 && --_freezeDepth == 0)
        {
            FreezePaint(Handle, true);
            // Nothing was drawn while frozen, so all child controls are invalidated and then
            // painted at once with Update.
            Invalidate(true);
            Update();
        }
    }

    private void ApplyLoginState()
    {
        // IsLoggedIn is read once so every toggle below uses the same value.
        var loggedIn = IsLoggedIn;
        BeginFreeze();
        try
        {
            pnlTopNav.Enabled = loggedIn;
            pnlContent.Visible = loggedIn;
            pnlPreLogin.Visible = !loggedIn;
            if (loggedIn)
            {
                // On login, text typed into the reset, signup, find and Q&A panels is cleared.
                HideSignupPanel();
                ClearResetPanelInputs();
                ClearSignupInputs();
                ClearFindPanelInputs();
                ClearQnaPanelInputs();
            }
            // The flag is set before the load starts, so the extras load only the first time the
            // logged-out view is applied.
            if (!loggedIn && !_preLoginExtrasLoaded)
            {
                _preLoginExtrasLoaded = true;
                _ = LoadPreLoginExtrasAsync();
            }
            dgvModels.ShowCellToolTips = loggedIn;

            lblLoginId.Visible = !loggedIn;
            txtLoginId.Visible = !loggedIn;
            lblLoginPw.Visible = !loggedIn;
            txtLoginPw.Visible = !loggedIn;
            chkSaveId.Visible = !loggedIn;
            chkSavePw.Visible = !loggedIn;
            chkAutoLogin.Visible = !loggedIn;
            btnLogin.Visible = !loggedIn;
            // IsBehindRouter lists the network adapters. Because of the && short-circuit, it runs
            // only while logged out.
            lblRouterStatus.Visible = !loggedIn && IsBehindRouter();
            lblBranchInfo.Visible = loggedIn;
            btnLogout.Visible = loggedIn;

            if (loggedIn)
            {
                // Relies on _loginAccount being non-null whenever IsLoggedIn is true.
                // TryLoginCoreAsync assigns it before calling this method.
                lblBranchInfo.Text = _loginAccount!.DisplayName;
                lblStatus.Text = _loginAccount.DisplayName + " 로그인됨";
            }
            else
            {
                lblBranchInfo.Text = string.Empty;
                lblStatus.Text = "로그인이 필요합니다. 우측 상단에 아이디와 비밀번호를 입력하세요.";
            }
            txtLog.Visible = false;

            if (_stepStrip is { IsDisposed: false })
                _stepStrip.Visible = loggedIn;
            // Each layout helper has its own catch, so one failure does not skip the rest of the
            // layout.
            try { AlignDriveRow(); } catch { }
            try { AlignSearchArea(); } catch { }
            if (_loginCard is { IsDisposed: false } card)
                LayoutSoundToggle(card);
        }
        finally
        {
            // Painting resumes even if a step above throws.
            EndFreeze();
        }
    }

    private static bool IsSafeLoginInput(string s)
    {
        if (s.Length == 0 || s.Length > 50) return false;
        foreach (var c in s)
        {
            if (char.IsControl(c)) return false;
            if (c is '"' or '\'' or ';' or '<' or '=' or '>' or '\\') return false;
        }
        if (s.Contains("--") || s.Contains("/*") || s.Contains("*/")) return false;
        return true;
    }

    private async Task TryLoginAsync()
    {
        // A second call while an attempt is running returns at once and does nothing.
        if (_loginBusy) return;
        if (_appUpdateInProgress)
        {
            Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⏳", "업데이트 중입니다",
                "새 버전을 받아 설치하는 중입니다.\n1~2분 뒤에 저절로 다시 켜집니다.\n\n그때 로그인해 주세요.",
                Dalvavel.UI.Forms.UiStyle.Accent, null, null, null, null, false);
            return;
        }
        // The busy flag is set after the update-in-progress notice and cleared in finally, so a
        // thrown exception cannot leave login blocked.
        _loginBusy = true;
        try
        {
            // If either the update check or the outdated-version check returns true, the attempt
            // ends without trying to log in.
            if (await CheckForAppUpdateAsync(false, false)) return;
            if (await BlockIfOutdatedAsync()) return;
            await TryLoginCoreAsync();
        }
        finally
        {
            _loginBusy = false;
        }
    }

    private async Task SweepLegacyOnceAsync(string branchId)
    {
        try
        {
            // The folder search and the cleanup run on the thread pool. If no legacy folders are
            // found, nothing else happens.
            var dirs = await Task.Run(() => Dalvavel.Core.Services.ExternalUpdaterService.FindLegacyInstallDirs(true));
            if (dirs.Count == 0) return;

            var exe = Environment.ProcessPath ?? Application.ExecutablePath;
            var (deleted, fixedLinks) = await Task.Run(() =>
                Dalvavel.Core.Services.ExternalUpdaterService.CleanUpLegacyInstall(exe, m => UiPost(() => AppendLog(m))));
            // Events are logged only when something was actually deleted or redirected.
            if (deleted > 0 || fixedLinks > 0)
            {
                AppendLog($"[구버전 정리] 구버전 파일 {deleted}개를 지우고 바로가기 {fixedLinks}개를 새 맵토리로 돌렸습니다.");
                // The id used for logging is branchId if it is not empty, then the logged-in id,
                // then a placeholder.
                var who = branchId.Length > 0 ? branchId : (_loginAccount?.Id ?? "(로그인전)");
                await new Dalvavel.Core.Services.OtpAccountService((string?)null).LogAsync("app", who, "legacy_swept", "",
                    $"구버전 파일 {deleted}개 삭제 · 바로가기 {fixedLinks}개 변경");
                await new Dalvavel.Core.Services.BranchEventService().LogAsync("legacy_sweep", who,
                    $"파일 {deleted}개 · 바로가기 {fixedLinks}개", null, true, null);
            }
        }
        catch (Exception ex)
        {
            AppendLog("[구버전 정리] 건너뜀: " + ex.Message);
        }
    }

    /// <summary>
    /// Each call adds new handlers, so calling this twice would refresh the hint twice per event.
    /// </summary>
    private void HookCapsLockHint()
    {
        txtLoginPw.KeyUp += (s, e) => UpdateCapsLockHint();
        txtLoginPw.Enter += (s, e) => UpdateCapsLockHint();
        txtLoginPw.Leave += (s, e) => UpdateCapsLockHint();
    }

    private async Task TryLoginCoreAsync()
    {
        // The id is trimmed but the password is not, so spaces in a password count.
        var id = txtLoginId.Text.Trim();
        var pw = txtLoginPw.Text;
        // Whitespace-only input counts as empty. Focus goes to the id box if it is empty,
        // otherwise to the password box.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(pw))
        {
            Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⚠\uFE0F", "로그인", "아이디와 비밀번호를 입력하세요.",
                Color.FromArgb(235, 150, 30), null, null, null, null, false);
            (string.IsNullOrWhiteSpace(id) ? txtLoginId : txtLoginPw).Focus();
            return;
        }
        if (!IsSafeLoginInput(id) || !IsSafeLoginInput(pw))
        {
            AppendLog("[로그인] 사용할 수 없는 문자가 포함된 입력을 차단했습니다.");
            Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⚠\uFE0F", "로그인", "아이디 또는 비밀번호에 사용할 수 없는 문자가 포함되어 있습니다.",
                Color.FromArgb(235, 150, 30), null, null, null, null, false);
            txtLoginPw.SelectAll();
            txtLoginId.Focus();
            return;
        }

        // The button is re-enabled and its text restored in the finally block, whatever path ends
        // the attempt.
        btnLogin.Enabled = false;
        btnLogin.Text = "확인 중...";
        try
        {
            var myMac = _machineIdentity.GetMacAddress();
            // An empty MAC string skips the blocked-PC check.
            if (myMac.Length > 0 && await _dbService.IsMacBlockedAsync(myMac))
            {
                AppendLog("[로그인 차단] 이 PC(MAC " + myMac + ")는 사용기간 만료로 차단되어 있습니다.");
                await RecordLoginFailAsync("사용기간만료(MAC)", id);
                Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⏰", "사용기간 만료",
                    "사용기간이 만료되었습니다(PC차단).\n관리자에게 문의하세요. (전화: 010-1234-5678)",
                    Color.FromArgb(216, 67, 21), null, null, null, null, false);
                return;
            }

            var idKnown = true;
            // If the existence query throws, idKnown stays true. The flow then treats the id as
            // existing and uses the lock check and the server-side fail count.
            try { idKnown = await _dbService.BranchIdExistsAsync(id); } catch { }

            // The lock check runs only for ids known to exist.
            if (idKnown && await _dbService.IsBranchLockedAsync(id))
            {
                AppendLog($"[로그인 잠김] 아이디 '{id}' - 연속 5번 틀려 잠겨 있습니다.");
                await RecordLoginFailAsync("잠김(연속 실패)", id);
                ShowLoginLockedNotice(id);
                return;
            }

            var account = await _dbService.AuthenticateBranchAsync(id, pw);
            if (account == null)
            {
                // For an unknown id, the screen shows the same message as a wrong password, and
                // only the log says why.
                if (!idKnown)
                {
                    AppendLog("[로그인 실패] 아이디 '" + id + "' - 대장에 없는 아이디입니다(화면에는 알리지 않음).");
                    await RecordLoginFailAsync("없는 아이디", id);
                    // The local counter resets when a different id is entered; the comparison
                    // ignores case. For example, two failures with "abc" and then one with "ABC"
                    // make a count of 3.
                    if (!string.Equals(id, _lastFailedId, StringComparison.OrdinalIgnoreCase))
                    {
                        _lastFailedId = id;
                        _sameIdFailCount = 0;
                    }
                    _sameIdFailCount++;
                    // From the third failure on, the user is offered the find panel. Declining
                    // falls through to the normal failure notice.
                    if (_sameIdFailCount >= 3
                        && Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "🔑  아이디가 기억나지 않으세요?", Color.FromArgb(235, 150, 30),
                            $"{_sameIdFailCount}번 로그인에 실패했습니다.\n\n아이디와 비밀번호 모두 본인 확인 후 찾아드립니다.",
                            "찾으러 가기", Dalvavel.UI.Forms.UiStyle.Accent, "다시 해볼게요"))
                    {
                        _sameIdFailCount = 0;
                        ShowFindPanel();
                        return;
                    }
                    Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "🔒", "로그인 실패",
                        "아이디 또는 비밀번호가 맞지 않습니다.\n다시 확인 후 입력해 주세요.",
                        Color.FromArgb(216, 67, 21), null, null, null, null, false);
                    txtLoginPw.SelectAll();
                    txtLoginId.Focus();
                    return;
                }

                AppendLog("[로그인 실패] 아이디 '" + id + "' - 비밀번호가 맞지 않습니다.");
                await RecordLoginFailAsync("아이디/패스워드 틀림", id);
                // The server's count of consecutive failures is used, raised to at least 1. For
                // example, 4 opens the forgot-password prompt and 5 shows the lock notice.
                var fails = await _dbService.ConsecutiveLoginFailsAsync(id);
                if (fails <= 0) fails = 1;
                _lastFailedId = id;
                _sameIdFailCount = fails;
                if (fails >= 5)
                {
                    await new Dalvavel.Core.Services.BranchEventService().LogAsync("login_lock", id, "잠김", $"연속 {fails}번", false, null);
                    AppendLog($"[로그인 잠김] 아이디 '{id}' - 연속 {fails}번 틀려 잠갔습니다.");
                    ShowLoginLockedNotice(id);
                    return;
                }
                // A count of 3 or 4 offers the find panel, and declining shows no further notice.
                // A count of 1 or 2 shows the plain failure notice.
                if (fails >= 3)
                {
                    if (Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "🔑  비밀번호를 잊으셨나요?", Color.FromArgb(235, 150, 30),
                            $"'{id}' 로 {fails}번 틀렸습니다.\n5번 틀리면 로그인이 잠깁니다.\n\n" +
                            "비밀번호가 기억나지 않으시면 본인 확인 후 임시 비밀번호를 보내드립니다.\n아이디가 기억나지 않으셔도 함께 찾아드립니다.",
                            "찾으러 가기", Dalvavel.UI.Forms.UiStyle.Accent, "다시 해볼게요"))
                    {
                        ShowFindPanel();
                        return;
                    }
                }
                else
                {
                    Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "🔒", "로그인 실패",
                        "아이디 또는 비밀번호가 맞지 않습니다.\n다시 확인 후 입력해 주세요.",
                        Color.FromArgb(216, 67, 21), null, null, null, null, false);
                }
                txtLoginPw.SelectAll();
                txtLoginPw.Focus();
                return;
            }

            await Dalvavel.UI.Forms.ContactInfo.ResolveAsync(account, _dbService);
            try
            {
                // If any scheduled stop or cancellation was applied (count > 0), the account is
                // re-read so flags such as IsSuspended reflect it. Exceptions are swallowed, and
                // login continues with the account as first read.
                if (await new Dalvavel.Core.Services.BranchScheduleService().ApplyDueForBranchAsync(id) > 0)
                {
                    AppendLog("[예약] 정지·해지 예약 날짜가 지나 이 지점을 막았습니다.");
                    var refreshed = await _dbService.AuthenticateBranchAsync(id, pw);
                    if (refreshed != null) account = refreshed;
                }
            }
            catch (Exception) { }

            if (account.IsSuspended)
            {
                // Pending approval is handled as a special case of a suspended account.
                if (account.IsPendingApproval)
                {
                    AppendLog("[로그인 대기] " + account.DisplayName + " - 가입 승인을 기다리는 중입니다.");
                    await RecordLoginFailAsync("가입 승인 대기", id);
                    Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⏳", "승인 대기중",
                        "가입 신청이 접수되었고, 지금 승인을 기다리는 중입니다.\n\n첫 달분 입금하시고 상담원에게 전화 주시면 바로 확인해 드립니다.\n(전화: " + Dalvavel.UI.Forms.ContactInfo.Tel + ")",
                        Color.FromArgb(235, 150, 30), null, null, null, null, false);
                    return;
                }
                AppendLog("[로그인 차단] " + account.DisplayName + " - 사용 정지된 지점입니다.");
                await RecordLoginFailAsync("사용정지 지점", id);
                // A non-empty answer produces the cancellation-done message; otherwise the generic
                // suspension message is shown. A null BranchName is passed as "".
                var (cancelAnswer, answeredAt) = await _dbService.GetCancelAnswerAsync(id, account.BranchName ?? "");
                var message = cancelAnswer.Length > 0
                    ? $"해지 요청하신 건이 처리되었습니다.\n\n[본사 답변  {answeredAt}]\n{cancelAnswer}\n\n다시 쓰시려면 연락 주세요. (전화: {Dalvavel.UI.Forms.ContactInfo.Tel})"
                    : "요금미납 또는 기타사유로인한 사용정지 지점입니다.\n관리자에게 문의하세요. (전화: " + Dalvavel.UI.Forms.ContactInfo.Tel + ")";
                Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⛔", cancelAnswer.Length > 0 ? "해지 처리 완료" : "사용 정지", message,
                    Color.FromArgb(216, 67, 21), null, null, null, null, false);
                return;
            }

            // A registered MAC equal to "1" after trimming marks the branch as restricted from
            // logging in.
            if (account.RegisteredMac.Trim() == "1")
            {
                AppendLog("[로그인 차단] " + account.DisplayName + " - 로그인이 제한된 지점입니다(branch_mac=1).");
                await RecordLoginFailAsync("로그인 제한 지점", id);
                Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⛔", "로그인 제한",
                    "로그인이 제한된 지점입니다.\n관리자에게 문의하세요. (전화: " + Dalvavel.UI.Forms.ContactInfo.Tel + ")",
                    Color.FromArgb(216, 67, 21), null, null, null, null, false);
                return;
            }

            if (!await VerifyAndRegisterMachineAsync(account))
            {
                // Admin accounts can confirm this PC in a dialog, request a PC reset, re-read the
                // account and try registering again. Failing the second registration is only
                // logged, and login continues.
                if (account.IsAdminAccount)
                {
                    var publicIp = await _machineIdentity.GetPublicIpAsync();
                    if (!await Dalvavel.UI.Forms.AdminPcVerifyDialog.AskAsync(this, account, _formMailService, _dbService, publicIp, s => AppendLog(s)))
                    {
                        await RecordLoginFailAsync("관리자 PC 확인 취소", id);
                        return;
                    }
                    await _dbService.RequestPcResetAsync(account.Id, "", "", "", true);
                    var refreshed = await _dbService.AuthenticateBranchAsync(id, pw);
                    if (refreshed != null) account = refreshed;
                    if (!await VerifyAndRegisterMachineAsync(account))
                        AppendLog("[인증] 이 PC 등록에 실패했습니다 - 다음 로그인 때 다시 시도합니다.");
                }
                else
                {
                    AppendLog("[로그인 차단] " + account.DisplayName + " - 인증되지 않은 PC입니다.");
                    await RecordLoginFailAsync("미인증 PC", id);
                    // Non-admin accounts are blocked. If they accept, the reset panel opens with
                    // the id already filled in.
                    if (Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "🖥\uFE0F  미인증 PC", Color.FromArgb(216, 67, 21),
                            "이 PC 는 아직 인증되지 않았습니다.\n\n컴퓨터를 바꾸셨다면 인증을 초기화한 뒤 다시 로그인하시면 됩니다.\n새 PC 는 로그인할 때 저절로 등록됩니다.\n\n잘 안 되시면 전화 주세요. (" + Dalvavel.UI.Forms.ContactInfo.Tel + ")",
                            "지금 인증 초기화하기", Dalvavel.UI.Forms.UiStyle.Accent, "나중에"))
                    {
                        ShowResetPanel();
                        if (_rsId != null) _rsId.Text = id;
                    }
                    return;
                }
            }

            // The OTP check is the last gate before the login is committed.
            if (!await PassBranchOtpAsync(account.Id))
            {
                await RecordLoginFailAsync("OTP 실패", id);
                return;
            }

            // From here the login is committed. The branch id is also stored in
            // BranchEventService's static BranchId.
            _loginAccount = account;
            Dalvavel.Core.Services.BranchEventService.BranchId = account.Id;
            Dalvavel.Core.Services.LogRuleService.RefreshSoon();
            SaveAutoLoginSetting();
            StartPresenceHeartbeat();
            HookLaunchProbe();
            _ = new Dalvavel.Core.Services.BranchEventService().LogAsync("login", account.Id, account.DisplayName, null, true, null);
            ReportAppInstallHealth(account.Id);
            // Started on the thread pool and not awaited.
            _ = Task.Run(AutoFixBadDownloadPlaceAtLogin);   // 기다림(45초)·DB 읽기가 있어 뒤에서 돈다
            LogScreenInfoOncePerDay();
            var pcService = new Dalvavel.Core.Services.BranchPcService();
            // The public IP lookup is awaited while the arguments are built, so it finishes before
            // TouchAsync starts. TouchAsync itself is not awaited.
            _ = pcService.TouchAsync(account.Id, _machineIdentity.GetPcGuid(), Environment.MachineName,
                _machineIdentity.GetMacAddress(), CurrentVersionText(), await _machineIdentity.GetPublicIpAsync());
            Dalvavel.UI.RemoteSupport.RemoteSupportAgent.AttachBranch(account.Id, account.DisplayName);
            Dalvavel.UI.RemoteSupport.RemoteLogUploader.UploadLater(account.Id);

            // The outer freeze wraps ApplyLoginState and OnAfterLoginAsync so the whole switch
            // repaints once.
            BeginFreeze();
            try
            {
                ApplyLoginState();
                AppendLog("[로그인] " + account.DisplayName + " 접속했습니다.");
                await OnAfterLoginAsync();
                SweepOldSetupsSoon();
                NoteUpdateDoneTiming(account.Id);
            }
            finally
            {
                EndFreeze();
            }
            // These steps run after painting resumes. The popups are started without awaiting.
            await _dbService.UpdateBranchVersionAsync(account.Id, CurrentVersionText());
            await LoadNoticeTickerAsync();
            StartUrgentNoticeWatch();
            _ = ShowPostLoginPopupsAsync(account);
        }
        catch (Exception ex)
        {
            AppendLog("[로그인 오류] " + ex.Message);
            // Connection failures get a notice asking the user to check the internet. All other
            // errors show their message.
            if (IsNoConnectionError(ex))
            {
                Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "🌐", "인터넷 연결 확인",
                    "맵토리 서버에 연결하지 못했습니다.\n\n인터넷 연결을 확인한 뒤 다시 로그인해 주세요.\n(랜선·와이파이가 끊겼거나 인터넷이 잠시 안 될 수 있습니다)",
                    Color.FromArgb(235, 150, 30), null, null, null, null, false);
                return;
            }
            Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "❗", "로그인 오류",
                "로그인 처리 중 오류가 발생했습니다.\n\n" + ex.Message,
                Color.FromArgb(216, 67, 21), null, null, null, null, false);
        }
        finally
        {
            btnLogin.Enabled = true;
            btnLogin.Text = "로그인";
        }
    }

    /// <summary>
    /// Returns true if the OS reports no network, or if the exception or any inner exception is a
    /// socket error, a timeout, or a SQL exception containing one of the listed error numbers.
    /// </summary>
    private static bool IsNoConnectionError(Exception ex)
    {
        try
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return true;
        }
        catch { }
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is System.Net.Sockets.SocketException || e is TimeoutException) return true;
            if (e is Microsoft.Data.SqlClient.SqlException sql)
            {
                foreach (Microsoft.Data.SqlClient.SqlError err in sql.Errors)
                {
                    // A single matching error anywhere in the collection is enough.
                    if (err.Number is -2 or 2 or 40 or 53 or 64 or 258 or 10054 or 10060 or 10061 or 11001 or 11004)
                        return true;
                }
            }
        }
        return false;
    }

    private async Task ShowPostLoginPopupsAsync(Dalvavel.Core.Models.BranchAccount account)
    {
        try
        {
            // After a 1.5 s pause, it waits up to 3 hours for an interruptible moment while the
            // same account is logged in. If that wait fails, the notices are skipped.
            await Task.Delay(1500);
            if (!await WaitUntilInterruptibleAsync(TimeSpan.FromHours(3), () => _loginAccount?.Id == account.Id))
            {
                AppendLog("[공지] 카드·업데이트 작업이 길어 로그인 안내를 이번에는 건너뜁니다.");
                return;
            }
            if (account.HasNotice)
                await ShowBranchNoticeAsync(account, account.Notice, "로그인");
            await ShowBroadcastNoticesAsync(account.Id);
            _ = AskEmailSetupAsync(account);
            // The update check runs only if a second wait succeeds for the same account.
            if (await WaitUntilInterruptibleAsync(TimeSpan.FromHours(3), () => _loginAccount?.Id == account.Id))
                await CheckForAppUpdateAsync(false, false);
        }
        catch (Exception ex)
        {
            AppendLog("[로그인 안내 오류] " + ex.Message);
        }
    }

    private void ShowLoginLockedNotice(string id)
    {
        // The find panel opens only if the user confirms. Either way, the password is selected and
        // focused afterwards.
        if (Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "🔒  로그인이 잠겼습니다", Color.FromArgb(216, 67, 21),
                $"'{id}' 로 연속 5번 틀려 로그인이 잠겼습니다.\n\n" +
                "본인 확인 후 임시 비밀번호를 받으시면 바로 풀립니다.\n전화로 푸시려면 010-1234-5678 로 연락 주세요.",
                "비밀번호 찾기", Dalvavel.UI.Forms.UiStyle.Accent, "닫기"))
        {
            ShowFindPanel();
        }
        txtLoginPw.SelectAll();
        txtLoginPw.Focus();
    }

    private async Task RecordLoginFailAsync(string reason, string enteredId)
    {
        // All errors are swallowed so recording a failure can never break the login flow. Each
        // failure is written as a login-fail row and as a branch event.
        try
        {
            var mac = _machineIdentity.GetMacAddress();
            var publicIp = await _machineIdentity.GetPublicIpAsync();
            var localIp = _machineIdentity.GetLocalIpAddress();
            await _dbService.InsertLoginFailAsync(reason, enteredId, publicIp, localIp, mac);
            await new Dalvavel.Core.Services.BranchEventService().LogAsync("login", enteredId, reason, "IP=" + publicIp, false, null);
        }
        catch { }
    }

    private async Task AskEmailSetupAsync(Dalvavel.Core.Models.BranchAccount account)
    {
        try
        {
            // Returns at once if the branch already has its own email.
            if (await _dbService.HasOwnEmailAsync(account.Id)) return;
            await Task.Delay(1500);
            if (!await WaitUntilInterruptibleAsync(TimeSpan.FromHours(3), () => _loginAccount?.Id == account.Id)) return;

            // Polls every 3 seconds until the window is visible, not minimized and interruptible.
            // It gives up after 3 hours, on disposal, or if a different account logs in.
            var waitUntil = DateTime.Now.AddHours(3);
            while (!Visible || WindowState == FormWindowState.Minimized || !CanInterruptNow(out _))
            {
                if (DateTime.Now > waitUntil || IsDisposed) return;
                if (_loginAccount?.Id != account.Id) return;
                await Task.Delay(3000);
            }
            // The account is checked again after the loop, because the loop can end with a
            // different account logged in.
            if (_loginAccount?.Id != account.Id) return;

            var accepted = Dalvavel.UI.Forms.EmailAskCard.Ask(this, account.BranchName);
            if (accepted)
            {
                AppendLog("[이메일] 등록 안내 [확인] - 사용자정보수정 화면을 엽니다.");
                // Errors from opening the info window are swallowed so the event below is still
                // logged.
                try { ShowBranchInfoWindow(false, account.Id); } catch { }
            }
            else
            {
                AppendLog("[이메일] 등록을 미뤘습니다(다음 로그인 때 다시 여쭙습니다).");
            }
            try
            {
                await new Dalvavel.Core.Services.BranchEventService().LogAsync("email_setup", account.Id, account.BranchName,
                    accepted ? "[확인] - 사용자정보수정 엶" : "[나중에] 를 누름", true, null);
            }
            catch { }
        }
        catch (Exception) { }
    }
}
