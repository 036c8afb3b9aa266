/*
 * Takes the detections from one scanned memory card and decides what to do next: start an install,
 * show a model picker, or guide the operator to search by hand. Each usable version code is looked
 * up through _dbService, and the hits are collected as (code, model, detection) tuples. If no
 * JYMAP detection is present, the number of tuples picks the branch: several go to a picker, one
 * goes to a confirmation dialog, and none goes to an ordered chain of recovery checks. The chain
 * covers a missing Inavi UID, a missing Gini version file, a missing FineDrive photo, a 3D-marked
 * Inavi card, an OEM brand guess, an unregistered Inavi UID, and finally a generic "not found"
 * notice. Along the way the method writes the fields _unmatchedCardKeys, _lastInavi3dUidLine,
 * _cardHintKeyword and _cardHintAt. It posts events through BranchEventService without awaiting
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// cardLetter is the card's drive letter; the default '\0' turns off the steps that read files
    /// straight from the card (ReadCardMcd and ReadCardBrandCode), so brand guessing then relies on
    /// the version file name alone.
    /// </summary>
    private async Task FillSearchFromDetectionsAsync(List<CardDetection> dets, char cardLetter = '\0')
    {
        // Code is whatever produced the hit: a version file name, an Inavi UID line, or an empty
        // string for family fallback rows. Det is later compared by reference to tell which card a
        // row came from.
        var matches = new List<(string Code, NaviModelItem Model, CardDetection Det)>();
        // Cleared on entry, so any path that returns early leaves no codes from an earlier card;
        // only the no-match branch fills it again.
        _unmatchedCardKeys.Clear();
        // JYMAP 표식이 하나라도 있으면 그 흐름만 탄다.
        if (dets.Any(d => d.IsJyMap && d.IgnoredReason.Length == 0))
        {
            // SelectedItem is cast with `as`, so a selection that is not a DriveInfoModel reaches
            // HandleJyMapAsync as null.
            await HandleJyMapAsync((cmbDrives.SelectedItem as DriveInfoModel));
            return;
        }
        foreach (var det in dets)
        {
            // A detection with a non-empty IgnoredReason is only logged; it never reaches any
            // database lookup in this loop.
            if (det.IgnoredReason.Length > 0)
            {
                AppendLog("[메모리 인식] 건너뜁니다 - " + det.IgnoredReason + (det.MemoryVersion.Length > 0 ? " (" + det.MemoryVersion + ")" : ""));
                continue;
            }
            // Inavi cards that carry a UID line try the 3D device registry first. A hit marks the
            // detection AutoStart and skips version-file matching for that card through
            // `continue`.
            if (det.Category == VendorCategory.Inavi && det.InaviUidLine.Length > 0)
            {
                // Stored trimmed before the lookup, so it holds the last Inavi UID line seen even
                // when no registered device is found.
                _lastInavi3dUidLine = det.InaviUidLine.Trim();
                NaviModelItem? inaviHit = await _dbService.FindInavi3dModelAsync(det.InaviUidLine, AppendLog);
                if (inaviHit != null)
                {
                    det.ModelDescription = "아이나비3D 등록 기기 : " + inaviHit.ModelName + " 입니다";
                    det.AutoStart = true;
                    matches.Add((det.InaviUidLine, inaviHit, det));
                    AppendLog("[메모리 인식] 아이나비3D 등록 기기 → '" + inaviHit.ModelName + "' (계정 ID '" + inaviHit.RegId + "') 확인.");
                    ShowInavi3dCardInfo(inaviHit.ModelName, det.InaviUidLine, det.MemoryVersion);
                    continue;
                }
                // 방금 등록을 지운 카드는 공용 계정으로 내리지 않는다.
                if (_inavi3dSuppressVer.Length > 0)
                {
                    // Normalises the UID line to a ".ver" name before comparing it with
                    // _inavi3dSuppressVer, ignoring case; for example "ABC" becomes "ABC.ver". A
                    // match drops the card from matching entirely, so it cannot fall through to
                    // the shared account.
                    string sv = det.InaviUidLine.Trim();
                    if (!sv.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)) sv += ".ver";
                    if (string.Equals(sv, _inavi3dSuppressVer, StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog("[메모리 인식] 방금 등록을 지운 카드입니다 - 공용 계정으로 내려가지 않고 등록을 안내합니다.");
                        continue;
                    }
                }
            }
            // Uses the MemoryVersions list when it has entries, otherwise the single
            // MemoryVersion, otherwise nothing. A card with no version at all is skipped without a
            // log line.
            var verCandidates = det.MemoryVersions.Count > 0
                ? det.MemoryVersions
                : (det.MemoryVersion.Length > 0 ? new List<string> { det.MemoryVersion } : new List<string>());
            if (verCandidates.Count == 0) continue;
            AppendLog("[메모리 인식] 카드 버전 파일(" + (det.Category?.ToString() ?? "기타") + "): " + string.Join(", ", verCandidates));
            foreach (var cand in verCandidates)
            {
                var candidate = cand;
                // Inavi cards are looked up by code and every other category by memory version;
                // both lookups log through AppendLog.
                NaviModelItem? found = det.Category == VendorCategory.Inavi
                    ? await _dbService.FindInaviModelByCodeAsync(candidate, AppendLog)
                    : await _dbService.FindModelByMemoryVerAsync(candidate, AppendLog);
                if (found != null)
                {
                    // The brand is applied to the first hit before any siblings are fetched;
                    // siblings get the same candidate at the next step, so every row added carries
                    // it.
                    ApplyOemBrandByName(found, candidate);
                    var found2 = new List<NaviModelItem> { found };
                    // 같은 버전 파일을 쓰는 모델이 여럿이면 모두 올려 고르기 창을 띄운다.
                    if (det.Category is VendorCategory.Atlan or VendorCategory.FineDrive)
                    {
                        // For Atlan and FineDrive, the sibling list replaces the single hit only
                        // when it has more than one row; with zero or one sibling the original hit
                        // stays.
                        List<NaviModelItem> sibs = await _dbService.FindSiblingModelsByMemoryVerAsync(candidate, AppendLog);
                        if (sibs.Count > 1)
                        {
                            foreach (var s in sibs) ApplyOemBrandByName(s, candidate);
                            found2 = sibs;
                            AppendLog("[메모리 인식] '" + candidate + "' 를 쓰는 모델이 " + sibs.Count + "개입니다 - 고르는 창을 띄웁니다.");
                        }
                    }
                    foreach (var m in found2)
                    {
                        bool dup = false;
                        // Duplicates are judged by ModelName plus Company across all cards and all
                        // candidates, so the first code that reached a model is the one kept.
                        foreach (var ex in matches) if (ex.Model.ModelName == m.ModelName && ex.Model.Company == m.Company) { dup = true; break; }
                        if (!dup)
                        {
                            // 같은 카드에서 여러 행이 잡히면 첫 행 이름만 설명에 남는다.
                            if (!matches.Any(x => ReferenceEquals(x.Det, det))) det.ModelDescription = m.ModelName;
                            matches.Add((candidate, m, det));
                            AppendLog("[메모리 인식] '" + candidate + "' → 모델 '" + m.ModelName + "' (계정 ID '" + m.RegId + "') 확인.");
                        }
                    }
                }
            }
        }
        // 사진으로 기종이 잡혔으면 아틀란 표식 후보는 뺀다.
        if (matches.Any(x => x.Det.Category == VendorCategory.FineDrive && x.Code.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)))
        {
            int before = matches.Count;
            matches.RemoveAll(x => x.Code.EndsWith("_INFO.txt", StringComparison.OrdinalIgnoreCase));
            if (matches.Count != before) AppendLog("[메모리 인식] 파인 사진으로 기종을 찾아 아틀란 표식 후보 " + (before - matches.Count) + "개는 뺍니다.");
        }
        // 엔나비/엠피온은 DB 행을 못 찾으면 그 갈래의 모델을 모두 선택 창에 올린다.
        if (matches.Count == 0)
        {
            // This fallback runs only when nothing matched. It takes the first non-ignored EnNavi
            // or Mpeon detection; when both flags are set, EnNavi wins the brand choice.
            var fam = dets.FirstOrDefault(d => d.IgnoredReason.Length == 0 && (d.IsEnNavi || d.IsMpeon));
            if (fam != null)
            {
                string brand = fam.IsEnNavi ? "엔나비" : "엠피온";
                var rows = await _dbService.SearchModelsFromDbAsync(brand);
                if (fam.IsEnNavi)
                {
                    // An EnNavi row stays only if its trimmed MemorySize resolves through
                    // EnNaviInstallService.Lookup. When the card reported a dimension, the row's
                    // Is3D must also agree: "3D" keeps 3D rows, and any other non-empty value
                    // keeps non-3D rows. An empty dimension keeps both.
                    rows = rows.Where(m => {
                        var c = EnNaviInstallService.Lookup((m.MemorySize ?? "").Trim());
                        return c != null && (fam.EnNaviDimension.Length == 0 || (fam.EnNaviDimension == "3D") == c.Is3D);
                    }).ToList();
                }
                else rows = rows.Where(m => MpeonInstallService.IsMpeon(m.Company, m.ModelName, m.CategoryName)).ToList();
                // Family rows carry an empty code and all point at the same detection, so a later
                // dialog shows the whole family for one card.
                foreach (var m in rows) matches.Add(("", m, fam));
                AppendLog("[메모리 인식] " + fam.ModelDescription + " - 이 카드가 될 수 있는 모델 " + rows.Count + "종을 선택 창에 올립니다.");
            }
        }
        // Builds the code summary for event logs: each card's versions are joined with "/", cards
        // are joined with ", ", and empty values are dropped. For example, cards ["a.ver","b.ver"]
        // and "c.ver" give "a.ver/b.ver, c.ver". Ignored detections are included too.
        string codes = string.Join(", ", dets.Select(d => d.MemoryVersions.Count > 0 ? string.Join("/", d.MemoryVersions) : d.MemoryVersion).Where(v => v.Length > 0));
        // This summary event is sent only when someone is logged in and a code was read; later
        // events substitute a placeholder ID instead of skipping.
        if (_loginAccount != null && codes.Length > 0)
            _ = new BranchEventService().LogAsync("card_detect", _loginAccount.Id, codes,
                matches.Count > 0 ? "찾음: " + matches[0].Model.ModelName : "모델 못 찾음", matches.Count > 0);
        if (matches.Count > 1)
        {
            // 여러 개인데 결과가 모두 같으면 고르기 창을 띄우지 않는다.
            if (AllSameOutcome(matches))
            {
                AppendLog("[메모리 인식] 이 메모리를 쓰는 기기가 " + matches.Count + "가지인데 "
                    + "업데이트는 모두 같습니다(" + matches[0].Model.CategoryName + ") - 그대로 진행합니다.");
                _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", codes,
                    $"목록 {matches.Count}개 - 결과 같아 안 묻고 진행", true);
                // The second argument is false on every automatic start in this method and true
                // only when the operator picked the row from the dialog.
                StartDetectedModel(matches[0].Model, false);
                return;
            }
            AppendLog("[메모리 인식] 지도가 " + matches.Count + "개 인식되어 선택 창을 띄웁니다.");
            // A null result means the dialog closed without a choice; nothing starts.
            NaviModelItem? chosen = ShowModelChoiceDialog(matches);
            if (chosen == null)
            {
                AppendLog("[메모리 인식] 지도 선택을 취소했습니다.");
                // Lists at most four model names for the event. With 6 matches, four names appear,
                // followed by a suffix counting the other 2.
                string names = string.Join(" / ", matches.Take(4).Select(x => x.Model.ModelName));
                if (matches.Count > 4) names += $" 외 {matches.Count - 4}";
                _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", codes,
                    $"목록 {matches.Count}개 - 매장이 안 고르고 닫음: {names}", false);
                return;
            }
            StartDetectedModel(chosen, true);
            return;
        }
        if (matches.Count == 1)
        {
            // A single match goes through CardDetectForm for the detection that produced it, not
            // for dets[0].
            CardDetection mDet = matches[0].Det;
            using (var mDlg = new CardDetectForm(mDet))
            {
                if (mDlg.ShowDialog(this) != DialogResult.OK) { _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", codes, "찾음: " + matches[0].Model.ModelName + " - 매장이 안내를 닫음", false); return; }
                // 자동 시작 카드에 더해 엔나비·엠피온·JYMAP 도 확인하면 자동 시작한다.
                bool autoOk = mDet.AutoStart || mDet.IsEnNavi || mDet.IsMpeon || mDet.IsJyMap;
                // After OK, a start happens only for AutoStart detections or the EnNavi, Mpeon and
                // JYMAP kinds; any other match just shows the notice and logs that it did not
                // start.
                if (!autoOk) { _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", codes, "찾음: " + matches[0].Model.ModelName + " - 안내만 하고 끝(자동 시작 대상 아님)", false); return; }
                StartDetectedModel(matches[0].Model, false);
            }
            return;
        }
        else
        {
            // Indexed without a check, so dets must be non-empty to reach this branch. primary
            // feeds the final generic dialog and the unknown-memory record.
            CardDetection primary = dets[0];
            // Taken across every detection, ignored ones included; only the final generic dialog
            // uses it.
            bool anyAutoStart = dets.Any(d => d.AutoStart);
            // 못 찾은 버전 코드는 저장해 둔다.
            _unmatchedCardKeys = dets.Where(d => d.IgnoredReason.Length == 0)
                .SelectMany(d => d.MemoryVersions.Count > 0 ? d.MemoryVersions : (d.MemoryVersion.Length > 0 ? new List<string> { d.MemoryVersion } : new List<string>()))
                .Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // 카드에서 읽은 갈래는 검색 칸에 넣지 않고 말풍선 힌트로만 쓴다.
            string kw = MemoryCardAnalyzer.SearchKeywordForCard(dets);
            _cardHintKeyword = kw;
            // The keyword is stamped with Environment.TickCount64 when it is stored.
            _cardHintAt = Environment.TickCount64;
            if (kw.Length > 0) AppendLog("[메모리 인식] 카드에서 읽은 '" + kw + "' 는 검색 칸에 채우지 않고 말풍선 힌트로만 보여 줍니다.");
            // ① 아이나비 UID(Device.uid) 없음
            CardDetection? noUid = dets.FirstOrDefault(d => d.InaviUidMissing);
            // From here on the checks run in a fixed order, and the first one that applies
            // returns. The missing-UID case always returns once its dialog closes, whatever the
            // choice.
            if (noUid != null)
            {
                AppendLog("[메모리 인식] 아이나비 지도는 있는데 기기 식별 파일(Device.uid)이 없습니다. 기기에 꽂아 한 번 켜면 다시 생깁니다.");
                if (_loginAccount != null)
                    _ = new BranchEventService().LogAsync("inavi_no_uid", _loginAccount.Id, "아이나비",
                        (noUid.IsInavi3dCard ? "3D 카드 · " : "2D 카드 · ") + "지도는 있는데 Device.uid 없음 - 복구 안내 띄움" + NoUidHint(noUid, kw), false);
                using (var dlg = new InaviNoUidForm(kw, noUid.IsInavi3dCard))
                {
                    dlg.ShowDialog(this);
                    // Choice 1 on a 3D card first tries the donor flow with the typed model. A
                    // non-empty result string counts as an attempt, which skips the picker.
                    // Without an attempt, PickInavi3dModelAsync gets a hint made of the typed
                    // model and kw joined by " · ", with empty parts left out.
                    if (dlg.Choice == 1 && noUid.IsInavi3dCard)
                    {
                        bool donorTried = false;
                        if (dlg.TypedModel.Length > 0)
                        {
                            var (donorOk, donorResult) = await TryInavi3dDonorFlowAsync(dlg.TypedModel);
                            if (donorOk) return;
                            donorTried = donorResult.Length > 0;
                        }
                        if (!donorTried)
                        {
                            string? picked = await PickInavi3dModelAsync(string.Join(" · ", new[] { dlg.TypedModel, kw }.Where(x => x.Length > 0)));
                            if (picked != null && (await TryInavi3dDonorFlowAsync(picked)).Item1) return;
                        }
                    }
                    // Reached when the donor paths did not finish. The typed model, if any,
                    // replaces the search text so the operator picks the row by hand.
                    if (dlg.Choice == 1)
                    {
                        // 기기에 적힌 모델명을 검색창에 넣어 직접 고르게 한다.
                        if (dlg.TypedModel.Length > 0) txtSearchModel.Text = dlg.TypedModel;
                        txtSearchModel.Focus(); txtSearchModel.SelectAll();
                        return;
                    }
                    if (dlg.Choice == 4 || dlg.Choice == 5)
                    {
                        // Choice 5 goes the G820P way and choice 4 the VX820 way. Each searches
                        // its fixed term and takes the first row whose name contains both the
                        // required model text and the 2D label. A failed query is logged and
                        // treated as "no row", which leaves the search term in the box.
                        bool pickG820 = dlg.Choice == 5;
                        string need = pickG820 ? "G820P" : "VX820";
                        string whoTag = pickG820 ? "G820P 리드아이" : "VX820 카네비";
                        txtSearchModel.Text = pickG820 ? "G820" : "VX820";
                        NaviModelItem? pick = null;
                        try
                        {
                            var rows = await _dbService.SearchModelsFromDbAsync(pickG820 ? "G820" : "VX820");
                            pick = rows.FirstOrDefault(h => (h.ModelName ?? "").Contains(need, StringComparison.OrdinalIgnoreCase)
                                                         && (h.ModelName ?? "").Contains("아이나비2D"));
                        }
                        catch (Exception ex) { AppendLog("[메모리 인식] " + need + " 행 조회 실패 - " + ex.Message); }
                        if (_loginAccount != null)
                            _ = new BranchEventService().LogAsync("inavi_no_uid", _loginAccount.Id, "아이나비",
                                pick != null ? whoTag + " 길 선택 - 바로 시작" : whoTag + " 길 선택 - 행 못 찾아 검색창", true);
                        // A found row starts at once through StartInstallNow, labelled as a card
                        // without the device file.
                        if (pick != null) { AppendLog("[메모리 인식] " + whoTag + " 길을 골랐습니다 - 그 행으로 바로 시작합니다."); StartInstallNow(pick, need + " 카드(기기 파일 없음)", false); return; }
                        txtSearchModel.Focus(); txtSearchModel.SelectAll();
                    }
                    else if (dlg.Choice == 3)
                    {
                        // VX830(및 VN870) 신형 카드 — 인증 없는 길.
                        txtSearchModel.Text = "VX830";
                        NaviModelItem? pick = null;
                        try
                        {
                            var rows = await _dbService.SearchModelsFromDbAsync("VX830");
                            // 먼저 메모리 크기가 VX830P 인 행, 없으면 모델명에 VX830P 가 들어간 행
                            pick = rows.FirstOrDefault(h => (h.MemorySize ?? "").Trim().Equals("VX830P", StringComparison.OrdinalIgnoreCase))
                                ?? rows.FirstOrDefault(h => (h.ModelName ?? "").Contains("VX830P", StringComparison.OrdinalIgnoreCase));
                        }
                        catch (Exception ex) { AppendLog("[메모리 인식] VX830 행 조회 실패 - " + ex.Message); }
                        if (_loginAccount != null)
                            _ = new BranchEventService().LogAsync("inavi_no_uid", _loginAccount.Id, "아이나비",
                                pick != null ? "VX830·VN870 신형 길 선택 - 바로 시작" : "VX830·VN870 신형 길 선택 - 행 못 찾아 검색창", true);
                        if (pick != null) { AppendLog("[메모리 인식] VX830·VN870 신형(인증 없음) 길을 골랐습니다 - 그 행으로 바로 시작합니다."); StartInstallNow(pick, "VX830 신형 카드", false); return; }
                        txtSearchModel.Focus();
                        AppendLog("[메모리 인식] VX830·VN870 신형(인증 없음) 길을 골랐습니다 - 행을 못 찾아 검색창에 VX830 을 넣었습니다.");
                    }
                    return;
                }
            }
            // ② 지니 카드인데 버전 파일(*.ver)이 없음 — 매장이 모델명을 검색해 마무리해야 함.
            CardDetection? noVer = dets.FirstOrDefault(d => d.GiniVerMissing);
            if (noVer != null)
            {
                AppendLog("[메모리 인식] " + noVer.ModelDescription + " 모델을 검색해 고르면 설치하면서 버전 파일을 다시 만들어 줍니다.");
                if (_loginAccount != null) _ = new BranchEventService().LogAsync("gini_no_ver", _loginAccount.Id, "지니", noVer.ModelDescription + " - 복구 안내 띄움", false);
                Forms.GuideCard.Show(this, "지니 버전 파일이 없습니다", "지니·맵피 지도는 있습니다", "지도는 있는데 버전 파일(*.ver)이 없어 모델을 찾을 수 없습니다.",
                    new[] { "검색창에서 모델명을 검색해 주세요", "목록에서 모델을 고르고 설치를 시작하세요", "지도는 그대로 두고 버전 파일을 다시 만들어 드립니다" }, true, Forms.GuideCard.CardArt.None);
                NudgeSearchBox("지니 버전 파일 없음");
                return;
            }
            // ③ 파인드라이브 카드인데 모델 사진(Photo)이 없음 — 매장이 모델명을 검색해 설치해야 함.
            CardDetection? finePhoto = dets.FirstOrDefault(d => d.FineNoPhoto);
            // The FineDrive photo case mirrors the Gini case above: guide, nudge, return.
            if (finePhoto != null)
            {
                AppendLog("[메모리 인식] 파인드라이브 카드인데 모델 사진(Photo)이 없습니다. 모델을 검색해 고르세요.");
                if (_loginAccount != null) _ = new BranchEventService().LogAsync("fine_no_photo", _loginAccount.Id, "파인", "Finesn.bin 있음 - Photo 사진 없음, 복구 안내 띄움", false);
                Forms.GuideCard.Show(this, "파인드라이브 모델 사진이 없습니다", "파인드라이브 카드입니다", "모델을 알 수 있는 사진(Photo)이 없어 모델을 찾을 수 없습니다.",
                    new[] { "검색창에서 모델명을 검색해 주세요", "목록에서 모델을 고르고 설치를 시작하세요" }, true, Forms.GuideCard.CardArt.None);
                NudgeSearchBox("파인 사진 없음");
                return;
            }
            // ④ 3D 표식이 있는 아이나비 카드 — 등록을 안내한다.
            string ver3d = "";
            int count3d = 0;
            bool marked3d = false;
            // Only the first Inavi card marked 3D counts. The device count is looked up only when
            // that card has a version; without one, count3d stays 0 and the code label has no
            // suffix.
            foreach (var card in dets)
            {
                if (card.Category == VendorCategory.Inavi && card.IsInavi3dCard)
                {
                    marked3d = true;
                    ver3d = card.MemoryVersion;
                    if (ver3d.Length > 0) count3d = await _dbService.CountInavi3dDevicesByCodeAsync(ver3d);
                    break;
                }
            }
            if (marked3d)
            {
                string code = ver3d.Length > 0 ? "아이나비3D " + MemoryCardAnalyzer.Inavi3dDisplayName(ver3d) : "아이나비3D";
                AppendLog("[메모리 인식] 카드에 3D 표식이 있습니다(" + code + "). " + "이 기기는 맵토리 서버에 없습니다(같은 코드 " + count3d.ToString("N0") + "대).");
                // Uses the same predicate as the loop, so the UID line comes from the same card
                // the loop chose.
                string uidLine3d = dets.FirstOrDefault(d => d.Category == VendorCategory.Inavi && d.IsInavi3dCard)?.InaviUidLine ?? "";
                await OfferInavi3dRegistrationAsync(code, ver3d, uidLine3d, false, "", "", false);
                return;
            }
            // 순정형 지니(TUIX) 카드면 순정 판정은 하지 않는다.
            bool tuixCard = dets.Any(d => d.IsTuix);
            if (tuixCard) AppendLog("[메모리 인식] 순정형 지니(TUIX) 카드로 보여 순정 판정은 하지 않습니다.");
            // For TUIX cards the loop runs over an empty sequence, which skips OEM brand guessing
            // entirely.
            foreach (var d in tuixCard ? (IEnumerable<CardDetection>)Array.Empty<CardDetection>() : dets)
            {
                if (d.Category == VendorCategory.GiniMappy)
                {
                    // Only the card's first version is tried.
                    string candidate = d.MemoryVersions.Count > 0 ? d.MemoryVersions[0] : d.MemoryVersion;
                    // The name-based guess comes first. Files on the card are read only when that
                    // guess fails and a drive letter is known.
                    VendorCategory? brand = MemoryCardAnalyzer.DeduceOemBrandFromVerName(candidate);
                    if (brand == null && cardLetter != '\0')
                    {
                        try
                        {
                            int mcd = OemSiteCatalog.ReadCardMcd(cardLetter + ":\\", candidate);
                            if (mcd > 0)
                            {
                                var hits = new List<(VendorCategory cat, string name)>();
                                foreach (var (cat, bn) in new[] { (VendorCategory.OemHyundai, "현대"), (VendorCategory.OemKiaGenesis, "기아"), (VendorCategory.OemGenesis, "제네시스") })
                                {
                                    var car = await OemSiteCatalog.FindByMcdAsync(mcd, bn);
                                    if (car != null) hits.Add((cat, car.Name));
                                }
                                // The card number decides the brand only when exactly one of the
                                // three catalogs knows it. Zero or several hits leave brand null
                                // and pass the decision to the brand-code file.
                                if (hits.Count == 1)
                                {
                                    brand = hits[0].cat;
                                    AppendLog("[메모리 인식] 이름으로는 브랜드를 몰라 카드 번호(" + mcd + ")로 찾았습니다: " + hits[0].name + ".");
                                }
                                else AppendLog("[메모리 인식] 이름으로 브랜드를 모르고 카드 번호(" + mcd + ")로도 " + (hits.Count == 0 ? "못 찾았습니다." : hits.Count + "곳에서 나와 정하지 않습니다."));
                            }
                            if (brand == null)
                            {
                                string bcode = OemSiteCatalog.ReadCardBrandCode(cardLetter + ":\\", candidate);
                                // Maps the three brand codes on the card to the three OEM
                                // categories; any other value leaves brand null. An exception
                                // anywhere in this block is logged, and whatever brand was settled
                                // stays.
                                brand = bcode == "HM" ? VendorCategory.OemHyundai : bcode == "KM" ? VendorCategory.OemKiaGenesis : bcode == "GN" ? VendorCategory.OemGenesis : (VendorCategory?)null;
                                if (brand != null) AppendLog("[메모리 인식] 카드에 적힌 브랜드 코드(" + bcode + ")로 " + OemBrandName(brand.Value) + " 로 봅니다.");
                            }
                        }
                        catch (Exception ex) { AppendLog("[메모리 인식] 카드 번호로 브랜드 찾기 오류(무시): " + ex.Message); }
                    }
                    if (brand != null)
                    {
                        // Strips a trailing ".ver" in any case, so "X.ver" gives the stem "X";
                        // names without it stay unchanged.
                        string stem = candidate.EndsWith(".ver", StringComparison.OrdinalIgnoreCase) ? candidate[..^".ver".Length] : candidate;
                        string brandName = OemBrandName(brand.Value);
                        AppendLog("[메모리 인식] DB 에는 없지만 순정 카드로 보입니다 - 이름으로 " + brandName + " 판정 (" + stem + ").");
                        _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", candidate, "DB 에 없어 이름으로 " + brandName + " 판정", true);
                        string siteLink = "", siteName = "";
                        if (cardLetter != '\0')
                        {
                            try
                            {
                                int mcd = OemSiteCatalog.ReadCardMcd(cardLetter + ":\\", candidate);
                                // Reads the card number again and asks only the catalog of the
                                // deduced brand, with OemHyundai's label as the default for any
                                // other value.
                                string hm = brand == VendorCategory.OemKiaGenesis ? "기아" : brand == VendorCategory.OemGenesis ? "제네시스" : "현대";
                                var car = mcd > 0 ? await OemSiteCatalog.FindByMcdAsync(mcd, hm) : null;
                                if (car != null)
                                {
                                    siteLink = car.DeepLink; siteName = car.Name;
                                    // A positive index means a new row was inserted, which the log
                                    // reports; otherwise the event notes that nothing was
                                    // inserted.
                                    int rowIdx = await OemCardRowService.InsertFromDeepLinkAsync(candidate, stem, car.DeepLink);
                                    AppendLog("[메모리 인식] 카드 번호(" + mcd + ")로 홈페이지 차종을 찾았습니다: " + car.Name
                                        + (rowIdx > 0 ? " - 대장에도 넣었습니다(다음부터 바로 잡힙니다)." : "."));
                                    _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", candidate,
                                        "카드번호 mcd=" + mcd + " → 홈페이지 '" + car.Name + "'" + (rowIdx > 0 ? " · 대장에 넣음 idx=" + rowIdx : " · 대장 안 넣음(이미 있음/한글 줄 없음)"), true);
                                }
                                else
                                {
                                    AppendLog("[메모리 인식] 카드 번호로 홈페이지 차종을 못 찾았습니다(번호 " + (mcd > 0 ? mcd.ToString() : "못 읽음") + ") - 전모델로 갑니다.");
                                    _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", candidate,
                                        "카드번호 mcd=" + (mcd > 0 ? mcd.ToString() : "못읽음") + " → 홈페이지에서 못 찾음", false);
                                }
                            }
                            catch (Exception ex) { AppendLog("[메모리 인식] 카드 번호 조회 중 오류(무시): " + ex.Message); }
                        }
                        using (var dlg = new CardDetectForm(d))
                        {
                            // Starts only when the dialog returns OK and this detection is
                            // AutoStart; otherwise it logs and returns without trying the
                            // remaining cards.
                            if (dlg.ShowDialog(this) != DialogResult.OK || !d.AutoStart)
                            {
                                AppendLog("[메모리 인식] " + brandName + " 판정 안내를 닫아 자동 시작하지 않습니다.");
                                _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", candidate, "이름으로 " + brandName + " 판정 - 매장이 안내를 닫아 시작 안 함", false);
                                return;
                            }
                        }
                        // Builds a model row that is not in the database. Its name is the brand in
                        // brackets plus the site's car name, or the stem when the site gave none.
                        // AppPath holds the deep link, which stays empty if none was found, and
                        // Company gets a short code derived from the brand.
                        NaviModelItem pseudoModel = new NaviModelItem
                        {
                            Id = "oem_by_vername",
                            ModelName = siteName.Length > 0 ? "[" + brandName + "] " + siteName : "[" + brandName + "] " + stem,
                            AppPath = siteLink,
                            Category = brand.Value, CategoryName = brandName,
                            Company = brand == VendorCategory.OemKiaGenesis ? "kia" : (brand == VendorCategory.OemGenesis ? "gen" : "hd"),
                            ModelGubun = brandName, MemorySize = stem, RegId = "", RegInfo = "",
                            MemoryVer = candidate,
                        };
                        // Returns after the first card whose brand was settled; cards with no
                        // brand just let the loop continue.
                        StartDetectedModel(pseudoModel, false);
                        return;
                    }
                }
            }
            // 아이나비 기기 열쇠(UID)를 읽었는데 서버에 없는 경우
            CardDetection? u3dCard = dets.FirstOrDefault(d => d.Category == VendorCategory.Inavi && d.InaviUidLine.Trim().Length > 0);
            if (u3dCard != null)
            {
                string fromVerForCode = u3dCard.MemoryVersion.Trim();
                // Without a version, the code is derived from the UID line. A failed count is
                // swallowed and leaves cand0 at 0.
                if (fromVerForCode.Length == 0) fromVerForCode = MemoryCardAnalyzer.CodeFromUidLine(u3dCard.InaviUidLine);
                int cand0 = 0;
                try { if (fromVerForCode.Length > 0) cand0 = await _dbService.CountInavi3dDevicesByCodeAsync(fromVerForCode); }
                catch { }
                bool confirmed = MemoryCardAnalyzer.IsConfirmedInavi3dCode(fromVerForCode);
                if (cand0 == 0 && confirmed) AppendLog("[메모리 인식] '" + fromVerForCode + "' 는 맵토리 서버에 아직 한 대도 없지만 3D 로 확정된 코드입니다 - 등록을 안내합니다.");
                // With zero known devices, registration is offered only for a confirmed 3D code.
                // An unconfirmed code clears u3dCard so that flow falls to the generic notice, and
                // the event marks when no code could be read.
                if (cand0 == 0 && !confirmed)
                {
                    AppendLog("[메모리 인식] 기기 열쇠는 읽었지만 '" + fromVerForCode + "' 는 맵토리 서버가 모르는 3D 코드입니다 - 일반 안내로 갑니다.");
                    // The event key falls back to the UID line, trimmed through Trim60, when no
                    // code was read.
                    string big0 = fromVerForCode.Length > 0 ? fromVerForCode : "uid:" + Trim60(u3dCard.InaviUidLine);
                    _ = new BranchEventService().LogAsync("inavi3d_reg", _loginAccount?.Id ?? "(로그인전)", big0, "3D 문턱에서 막힘 - 대장에 같은 코드 0대(확정 코드도 아님)" + (fromVerForCode.Length == 0 ? " · ★코드를 못 읽음" : ""), false);
                    u3dCard = null;   // 아래 일반 안내로 빠져 매장이 직접 고른다.
                }
            }
            if (u3dCard != null)
            {
                string code = u3dCard.MemoryVersion.Length > 0 ? "아이나비3D " + MemoryCardAnalyzer.Inavi3dDisplayName(u3dCard.MemoryVersion) : "아이나비3D";
                AppendLog("[메모리 인식] 기기 열쇠는 읽었는데 맵토리 서버에 없습니다(" + code + "). 홈페이지 등록을 안내합니다.");
                await OfferInavi3dRegistrationAsync(code, u3dCard.MemoryVersion, u3dCard.InaviUidLine, false, "", "", false);
                return;
            }
            using (var dlg = new CardDetectForm(primary))
            {
                // Cancelling, or having no AutoStart detection at all, only nudges the search box;
                // the unknown-memory record and the info card appear only after OK with some
                // AutoStart card.
                if (dlg.ShowDialog(this) != DialogResult.OK || !anyAutoStart)
                {
                    NudgeSearchBox("모델 못 찾음");
                    return;
                }
            }
            AppendLog("[메모리 인식] 메모리 정보가 DB에 없습니다. 직접 모델을 검색해 진행하세요.");
            string detail = BuildDetectFailDetail(dets);
            if (detail.Length > 0) AppendLog("[메모리 인식] 못 찾은 값 -" + detail);
            // Not awaited, so the info card appears without waiting for the unknown-memory insert.
            _dbService.InsertUnknownMemoryAsync(_loginAccount?.BranchName ?? "", primary.ModelDescription + detail);
            SettingsForm.ShowInfoCard(this, "⚠  메모리 정보 없음",
                "선택하신 메모리 정보는 맵토리 검색 DB에 없거나 자동설치 미지원 모델입니다.\n"
                + (kw.Length > 0 ? "카드에서 읽은 갈래는 '" + kw + "' 입니다. 위 검색 칸에 기기에 적힌 모델명을 넣어 골라 주세요.\n" : "수동으로 검색해 보시기 바랍니다.\n")
                + "문의: " + ContactInfo.Who + " 고객센터 " + ContactInfo.Tel,
                UiStyle.Warning);
            // Nudges the search box again after the info card closes, for the same "not found"
            // reason as the cancel path.
            NudgeSearchBox("모델 못 찾음");
        }
    }
}
