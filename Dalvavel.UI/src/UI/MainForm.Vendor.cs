using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

/// <summary>
/// 메이커(제조사) 업데이트 — 꽂힌 카드를 확인하고 현대 / 기아 / 제네시스 매니저를 실행한다.
/// </summary>
public partial class MainForm
{
    // data*.mcd 경로 = 렉스녹스 카드 식별.
    private static readonly Regex McdReLexnox =
        new(@"data_[^\x00-\x20]*\.mcd", RegexOptions.Compiled);
    // newmaribox\real\*.db 경로 = 마리박스 카드.
    private static readonly Regex McdReMaribox =
        new(@"newmaribox[/\\]real[/\\][^\x00-\x20]*\.db", RegexOptions.Compiled);

    /// <summary>[메이커 업데이트] 버튼. 꽂힌 카드 → 메이커별 매니저 실행.</summary>
    private async Task RunVendorUpdateAsync()
    {
        AppendLog("=== [메이커 업데이트] 시작 ===");
        if (IsBusyForReal) return;
        this.SetBusy(true);
        try
        {
            var finish = BeginClock(_stLeft, "메이커 업데이트");
            ShowListTitle("꽂힌 카드 일련번호 확인");
            EnsureDongleUtilityClosed();
            SuppressQueryForCover();
            var removables = System.IO.DriveInfo.GetDrives()
                .Where(d => d.DriveType == System.IO.DriveType.Removable && d.IsReady)
                .Select(d => d.Name.Substring(0, 1).ToUpperInvariant())
                .ToList();
            AppendLog($"  꽂힌 이동식 드라이브: {(removables.Count == 0 ? "(없음)" : string.Join(", ", removables))}");
            if (removables.Count == 0)
            {
                LogBad("꽂힌 이동식 카드가 없습니다. 카드를 꽂고 다시 시도하세요.");
                RestoreQueryAfterCover();
                return;
            }

            var naviLetters = System.IO.DriveInfo.GetDrives()
                .Where(d => d.DriveType == System.IO.DriveType.Removable
                            && (Dalvavel.Core.Services.MemoryCardAnalyzer.IsInavi(d.Name.Substring(0, 1).ToUpperInvariant())
                                || Dalvavel.Core.Services.MemoryCardAnalyzer.IsNaviRemovable(d.Name)))
                .Select(d => char.ToUpperInvariant(d.Name[0]))
                .Distinct()
                .ToList();
            char letter;
            if (naviLetters.Count >= 2)
            {
                string? pick = PickSyncTargetDrive(removables, naviLetters);
                if (pick == null)
                {
                    LogBad("동기화/메이커 업데이트할 메모리를 선택하지 않았습니다.");
                    RestoreQueryAfterCover();
                    return;
                }
                letter = char.Parse(pick);
                AppendLog($"  {naviLetters.Count}개 낸드에서 사용자 선택 — {letter}: (인식 대장 {GetRecognizedMediaCount()}종)");
            }
            else if (naviLetters.Count == 1)
            {
                letter = naviLetters[0];
                AppendLog($"  네비 카드(DHANC_VOLUME_{letter}) 확인 — 그 드라이브를 갱신·확인합니다: {letter}:");
            }
            else if (removables.Count >= 2
                     && MessageBox.Show(this,
                            $"꽂힌 이동식 카드가 {removables.Count}개입니다 — 아이나비 네비 카드(DHANC_VOLUME_*)를 찾지 못했습니다.\n\n"
                            + "아이나비 카드면 [예], 아니면(마리박스·차량용 등) [아니오] 로 드라이브를 직접 고르세요.",
                            "드라이브 선택", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                string? pick = PickSyncTargetDrive(removables, naviLetters);
                if (pick == null)
                {
                    LogBad("동기화/메이커 업데이트할 메모리를 선택하지 않았습니다.");
                    RestoreQueryAfterCover();
                    return;
                }
                letter = char.Parse(pick);
            }
            else
            {
                letter = char.Parse(removables[0]);
            }
            var allowWrite = true;
            _slowCheckPaused = true;
            try
            {
            AppendLog($"  타깃 드라이브: {letter}:");
            var slowWins = new List<(char Letter, bool Write)>();
            if (GetSlowCardWriteWarningMode() == 1)
            {
                AppendLog("  ※ [설정] 쓰기 경고 끔 — 느린 카드도 그대로 씁니다(카드가 망가질 수 있음).");
            }
            else
            {
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    if (d.DriveType != System.IO.DriveType.Removable || !d.IsReady) continue;
                    char dl = char.ToUpperInvariant(d.Name[0]);
                    bool isTarget = dl == letter || Dalvavel.Core.Services.MemoryCardAnalyzer.IsInavi(dl);
                    bool isWatchedStorage = dl != letter
                        && Dalvavel.Core.Services.SwitchScanService.Instance.GetWatchedLetters().Contains(dl);
                    bool isNaviExtraWatched = dl != letter
                        && Dalvavel.Core.Services.MemoryCardAnalyzer.IsNaviRemovable(d.Name);
                    if (!isTarget && !isWatchedStorage && !isNaviExtraWatched) continue;
                    Dalvavel.Core.Services.SlowCardHistoryService.Instance.RecordSeen(dl);
                    bool awfulBySpeed = Dalvavel.Core.Services.SwitchScanService.Instance
                        .IsCardConfirmedAwful(dl);
                    bool awfulByCounter = Dalvavel.Core.Services.SlowCardHistoryService.Instance
                        .IsCardAwful(dl);
                    var checkTask = Task.Run(() =>
                        (OverallIo: Dalvavel.Core.Services.SlowMediaGuard.FolderPingChecked(dl),
                         Persist: isWatchedStorage && Dalvavel.Core.Services.MemoryCardAnalyzer.IsInavi(dl) ? new CardPersistCheck(true, new Dictionary<string, string>()) : Dalvavel.Core.Services.MemoryCardAnalyzer.CheckNaviCardPersistence($"{dl}:\\")));
                    var (overallIo, persist) = await checkTask;
                    bool awfulBySpread = false;
                    if (isTarget)
                    {
                        awfulBySpread = (!overallIo.Ok && overallIo.Seconds * 1000 >= 250)
                                        || persist.OnCardWriteHangs;
                    }
                    else
                    {
                        persist = persist with { SafePersistHardFail = false, ReasonSafePersist = "" };
                        awfulBySpread = !overallIo.Ok && overallIo.Seconds * 1000 >= 250;
                    }
                    bool awfulByAny = awfulBySpeed || awfulByCounter || awfulBySpread;
                    var fmt = Dalvavel.Core.Services.SwitchScanService.Instance.FormatCardIo((int)dl);
                    string ioTxt = awfulByAny || string.IsNullOrWhiteSpace(fmt) ? "" : "  " + fmt.Trim();
                    string persistTxt = persist.ReasonSafePersist.Length > 0 ? "  " + persist.ReasonSafePersist : "";
                    string role = isTarget ? "작업·쓰기 대상" : isWatchedStorage ? "파일함·읽기 전용" : "차량용·읽기 전용";
                    AppendLog($"  {dl}: {role}{(awfulByAny ? "  [나쁜 카드]" : "")}{ioTxt}{persistTxt}");
                    if (isTarget && persist.OnCardWriteHangs)
                    {
                        AppendLog("  ※ 쓰기 테스트에서 멈춤 감지 — 크롬 타라도 측정·잠금 진행.");
                    }
                    if (awfulByAny)
                    {
                        bool r = true;
                        if (GetSlowCardWriteWarningMode() == 0)
                        {
                            AppendLog($"  ※ 느린 카드인데 쓰기를 그대로 진행 — 체크 [끌] ({dl}:) — 안전 쓰기 차단{(persist.OnCardWriteHangs ? " · 쓰기 테스트 멈춤" : "")}");
                            r = false;
                        }
                        else
                        {
                            AppendLog(BuildSlowCardPromptToast(dl));
                        }
                        slowWins.Add((dl, r));
                    }
                }
            }
            _slowCheckPaused = false;
            if (slowWins.Count > 0)
            {
                var target = slowWins.FirstOrDefault(x => x.Letter == letter);
                if (target != default)
                {
                    letter = target.Letter;
                    allowWrite = target.Write;
                    AppendLog($"  → 자동 갱신/업데이트 대상 {letter}:  쓰기 {(allowWrite ? "허용" : "차단")}");
                }
            }
            if (allowWrite)
            {
                allowWrite = await Dalvavel.Core.Services.NaviRemovableGuard.TryConfirmAsync(
                    $"{letter}:\\",
                    Dalvavel.Core.Services.MemoryCardAnalyzer.Detect($"{letter}:\\"),
                    aborted: () => _shutdownCanceled || IsDisposed,
                    writeLink: AppendLog);
                if (!allowWrite) AppendLog($"  → 차단법 확인 {letter}:  쓰기 차단.");
            }
            bool backedUp = await PreserveMakerIdentityAsync(letter);

            // 등록(체크) 방식:
            //   1=드라이브 직접 지정
            //   2=경고창 본 뒤 창 전부 닫고 진행
            //   3=경고창 본 채로 진행
            int ackChoice = GetUpdateAckChoice();
            AppendLog($"  등록(체크) 방식: {(ackChoice == 1 ? "드라이브 직접 지정" : ackChoice == 2 ? "경고창 보고 창 전부 닫기" : "경고창 보고 그대로 진행")}  ({letter}:)");
            if (ackChoice != 1)
            {
                try { await _automationService.CloseSuggestedUpdateWindowsAsync(); }
                catch (Exception wex) { AppendLog($"  ※ 창 닫기 건너뜀: {wex.Message}"); }
                var mgrAck = await _automationService.ClickUpdateManagerBackupAckAsync(ackChoice == 2 ? 45 : 15);
                if (ackChoice == 3 && !mgrAck)
                {
                    var mgrAlive = await _automationService.GetFirstPresentProcessAsync(new[]
                    {
                        "MtMMClientUI", "ImageMdmIntegratedV2",
                        "GMwebmanager", "GMwebmanager_UNICODE", "GMwebmanager_UNICODE_NK",
                    }, 170, 0);
                    if (mgrAlive != null)
                    {
                        DialogResult mgrNow;
                        if (this.InvokeRequired) mgrNow = (DialogResult)this.Invoke(new Func<DialogResult>(ShowInaviBackupReminderDialog));
                        else mgrNow = ShowInaviBackupReminderDialog();
                        if (mgrNow == DialogResult.Cancel)
                        {
                            AppendLog("  → 아이나비 백업 후 취소됨 — 메모 저장하지 않고 느린 카드 창으로 돌아갑니다.");
                            try { UiPost(() => _panelSwitcher?.Show("inavi")); } catch { }
                            return;
                        }
                        if (mgrNow == DialogResult.Yes)
                        {
                            mgrAck = await _automationService.ClickUpdateManagerBackupAckAsync(12);
                            AppendLog(mgrAck ? "  아이나비 백업완료 등록창에 [예] + 체크 처리 완료." : "  ※ [예] 자동 처리 실패 — 다시 눌러 주세요.");
                        }
                        else
                        {
                            string guideUrl = NaviUpdateGuidePictureHelper.GetEffectiveWebPageUrl(
                                NaviUpdateGuidePictureHelper.GuideUrlUpdate);
                            if (this.InvokeRequired) UiPost(() => NaviUpdateGuidePictureHelper.ShowGuideWindow(this, guideUrl));
                            else NaviUpdateGuidePictureHelper.ShowGuideWindow(this, guideUrl);
                            await WaitInaviBackupUpdateProceedAsync(12);
                        }
                    }
                    else
                    {
                        AppendLog("  (아이나비 운영창 없음 — 백업 문구 체크 없이 진행합니다.)");
                    }
                }
            }

            var mk = await Task.Run(() => Dalvavel.Core.Services.MemoryCardAnalyzer.Detect($"{letter}:\\"));
            AppendLog($"  업데이트 체크 — 제조사 식별(card.json + 식년월·MCU): {mk.Label}  신뢰도: {mk.Confidence}  (근거: {mk.Evidence})");
            if (mk.Brand == CardBrand.HyundaiCCNC)
            {
                var r = await _automationService.RunHyundaiCcncUpdateAsync(letter, allowWrite);
                if (r.Ok)
                {
                    await PreserveMakerIdentityAsync(letter);
                    LogOk(r.Message);
                    if (backedUp) DeliverPreservedMakerIdentity();
                    RememberUpdatedCard(letter, mk);
                    await FinishVendorUpdateAsync(letter, mk, r.Message, elapsed: finish(), extraWork: async () =>
                        await RunPostHyundaiContentStepsAsync(letter, () => _panelSwitcher?.Show("inavi")));
                }
                else
                {
                    LogBad($"메이커 업데이트: {r.Message}");
                }
                return;
            }
            if (mk.Brand == CardBrand.KiaGms)
            {
                var r = await _automationService.RunKiaUpdateAsync(letter, allowWrite);
                if (r.Ok)
                {
                    await WaitInaviBackupProceedAsync(letter);
                    await PreserveMakerIdentityAsync(letter);
                    LogOk($"{r.Message} — 계정 비밀번호 자동 입력 됨. BTN_UPDATE 실행…");
                    await _automationService.RunKiaServerUpdateAsync(letter, allowWrite);
                    LogOk("기아 갱신·BTN_UPDATE 완료. 매니저 진행은 그쪽 창에서 확인.");
                    RememberUpdatedCard(letter, mk);
                    await FinishVendorUpdateAsync(letter, mk, r.Message, elapsed: finish(), extraWork: async () =>
                        await RunPostHyundaiContentStepsAsync(letter, () => _panelSwitcher?.Show("inavi")));
                }
                else
                {
                    LogBad($"메이커 업데이트: {r.Message}");
                }
                return;
            }

            var naviRepair = (chkGenesisRepairMode.Checked ? "1" : "0") + "0";
            var elgRegistered = true;
            if (mk.Brand == CardBrand.Genesis || mk.Category == VendorCategory.Genesis)
            {
                var elg = await _automationService.RunGvSimgMdmUpdateAsync(letter, allowWrite);
                if (elg.Ok) { LogOk(elg.Message); }
                else
                {
                    elgRegistered = false;
                    LogBad($"메이커 업데이트: {elg.Message}");
                }
            }

            VendorLaunchResult res;
            try
            {
                res = await _automationService.RunVendorAutoUpdateAsync(
                    letter, allowWrite, mk, MakerModeHint(mk), naviRepair);
            }
            catch (Exception rex)
            {
                LogBad($"메이커 업데이트: {rex.Message}");
                return;
            }
            IdentityStep("매니저 실행", res.Ok);
            var statusMsg = res.Message;
            if (res.Ok && elgRegistered) { LogOk($"{res.Message} — 서연님 등록 시도 완료."); }
            else if (res.Ok) { LogOk(statusMsg); }
            else { LogBad($"메이커 업데이트: {statusMsg}"); }
            RememberUpdatedCard(letter, mk);

            try { await AutoChain3DAfterVendorAsync(letter); }
            catch (Exception cex) { AppendLog($"  ※ 3D 갱신 연결 시작 실패: {cex.Message}"); }

            await FinishVendorUpdateAsync(letter, mk, statusMsg, elapsed: finish(), extraWork: async () =>
                await RunPostHyundaiContentStepsAsync(letter, () => _panelSwitcher?.Show("inavi")));
            }
            catch (Exception ex)
            {
                AppendLog($"— 메이커 업데이트 오류: {ex.Message}");
                LogBad($"메이커 업데이트: {ex.Message}");
            }
            finally
            {
                _slowCheckPaused = false;
                try { finish(); } catch { }
            }
        }
        catch (Exception ex)
        {
            LogBad($"메이커 업데이트 오류: {ex.Message}");
        }
        finally
        {
            this.SetBusy(false);
        }
    }

    private void ReportVendorIdentity(string root)
    {
        try
        {
            _lastVendorCardId = FindVendorCardId(root);
            if (_lastVendorCardId.Length > 0)
            {
                _ = _dbService.IsTakenByAccountAsync(_lastVendorCardId).ContinueWith(t =>
                    AppendLog(t.Result.matched
                        ? $"  이 번호는 [{t.Result.globalId}] 계정의 카드 — 3D 등록 시 정상적으로 붙습니다."
                        : "  이 번호는 아직 어떤 계정에도 없는 카드 — 대장에 '신규' 로 추가됩니다."));
            }
            else
            {
                AppendLog("  ※ 카드에서 번호를 못 잡았어 3D 등록 때 이 카드를 못 찾아 신규 처리됩니다.");
            }
        }
        catch { }
    }
}
