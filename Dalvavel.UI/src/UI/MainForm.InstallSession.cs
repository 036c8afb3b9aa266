/*
 * Decides where map downloads go and reports on each install run. Before an install,
 * EnsureDownloadRoom checks the configured download disk and may move the download paths to a
 * roomier fixed drive. NoteSessionStart resets the per-run fields that CheckProductChoice and
 * ShowInstallDoneToast read later. Those fields are the session model, its same-memory siblings
 * and the download timing counters. _pushGeneration and _jobSeq limit warnings and done toasts to
 * one per run, and stop a stale toast from cleaning up after a newer job. The media-health and
 * drive-list handlers look into card and reader trouble, log history events and show notices only
 * when CanInterruptNow allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using QRCoder;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        // 다운로드 받는 곳에 이번 지도가 쓸 만큼 넉넉한지 본다.
        // 부족해도 설치를 막지는 않는다 - 다른 고정 디스크가 넉넉하면 받는 자리를 바꿀지 묻는다.
        private bool EnsureDownloadRoom()
        {
            // Turns a byte count into gigabytes with one decimal, e.g. 16106127360 bytes becomes
            // "15.0GB".
            string Gb(long w) { return (w / 1024.0 / 1024 / 1024).ToString("0.0") + "GB"; }
            TryRestoreOriginalDownloadPlace("설치");

            string root;
            try
            {
                var store = new AppSettingsService();
                var s = store.Load();
                // Uses the per-category download path of the selected model when there is one,
                // otherwise the general DownloadPath.
                string target = _selectedModel != null ? s.GetChosenDownloadPath(_selectedModel.Category) : s.DownloadPath;
                if (string.IsNullOrWhiteSpace(target)) return true; // 설치기와 같은 기본값이면 안전(USER_PROFILE)
                root = Path.GetPathRoot(target);
                if (string.IsNullOrWhiteSpace(root)) return true;

                // 설치기 런처와 같은 판정
                var problem = AppSettingsService.DownloadPathProblem(target);
                bool unusable = problem != null;

                DriveInfo drive = null;
                long free = 0;
                // InstallRoomNeed gives the byte count that counts as enough room for this map.
                long needBytes = InstallRoomNeed();
                // free stays 0 when the drive is not ready. If building DriveInfo throws, a usable
                // path ends here with true, while an unusable one goes on with drive still null.
                try { drive = new DriveInfo(root); if (drive.IsReady) free = drive.AvailableFreeSpace; }
                catch { if (!unusable) return true; } // 조회 실패는 막지 않는다(권한 문제면 아래로)

                if (!unusable)
                {
                    // With a usable path, the question is asked only when the drive is ready, has
                    // less than needBytes free and is not covered by the snooze below.
                    if (drive == null || !drive.IsReady) return true;
                    if (free >= needBytes) return true; // 넉넉함
                    // The snooze is half the free space at the time the shop chose to proceed.
                    // With 8GB free then, it is 4GB, so a later run with 6GB free passes silently
                    // and the question returns only below 4GB.
                    if (_roomSnoozeBelow > 0 && free >= _roomSnoozeBelow) return true; // 매장이 '그냥 진행' 으로 넘김
                }
                else
                {
                    // Once set, this flag makes every later call with an unusable path return
                    // without asking.
                    if (_badPlaceAsked) return true; // 이미 한 번 물었다 — 줄마다 반복하지 않는다
                    _badPlaceAsked = true;
                }

                // 다른 고정 디스크 중 가장 넉넉한 곳을 고른다
                DriveInfo elsewhere = null;
                // A candidate must be a ready fixed drive other than the current one, with at
                // least the larger of RoomNeedBytes and needBytes + 5GB free. For a usable path it
                // also needs at least twice the current free space. With 12GB free now and 20GB
                // needed, a drive with 30GB free passes both the 25GB and the 24GB tests. The
                // roomiest candidate wins, and a drive that throws while being read is skipped.
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                        if (drive != null && string.Equals(d.Name, drive.Name, StringComparison.OrdinalIgnoreCase)) continue;
                        if (d.AvailableFreeSpace < Math.Max(RoomNeedBytes, needBytes + 5L * 1024 * 1024 * 1024)) continue;
                        if (!unusable && d.AvailableFreeSpace < free * 2) continue;
                        if (elsewhere == null || d.AvailableFreeSpace > elsewhere.AvailableFreeSpace) elsewhere = d;
                    }
                    catch { }
                }
                // With no better drive, disk cleanup is offered only for a usable path on a known
                // drive, and the install goes ahead either way.
                if (elsewhere == null)
                {
                    if (!unusable && drive != null) OfferDiskCleanupForRoom(drive.Name.TrimEnd('\\'), free);
                    return true;
                }

                // 매장에 받는 자리를 바꿀지 묻는다
                string winName = (drive?.Name ?? root).TrimEnd('\\');
                string pickName = elsewhere.Name.TrimEnd('\\');
                // The new download folder sits at the top of the chosen drive, e.g. "E:\DALVAVEL".
                string pickPath = Path.Combine(elsewhere.Name, "DALVAVEL");
                // This explanation appears only in the unusable-path prompt. AccessDenied falls to
                // the last arm together with any other value.
                string why = problem switch
                {
                    AppSettingsService.DownloadPathIssue.NetworkPath =>
                        $"지금 지도를 {winName} 에 받게 되어 있는데, 여기는 다른 컴퓨터입니다.\n" +
                        $"받는 도중에 연결이 끊기면 반쪽짜리 파일이 남습니다\n(업데이터는 그걸 정상으로 알고 씁니다).\n\n",
                    AppSettingsService.DownloadPathIssue.RemovableOrOptical =>
                        $"지금 지도를 {winName} 에 받게 되어 있는데, 여기는 메모리 카드나 USB 입니다.\n" +
                        $"빼면 받아 둔 것을 다 잃고, 카드 포맷도 실패합니다.\n\n",
                    AppSettingsService.DownloadPathIssue.Unavailable =>
                        $"지금 지도를 {winName} 에 받게 되어 있는데, 그 디스크가 보이지 않습니다.\n빼 두셨거나 고장 났을 수 있습니다.\n\n",
                    _ =>
                        $"지금 지도를 {winName} 에 받게 되어 있는데, 그 디스크에 쓸 수가 없습니다.\n" +
                        $"가득 찼거나, 읽기 전용이거나, 백신이 막고 있을 수 있습니다.\n\n"
                };
                // doSwitch is the answer to one of two prompts: the unusable-place one or the
                // low-space one. Only the low-space text states the current free space.
                bool doSwitch = unusable
                    ? UiStyle.ShowConfirm(this, "💽  여기에는 지도를 받을 수 없습니다", UiStyle.TitleNavy,
                        why + $"{pickName} 에 {Gb(elsewhere.AvailableFreeSpace)} 이 남아 있습니다.\n" +
                        $"받는 자리를 {pickPath} 로 바꿀까요?\n\n" +
                        "(바꾸지 않으셔도 지도는 C 드라이브에 받습니다 - 받다가 멈추지는 않습니다.)",
                        pickName + " 로 바꾸기", UiStyle.TitleNavy, "그냥 진행")
                    : UiStyle.ShowConfirm(this, "💽  지도 받을 자리가 좁습니다", UiStyle.TitleNavy,
                        $"지금 지도를 컴퓨터 {winName} 에 받는데 {Gb(free)} 밖에 안 남았습니다.\n" +
                        $"지도는 큰 것이 16~30GB 라 받다가 멈출 수 있습니다.\n" +
                        $"※ 메모리 카드 문제가 아닙니다 - 카드를 포맷해도 해결되지 않습니다.\n\n" +
                        $"{pickName} 에 {Gb(elsewhere.AvailableFreeSpace)} 이 남아 있습니다.\n" +
                        $"받는 자리를 {pickPath} 로 바꿀까요?\n\n" +
                        "(바꿔도 지금까지 받아 둔 것은 그대로 있습니다. 환경설정에서 언제든 되돌립니다.)",
                        pickName + " 로 바꾸기", UiStyle.TitleNavy, "그냥 진행");
                // Short tag for the room history entry. "좁음" covers the case where problem is null
                // and only the space is short.
                string reason = problem switch
                {
                    AppSettingsService.DownloadPathIssue.NetworkPath => "네트워크",
                    AppSettingsService.DownloadPathIssue.RemovableOrOptical => "이동식",
                    AppSettingsService.DownloadPathIssue.Unavailable => "장치없음",
                    AppSettingsService.DownloadPathIssue.AccessDenied => "못씀",
                    _ => "좁음"
                };
                if (!doSwitch)
                {
                    // Math.Max keeps the snooze above zero, so the check at the snooze line stays
                    // armed even when free was 0.
                    _roomSnoozeBelow = Math.Max(1L, free / 2); // 반으로 더 줄기 전엔 다시 묻지 않는다
                    AppendLog($"[받는 자리] {winName} {Gb(free)} - 매장이 '그냥 진행' 을 골랐습니다.");
                    // 로그만으로는 나중에 운영자가 경위를 알 길이 없다 - 이력에도 남긴다
                    NoteRoom(reason, $"그냥 진행 · 지금 {winName} {Gb(free)} · 권한 곳 {pickName} {Gb(elsewhere.AvailableFreeSpace)}", false);
                    return true;
                }

                // 옛 받는 자리와 같은 디스크를 가리키던 경로만 새 자리로 옮긴다
                bool OnOldRoot(string path)
                {
                    if (string.IsNullOrWhiteSpace(path)) return false;
                    try { return string.Equals(Path.GetPathRoot(path), root, StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                }

                // The folder is created before any setting points at it.
                Directory.CreateDirectory(pickPath);
                // An empty DownloadPath is also set to the new place, since it too resolved to the
                // old disk.
                if (OnOldRoot(s.DownloadPath) || string.IsNullOrWhiteSpace(s.DownloadPath)) s.DownloadPath = pickPath;
                if (OnOldRoot(s.GiniMappyDataPath)) s.GiniMappyDataPath = pickPath;
                if (OnOldRoot(s.InaviDataPath)) s.InaviDataPath = pickPath;
                if (OnOldRoot(s.AtlanFineDataPath)) s.AtlanFineDataPath = pickPath;
                if (OnOldRoot(s.HyundaiKiaDataPath)) s.HyundaiKiaDataPath = pickPath;
                if (OnOldRoot(s.EnnaviDataPath)) s.EnnaviDataPath = pickPath;
                store.Save(s);
                // The new disk clears the snooze, so the next shortage on it is asked about again.
                _roomSnoozeBelow = 0;
                AppendLog($"[받는 자리] {winName}({Gb(free)}) → {pickPath}({Gb(elsewhere.AvailableFreeSpace)}) 로 바꿨습니다.");
                NoteRoom(reason, $"바꿈 · {winName}({Gb(free)}) → {pickPath}({Gb(elsewhere.AvailableFreeSpace)})", true);
                // The settings are already saved, so a failure while applying vendor download
                // paths to the registry is ignored.
                try { _registrySyncService.ApplyAllVendorDownloadPaths(s); } catch { }
                SettingsForm.ShowInfoCard(this, "✅  받는 자리를 바꿨습니다",
                    $"{pickPath}\n\n이제 지도는 이 자리에 받습니다.\n환경설정 > 다운로드 경로에서 언제든 다시 바꿀 수 있습니다.",
                    UiStyle.Success);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog($"[받는 자리] 확인 중 오류(무시): {ex.Message}");
                // Every path through this method returns true, so the caller is never blocked by
                // it. Only the prompt, the settings change and the logs differ.
                return true; // 확인이 실패했다고 설치를 막지는 않는다
            }
        }

        // 이번 실행의 시간 조각 (로그·카드 이력 공용)
        private void NoteSessionStart(string model, NaviModelItem item = null)
        {
            // Starts the run's clock and sets the model that later product checks and the done
            // toast read.
            _sessionStartAt = DateTime.Now; _sessionModel = model ?? "";
            _sessionModelItem = item;
            // The sibling list starts empty, so product checks made before the lookup returns see
            // no siblings.
            _sessionSiblings = new List<(string Model, string Prod)>();
            if (item != null && !string.IsNullOrWhiteSpace(item.MemoryVer))
            {
                string mvItem = item.MemoryVer;
                _ = Task.Run(async () =>
                {
                    var sibs = await _dbService.GetSameMarkerSiblingsAsync(mvItem); // DB 조회는 UI 밖에서
                    // Reference comparison: if another model was chosen while the query ran, the
                    // stale sibling list is dropped.
                    if (_sessionModelItem == item) _sessionSiblings = sibs; // 돌아오기 전에 골랐으면 버린다
                });
            }
            _automationService.ResetProductChoice();
            // Clears the download counters and the copy text, so the done toast reports only this
            // run.
            _dlActiveSec = 0; _dlPeak = 0; _dlActiveBytes = 0; _dlLastActiveAt = DateTime.MinValue; _oemCopyText = "";
        }
        /// <summary>
        /// Formats a duration. 0.5s gives "0초", 45s gives "45초" and 76s gives "1분 16초". From one
        /// hour up the seconds are dropped, so 3725s gives "1시간 2분".
        /// </summary>
        private static string Dur(TimeSpan d)
        {
            if (d.TotalSeconds < 1) return "0초";
            int m = (int)d.TotalMinutes;
            if (m < 60) return m <= 0 ? $"{d.Seconds}초" : $"{m}분 {d.Seconds}초"; // 분이 붙으면 초도 붙인다 - 1분 16초인데 '1분' 으로 보이던 문제
            return $"{m / 60}시간 {m % 60}분";
        }

        // 업데이터에 골라진 제품명을 우리 모델과 맞춰 본다(용량이 다른 제품을 고르면 붙잡는다)
        private string CheckProductChoice(string when, bool warn)
        {
            try
            {
                // 용량을 고를 수 없는 매체(현대 업데이터의 설치예방 SD/USB)는 제품 콤보박스를 확인하지 않는다.
                if (_sessionCategory == VendorCategory.HyundaiSdProtect || _sessionCategory == VendorCategory.HyundaiSdLocalRepair)
                    return "";
                // An empty reading returns "" and leaves _lastProductOk as it was. Callers must
                // not read that flag after an empty result.
                string actual = _automationService.ReadProductChoice();
                if (actual.Length == 0) return "";
                var m = _sessionModelItem ?? _selectedModel;
                // The updater's product counts as a match first against the session item's (or the
                // selected model's) memory size and name, then against the session model name
                // alone.
                bool ok = WindowAutomationService.ProductMatches(actual, m?.MemorySize ?? "", m?.ModelName ?? _sessionModel)
                          || WindowAutomationService.ProductMatches(actual, "", _sessionModel);
                // 같은 메모리를 쓰는 형제 모델의 제품이면 맞는 것으로 본다
                if (!ok && _sessionSiblings.Any(s => WindowAutomationService.ProductMatches(actual, s.Prod, s.Model))) ok = true;
                _lastProductOk = ok;
                bool byUs = _automationService.ProductPickedByUs;
                // On a mismatch the "installing" banner is closed, so it does not keep naming the
                // wrong product.
                if (!ok && _installingBanner != null)
                {
                    AppendLogSafe("[안내] 업데이터에서 '" + actual + "' 로 바뀌어 '들어갑니다' 띠를 걷었습니다(틀린 이름이 남지 않게).");
                    UiPost(() => { try { CloseInstallingBanner(); } catch { } });
                }
                // 형제 모델의 제품으로 들어간 경우는 기억해 둔다
                RememberSiblingChoice(actual, m);
                AppendLogSafe($"[제품 확인] {when} - 업데이터에 골라진 제품 '{actual}' · 우리 모델 '{_sessionModel}' → {(ok ? "맞음" : "★다름")}");
                // 이력에도 남긴다
                _ = new BranchEventService().LogAsync("product_pick", _loginAccount?.Id ?? "(로그인전)", _sessionModel,
                    $"업데이터 '{actual}' · {(byUs ? "우리가 고름" : "매장이 고름")} · {when}", ok);
                // 우리가 고른 제품이 다르면 한 번만 알린다
                if (!ok && warn && byUs && _productWarnGen != _pushGeneration)
                {
                    _productWarnGen = _pushGeneration;
                    // 짧은 용량 표식이 있으면 그것으로 보여 준다
                    string want = !string.IsNullOrWhiteSpace(m?.MemorySize) && m.MemorySize.Trim().Length <= 30 ? m.MemorySize.Trim() : _sessionModel;
                    UiPost(() => { try { new ProductMismatchToast(want, actual).ShowAtCorner(this); } catch { } });
                }
                return actual;
            }
            catch { return ""; }
        }

        // 이미 받아 둔 것을 그대로 쓰고 업데이터가 형제 모델의 제품으로 넘어갔다면, 그 제품 이름을 기억한다.
        private void RememberSiblingChoice(string actual, NaviModelItem m)
        {
            try
            {
                // Proceeds only with a memory version and a model whose history is being
                // rewritten. The product must also belong to a sibling and not to our own model.
                if (m == null || string.IsNullOrWhiteSpace(m.MemoryVer) || _historyRewriteModel == null) return; // 이력을 적을 모델이 있을 때만
                if (WindowAutomationService.ProductMatches(actual, m.MemorySize ?? "", m.ModelName ?? "")) return; // 우리 모델이 고른 것
                if (!_sessionSiblings.Any(s => WindowAutomationService.ProductMatches(actual, s.Prod, s.Model))) return; // 형제 중 하나가 남긴 제품일 때만

                // Copies the fields into locals before the background write, so later changes to
                // them do not affect it.
                var rewriteFor = _historyRewriteModel; string mv = m.MemoryVer;
                _ = Task.Run(async () =>
                {
                    try { await _dbService.RecordModelHistoryAsync(rewriteFor.ModelName, mv); } catch { }
                });
            }
            catch { }
        }

        // 설치가 끝났음을 알림 창으로 알린다(걸린 시간·들어간 제품·받기 속도를 함께 보여 준다).
        private void ShowInstallDoneToast(VendorCategory category)
        {
            try
            {
                // One toast per _pushGeneration, so retries within one run do not stack toasts.
                if (IsDisposed || _doneToastGen == _pushGeneration) return; // 한 줄 안에서는 하나만(재시도로 중복 방지)
                _doneToastGen = _pushGeneration;

                // 화면에 보이는 완료안내보다 먼저 카드 mt.ini 에 적는다.
                try
                {
                    var model = _historyRewriteModel; var drive = _historyRewriteDrive;
                    // The card history is written before the toast appears. The log says it then
                    // survives the card being removed.
                    if (model != null && drive.Length > 0 && CardHistoryService.WriteHistory(drive, model, _historyRewriteDirect, false, true, _historyPickedByShop))
                        AppendLogSafe($"[메모리 기록] 완료 안내와 함께 {drive} mt.ini 에 '{model.ModelName}' 을 적었습니다(완료) - 지금 빼도 남습니다.");
                }
                catch { }

                // The session's commercial name wins. Otherwise the category picks a fixed label,
                // and unknown categories get "지도".
                string title = _sessionCommercialName.Length > 0 ? _sessionCommercialName : category switch
                {
                    VendorCategory.GiniMappy => "지니",
                    VendorCategory.AtlanFine => "아틀란",
                    VendorCategory.FineDrive => "파인드라이브",
                    VendorCategory.Inavi => "아이나비",
                    VendorCategory.HyundaiSdProtect => "현대 순정",
                    VendorCategory.KiaSdProtect => "기아 순정",
                    VendorCategory.GenesisSdProtect => "제네시스 순정",
                    _ => "지도"
                };
                // 걸린 시간 · 어떤 제품에 담겼는지 · 받기에 걸린 시간과 평균 속도를 칸으로 남긴다
                var done = DateTime.Now;
                var outcome = new System.Collections.Generic.List<(string, string, string)>();
                // warn is false, so this final check logs and records but never raises the
                // mismatch toast.
                string prod = CheckProductChoice("완료", warn: false);
                if (prod.Length > 0)
                {
                    bool ok = _lastProductOk; // CheckProductChoice가 방금 확인한 결과 - 콤보를 다시 읽지 않는다
                    outcome.Add((ok ? "📦" : "⚠", "들어간 제품", ok ? prod : prod + " (고른 것과 다름 - 확인)"));
                }
                if (_sessionStartAt != DateTime.MinValue) outcome.Add(("⏱", "총 걸린 시간", Dur(done - _sessionStartAt)));
                // Download figures appear only after at least 10 active seconds and 500MB.
                // Otherwise the run is reported as having used maps downloaded earlier. For
                // example, 3221225472 bytes over 300s shows "5분 0초 · 3.0GB · 평균 10.2MB/s". Under
                // 1GB the size is whole MB, such as "700MB".
                if (_dlActiveSec >= 10 && _dlActiveBytes >= 500L * 1024 * 1024)
                {
                    double mbps = _dlActiveBytes / _dlActiveSec / 1048576.0;
                    string size = _dlActiveBytes >= 1024L * 1024 * 1024 ? $"{_dlActiveBytes / 1048576.0 / 1024:0.0}GB" : $"{_dlActiveBytes / 1048576}MB";
                    outcome.Add(("📥", "지도 받기", $"{Dur(TimeSpan.FromSeconds(_dlActiveSec))} · {size} · 평균 {mbps:0.#}MB/s"));
                    // 카드에 넣는 시간을 따로 재지 못했으면 받기가 끝난 뒤부터 지금까지로 어림한다
                    if (_oemCopyText.Length == 0 && _dlLastActiveAt != DateTime.MinValue && done - _dlLastActiveAt > TimeSpan.FromSeconds(20))
                        outcome.Add(("💾", "카드에 넣기", "약 " + Dur(done - _dlLastActiveAt)));
                }
                else outcome.Add(("📥", "지도 받기", "받아 둔 지도를 썼습니다"));
                if (_oemCopyText.Length > 0) outcome.Add(("💾", "카드에 넣기", _oemCopyText));
                outcome.Add(("✅", "결과", "완료 · 메모리를 빼셔도 됩니다"));
                AppendLog("[완료 알림] " + title + " · " + string.Join(" · ", outcome.ConvertAll(r => r.Item2 + " " + r.Item3)));
                var toast = new InstallDoneToast(title + " 업데이트 완료", _sessionModel, outcome, ReaderTip());
                // gen and seq are captured so the close handler can tell whether a newer job has
                // started since the toast appeared.
                int gen = _pushGeneration; int seq = _jobSeq;
                toast.FormClosed += (s, e) =>
                {
                    // 알림을 눌러 닫았으면 메인메뉴로 돌아간다
                    if (toast.ClosedByClick) GoMainMenuAfterDone();
                    // A newer job or a busy install flow skips cleanup, so vendor programs it may
                    // be using are not closed.
                    if (gen != _pushGeneration || seq != _jobSeq || _installFlowBusy) { AppendLog("[완료 알림] 그사이 새 작업이 시작돼 지도 프로그램을 닫지 않습니다."); return; }
                    bool keep = false;
                    try { keep = new AppSettingsService().GetKeepVendorAfterDone(); } catch { } // 환경설정 선택 - 완료 후에도 지도 프로그램을 그대로 둔다
                    if (keep) { AppendLog("[완료 알림] 닫힘 - 환경설정대로 지도 프로그램을 그대로 둡니다."); return; }
                    // The cleanup runs off the UI thread and logs how many programs and tray items
                    // it closed.
                    _ = Task.Run(() =>
                    {
                        int n = RunAfterDoneCleanup(gen, seq);
                        AppendLog($"[완료 알림] 닫힘 - 지도 프로그램·상주 트레이 {n}개를 닫고 로그인 흔적을 지웠습니다.");
                    });
                };
                toast.ShowAtCorner(this);
                // 매장이 지도 프로그램을 닫으면 알림도 치운다
                WatchVendorClosedForToast(toast, category);
            }
            catch (Exception ex) { AppendLog("[완료 알림] 띄우지 못했습니다: " + ex.Message); }
        }

        // 완료 알림을 띄운 뒤 지도 프로그램 창이 닫히면 알림을 닫는다(닫힐 때 정리가 돈다).
        private void WatchVendorClosedForToast(InstallDoneToast toast, VendorCategory category)
        {
            try
            {
                // Without known process names, or when no vendor window is visible now, the toast
                // is left open and no timer starts.
                var procs = _updaterService.GetUpdaterInfo(category)?.ProcessNames ?? new List<string>();
                if (procs.Count == 0) return;
                var set = new HashSet<string>(procs, StringComparer.OrdinalIgnoreCase);
                if (!VendorVisible(set)) return; // 이미 닫힌 채 끝났으면 붙잡지 않는다

                System.Windows.Forms.Timer w = null;
                // checking stops a new background search from starting while one is still pending.
                // The Forms timer ticks on the UI thread, so this flag is touched only there.
                bool checking = false;
                w = new System.Windows.Forms.Timer { Interval = 1500 };
                w.Tick += (s, e) =>
                {
                    if (checking) return;
                    // A visible window returns straight away, so the slower absence test runs only
                    // after the window disappears.
                    if (VendorWindowVisible(set)) return; // 화면에 보이는 창이 있으면 그대로
                    // 창 찾기는 시간이 걸리므로 UI 스레드에서 돌리지 않는다
                    checking = true;
                    _ = Task.Run(() =>
                    {
                        bool absent = VendorAbsent(set);
                        UiPost(() =>
                        {
                            checking = false;
                            // If the program is still present, or the toast was already closed,
                            // the timer keeps running or is left to the toast's own close handler.
                            if (!absent || toast.IsDisposed) return;
                            w.Stop(); w.Dispose();
                            AppendLog("[완료 알림] 지도 프로그램 창이 닫혔습니다 - 일을 마친 알림을 치웁니다.");
                            // Closing the toast fires the FormClosed handler set in
                            // ShowInstallDoneToast, which decides on cleanup. The watcher does no
                            // cleanup itself.
                            try { toast.Close(); } catch { } // FormClosed 가 정리를 한 번만 실행한다
                        });
                    });
                };
                // Closing the toast any other way stops the watcher too.
                toast.FormClosed += (s, e) => { try { w.Stop(); w.Dispose(); } catch { } };
                w.Start();
            }
            catch { }
        }

        // 완료 알림을 눌러 닫으면 메인메뉴로 돌아간다
        internal void GoMainMenuAfterDone()
        {
            try
            {
                if (IsDisposed) return;
                // Called from a toast's close handler, which may run off the UI thread, so it
                // re-posts itself to the UI thread.
                if (InvokeRequired) { BeginInvoke(new Action(GoMainMenuAfterDone)); return; }
                CloseMenuTab();
                CloseAllMenuWindows(null);
                ResetIdleBoard();
                AppendLog("[완료 알림] 눌러서 닫음 - 메인메뉴로 돌아갑니다.");
            }
            catch { }
        }

        // 메모리 카드/리더 상태를 확인해 문제가 보이면 안내한다
        private async Task CheckRemovableMediaHealthAsync()
        {
            // The guards skip a check that is already running, a card detection in progress, or an
            // open decision dialog. _mediaHealthChecking is cleared in finally even when Evaluate
            // throws.
            if (_mediaHealthChecking) return;
            if (_cardDetectBusy) return;      // 새로 찍는 중이면 경고하지 않는다
            if (AnyModalDialogOpen()) return;  // 결정 창이 떠 있으면 그 선택을 먼저 받는다
            _mediaHealthChecking = true;
            try
            {
                // busy also counts the 60 seconds after a format ends, and Evaluate is given this
                // flag.
                var busy = IsGlobalBusy || Dalvavel.Core.Services.DriveService.IsFormatting
                    // 포맷이 끝난 뒤 60초 동안은 쉰다
                    || (DateTime.UtcNow - Dalvavel.Core.Services.DriveService.LastFormatEndUtc).TotalSeconds < 60;
                var report = await Task.Run(() => _mediaHealth.Evaluate(busy));
                if (report == null) return;
                // 기다리는 사이 창이 닫혔을 수 있다
                if (IsDisposed || !IsHandleCreated) return;

                // 디스크는 있는데 문자가 안 붙으면 먼저 유령 디스크를 떼어 본다
                if (report.Issue == RemovableMediaHealthService.MediaIssue.Nonretrievable && await TryCutGhostDiskAsync("디스크는 있는데 문자가 안 붙음")) return;
                ShowMediaHealthWarning(report);
            }
            catch (Exception) { }
            finally { _mediaHealthChecking = false; }
        }

        // 카드/리더 문제 안내 - 지금 끼어들 수 없으면 미룬다
        private void ShowMediaHealthWarning(RemovableMediaHealthService.HealthReport r)
        {
            // Builds a label such as "Reader (32GB)", or "" when the device name is empty.
            string who = r.DeviceName.Length > 0 ? r.DeviceName + (r.SizeText.Length > 0 ? " (" + r.SizeText + ")" : "") : "";
            string title, body;
            // DriveDropping gets the contact-fault text with the drop count. Every other issue
            // value gets the "no drive letter" text.
            if (r.Issue == RemovableMediaHealthService.MediaIssue.DriveDropping)
            {
                AppendLog($"[메모리 상태] 최근 {r.DropCount}회 연결이 끊겼습니다 - 카드/리더 접촉 불량이 의심됩니다.");
                title = "카드·리더 접촉 불량 의심";
                body = $"메모리 연결이 짧은 시간에 {r.DropCount}번 끊겼습니다.\n" +
                       "카드나 카드리더의 접촉 불량이 의심됩니다.\n\n" +
                       "① 카드를 뺐다가 다시 꽂아 주세요.\n" +
                       "② USB 리더를 다른 포트에 꽂아 주세요. (본체 뒷면 포트를 권장합니다)\n" +
                       "③ 카드의 금색 접점을 마른 천이나 지우개로 닦아 주세요.\n" +
                       "④ 그래도 같으면 다른 카드나 다른 리더로 바꿔서 확인해 주세요.";
            }
            else
            {
                AppendLog($"[메모리 상태] 디스크는 연결됐는데 드라이브 문자가 붙지 않습니다" + (who.Length > 0 ? $" ({who})" : "") + " - 카드/리더 접촉 불량이 의심됩니다.");
                title = "메모리가 드라이브로 잡히지 않습니다";
                body = (who.Length > 0 ? $"연결된 메모리: {who}\n\n" : "") +
                       "메모리는 연결되어 있는데 [내 컴퓨터]에 드라이브로 나타나지 않습니다.\n" +
                       "카드나 카드리더의 접촉 불량일 때 가장 많이 생기는 증상입니다.\n\n" +
                       "① 카드를 뺐다가 다시 꽂아 주세요.\n" +
                       "② USB 리더를 다른 포트에 꽂아 주세요. (본체 뒷면 포트를 권장합니다)\n" +
                       "③ 카드의 금색 접점을 마른 천이나 지우개로 닦아 주세요.\n" +
                       "④ 그래도 같으면 다른 카드나 다른 리더로 바꿔서 확인해 주세요." +
                       (r.HasPartition ? "" : "\n\n※ 카드가 포맷되어 있지 않아도 같은 증상이 납니다.\n   위를 다 해봐도 같으면 [메모리 포맷]을 한 번 해보세요.");
            }
            string minereason;
            // When interrupting is not allowed, the notice is only logged and this method returns.
            // Nothing here keeps it to show later.
            if (!CanInterruptNow(out minereason)) { AppendLog("[메모리 상태] 안내는 미룹니다 - " + minereason); return; }
            UiStyle.ShowNotice(this, "🔌", title, body, UiStyle.Warning, keepReaderButton: false);
        }

        // 드라이브 목록을 읽는 데 오래 걸릴 때 - 목록을 붙잡는 장치를 찾아 안내하고 이력에 남긴다(자동으로 끊지는 않는다).
        // 특정 문자가 늦는 경우면 잠시 기다렸다가 그 문자가 뜨면 장치 찾기를 건너뛴다.
        private async Task HandleDriveListBlockedAsync(string why, char letter = ' ')
        {
            try
            {
                // A specific letter first waits 8 seconds. If that letter then appears in
                // cmbDrives, the late drive is taken as the cause and the device hunt is skipped.
                // A space means no specific letter.
                if (letter != ' ')
                {
                    await Task.Delay(8000);
                    if (IsDisposed || !IsHandleCreated) return;
                    foreach (var item in cmbDrives.Items)
                    {
                        if (item is DriveInfoModel dm && dm.DriveLetter.Length > 0 &&
                            char.ToUpperInvariant(dm.DriveLetter[0]) == char.ToUpperInvariant(letter))
                        {
                            AppendLog($"[붙잡는 장치] {letter}: 가 늦게라도 떴습니다 - 장치 찾기는 건너뜁니다.");
                            return;
                        }
                    }
                }
                // The timestamp is set before hunting, so a hunt that finds nothing also holds off
                // the next one for 2 minutes.
                if ((DateTime.Now - _blockerHuntAt).TotalMinutes < 2) return; // 찾기는 2분에 한 번
                _blockerHuntAt = DateTime.Now;
                // The second argument is true on this path. When the ghost-disk cut handles
                // things, nothing else is reported.
                if (await TryCutGhostDiskAsync(why, true)) return;

                var scan = await Task.Run(() => GhostDiskService.Look());
                var found = new List<string>();
                bool linkCable = false;
                // Ghost disks and removable disks share one line format, e.g. "· 디스크 3 - 이름 없음
                // (0.0GB, 초기화 안 됨)". Any name that looks like a link cable sets linkCable.
                foreach (var ghost in scan.Ghosts.Concat(scan.Removables))
                {
                    string name = ghost.Model.Length > 0 ? ghost.Model : "이름 없음";
                    if (GhostDiskService.LooksLikeLinkCable(name)) linkCable = true;
                    found.Add($"· 디스크 {ghost.Index} - {name} ({ghost.Gb:0.0}GB, 초기화 안 됨)");
                }
                foreach (var cd in scan.CdNames)
                {
                    if (GhostDiskService.LooksLikeLinkCable(cd)) linkCable = true;
                    found.Add("· " + cd + " (가상 CD)");
                }
                string account = _loginAccount?.Id ?? "(로그인전)";
                // Reasons starting with "시험" skip the history event. Every other hunt is recorded,
                // even when no device was found.
                if (!why.StartsWith("시험", StringComparison.Ordinal))
                    _ = new BranchEventService().LogAsync("ghost_disk", account, "장치",
                        why + " · 안 끊김 · " + (found.Count == 0 ? "붙잡는 장치 못 찾음" : string.Join(" ", found)) + (linkCable ? " · ★링크케이블로 보임" : ""), false);
                if (found.Count == 0) return;
                // Notices are limited to one per 10 minutes, and the timestamp moves only when a
                // notice is actually shown.
                if ((DateTime.Now - _blockerNoticeAt).TotalMinutes < 10) return; // 안내는 10분에 한 번
                string waitReason;
                if (!CanInterruptNow(out waitReason)) { AppendLog("[붙잡는 장치] 안내는 미룹니다 - " + waitReason); return; }
                _blockerNoticeAt = DateTime.Now;
                AppendLog("[붙잡는 장치] " + string.Join(" ", found) + (linkCable ? " · 링크 케이블로 보입니다" : ""));
                UiStyle.ShowNotice(this, "🔌", "다른 장치가 드라이브 목록을 붙잡고 있습니다",
                    "메모리는 멀쩡한데 드라이브 목록을 읽는 데 5초가 넘게 걸립니다.\n" +
                    "아래 장치가 꽂혀 있으면 빼 주세요. 빼면 바로 정상이 됩니다.\n\n" +
                    string.Join("\n", found) + "\n\n" +
                    (linkCable
                        ? "※ 위 장치는 두 대의 PC 를 USB 하나로 잇는 전송 케이블(KM 링크)로 보입니다.\n   그 케이블을 뽑으면 바로 풀립니다.\n\n"
                        : "") +
                    "※ 두 대를 잇는 USB 전송 케이블, 크래들, 내비 본체 연결선이 가장 많습니다.\n" +
                    "   [내 컴퓨터]에는 안 보이지만 목록을 붙잡습니다.",
                    UiStyle.Warning, keepReaderButton: false);
            }
            catch (Exception) { }
        }
    }
}
