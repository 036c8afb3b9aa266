/*
 * Builds a modeless one-to-one inquiry window for the logged-in account and wires its events: when
 * the window is shown it calls CheckQnaIdAsync, the send button calls SubmitQnaAsync, and closing
 * the window starts BeginQnaAlertPoll. CheckExeBlockAsync decides at login whether the running EXE
 * must be blocked, and a true result means blocked. Before it blocks, it lets the EXE through when
 * it cannot tell the required version, when the published build is still behind that version, or
 * when grace remains, and it tries a full update once a day. DeleteAndReregisterAsync removes the
 * device's server registration and reopens registration, then looks it up again by the same ver
 * name.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        [SuppressMessage("Style", "IDE0060:사용되지 않는 매개 변수", Justification = "<보류 중>")]
        private void BtnQna_Click(object? sender, EventArgs e)
        {
            // Without a logged-in account that has an Id, the click does nothing and no window
            // opens.
            if (_loginAccount == null || string.IsNullOrWhiteSpace(_loginAccount.Id)) return;

            var form = new Form
            {
                Text = "[문의] 관리자와 1:1",
                BackColor = UiStyle.Page,
                Font = UiStyle.Sub,
                ForeColor = UiStyle.TextBlack,
                Size = new Size(Sc(560), Sc(600)),
                FormBorderStyle = FormBorderStyle.Sizable,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                Icon = this.Icon
            };

            var card = UiStyle.MakeBodyCard();
            form.Controls.Add(card);

            var title = UiStyle.MakeCardTitle("관리자에게 문의 보내기", "1✣4");
            card.Controls.Add(title);

            var sub = new Label
            {
                Text = "장치, 프로그램, 계정, 기타 문의사항을 자유롭게 적어 주세요. 등록 확인·설치·제거·오류는 이 창으로 보내 주시면 됩니다.",
                Font = UiStyle.SubSmall,
                ForeColor = UiStyle.TextGray,
                AutoSize = false,
                Location = new Point(Sc(20), Sc(52)),
                Size = new Size(Sc(500), Sc(46))
            };
            card.Controls.Add(sub);

            var lblTitle = UiStyle.MakeLabel("문의 제목 (비워두면 자동으로 만듭니다)", UiStyle.Small, UiStyle.TextGray);
            lblTitle.Location = new Point(Sc(20), Sc(108));
            card.Controls.Add(lblTitle);
            var txtTitle = new TextBox
            {
                Font = UiStyle.Body,
                Location = new Point(Sc(20), Sc(130)),
                Size = new Size(Sc(500), Sc(28))
            };
            card.Controls.Add(txtTitle);

            var lblBody = UiStyle.MakeLabel("문의 내용", UiStyle.Small, UiStyle.TextGray);
            lblBody.Location = new Point(Sc(20), Sc(176));
            card.Controls.Add(lblBody);
            var txtBody = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                Font = UiStyle.Body,
                Location = new Point(Sc(20), Sc(198)),
                Size = new Size(Sc(500), Sc(290))
            };
            card.Controls.Add(txtBody);

            // 보낸 것 / 받은 관리자 답변 - 두 칸, 같은 화면에서 본다.
            var qaBodyHost = new Panel
            {
                BackColor = UiStyle.Surface,
                Location = new Point(Sc(20), Sc(EditBottomPad)),
                Size = new Size(Sc(500), Sc(188)),
                AutoScroll = true
            };
            // The answer panel scrolls and is redrawn as it resizes, so double buffering keeps it
            // from flickering.
            UiStyle.SetDoubleBuffered(qaBodyHost, true);
            card.Controls.Add(qaBodyHost);

            var attachBtns = BuildAttachRow(form, card, Sc(20), Sc(498), "문의에 증거 파일 첨부");
            var btnSend = UiStyle.MakeNavyButton("보내기", 120);
            // This starting position only lasts until QaCardHandler runs just below, which moves
            // the button to sit under the answer panel.
            btnSend.Location = new Point(Sc(400), Sc(227));
            card.Controls.Add(btnSend);

            // 창 크기가 바뀌면 칸도 따라 맞춘다.
            void QaCardHandler()
            {
                // The answer panel stretches to 24 units short of the card's right edge, and the
                // button sits right-aligned 14 units below it. For example, in scaled units, a
                // card 520 wide with the panel's Left at 20 gives right = 496 and width = 476,
                // while a narrow card still gets at least 220 wide and 110 high.
                int cw = card.ClientSize.Width, ch = card.ClientSize.Height;
                // A zero-sized client area happens before first layout or while minimized, and
                // sizing from it would produce negative or clamped values.
                if (cw <= 0 || ch <= 0) return;
                int right = cw - Sc(24);
                qaBodyHost.Width = Math.Max(Sc(220), right - qaBodyHost.Left);
                qaBodyHost.Height = Math.Max(Sc(110), ch - qaBodyHost.Top - Sc(24) - btnSend.Height - Sc(14));
                btnSend.Left = right - btnSend.Width;
                btnSend.Top = qaBodyHost.Bottom + Sc(14);
            }
            card.Resize += (s, ev) => QaCardHandler();
            // This first layout pass runs once by hand; an error here is swallowed so the window
            // still opens.
            try { QaCardHandler(); } catch { }

            // 닫아도 알림은 띄운다 - 답장을 또 놓치지 않게, 새 관리자 답변을 트레이 풍선으로 밀어 준다.
            void OnQaClosed(object? s, FormClosedEventArgs ev) => BeginQnaAlertPoll();
            // Reply alert polling starts only after the window closes, whichever way it is closed.
            form.FormClosed += OnQaClosed;

            var statusLbl = UiStyle.MakeStatusLabel();
            statusLbl.Location = new Point(Sc(20), Sc(334));
            statusLbl.Size = new Size(Sc(340), Sc(40));
            card.Controls.Add(statusLbl);
            SetWizardFlat(form);

            // 답장을 받으려면 이 PC 의 카드 번호(QnA id) 가 필요하다 - 창이 뜨면 번호부터 확보한다.
            form.Shown += async (s, ev) => await CheckQnaIdAsync();
            // The button is passed in so SubmitQnaAsync works on this window's send button.
            btnSend.Click += async (s, ev) => await SubmitQnaAsync(btnSend);
            // Show with an owner is modeless, so this click handler returns at once while the
            // window stays open.
            form.Show(this);
        }

        /// <summary>
        /// [구버전 차단] 지금 EXE 가 서버의 요구 판보다 낮으면 로그인을 막는다.
        /// 방금 판을 받은 PC 는 정해진 횟수만큼 봐주고, 막기 전에 하루 한 번 전체 설치본으로 고쳐 본다.
        /// 요구 판을 모르거나 배포본이 아직 요구 판보다 낮으면 막지 않는다.
        /// </summary>
        private async Task<bool> CheckExeBlockAsync()
        {
            // When the --stucktest switch is present, the server's required version is skipped
            // entirely and the stuck dialog is shown with a fixed version string. Login is then
            // reported as blocked.
            if (System.Linq.Enumerable.Any(Environment.GetCommandLineArgs(),
                    a => a.Equals("--stucktest", StringComparison.OrdinalIgnoreCase)))
            {
                var bc = new AppUpdateService();
                await bc.CheckForUpdateAsync(Version.Parse("2026.8.20.2"));
                await ShowUpdateStuckAsync(bc, "2026.8.20.2", CurrentVersionText(), 7);
                return true;
            }
            try
            {
                // If the current version text cannot be parsed, login is not blocked.
                if (!Version.TryParse(CurrentVersionText(), out Version? cur)) return false;
                var svc = new AppUpdateService();
                var newer = await svc.CheckForUpdateAsync(cur);
                // When the server names no required version, nothing can be compared, so login
                // passes.
                if (svc.LastRequired == null) return false;
                var required = svc.LastRequired;
                bool tooOld = Normalize(cur) < Normalize(required);
                // NoteBehindDays is called before the tooOld exit so it records both the behind
                // and the caught-up case. Its result is used only in the final block message.
                int behind = NoteBehindDays(tooOld); // 같은 판으로 며칠째인가
                if (!tooOld) return false;
                // If the required version is 3.2 but the published build is 3.1, or none was
                // found, updating could not satisfy the block, so login is allowed with a log
                // line.
                if (newer == null || Normalize(newer) < Normalize(required))
                {
                    AppendLog($"[구버전 차단] 요구 판 v{required} 을(를) 배포처가 아직 안 내줍니다 " +
                        $"(지금 배포본 v{newer?.ToString() ?? "?"}) - 이번에는 막지 않습니다.");
                    return false;
                }
                // 윈7·윈8 PC 도 막지 않고 기록만 남긴다 - 새 판은 윈7·8 에도 깔린다.
                if (OsInfo.BelowWin10())
                    AppendLog($"[구버전 차단] {OsInfo.Name()} 이지만 막지 않습니다 - 새 판은 윈7·8 에도 깔립니다.");

                // 방금 판을 받은 PC 는 남은 횟수만큼 봐준다 - 곧 자동으로 올라간다.
                if (LastAppliedWithinHours(1.0 / 3) && !ApplyKeepsFailing(newer.ToString())) { int? skipN = TakeStuckGrace(required.ToString());
                    if (skipN != null)
                {
                AppendLog($"[구버전 차단] v{cur} → v{required} 이지만 **방금 판을 받은 PC** 라 " +
                    $"막지 않습니다 - {20}분 뒤 자동으로 올라갑니다 " +
                    $"(남은 봐주기 {skipN}번).");
                    _ = new BranchEventService().LogAsync("update_skip",
                        _loginAccount?.Id ?? "(로그인전)",
                        $"v{cur} → v{required}",
                        $"구버전 차단 건너뜀 - 방금 받은 PC(남은 {skipN}번)");
                    return false;
                }
                }
                // The full-update attempt happens at most once a day. A successful update still
                // returns true, so login does not go on with the old EXE.
                if (MarkAutoFixTriedToday())
                {
                    AppendLog($"[구버전 차단] v{cur} → v{required} - 막기 전에 전체 설치본으로 한 번 고쳐 봅니다.");
                    if (await CheckForAppUpdateAsync(overrideBlock: true, forceFull: false)) return true;
                    AppendLog("[구버전 차단] 자동으로는 고쳐지지 않았습니다 - 매장에 알립니다.");
                }
                AppendLog($"[구버전 차단] v{cur} 은(는) 요구 판 v{required} 보다 낮아 로그인을 막습니다"
                    + (behind > 0 ? $" ({behind}일째)" : "") + ".");
                // svc is passed along so the stuck dialog reuses the result of the update check
                // already made.
                await ShowUpdateStuckAsync(svc, cur.ToString(), required.ToString(), behind);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure during the check lets login through instead of blocking on an
                // unknown state.
                AppendLog("[구버전 차단] 판을 확인하지 못해 그냥 지나갑니다: " + ex.Message);
                return false;
            }
        }

        /// <summary>[3D 재등록] ralderex 서버의 등록을 지우고 곧바로 다시 등록 창을 연다.</summary>
        private async Task DeleteAndReregisterAsync(string what, string code, string? uidLine, Inavi3dOwned dev)
        {
            // The uid line is turned into a ver name: "ABC123" becomes "ABC123.ver", an existing
            // ".ver" ending is kept in any case, and null or blank stays empty.
            string ver = (uidLine ?? "").Trim();
            if (ver.Length > 0 && !ver.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)) ver += ".ver";
            string biCheck = _loginAccount?.BranchName ?? "";
            if (!UiStyle.ShowConfirm(this, "🔁  삭제 후 재등록", UiStyle.TitleNavy,
                    $"{what} 의 ralderex 서버 등록을 지우고 다시 등록합니다.{Environment.NewLine}{Environment.NewLine}" +
                    $"지금 등록된 계정      {(dev.RegId.Length > 0 ? dev.RegId : "-")}{Environment.NewLine}" +
                    $"지금 등록된 인증번호   {(dev.Serial.Length > 0 ? dev.Serial : "-")}{Environment.NewLine}{Environment.NewLine}" +
                    $"지워지는 것은 ralderex 서버뿐입니다.{Environment.NewLine}" +
                    $"아이나비 홈페이지의 제품 등록은 그대로 남습니다.", "지우고 다시 등록", UiStyle.Accent, "취  소"))
            {
                // Cancelling is still reported, with success false, and nothing is deleted.
                ReportReregister(code, ver, "삭제 후 재등록 - 매장이 취소함", false);
                return;
            }
            // 입력 막기가 걸려 있으면 풀어 둔다.
            try { Dalvavel.Core.Services.WindowAutomationService.BlockUserInput?.Invoke(false); } catch { }

            try
            {
                // ★ ralderex 서버 등록부터 지운다.
                int n = await _dbService.DeleteInavi3dDeviceAsync(ver, biCheck, AppendLog);
                // Zero deleted rows is not an error; the registration step below still runs.
                if (n <= 0)
                {
                    AppendLog("[3D 재등록] ralderex 서버에서 지운 줄이 없습니다 - 등록 절차만 안내합니다.");
                    ReportReregister(code, ver, "삭제 후 재등록 - 지운 줄 0", false);
                }
                else
                {
                    AppendLog($"[3D 재등록] ralderex 서버에서 {n}줄을 지웠습니다 - 다시 등록합니다.");
                    ReportReregister(code, ver, $"삭제 후 재등록 - {n}줄 지움", true);
                }
                // 화면의 단계표도 맞춘다 - 지운 행이 붉게 남아 보이니.
                try
                {
                    // Card history is cleared only for the drive chosen in cmbDrives, and a
                    // failure here does not stop re-registration.
                    string curLetter = (cmbDrives.SelectedItem as DriveInfoModel)?.DriveLetter ?? "";
                    if (curLetter.Length > 0) CardHistoryService.ClearHistory(curLetter, AppendLog);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // When the delete fails, the method reports it and returns without opening
                // registration.
                AppendLog("[3D 재등록] 지우지 못했습니다: " + ex.Message);
                ReportReregister(code, ver, "★삭제 실패 - " + ex.Message, false);
                return;
            }

            // The ver is suppressed before registration opens. It is cleared only once the device
            // is found again, or when that lookup throws.
            _inavi3dSuppressVer = ver;
            // 창을 다 닫고 흐름이 돌아온 뒤에 (재)등록 창을 연다 - 창끼리 겹치지 않게.
            Exception? callErr = null;
            // An exception from registration is held back so the verification below still runs
            // before it is rethrown.
            try
            {
                await OfferInavi3dRegistrationAsync(what, code, uidLine, true, dev.RegId, dev.Serial, false);
            }
            catch (Exception ex) { callErr = ex; }

            // 등록이 회복됐나 확인한다 - OfferInavi3dRegistrationAsync 는 성공이든 아니든 값을 돌려주지 않는다.
            try
            {
                // Registration success is judged by whether the server again has a row for this
                // ver.
                var still = await _dbService.GetInavi3dDeviceByVerAsync(ver, AppendLog);
                if (still != null)
                {
                    _inavi3dSuppressVer = "";
                    AppendLog("[3D 재등록] 다시 등록됐습니다 - 이제 설치할 수 있습니다.");
                    try
                    {
                        int n = 0;
                        // OpenForms is copied to a list first because closing a form changes the
                        // collection while it is being walked. Only install-flow login windows are
                        // closed, not those in RegisterMode.
                        foreach (var f in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                            if (f is Dalvavel.UI.Forms.InaviWebLoginForm iw && !iw.IsDisposed && !iw.RegisterMode)
                            { iw.ClosedByFlow = true; try { iw.Close(); n++; } catch { } }
                        if (n > 0) AppendLog("[3D 재등록] 설치 흐름의 로그인 창을 닫았습니다 - 카드를 다시 꽂아 주세요.");
                    }
                    catch { }
                }
                else
                    AppendLog("[3D 재등록] 아직 등록되지 않았습니다 - 이 카드는 등록 뒤에 설치됩니다.");
            }
            catch { _inavi3dSuppressVer = ""; }

            // ExceptionDispatchInfo rethrows the held exception with its original stack trace once
            // the verification has run.
            if (callErr != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(callErr).Throw();
        }

    }
}
