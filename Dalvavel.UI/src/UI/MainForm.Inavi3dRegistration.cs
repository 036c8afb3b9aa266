/*
 * Decides what happens after a memory card is recognised: offering 3D product registration,
 * matching stored card history to the markers read from the card, replaying a stored direct
 * launch, and starting an install for the detected model. OfferInavi3dRegistrationAsync runs a
 * chain of early exits (snooze, missing uid or login, old Windows, automatic registration, guide
 * form) before it reaches the account dialog, account check, save and re-lookup, which passes the
 * found model to StartDetectedModel. StartDetectedModel filters out suppressed, discontinued, busy
 * and factory-brand cases and then hands off to StartInstallNow, which sets _selectedModel and the
 * auto-detect flags and clicks the start button. lblSelectedModelInfo serves as the shared status
 * line for every step.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// ledgerOnly marks a re-registration the shop started itself: it lifts a snooze and goes
        /// straight to the account dialog, which prefillId and prefillSerial fill in.
        /// skipAutoRegister skips only the automatic attempt, and the method reports results
        /// through the log, the status label and dialogs rather than a return value.
        /// </summary>
        private async Task OfferInavi3dRegistrationAsync(string what, string code, string uidLine, bool ledgerOnly = false, string prefillId = "", string prefillSerial = "", bool skipAutoRegister = false)
        {
            // The local snooze mark is checked first, and the server is asked only when there is
            // no local mark.
            bool snoozed = Inavi3dSnoozed(uidLine);
            if (!snoozed) snoozed = await Inavi3dSnoozedOnServerAsync(uidLine);
            // 매장이 [재등록] 을 직접 누르면 예전 "미룸" 은 더 이상 맞지 않는다 - 누른 자리에서 묻는다 (기준 2026-05-21).
            if (ledgerOnly && snoozed) { UnsnoozeInavi3d(uidLine); await UnsnoozeInavi3dOnServerAsync(uidLine); snoozed = false; AppendLog("[3D 등록] 미뤄 뒀던 기기지만 매장이 직접 재등록을 눌러 그 표시를 풉니다."); OnUi(() => lblSelectedModelInfo.Text = ""); }
            // 자동 안내는 한 번만(나중에를 누르면 한 번이다) - 매장이 직접 재등록을 누른 경우(ledgerOnly)는 예외
            if (!ledgerOnly && snoozed) { AppendLog($"[3D 등록] 이 기기는 [나중에] 를 누르신 적이 있어 안내하지 않습니다({what})."); OnUi(() => lblSelectedModelInfo.Text = ""); ShowSnoozedInavi3dHint(what, code, uidLine); return; }
            // Registration needs both the card uid and a signed-in account. Without either, an
            // info card is still shown and the updater is forced open, and the status label says
            // which of the two was missing.
            if (uidLine.Length == 0 || _loginAccount == null)
            {
                OnUi(() => { lblSelectedModelInfo.Text = uidLine.Length == 0 ? "uid 를 못 읽음" : "로그인 전이라 등록 못 함"; });
                // 등록할 게 없어도 창은 띄운다 - 예전에는 그냥 넘겨서 조용했다(기준 2026-05-21).
                SettingsForm.ShowInfoCard(this, "⚠  기기 등록 정보가 없습니다",
                    $"이 메모리는 {what} 기기의 카드입니다." + Environment.NewLine + Environment.NewLine +
                    "아이나비 기기 등록 방식이 바뀌어 맵토리에서 바로 등록해 드릴 수 없습니다." + Environment.NewLine +
                    "본사로 연락해 주시면 등록해 드리겠습니다." + Environment.NewLine + Environment.NewLine +
                    "이 창을 닫으면 아이나비 업데이터를 띄워 드립니다." + Environment.NewLine +
                    "등록할 아이나비 계정이 있으시면 그 자리에서 바로 진행하실 수 있습니다." + Environment.NewLine +
                    Environment.NewLine + "문의: " + ContactInfo.Who + " 고객센터 " + ContactInfo.Tel,
                    UiStyle.TitleNavy);
                LaunchInaviUpdaterForShop(uidLine.Length == 0 ? "uid 못 읽음 안내 뒤" : "로그인 전 안내 뒤", force: true);
                return;
            }
            // 윈도우 10 환경 알림창: 낮은(레거시) 윈도우면 등록은 아예 건너뛰고 지도 업데이트는 그대로 한다.
            if (OsInfo.BelowWin10() && WebView2Runtime.IsMissing())
            {
                // This step is skipped only when Windows is older than 10 and the WebView2 runtime
                // is also missing; if only one of those holds, registration continues.
                AppendLog("[3D 등록] 윈도우가 낮아 등록은 건너뜁니다(" + OsInfo.Name() + ") - 지도 업데이트는 그대로 됩니다.");
                OnUi(() => lblSelectedModelInfo.Text = "");
                UiStyle.ShowNotice(this, "🖥", "윈도우 10 이상이어야 합니다",
                    "이 PC 의 윈도우가 낮아 아이나비 3D 제품 등록을 할 수 없습니다." + Environment.NewLine +
                    "지금 이 PC: " + OsInfo.Name() + Environment.NewLine + Environment.NewLine +
                    "3D 제품 등록은 윈도우 10 이상에서만 됩니다." + Environment.NewLine +
                    "지도 업데이트는 이 PC 에서도 그대로 됩니다." + Environment.NewLine + Environment.NewLine +
                    "문의: 010-0000-0000",
                    UiStyle.Warning);
                return;
            }
            // 자동 등록을 먼저 쓴다.
            if (!ledgerOnly && !skipAutoRegister && uidLine.Length > 0)
            {
                // A true result means automatic registration finished and nothing else is needed.
                // The callback's first argument becomes the status text and its second is ignored.
                if (await TryInavi3dAutoRegisterAsync(what, code, uidLine, setLine: (s, x) => OnUi(() => lblSelectedModelInfo.Text = s)))
                    return;
                // These two automation flags are read only after a failed automatic attempt, so a
                // stalled or abandoned vendor flow stops here without showing the web guide.
                if (_automationService.InaviFlowAbandoned) return; // 오작동 중지 확인창에서 [중지] - 등록도 지도도 없다
                if (_automationService.InaviStalled)
                {
                    AppendLog("[3D 등록] 아이나비 매니저가 멈춰 점검 안내를 띄웠습니다 - 홈페이지 등록 안내는 건너뜁니다.");
                    OnUi(() => lblSelectedModelInfo.Text = "");
                    return;
                }
            }
            // Without ledgerOnly, the guide form's choice decides the outcome (safe-road data
            // only, later, or register on the web), and the account dialog below is never reached.
            if (!ledgerOnly) // 한번누름형 미등록에게는 계정 입력창을 띄우지 않는다 - 아이나비 화면을 먼저 연다(기준 2026-06-03)
            {
                // 이 기기는 예전 자동 등록으로 못 하므로, 홈페이지로 등록하는 안내창을 띄운다.
                // (창을 닫으면 아이나비 셋업이 자동 실행된다 -> 아이나비에서 3D 제품을 등록 + 지도 다운로드까지 이어서 진행.)
                AppendLog("[3D 등록] 아이나비 등록 방식이 바뀌어 홈페이지 등록으로 안내했습니다.");
                OnUi(() => lblSelectedModelInfo.Text = "");
                var choice = Inavi3dGuideForm.ShowFor(this, what);
                // 선택 전에 업데이터를 띄우면, 기본(나중에)에서 아이나비가 닫히고
                // 2화면도 닫혀 이 계정을 입력할 자리가 사라진다(기준 2026-06-04).
                if (choice == Inavi3dGuideChoice.SafeRoadOnly)
                {
                    AppendLog("[3D 등록] 등록은 미루고 안전운행 자료만 넣습니다.");
                    OnUi(() => lblSelectedModelInfo.Text = "");
                    OnUi(() => lblSelectedModelInfo.Text = "");
                    await RunSafeRoadAsync();
                    return;
                }
                // 2화면의 [나중에] 도 예전처럼 미룸으로 적지 않고 업데이터를 내린다(기준 2026-06-05).
                if (choice == Inavi3dGuideChoice.Skip)
                {
                    // Skip records no snooze, so the next card insertion asks again; it only
                    // closes the vendor manager.
                    CloseInaviManagerAfterLater();
                    AppendLog("[3D 등록] 나중에 하기로 했습니다. (다음에 카드를 꽂으면 다시 여쭙니다)");
                    OnUi(() => lblSelectedModelInfo.Text = "");
                    return;
                }
                // The updater launches only after the guide choice, because opening it earlier
                // would let the default choice close the screen where the account is entered.
                LaunchInaviUpdaterForShop("3D 미등록 안내", force: true);
                SnapshotBrowserWindows();
                // Browser windows are snapshotted first, and the fix pair runs 4.5 seconds later
                // on a thread-pool task that nobody awaits, so the web guide below opens without
                // waiting for it.
                _ = Task.Run(async () => { await Task.Delay(4500); await ShowInaviFixPairAsync(); });
                // 아이나비에서 직접 등록하실 수 있는 경로를 안내한다.
                await ShowInavi3dRegisterWebAsync(what, code, uidLine);
                return;
            }
            // From here on only ledgerOnly calls run: the account dialog, the account check,
            // saving, and a re-lookup of the card.
            OnUi(() => lblSelectedModelInfo.Text = "");
            string id, pw, serial;
            using (var dlg = new Inavi3dRegisterForm(this, code, prefillId, prefillSerial))
            {
                // Cancelling a re-registration calls this method again with the default ledgerOnly
                // of false. That call takes the guide path, so the recursion cannot return to this
                // dialog.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    if (ledgerOnly)
                    {
                        AppendLog("[3D 등록] 재등록을 미뤘습니다 - 이 기기는 지금 미등록 상태라 등록 안내를 띄웁니다.");
                        OnUi(() => lblSelectedModelInfo.Text = "");
                        await OfferInavi3dRegistrationAsync(what, code, uidLine);
                        return;
                    }
                    AppendLog("[3D 등록] 나중에 하기로 했습니다. (다음에 카드를 꽂으면 다시 여쭙니다)");
                    OnUi(() => lblSelectedModelInfo.Text = "");
                    return;
                }
                // The values are copied out before the using block disposes the dialog.
                id = dlg.InaviId; pw = dlg.InaviPassword; serial = dlg.InaviSerial;
            }
            bool accountOk = false;
            string registerId = id;
            // Whether the id contains '@' picks the check route: an id without it goes to the
            // legacy check, and an id with it goes through the web login form.
            if (!id.Contains('@'))
            {
                // 아이디에 '@' 가 없으면 옛 통로(예전 로그인창 방식)로 검증한다 - 로그인 창으로 이런 계정이 들어오면 '비밀번호가 틀렸습니다' 로 잘못 나왔다(2026-06-06).
                AppendLog("[3D 등록] 아이나비 계정을 확인합니다...");
                bool? leg = await WindowAutomationService.VerifyInaviLegacyIdAsync(id, pw);
                // Only an explicit false counts as failure. A null (no answer) is treated as ok,
                // so the legacy route with no answer still proceeds to saving.
                accountOk = leg != false;
                OnUi(() => lblSelectedModelInfo.Text = leg == null ? "옛 통로가 답을 안 줌 - 그냥 진행" : leg.Value ? "계정 확인됨(옛 통로)" : "계정이 틀림(옛 통로)");
            }
            else
            {
                // 아이디에 '@' 가 있으면 아이나비 로그인창에 자동입력해 로그인하게 하고 처리가 끝나면 계속.
                AppendLog("[3D 등록] 아이나비 로그인 창으로 계정을 확인합니다. 로그인해 주세요.");
                // 로그인창에 자동입력 - 안내창의 입력칸은 비워 둔다(기준 2026-06-04, 아이콘이 안 떴던 원인).
                var done = new TaskCompletionSource<bool>();
                var form = InaviWebLoginForm.ShowFor(this, what, id, pw, "");
                form.DeliverToLauncher = false; // 계정 확인용 창이다 - 기기 꽂으면 자동 로그인 창을 따로 띄운다
                form.SkipInputBlock = true; // 관리기(계정 입력용)가 떠 있으니 2화면 입력은 안 막는다
                // The launcher is made clickable again on close only if it was actually blocked,
                // and the local flag stops that restore from running twice.
                bool chkLauncherBlocked = WindowAutomationService.SetInaviLauncherClickable(false);
                if (chkLauncherBlocked) AppendLog("[3D 등록] 계정 확인 창이 떠 있는 동안 매니저 창을 못 누르게 막았습니다.");
                form.FormClosed += (s2, e2) => { if (chkLauncherBlocked) { chkLauncherBlocked = false; try { WindowAutomationService.SetInaviLauncherClickable(true); } catch { } } };
                form.FormClosed += (s2, e2) => done.TrySetResult(form.TicketDelivered);
                accountOk = await done.Task;
                // If the user signed in with a different account, the registration uses the
                // account that actually logged in. The ids are compared case-insensitively, so a
                // difference in case alone does not switch them.
                if (accountOk && form.LoggedInId.Length > 0 && !id.Equals(form.LoggedInId, StringComparison.OrdinalIgnoreCase))
                {
                    AppendLog($"[3D 등록] 입력하신 계정 대신 실제로 로그인한 계정({form.LoggedInId})으로 등록합니다.");
                    registerId = form.LoggedInId;
                }
                OnUi(() => lblSelectedModelInfo.Text = accountOk ? "계정 확인됨(로그인 창)" : "로그인이 끝나지 않음");
            }
            // Both routes end up here on failure, and nothing is saved.
            if (!accountOk)
            {
                OnUi(() => lblSelectedModelInfo.Text = "");
                SettingsForm.ShowInfoCard(this, "⚠  계정을 확인하지 못했습니다",
                    "아이나비 아이디나 비밀번호가 맞지 않습니다.\n" +
                    "고객님께 다시 확인하신 뒤 메모리를 다시 꽂아 주세요.\n" +
                    "(아이나비 홈페이지 계정입니다 - ralderex 계정이 아닙니다)",
                    UiStyle.Warning);
                return;
            }
            // The password and serial go only to the save call. registerId may be the logged-in id
            // rather than the typed one.
            bool ok = await SaveOrFixInavi3dAsync(uidLine, code, registerId, pw, serial, (s, x) => OnUi(() => lblSelectedModelInfo.Text = s));
            // The event is logged without awaiting, keyed by the uid line with ".ver" appended,
            // and records success or failure.
            _ = new BranchEventService().LogAsync("card_detect", _loginAccount.Id, uidLine + ".ver", $"3D 등록{(ok ? "함" : " 실패")} ({code})", ok);
            OnUi(() => lblSelectedModelInfo.Text = ok ? "등록 성공" : "등록 실패 (DB 에 넣지 못함)");
            if (!ok)
            {
                SettingsForm.ShowInfoCard(this, "⚠  등록하지 못했습니다", "등록 중 문제가 생겼습니다. 잠시 뒤 다시 시도해 주세요.\n문의: " + ContactInfo.Who + " 고객센터 " + ContactInfo.Tel, UiStyle.Warning);
                return;
            }
            // 등록됐으니 메모리를 다시 찾아 설치로 이어간다 - 이제 보통 경로(EACL/ACL)로 잡힌다
            var found = await _dbService.FindInavi3dModelAsync(uidLine, msg => AppendLog(msg));
            if (found == null)
            {
                AppendLog("[3D 등록] 등록은 됐는데 다시 찾지 못했습니다. 메모리를 다시 꽂아 주세요.");
                OnUi(() => lblSelectedModelInfo.Text = "");
                SettingsForm.ShowInfoCard(this, "✅  등록했습니다", what + " 기기를 등록했습니다.\n메모리를 다시 꽂으면 진행됩니다.", UiStyle.Success);
                return;
            }
            AppendLog($"[3D 등록] 등록 완료 - 이어서 설치를 진행합니다 ({found.ModelName}).");
            OnUi(() => lblSelectedModelInfo.Text = "설치로 이어감 - " + found.ModelName);
            // Unmatched card keys are cleared before the install starts, so earlier misses do not
            // affect the next detection.
            _unmatchedCardKeys.Clear();
            StartDetectedModel(found);
        }

        /// <summary>로딩 카드 - PC 응답 느린 동안 불안해하지 않게, 클릭은 막되 창은 닫지 않는다.
        ///  @return (카드 창, 안내문 라벨). 실패해도 업무는 계속한다.</summary>
        private (Form?, Label?) ShowVerifyingCard()
        {
            // S scales a 96-dpi design value to the form's DPI. For example, at 144 dpi S(460) =
            // 460 × 1.5 = 690.
            int S(int v) => (int)(v * this.CurrentDpi / 96f);
            try
            {
                var d = UiStyle.MakeCardDialog(new Size(S(460), S(190)));
                int y = UiStyle.AddCardBand(d, "⏳", "계정 확인 중", UiStyle.Accent);
                d.Controls.Add(new Label { Text = "아이나비에 로그인해 계정이 맞는지 확인하고 있습니다.", Font = new Font("맑은 고딕", 10F), ForeColor = Color.FromArgb(50, 55, 65), Location = new Point(S(28), y + S(20)), AutoSize = true, BackColor = Color.White });
                var step = new Label { Text = "시작하는 중...", Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold), ForeColor = UiStyle.Accent, Location = new Point(S(28), y + S(52)), AutoSize = true, BackColor = Color.White };
                d.Controls.Add(step);
                // Show is modeless, so the caller keeps working while the card blocks clicks.
                // Refresh paints it at once even though the UI thread is about to be busy.
                d.Show(this);
                d.Refresh();
                return (d, step);
            }
            catch { return (null, null); }
        }

        // 자동인식 실패 진단 - 카드를 집기 전에 나온 구체적 사유(점유 창구·파일 없음)를 찾아 남긴다(기준 2026-06-05).
        private static string BuildDetectFailDetail(List<CardDetection> dets)
        {
            // A list keeps the values in first-seen order. Contains uses exact, case-sensitive
            // string equality after trimming.
            var seen = new List<string>();
            // 로컬 함수 - 빈 값·중복은 건너뛴다.
            void add(string? s) { var t = (s ?? "").Trim(); if (t.Length > 0 && !seen.Contains(t)) seen.Add(t); }
            foreach (var d in dets)
            {
                foreach (var mv in d.MemoryVersions) add(mv);
                add(d.MemoryVersion);
                add(d.InaviUidLine);
            }
            // An empty result means no version names and no uid line were read from any detection.
            if (seen.Count == 0) return "카드에서 읽은 내용이 없습니다(파일 트리 자체가 비어 있음)";
            var sb = new StringBuilder();
            // Each value starts with " | ". For example, two values A and B give " | A | B", each
            // passed through DescribeText first.
            foreach (var s in seen) sb.Append(" | ").Append(MemoryCardAnalyzer.DescribeText(s));
            return sb.ToString();
        }

        // 이력의 모델이 이 카드 표식과 맞는지 확인용 조회(로그 없음). (매칭된 모델, 카드가 푼 게 있는지) 를 돌려준다.
        // 판단 순서: ① 같은 모델이면 그 모델 ② 형제면 그쪽 ③ 다른 모델이면 결과만 채택 ④ 푼 게 없으면 이력을 버린다.
        private async Task<(NaviModelItem? matched, bool resolvedOther)> MatchHistoryToCardAsync(Dalvavel.Core.Services.CardHistoryService.CardHistory history, List<CardDetection> dets)
        {
            // resolvedOther becomes true once any marker resolves to a model other than the
            // history one, and it survives until return.
            bool resolvedOther = false;
            // 카드에서 따로 읽은 사진 버전을 모델로 바로 푼 일이 있는지 - 있으면 같은 카드의 INFO 파일에서 푼 버전은 쓰지 않는다.
            // 사진은 표시 버전이고 INFO 는 모델별 성적표라, 둘이 다른 모델을 가리킬 수 있다.
            bool finePhotoResolved = false;
            foreach (var det in dets)
            {
                // MemoryVersions is preferred. The single MemoryVersion is used only when that
                // list is empty, and an empty list results when neither has a value.
                var mvs = det.MemoryVersions.Count > 0 ? det.MemoryVersions : (det.MemoryVersion.Length > 0 ? new List<string> { det.MemoryVersion } : new List<string>());
                foreach (var machine in mvs)
                {
                    // 같은 카드의 사진 버전이 이미 모델로 풀렸다면(finePhotoResolved) INFO 버전은 건너뛴다.
                    if (finePhotoResolved && machine.EndsWith("_INFO.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    // Plain Inavi detections are looked up by code, and every other category by
                    // memory version.
                    var matched = det.Category == VendorCategory.Inavi
                        ? await _dbService.FindInaviModelByCodeAsync(machine)
                        : await _dbService.FindModelByMemoryVerAsync(machine);
                    if (matched == null) continue;
                    // The flag is set as soon as a 3D .jpg version resolves to any model, even one
                    // that differs from the history.
                    if (det.Category == VendorCategory.Inavi3d && machine.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) finePhotoResolved = true;
                    NaviModelItem? really = null;
                    List<NaviModelItem>? siblings = null;
                    // 이력의 모델 이름과 표식이 가리키는 모델(또는 그 형제) 판정
                    if (string.Equals(matched.ModelName.Trim(), history.ModelName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        really = matched;
                    }
                    else if (det.Category is Dalvavel.Core.Models.VendorCategory.InaviLg or Dalvavel.Core.Models.VendorCategory.Inavi3d)
                    {
                        // 이 표식은 여러 모델과 같을 수 있다 - 이력의 모델이 그 형제 중 하나면 그 모델로 본다.
                        siblings = await _dbService.FindSiblingModelsByMemoryVerAsync(machine);
                        // A sibling counts when its trimmed name equals the history model name
                        // case-insensitively. The first such sibling is used.
                        really = siblings.FirstOrDefault(x => string.Equals(x.ModelName.Trim(), history.ModelName.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (really != null) AppendLog($"[메모리 기록] 이력({history.ModelName})이 이 표식의 형제 {siblings.Count}개 중 하나입니다 - 그 모델로 봅니다.");
                    }
                    if (really != null)
                    {
                        matched = really;
                        // 자동으로 집은 이력이고 형제가 여럿이면 단종·현행이 섞였는지 본다
                        if (!history.Picked && det.Category is Dalvavel.Core.Models.VendorCategory.InaviLg or Dalvavel.Core.Models.VendorCategory.Inavi3d)
                        {
                            // Siblings fetched in the branch above are reused; otherwise they are
                            // loaded here.
                            siblings ??= await _dbService.FindSiblingModelsByMemoryVerAsync(machine);
                            if (siblings.Count > 1)
                            {
                                // 단종·현행이 섞인 표식은 묻기(기준 2026-06-11)
                                if (siblings.Any(x => LooksDiscontinued(x.ModelName)) && siblings.Any(x => !LooksDiscontinued(x.ModelName)))
                                {
                                    AppendLog($"[메모리 기록] 이력({history.ModelName})은 우리가 자동으로 집은 것이고 " +
                                              $"이 표식에는 단종·현행이 섞여 있습니다({siblings.Count}개) - 이력을 건너뛰고 매장에게 묻습니다.");
                                    return (null, true); // matched=null → 이력 없음 취급, resolvedOther=true → 결과 사용
                                }
                            }
                        }
                        // The first marker that matches the history model wins. resolvedOther may
                        // already be true from earlier markers that resolved elsewhere.
                        return (matched, resolvedOther);
                    }
                    // 다른 모델로 연결된 키면 그 결과가 더 정확하다(예: 이력=네비841NE 인데 카드는 AVN 521 로 잰 경우).
                    resolvedOther = true;
                }
            }
            // This is reached when no marker confirmed the history: (null, false) if nothing
            // resolved, (null, true) if something resolved to another model.
            return (null, resolvedOther);
        }

        // 이력에 저장된 순정 바로실행을 다시 실행한다. 실행한 경우만 true(못하면 false - 총 순서로 넘어간다).
        private async Task<bool> TryRelaunchDirectAsync(Dalvavel.Core.Services.CardHistoryService.CardHistory history)
        {
            // The stored Direct key picks the launch. A null or unknown key falls to default and
            // returns false.
            switch (history.Direct)
            {
                case "oem:hdall":
                    AppendLog($"[메모리 기록] 순정 바로실행(현대자동차)으로 설치했던 카드입니다. 같은 버튼으로 진행합니다.");
                    await LaunchOemBrandAsync(VendorCategory.Hyundai, "hdall", "현대자동차"); return true;
                case "oem:kiaall":
                    AppendLog($"[메모리 기록] 순정 바로실행(기아자동차)으로 설치했던 카드입니다. 같은 버튼으로 진행합니다.");
                    await LaunchOemBrandAsync(VendorCategory.Kia, "kiaall", "기아자동차"); return true;
                case "oem:genall":
                    AppendLog($"[메모리 기록] 순정 바로실행(제네시스)으로 설치했던 카드입니다. 같은 버튼으로 진행합니다.");
                    await LaunchOemBrandAsync(VendorCategory.Genesis, "genall", "제네시스"); return true;
                case "commercial:hyundai":
                    AppendLog($"[메모리 기록] 현대 상용차로 설치했던 카드입니다. 같은 버튼으로 진행합니다.");
                    // The boolean picks the commercial updater: false for the first commercial key
                    // and true for the second.
                    LaunchCommercialUpdater(false, visible: true); return true;
                case "commercial:tdcv":
                    AppendLog($"[메모리 기록] 타타대우 상용으로 설치했던 카드입니다. 같은 버튼으로 진행합니다.");
                    LaunchCommercialUpdater(true, visible: true); return true;
                default: return false;
            }
        }

        // 이력 확인 카드를 띄우고 사용자의 결정을 기다린다(true = 이 차로 진행). 12초간 반응 없으면 이력대로 진행.
        private bool ShowHistoryCard(Dalvavel.Core.Services.CardHistoryService.CardHistory history)
        {
            // The 12 passed here is the timeout in seconds that the log line below refers to. Only
            // timeout is logged, and the returned go decides the outcome.
            var (go, timeout) = Dalvavel.UI.Forms.CardHistoryCard.Ask(this, history.Pending, history.ModelName ?? "", history.Date ?? "", 12);
            if (timeout) AppendLog($"[메모리 기록] 12초가 지나 저절로 이 모델로 진행합니다 - {history.ModelName}");
            return go;
        }

        // 메모리 표식으로 찾은 모델로 설치를 시작한다 - 방금 등록을 지운 기기, 종료 모델, 다른 작업 중, 순정 차는 여기서 먼저 거른다.
        private void StartDetectedModel(NaviModelItem found, bool pickedByShop = false)
        {
            // A card whose memory version matches the just-removed registration is not installed.
            // The comparison is trimmed and case-insensitive, and the check applies only while the
            // suppress value is non-empty.
            if (_inavi3dSuppressVer.Length > 0 && string.Equals(found.MemoryVer?.Trim(), _inavi3dSuppressVer, StringComparison.OrdinalIgnoreCase))
            {
                AppendLog("[3D 재등록] 방금 등록을 지운 기기라 설치를 시작하지 않습니다 - 다시 등록한 뒤 꽂아 주세요.");
                return;
            }
            // root is the selected drive letter, or empty when no drive is selected. The checks
            // below treat empty as meaning there is no card to read.
            string root = (cmbDrives.SelectedItem as DriveInfoModel)?.DriveLetter ?? "";
            bool safeRoadGuide = new AppSettingsService().GetSafeRoadGuide();
            if (found.IsDiscontinued)
            {
                // The safe-road offer needs both an Inavi model (by category or by its gubun text)
                // and the setting being on.
                bool offerSafeRoad = (found.Category == VendorCategory.Inavi || found.ModelGubun.Contains("아이나비")) && safeRoadGuide;
                var eolEntry = GiniEolMapService.FindCached(found.MemoryVer);
                // With no cached archive entry for this version, the vendor's end-of-life site is
                // tried first, and the generic notice appears only if that fails.
                if (eolEntry == null)
                {
                    if (TryOpenVendorEolSite(found))
                    {
                        if (offerSafeRoad) OfferSafeRoadForEolCardAsync(root);
                        return;
                    }
                    AppendLog("[메모리 인식] 지도 업그레이드 종료 모델: " + found.ModelName);
                    EolNoticeCard.Show(this, found.CategoryName ?? "", found.ModelName ?? "");
                    if (offerSafeRoad) OfferSafeRoadForEolCardAsync(root);
                    return;
                }
                // If the card already has map data, the model is selected but the start button is
                // disabled, so nothing is installed.
                if (root.Length > 0 && GiniEolMapService.CardHasMapData(root))
                {
                    bool hasFinal = GiniEolMapService.CardAlreadyHas(root, eolEntry);
                    string mapDate = hasFinal ? GiniEolMapService.MapDateText(eolEntry) : "";
                    AppendLog("[메모리 인식] 지도가 들어 있어 넣지 않습니다: " + found.ModelName + (mapDate.Length > 0 ? " (최종본 " + mapDate + ")" : " (최종본 여부는 확인 못 함)"));
                    using (var notice = new GiniEolNoticeForm(found.ModelName, mapDate, false))
                    {
                        notice.ShowDialog(this);
                    }
                    _selectedModel = found;
                    lblSelectedModelInfo.Text = $"선택된 모델: [{found.CategoryName}] {found.ModelName} " + (hasFinal ? "✔ 이미 최종 지도가 들어 있습니다" : "✔ 지도가 이미 들어 있습니다");
                    btnStartUpdate.Enabled = false;
                    if (offerSafeRoad) OfferSafeRoadForEolCardAsync(root);
                    return;
                }
                // When an archive copy exists and the card has no map, a discontinued model goes
                // on to a normal install.
                AppendLog($"[메모리 인식] 종료 모델이지만 본사 보관본이 있습니다: {found.ModelName} ({eolEntry.Note})");
            }
            // The busy check comes after the discontinued handling, so end-of-life notices still
            // appear while another update runs.
            if (IsGlobalBusy)
            {
                AppendLog("[메모리 인식] 다른 업데이트가 진행 중이라 설치를 시작하지 않습니다.");
                BusyNoticeCard.Notice(this);
                return;
            }
            if (found.Category is VendorCategory.Hyundai or VendorCategory.Kia or VendorCategory.Genesis or VendorCategory.Commercial)
            {
                // Factory-brand models go through the USB-format check without being awaited, and
                // this method returns at once.
                _ = StartOemUnlessUsbAsync(found, root, pickedByShop);
                return;
            }
            StartInstallNow(found, "자동인식", pickedByShop);
        }

        // 순정 차는 USB 로 받는 형식인지 먼저 본다(4초 안에 답이 없으면 예전대로 바로 설치).
        private async Task StartOemUnlessUsbAsync(NaviModelItem found, string root, bool pickedByShop)
        {
            bool usb = false;
            string siteName = "";
            try
            {
                // The check runs on the thread pool with a 4-second limit. On timeout usb stays
                // false and the install starts as before, while the check task is left running
                // unawaited.
                var check = Task.Run(() => CheckOemUsbSiteAsync(found, root));
                if (await Task.WhenAny(check, Task.Delay(4000)) == check)
                {
                    var (isUsb, site) = await check;
                    usb = isUsb;
                    siteName = site;
                }
            }
            catch (Exception ex)
            {
                AppendLog("[메모리 인식] 받는 형식 확인 실패(예전대로 진행): " + ex.Message);
            }
            if (!usb)
            {
                StartInstallNow(found, "자동인식", pickedByShop);
                return;
            }
            // The site name from the check is preferred for naming the car last downloaded to the
            // USB, with the model name as fallback.
            string lastCar = siteName.Length > 0 ? siteName : found.ModelName;
            AppendLog("[메모리 인식] USB 로 받는 순정 차라 자동으로 띄우지 않습니다 - USB 에 남은 차: " + lastCar);
            _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", lastCar, "순정 USB 차 - 자동설치 안 함, 차 골라 달라고 안내", true);
            // A true result means the action button (USB format) was pressed. Otherwise the guide
            // only advises, and no install starts.
            if (GuideCard.ShowWithAction(this, "차량을 검색 후 골라 주세요", "USB 로 받는 순정 차량",
                    "이 차종은 순정 프로그램이 USB 안 내용으로 차를 고르지 않습니다. USB 에 남은 지도는 그 USB 로 마지막에 받은 차(" + lastCar + ")의 것이라, 그대로 진행하면 다른 차 지도가 들어갈 수 있습니다. 받기 전에 USB 를 꼭 포맷해 주세요.",
                    new[]
                    {
                        "[USB 포맷] 을 눌러 USB 를 exFAT 로 포맷하세요",
                        "위 검색칸에 지금 업데이트할 차 이름을 넣어 찾으세요",
                        "목록에서 그 차를 고르고 [업데이트 시작] 을 누르세요",
                        "순정 프로그램이 뜨면 USB 를 골라 설치하세요"
                    },
                    "USB 포맷", false, GuideCard.CardArt.None))
            {
                AppendLog("[메모리 인식] USB 순정 차 안내에서 [USB 포맷] 을 눌렀습니다.");
                // The first character of root is passed as the drive letter, or null when no drive
                // is selected.
                OpenFormatWindow(root.Length > 0 ? root.Substring(0, 1) : null, true);
            }
        }

        private void StartInstallNow(NaviModelItem item, string how, bool pickedByShop = false)
        {
            // A history entry counts as shop-picked when the caller says so or when the start did
            // not come from automatic detection.
            _historyPickedByShop = pickedByShop || how != "자동인식";
            _selectedModel = item;
            lblSelectedModelInfo.Text = $"선택된 모델: [{item.CategoryName}] {item.ModelName} (DB구분: {item.Company})";
            btnStartUpdate.Enabled = true;

            AppendLog($"[메모리 인식] '{item.ModelName}' 모델로 프로그램 실행과 자동 로그인을 시작합니다. ({how})");
            // The flag is set before PerformClick so the start button's handler sees that this run
            // came from auto-detection.
            _installFromAutoDetect = true;
            btnStartUpdate.PerformClick();
        }

        /// <summary>
        /// This overload discards whether the choice was made automatically.
        /// </summary>
        private int ShowEolMapChoiceDialog(NaviModelItem found) => ShowEolMapChoiceDialog(found, out _);

        private int ShowEolMapChoiceDialog(NaviModelItem found, out bool auto)
        {
            // The dialog is disposed at the end of the method. Choice and AutoPicked are read
            // after ShowDialog returns.
            using var dlg = new Dalvavel.UI.Forms.EolChoiceForm(found.ModelName);
            dlg.ShowDialog(this);
            auto = dlg.AutoPicked;
            return dlg.Choice;
        }

        private static bool IsModelVerName(string name)
        {
            // A name counts when, trimmed, it ends in ".ver" case-insensitively and is not
            // VersionInfo.ver. For example, "abc.VER" counts and "versioninfo.ver" does not.
            var t = (name ?? "").Trim();
            return t.EndsWith(".ver", StringComparison.OrdinalIgnoreCase) && !t.Equals("VersionInfo.ver", StringComparison.OrdinalIgnoreCase);
        }
        // 단종 이름 판정 - "단종" 또는 "종료" 가 들어간 이름
        private static bool LooksDiscontinued(string name)
        {
            string t = name ?? "";
            // Ordinal substring search means either word anywhere in the name marks it, and a null
            // name gives false.
            return t.IndexOf("단종", StringComparison.Ordinal) >= 0 || t.IndexOf("종료", StringComparison.Ordinal) >= 0;
        }
    }
}
