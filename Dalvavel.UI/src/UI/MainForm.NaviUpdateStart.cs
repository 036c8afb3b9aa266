/*
 * Routes a request to start a navigation map update and, when the model needs the regular flow,
 * launches and automates the vendor updater. StartUpdateAsync checks the selected model and drive,
 * then sends special cases to their own windows or handlers: legacy drive models, end-of-life map
 * choices, company codes such as "0", "hard", "sshard", "tata", "hdbus" and "google", USB map
 * models and discontinued models with a stored final map. Only models that reach the general path
 * get credentials loaded, vendor registry and download path written, the updater launched and
 * login automation run. It shares form state such as _selectedModel, _installFromAutoDetect,
 * _unmatchedCardKeys and _searchResetAfterStart. The finally block always re-enables the start
 * button and clears the search once a launch has succeeded.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Each branch ends with a return, so exactly one route handles a request. Early exits
        /// before the try block leave the start button untouched, because it is only disabled just
        /// before the launch work begins.
        /// </summary>
        private async Task StartUpdateAsync()
        {
            // The auto-detect flag is read once and cleared straight away, so a later manual click
            // is not counted as an auto-detected install; _installWasAuto keeps the value for
            // other code.
            bool auto = _installFromAutoDetect;
            _installFromAutoDetect = false;
            _installWasAuto = auto;
            if (!auto)
            {
                // Only manual picks are marked as chosen by the shop.
                _historyPickedByShop = true;
            }
            // Progress steps are reset before any check, so even an aborted attempt starts from a
            // clean progress display.
            ResetProgressSteps();
            if (_selectedModel == null)
            {
                AppendLog("[업데이트 시작] 중단 - 선택된 모델이 없습니다.");
                Forms.UiStyle.ShowNotice(this, "🗺", "모델 선택", "업데이트할 내비게이션 모델을 먼저 선택해주세요.", Forms.UiStyle.Accent, null, null, null, null, false);
                return;
            }
            // Download space is ensured before routing, so every branch below, including the early
            // special windows, starts with it done.
            EnsureDownloadRoom();
            // The trimmed company cell is the routing key for the string checks below, so padding
            // stored in the model data does not break a match.
            string company = _selectedModel.Company.Trim();
            // The legacy drive handler returns true when it has taken over the model, and then
            // nothing else runs.
            if (await TryHandleLegacyDriveModelAsync())
            {
                return;
            }

            // This choice dialog only appears for end-of-service models that can still be
            // downloaded, and only when the safe-road guide setting is on. Choice 1 continues with
            // normal routing, 2 runs safe driving only, and anything else stops.
            if (_selectedModel.IsEndButDownloadable && new AppSettingsService().GetSafeRoadGuide())
            {
                int choice = ShowEolMapChoiceDialog(_selectedModel, out bool autoReceive);
                // The picked text is only used for the log and the branch event. For example,
                // choice 1 with autoReceive true records the automatic variant of the map choice.
                string picked = choice switch
                {
                    1 => autoReceive ? "지도받기(자동)" : "지도받기",
                    2 => "안전운행만",
                    _ => "닫음"
                };
                AppendLog("[업데이트 시작] 종료(구지도) 모델 선택 창: " + _selectedModel.ModelName + " → " + picked);
                // The choice event is sent only when an account is logged in, because the account
                // Id is part of the record.
                if (_loginAccount != null)
                {
                    new BranchEventService().LogAsync("eol_choice", _loginAccount.Id, _selectedModel.ModelName, picked, true, null);
                }
                if (choice == 2)
                {
                    RunSafeRoadAsync();
                    return;
                }
                // Choice 1 falls through to the routing below; a closed dialog or any other value
                // ends the attempt here.
                if (choice != 1)
                {
                    return;
                }
            }

            // When a discontinued model's vendor site cannot be opened, the flow goes on and
            // reaches the stored-map handling in the IsDiscontinued block further down.
            if (_selectedModel.IsDiscontinued && TryOpenVendorEolSite(_selectedModel))
            {
                return;
            }

            // Company "0" marks models that have no vendor updater of their own. The model name is
            // tested in a fixed order and the first match wins; an unmatched name is only logged.
            if (company == "0")
            {
                if (IsTelenavModel(_selectedModel.ModelName))
                {
                    AppendLog("[업데이트 시작] 쉐보레 텔레나브(" + _selectedModel.ModelName + ") - 업데이트 창을 엽니다.");
                    OpenTelenavFromSearch();
                    return;
                }
                if (VolkswagenNaviService.IsModel(_selectedModel.ModelName))
                {
                    OpenVolkswagen(_selectedModel.ModelName);
                    return;
                }
                if (_selectedModel.ModelName.Contains("트립"))
                {
                    AppendLog("[업데이트 시작] 트립 모델(" + _selectedModel.ModelName + ") - 자료실 [트립] 칸을 엽니다.");
                    await ShowLibraryAsync("trip");
                    return;
                }
                AppendLog("[업데이트 시작] company='0' 모델(" + _selectedModel.ModelName + ") - 동작 없음.");
                return;
            }

            // The map URL is looked up for every model that gets this far. A URL on the
            // tmapmobility.com host sends the model down the USB route even when IsTmapAutoModel
            // is false, and a null URL is guarded.
            string mapUrl = await new TmapAutoInstallService().FindMapUrlAsync(_selectedModel.ModelName);
            if (IsTmapAutoModel(_selectedModel) || (mapUrl != null && mapUrl.Contains("tmapmobility.com", StringComparison.OrdinalIgnoreCase)))
            {
                AppendLog("[업데이트 시작] '" + _selectedModel.ModelName + "' 은 USB 에 지도를 넣는 방식입니다.");
                // The selected drive is passed as it is and may be null; HandleTmapAutoAsync
                // receives the looked-up URL so it does not have to search again.
                await HandleTmapAutoAsync(_selectedModel, cmbDrives.SelectedItem as DriveInfoModel, mapUrl);
                return;
            }

            // Webhard models are recorded in the install monitor before the window opens, like
            // every other route that hands the install to a separate window.
            if (company.Equals("hard", StringComparison.OrdinalIgnoreCase) || company.Equals("mappy", StringComparison.OrdinalIgnoreCase))
            {
                AppendLog("[업데이트 시작] 웹하드 안내 모델(" + _selectedModel.ModelName + ") - 웹하드로 연결합니다.");
                RecordInstallMonitor(_selectedModel, auto);
                ShowLegacyWebhardDriveWindow();
                return;
            }

            // Substring(6) drops the six-letter "sshard" prefix. "sshard" gives suffix "" and page
            // "sshard.htm", "sshard1" gives "sshard2.htm", and "sshard3" gives "sshard3.htm".
            if (company.StartsWith("sshard", StringComparison.OrdinalIgnoreCase))
            {
                string suffix = company.Substring(6).Trim();
                string page = suffix switch
                {
                    "" => "sshard.htm",
                    "1" => "sshard2.htm",
                    _ => "sshard" + suffix + ".htm"
                };
                // The page name is appended to a fixed base address, and the same URL is both
                // logged and opened.
                string url = "http://dalvavel.example/" + page;
                AppendLog($"[업데이트 시작] 웹하드 안내 모델({_selectedModel.ModelName}) - {url} 페이지를 엽니다.");
                RecordInstallMonitor(_selectedModel, auto);
                // The factory builds the web view at the main form's current Size;
                // ShowSingleBoardWindow decides whether to call it.
                ShowSingleBoardWindow(url, () => new Forms.WebView2Form(url, "삼성자동차 업그레이드") { Size = Size });
                return;
            }

            bool tata = company.Equals("tata", StringComparison.OrdinalIgnoreCase);
            bool hdBus = company.Equals("hdbus", StringComparison.OrdinalIgnoreCase);
            // Both commercial vehicle codes require a selected card. Without one the shop gets an
            // SD notice and nothing is launched; the tata flag tells LaunchCommercialUpdater which
            // updater to use.
            if (tata || hdBus)
            {
                string truckName = tata ? "타타대우 상용" : "현대 상용차";
                if (!(cmbDrives.SelectedItem is DriveInfoModel))
                {
                    AppendLog("[업데이트 시작] 중단 - " + truckName + "은 SD메모리가 필요합니다.");
                    Forms.UiStyle.ShowNotice(this, "💾", "메모리 인식확인", "SD메모리가 삽입되지 않았거나 인식불량입니다. 확인하시기 바랍니다.\nSD메모리 확인 후 재시도 하시기 바랍니다.", Color.FromArgb(235, 150, 30), null, null, null, null, false);
                    return;
                }
                AppendLog($"[업데이트 시작] {truckName} 모델({_selectedModel.ModelName}) - 상용차 업데이터를 실행합니다.");
                RecordInstallMonitor(_selectedModel, auto);
                LaunchCommercialUpdater(tata, false);
                return;
            }

            // For "google" models, MemorySize holds a file key and Down04 holds a direct link,
            // where "0" means no link. For example, Down04 "0" with key "jymap" ends up with
            // JyMapFileLink as the link.
            if (company.Equals("google", StringComparison.OrdinalIgnoreCase))
            {
                string fileKey = _selectedModel.MemorySize.Trim();
                string directLink = _selectedModel.Down04.Trim();
                if (directLink == "0")
                {
                    directLink = "";
                }
                if (directLink.Length == 0 && fileKey.Equals("jymap", StringComparison.OrdinalIgnoreCase))
                {
                    directLink = JyMapFileLink;
                }
                var eol = new BranchEventService();
                // The login-less placeholder is used as the event identity when no account is
                // logged in.
                string eolWho = _loginAccount?.Id ?? "(로그인전)";

                // This local helper sends every step of this branch under the same event name and
                // identity, so the steps can be read together.
                void LogEolStep(string what, bool ok) =>
                    eol.LogAsync("eol_map", eolWho, _selectedModel.ModelName, what, ok, null);

                // The install only goes ahead after the shop confirms the final-version notice;
                // cancelling is logged as a failed step.
                if (!Forms.UiStyle.ShowConfirm(this, "서비스 종료 모델입니다", Forms.UiStyle.Accent,
                        _selectedModel.ModelName + "\n\n이 모델은 제조사 지도 업데이트 서비스가 끝났습니다.\n맵토리가 보관 중인 <최종 버전> 지도를 메모리에 넣어 드립니다.\n이 지도가 마지막이며, 앞으로 더 새 지도는 나오지 않습니다.\n\n  ① [지도 넣기] 를 누르면 최종 버전 지도를 받아 압축을 풀어 넣습니다\n  ② 다 되면 메모리를 빼서 내비게이션에 꽂으면 됩니다\n\n받는 동안 메모리를 뽑지 마세요.",
                        "지도 넣기", Forms.UiStyle.Accent, "취  소"))
                {
                    AppendLog("[종료 모델] 매장이 [취소] 를 눌렀습니다 - " + _selectedModel.ModelName);
                    LogEolStep("매장이 취소", false);
                    return;
                }
                // A direct link and a file-key search are mutually exclusive.
                // ShowDriveInstallWindow gets one of them and null for the other.
                bool hasLink = directLink.Length > 0;
                AppendLog(hasLink
                    ? "[업데이트 시작] 종료 모델(" + _selectedModel.ModelName + ") - 보관 중인 지도를 바로 받습니다."
                    : $"[업데이트 시작] 구글드라이브 설치 모델({_selectedModel.ModelName}) - 공유 폴더에서 '{fileKey}' 파일을 검색합니다.");
                LogEolStep("설치 창 띄움", true);
                RecordInstallMonitor(_selectedModel, auto);
                // A "jymap" key always uses the dedicated JyMap install window, even when a direct
                // link was resolved above.
                if (fileKey.Equals("jymap", StringComparison.OrdinalIgnoreCase))
                {
                    ShowJyMapInstall();
                }
                else
                {
                    ShowDriveInstallWindow(hasLink ? directLink : null, hasLink ? null : fileKey, null, "", "", false, false, "", null, "", false, _selectedModel);
                }
                return;
            }

            // For discontinued models, a stored final map is looked up by MemoryVer. When none
            // exists, the missing copy is reported before the vendor-site fallback further down.
            if (_selectedModel.IsDiscontinued)
            {
                var stored = await GiniEolMapService.FindAsync(_selectedModel.MemoryVer, default);
                if (stored == null)
                {
                    // The maker name comes from a leading bracket tag in the model name. For
                    // example, "[Brand] Model" gives "Brand"; without a tag, the trimmed Company
                    // or a generic maker word is used.
                    var tag = Regex.Match(_selectedModel.ModelName ?? "", @"^\s*\[([^\]]+)\]");
                    string maker = tag.Success
                        ? tag.Groups[1].Value.Trim()
                        : string.IsNullOrWhiteSpace(_selectedModel.Company) ? "제조사" : _selectedModel.Company.Trim();
                    new BranchEventService().LogAsync("eol_map", _loginAccount?.Id ?? "(로그인전)", _selectedModel.MemoryVer, maker + " 종료모델 - 본사 보관본 없음", false, null);
                }
                // With a stored copy, the card checks run in a fixed order: a card that already
                // has map data stops with a notice, another model's map asks for confirmation, and
                // the final install form must be accepted.
                if (stored != null)
                {
                    var card = cmbDrives.SelectedItem as DriveInfoModel;
                    // Both card checks need a selected card. When none is selected, they are
                    // skipped and the install form still opens, with an empty drive text.
                    if (card != null && GiniEolMapService.CardHasMapData(card.DriveLetter))
                    {
                        // The final-version date is shown only when the card is confirmed to hold
                        // this stored version; otherwise it stays empty and the log says this
                        // could not be checked.
                        string have = GiniEolMapService.CardAlreadyHas(card.DriveLetter, stored) ? GiniEolMapService.MapDateText(stored) : "";
                        AppendLog("[종료모델] 지도가 들어 있어 넣지 않습니다: " + _selectedModel.ModelName + (have.Length > 0 ? " (최종본 " + have + ")" : " (최종본 여부는 확인 못 함)"));
                        using (var notice = new Forms.GiniEolNoticeForm(_selectedModel.ModelName, have, false))
                        {
                            notice.ShowDialog(this);
                        }
                        return;
                    }
                    var target = cmbDrives.SelectedItem as DriveInfoModel;
                    if (target != null)
                    {
                        // OtherModelOnCard returns null when no other model's map is present.
                        // Otherwise the default button is No, so only an explicit Yes continues.
                        string other = GiniEolMapService.OtherModelOnCard(target.DriveLetter, stored.Ver);
                        if (other != null)
                        {
                            AppendLog("[종료모델] 메모리에 다른 모델 지도가 있습니다: " + other);
                            if (MessageBox.Show(this,
                                    "이 메모리에는 다른 모델의 지도가 들어 있습니다.\n\n  들어 있는 것 : " + other + "\n  넣으려는 것 : " + _selectedModel.ModelName + "\n\n세대가 달라 파일 이름이 서로 달라서, 지우지 않으면 두 벌이 그대로 남습니다.\n기기는 자기 것만 읽으니 문제가 되지는 않지만 메모리 자리를 두 배로 씁니다.\n\n[메모리 포맷] 으로 초기화한 뒤 넣는 것을 권합니다.\n그대로 진행할까요?",
                                    "다른 모델 지도가 들어 있습니다", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                            {
                                AppendLog("[종료모델] 초기화하고 다시 하기로 하여 멈췄습니다.");
                                return;
                            }
                        }
                    }
                    string mapDate = GiniEolMapService.MapDateText(stored);
                    var chosenDrive = cmbDrives.SelectedItem as DriveInfoModel;
                    string driveText = chosenDrive == null ? "" : chosenDrive.ToString() ?? "";
                    bool accepted;
                    // The confirmation form is disposed before acting on its Accepted value, so
                    // nothing after this depends on the form still existing.
                    using (var confirm = new Forms.GiniEolInstallForm(_selectedModel.ModelName, mapDate, stored.Note, driveText))
                    {
                        confirm.ShowDialog(this);
                        accepted = confirm.Accepted;
                    }
                    if (!accepted)
                    {
                        AppendLog("[종료모델] 사용자가 취소했습니다.");
                        return;
                    }
                    AppendLog($"[종료모델] 본사 보관본으로 넣습니다: {_selectedModel.ModelName} ({stored.Note})");
                    new BranchEventService().LogAsync("eol_map", _loginAccount?.Id ?? "(로그인전)", _selectedModel.MemoryVer, "지니 종료모델 - 본사 보관본 설치 시작 (" + stored.Note + ")", true, null);
                    RecordInstallMonitor(_selectedModel, auto);
                    // The stored copy is converted to an install plan with ToPlan, and the window
                    // gets a title that marks it as the head-office stored copy.
                    ShowDriveInstallWindow(null, null, GiniEolMapService.ToPlan(stored), _selectedModel.ModelName + " (업그레이드 종료 · 본사 보관본)", "", true, true, "", null, "", false, _selectedModel);
                    return;
                }
                // Without a stored copy, the vendor's own end-of-service site is tried first, and
                // the notice card is the last resort.
                if (TryOpenVendorEolSite(_selectedModel))
                {
                    return;
                }
                AppendLog("[업데이트 시작] 중단 - 지도 업그레이드 종료 모델: " + _selectedModel.ModelName);
                Forms.EolNoticeCard.Show(this, _selectedModel?.CategoryName ?? "", _selectedModel?.ModelName ?? "");
                return;
            }

            // Every model that reaches the general path needs a removable drive, because the
            // registry and the updater are both given its letter.
            var drive = cmbDrives.SelectedItem as DriveInfoModel;
            if (drive == null)
            {
                AppendLog("[업데이트 시작] 중단 - 선택된 이동식 드라이브(SD/USB)가 없습니다.");
                Forms.UiStyle.ShowNotice(this, "💾", "메모리 선택", "업데이트 데이터를 저장할 이동식 드라이브(SD/USB)가 없습니다.", Color.FromArgb(235, 150, 30), null, null, null, null, false);
                return;
            }
            // 4294967296 bytes is 4 GiB. A 2 GiB card shows the warning and the flow continues; a
            // size of 0, meaning unknown, skips the warning.
            if (drive.TotalSizeBytes > 0L && drive.TotalSizeBytes < 4294967296L)
            {
                AppendLog("[업데이트 시작] 경고 - 메모리 총 용량이 작습니다 (" + drive.TotalSizeFormatted + ").");
                Forms.UiStyle.ShowNotice(this, "⚠️", "메모리 용량 부족", "업그레이드할 메모리 총 용량이 작습니다. (전체 " + drive.TotalSizeFormatted + ")\n지도 데이터가 다 들어가지 않을 수 있습니다.", Color.FromArgb(235, 150, 30), null, null, null, null, false);
            }

            // The OS guard only blocks GiniMappy models that have a real account (RegId not blank
            // and not "0") on Windows 7 or older. Other categories, and Windows 8 systems that
            // pass the outer check, continue.
            if (OsInfo.BelowWin10() && _selectedModel != null)
            {
                VendorCategory cat = _selectedModel.Category;
                bool hasAccount = !string.IsNullOrWhiteSpace(_selectedModel.RegId) && _selectedModel.RegId.Trim() != "0";
                if (cat == VendorCategory.GiniMappy && hasAccount && OsInfo.Win7OrBelow())
                {
                    string osName = OsInfo.Name();
                    string osLine = "지금 이 PC: " + osName;
                    string vendorName = "지니";
                    AppendLog($"[윈도우 낮음] {osName} - {vendorName} 는 이 PC 에서 되지 않습니다. 안내만 하고 멈춥니다.");
                    Forms.UiStyle.ShowNotice(this, "🖥", "윈도우 10 이상이어야 합니다",
                        string.Concat(new string[]
                        {
                            "이 PC 의 윈도우가 낮아 ", vendorName, " 업데이트를 할 수 없습니다.", Environment.NewLine,
                            osLine, Environment.NewLine, Environment.NewLine,
                            "지니는 윈도우 10 이상에서만 됩니다.", Environment.NewLine,
                            "윈도우 10 이상 PC 에서 해 주세요.", Environment.NewLine, Environment.NewLine,
                            "이 PC 에서도 되는 것 - 쌍용(순정형지니)·아이나비·아틀란·순정·파인", Environment.NewLine,
                            "문의: 010-1234-5678"
                        }),
                        Forms.UiStyle.Warning, null, null, null, null, false);
                    new BranchEventService().LogAsync("os_guard", _loginAccount?.Id ?? "(로그인전)", _selectedModel.ModelName, $"{osName} · {cat} 막음(지니·아이나비만 막는다)", false, null);
                    return;
                }
            }

            // The concurrent login check runs before any install state is recorded or any process
            // is touched, so a refusal leaves everything as it was.
            if (!await CheckConcurrentLoginAsync())
            {
                return;
            }
            RecordInstallMonitor(_selectedModel, auto);
            // The button stays disabled for the whole launch; the outer finally turns it back on
            // on every exit, including early returns and exceptions.
            btnStartUpdate.Enabled = false;
            try
            {
                try
                {
                    AppendLog("==========================================");
                    // The serial read has to happen before step 0 ends the running updater
                    // processes. Any serial reads still pending afterwards are cancelled so they
                    // cannot run against processes that have been closed.
                    await ReadInaviSerialOnceMoreBeforeKillAsync(_selectedModel);
                    CancelLateInaviSerialReads();
                    AppendLog("[0단계] 기존 실행 중이던 업데이터 프로세스 정돈 및 강제 종료...");
                    var killWatch = Stopwatch.StartNew();
                    // The closed and stuck process names go into LastKillSummary for other code to
                    // read. Stuck processes are only logged, because a leftover updater can make
                    // the newly launched one close at once.
                    ExternalUpdaterService.KillAllExistingUpdaters(out _, out var closedNames, out var stuckNames, false, false, null);
                    ExternalUpdaterService.LastKillSummary =
                        (closedNames.Count > 0 ? "앞서 닫음 " + string.Join(",", closedNames) : "앞서 닫을 것 없음")
                        + (stuckNames.Count > 0 ? " · ★못 닫음 " + string.Join(",", stuckNames) + "(관리자 권한으로 떠 있는 듯)" : "");
                    if (stuckNames.Count > 0)
                    {
                        AppendLog("[0단계] ★앞서 돌던 업데이터를 닫지 못했습니다: " + string.Join(", ", stuckNames) + " - 이것이 남아 있으면 새로 띄운 업데이터가 바로 닫힐 수 있습니다(PC 를 다시 켜면 풀립니다).");
                    }
                    killWatch.Stop();
                    // The timing is only logged when cleanup takes 700 ms or more. For example,
                    // 1250 ms is shown as "1.3" seconds.
                    if (killWatch.ElapsedMilliseconds >= 700L)
                    {
                        AppendLog($"[0단계] 정돈에 {killWatch.ElapsedMilliseconds / 1000d:0.0}초 걸렸습니다 - 평소보다 깁니다.");
                    }
                    // This short pause after killing processes comes before the registry and card
                    // writes below.
                    await Task.Delay(200);

                    // This set matches IsOemCategory. OEM models log in without an account, so no
                    // credentials are loaded for them.
                    bool isOem = _selectedModel.Category == VendorCategory.Oem || _selectedModel.Category == VendorCategory.Hyundai
                                 || _selectedModel.Category == VendorCategory.Kia || _selectedModel.Category == VendorCategory.Genesis;
                    string loginId = "";
                    string loginPass = "";
                    if (!isOem)
                    {
                        loginId = _selectedModel.RegId ?? "";
                        loginPass = _selectedModel.RegInfo ?? "";
                        // Missing values are filled from the database one by one. For example, a
                        // model with RegId set but RegInfo empty takes only the password from the
                        // database.
                        if (string.IsNullOrEmpty(loginId) || string.IsNullOrEmpty(loginPass))
                        {
                            var cred = await _dbService.GetVendorCredentialsFromDbAsync(_selectedModel.Category, _selectedModel);
                            if (cred != null)
                            {
                                if (string.IsNullOrEmpty(loginId))
                                {
                                    loginId = cred.VendorId ?? "";
                                }
                                if (string.IsNullOrEmpty(loginPass))
                                {
                                    loginPass = cred.VendorPassword ?? "";
                                }
                            }
                        }
                        // Only the password length is logged, never the password itself.
                        AppendLog($"[DB 계정 로드] 모델: {_selectedModel.ModelName} | ID: '{loginId}' | PW길이: {loginPass.Length}");
                    }
                    else
                    {
                        AppendLog("[순정 모드] 현대/기아/제네시스 (" + _selectedModel.Company + ") - 비회원 자동 로그인 연결 (계정 로드 생략)");
                    }

                    string companyKey = _selectedModel.Company.Trim().ToLowerInvariant();
                    // The listed company keys mark OEM-style Gini units. Their credentials are
                    // blanked, so no account is typed or written for them.
                    bool pureGini = _selectedModel.Category == VendorCategory.GiniMappy
                                    && (companyKey == "gini2" || companyKey == "gini3" || companyKey == "gini4" || companyKey == "gini5" || companyKey == "gini2024");
                    if (pureGini)
                    {
                        loginId = "";
                        loginPass = "";
                    }
                    // A reinstall card is an auto-detected, non-pure GiniMappy card that already
                    // holds map data. Only the account and target drive are written, so install
                    // settings do not trigger a new install that would replace the map.
                    bool reinstallCard = auto && !pureGini && _selectedModel.Category == VendorCategory.GiniMappy
                                         && ExternalUpdaterService.GiniCardHasMapData(drive.DriveLetter);
                    if (reinstallCard)
                    {
                        // Only the letters of the drive letter are kept. "E:\" becomes "E", which
                        // then gives the root "E:" plus the directory separator.
                        string letters = new string(drive.DriveLetter.Where(char.IsLetter).ToArray());
                        _registrySyncService.WriteGiniMappyAccountOnly(loginId, loginPass, letters + ":" + Path.DirectorySeparatorChar, letters);
                        AppendLog(loginId.Length > 0
                            ? "[2단계] 재설치 카드 - 계정과 대상 드라이브만 넣습니다 (설치 관련 값 제외)."
                            : "[2단계] 재설치 카드 - 계정 없는 갈래라 대상 드라이브만 넣습니다 (설치 관련 값 제외).");
                        string giniPath = new AppSettingsService().Load().GetEffectiveDownloadPath(VendorCategory.GiniMappy);
                        // FixGiniWorkFolderOnly returns an empty note when nothing needed
                        // reporting.
                        string folderNote = _registrySyncService.FixGiniWorkFolderOnly(giniPath);
                        if (folderNote.Length > 0)
                        {
                            AppendLog("[2단계] 지니 작업 폴더 확인: " + folderNote);
                        }
                    }
                    else
                    {
                        // A normal launch writes the full vendor registry first. For pure Gini
                        // units, the stored credentials are cleared afterwards, so the write
                        // cannot leave a wrong automatic login in place.
                        _registrySyncService.WriteVendorRegistry(_selectedModel.Category, loginId, loginPass, drive.DriveLetter);
                        if (pureGini)
                        {
                            _registrySyncService.ClearGiniMappyCredentials(true);
                            AppendLog("[순정형지니] " + companyKey + " - UpdateCenter 저장 계정을 지웠습니다 (엉뚱한 자동 로그인 방지).");
                        }
                        string downloadPath = new AppSettingsService().Load().GetEffectiveDownloadPath(_selectedModel.Category);
                        _registrySyncService.ApplyVendorDownloadPath(_selectedModel.Category, downloadPath);
                        AppendLog("[2단계] 다운로드 경로 적용: " + downloadPath);
                    }

                    // The Inavi INI is rebuilt with the current account before launch, so the
                    // updater starts with these credentials.
                    if (_selectedModel.Category == VendorCategory.Inavi)
                    {
                        AppendLog("[3단계 사전작업] 기존 INaviLauncherConfig.ini 파기 후 최신 계정(" + loginId + ")으로 새 INI 생성...");
                        ExternalUpdaterService.PreLaunchInaviConfig(drive.DriveLetter, loginId, loginPass, "");
                    }

                    // The Gini family is wider than the GiniMappy category and also covers company
                    // keys starting with "gini", plus "gna", "gnx" and "mappy".
                    bool giniFamily = _selectedModel.Category == VendorCategory.GiniMappy || companyKey.StartsWith("gini")
                                      || companyKey == "gna" || companyKey == "gnx" || companyKey == "mappy";
                    // A false answer from the FAT32 offer ends the attempt before the version file
                    // is prepared or the updater starts.
                    if (giniFamily && !await OfferGiniFat32Async(drive.DriveLetter, _selectedModel, reinstallCard))
                    {
                        return;
                    }
                    if (giniFamily)
                    {
                        // The last argument is true for manual picks and for pure Gini units, and
                        // false for auto-detected ones.
                        ExternalUpdaterService.PrepareGiniCardVersionFile(drive.DriveLetter, _selectedModel.MemorySize, _selectedModel.Company, AppendLog, !auto || pureGini);
                    }
                    AppendLog($"[DB 모델 분석] 모델: {_selectedModel.ModelName} | DB company 셀: '{_selectedModel.Company}' | 카테고리: {_selectedModel.Category}");
                    // Card history is written before launch, so it exists even if the updater
                    // fails to start.
                    PreWriteCardHistory(drive.DriveLetter, _selectedModel, "");
                    AppendLog($"[2단계] 선택 제조사({_selectedModel.Category}) 전용 업데이터 탐색 및 자동 구동...");

                    // The ledger deep link is the default. For OEM categories with a MemoryVer and
                    // a drive, the number read from the card can replace it, and deepFrom records
                    // which source was used.
                    string deepLink = _selectedModel.OemDeepLink ?? "";
                    string deepFrom = deepLink.Length > 0 ? "대장" : "";
                    string deepExpect = "";
                    if (IsOemCategory(_selectedModel.Category) && !string.IsNullOrWhiteSpace(_selectedModel.MemoryVer) && !string.IsNullOrEmpty(drive.DriveLetter))
                    {
                        try
                        {
                            // The root is built from the first character of the drive letter in
                            // upper case. For example, "e" gives "E:\".
                            string root = char.ToUpperInvariant(drive.DriveLetter[0]) + ":\\";
                            int mcd = OemSiteCatalog.ReadCardMcd(root, _selectedModel.MemoryVer);
                            if (mcd > 0)
                            {
                                string brand = _selectedModel.Category == VendorCategory.Kia ? "기아"
                                    : _selectedModel.Category == VendorCategory.Genesis ? "제네시스" : "현대";
                                var lookup = OemSiteCatalog.FindByMcdAsync(mcd, brand);
                                // If the catalog lookup does not finish within 4000 ms, car is
                                // null and the ledger deep link stays in use.
                                var car = await Task.WhenAny(lookup, Task.Delay(4000)) == lookup ? await lookup : null;
                                if (car != null && car.DeepLink.Length > 0)
                                {
                                    deepExpect = car.Name;
                                    if (car.DeepLink != deepLink)
                                    {
                                        AppendLog($"[2단계] 카드 번호({mcd})로 맞는 딥링크를 골랐습니다: {car.Name}" + (deepLink.Length > 0 ? " (대장 딥링크와 달라 카드 쪽을 씁니다)" : ""));
                                    }
                                    // The source label distinguishes four cases: a card link where
                                    // the ledger had none, the ledger and card agreeing, the card
                                    // overriding the ledger, and the ledger alone.
                                    deepFrom = deepLink.Length == 0 ? "카드mcd(대장엔 없음)" : car.DeepLink == deepLink ? "대장=카드mcd" : "카드mcd(대장과 다름)";
                                    deepLink = car.DeepLink;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLog("[2단계] 카드 번호로 딥링크 고르기 실패(대장 것 그대로): " + ex.Message);
                        }
                    }
                    if (deepLink.Length > 0)
                    {
                        AppendLog("[2단계] 순정 딥링크로 실행합니다 - 차종은 프로그램이 스스로 고릅니다.");
                    }
                    // The card fit and format checks run just before launch, after the registry
                    // and card preparation are done.
                    if (_selectedModel.Category == VendorCategory.GiniMappy)
                    {
                        CheckGiniCardFit(drive.DriveLetter, _selectedModel);
                    }
                    if (IsOemCategory(_selectedModel.Category))
                    {
                        CheckOemCardFormat(drive.DriveLetter, _selectedModel);
                    }

                    // The launch time is captured before the process starts, so the later
                    // background checks can compare against it.
                    DateTime launchedAtUtc = DateTime.UtcNow;
                    bool launched = _updaterService.LaunchUpdaterProcess(_selectedModel.Category, drive.DriveLetter, out string launchResult,
                        _selectedModel.CategoryName, _selectedModel.ModelName, _selectedModel.Company, loginId, loginPass, deepLink);
                    AppendLog("[업데이터 결과] " + launchResult);
                    LogInaviPrep(_selectedModel.ModelName);
                    // After a failed launch, HandleLaunchFailureAsync handles the report. The
                    // return still passes through the finally block, but the search is not
                    // cleared, because _searchResetAfterStart was not set.
                    if (!launched)
                    {
                        await HandleLaunchFailureAsync(_selectedModel.Category, _selectedModel.CategoryName, null);
                        return;
                    }

                    // Setting this flag only after a successful launch makes the finally block
                    // clear the search box and reset the board.
                    _searchResetAfterStart = true;
                    if (IsOemCategory(_selectedModel.Category))
                    {
                        // The OEM login watcher and the launch check both need the executable path
                        // the updater service actually started. When it is blank, neither runs.
                        string oemExe = _updaterService.LastLaunchTargetPath;
                        if (!string.IsNullOrWhiteSpace(oemExe))
                        {
                            string who = _loginAccount?.Id ?? "(로그인전)";
                            string what = _selectedModel.ModelName;
                            var evt = new BranchEventService();
                            _automationService.WatchOemLoginAsync(oemExe, 40, AppendLog, default,
                                (said, ok) => evt.LogAsync("oem_login", who, what, said, ok, null));
                            Task.Run(() => VerifyOemLaunchAsync(oemExe, who, what, evt, launchedAtUtc));
                        }
                    }
                    // Card learning only happens for manual picks that still have unmatched card
                    // keys. Each key is recorded against the chosen model, and the list is then
                    // cleared so the same keys are not sent again.
                    if (auto)
                    {
                        AppendLog("[카드 학습] 자동 인식으로 시작 - 배울 것 없음");
                    }
                    else if (_unmatchedCardKeys.Count == 0)
                    {
                        SkipCardLearn("못 찾았던 카드 값이 안 남아 있음");
                    }
                    else
                    {
                        var learn = new CardLearnService();
                        foreach (string key in _unmatchedCardKeys)
                        {
                            learn.RecordAsync(_loginAccount?.Id ?? "(로그인전)", key, key, _selectedModel.ModelName, BranchEventService.AppVersion ?? "");
                        }
                        AppendLog($"[카드 학습] 못 찾았던 카드({_unmatchedCardKeys.Count}개 값)와 " + $"고르신 모델 '{_selectedModel.ModelName}' 을 남겼습니다.");
                        _unmatchedCardKeys.Clear();
                    }
                    // The updater session starts after launch and card learning, for every
                    // successful launch, including the reinstall and deep-link cases below.
                    BeginUpdaterSession(_selectedModel.Category, drive.DriveLetter, _selectedModel, isOem, null, "");

                    // Reinstall cards skip all automation. The shop continues in the updater by
                    // hand, because an automated new install would delete the existing map.
                    if (reinstallCard)
                    {
                        AppendLog("[3단계] 카드에 기존 지니 지도가 있어 자동 클릭을 생략합니다. (새로 설치로 지도가 삭제되는 것 방지 - UpdateCenter 화면에서 업데이트를 진행하세요)");
                    }
                    else
                    {
                        AppendLog("[3단계] 선택 모델 DB 계정 (reg_id: " + loginId + ") 정보로 업데이터 자동 로그인 및 세션 주입 시작...");
                        // The launched model is captured here, so every later await and background
                        // task works with this model even if _selectedModel changes meanwhile.
                        var startedModel = _selectedModel;
                        _installFlowBusy = false;
                        await Task.Delay(100);

                        // A deep-link launch already picked the vehicle. Login automation is
                        // skipped, a background check confirms the landing, and the return also
                        // skips the window minimize at the end.
                        if (deepLink.Length > 0)
                        {
                            AppendLog("[3단계] 딥링크로 들어갔으므로 로그인·차종 자동화는 건너뜁니다.");
                            AppendLog("[완료] " + startedModel.ModelName + " - 프로그램이 차종까지 골라 놓았습니다.");
                            new BranchEventService().LogAsync("oem_deeplink", _loginAccount?.Id ?? "(로그인전)", startedModel.ModelName, "딥링크로 실행 · " + startedModel.CategoryName + " · 출처 " + deepFrom, true, null);
                            string oemExeForCheck = _updaterService.LastLaunchTargetPath;
                            string who2 = _loginAccount?.Id ?? "(로그인전)";
                            Task.Run(() => CheckDeepLinkLandingAsync(oemExeForCheck, who2, startedModel, deepExpect, launchedAtUtc));
                            return;
                        }

                        if (startedModel.Category == VendorCategory.GiniMappy)
                        {
                            string gAcc = (startedModel.RegId ?? "").Trim();
                            string gModel = startedModel.ModelName;
                            // Each Gini launch takes a new sequence number, which is passed to its
                            // notice watcher.
                            int mySeq = Interlocked.Increment(ref _giniNoticeWatchSeq);
                            Task.Run(() => WatchGiniNoticeAsync(gAcc, gModel, mySeq));
                        }
                        // Vendor automation runs on the thread pool. Its result only changes which
                        // completion message is logged.
                        bool automated = await Task.Run(() => RunVendorAutomationAsync(startedModel, loginId, loginPass));

                        // Interlocked.Exchange sets the flag to 1 and returns the old value, so
                        // the no-product watcher starts only if the flag was still 0.
                        if (startedModel.Category == VendorCategory.FineDrive && Interlocked.Exchange(ref _fineNoProductWatch, 1) == 0)
                        {
                            string fineWho = _loginAccount?.Id ?? "(로그인전)";
                            string fineAcc = (startedModel.RegId ?? "").Trim();
                            string fineModel = startedModel.ModelName;
                            Task.Run(() => WatchFineNoProductAsync(fineWho, fineAcc, fineModel));
                        }
                        // After two wrong-password prompts, FineDrive is restarted once. The retry
                        // runs with a strike limit of 1, and the finally block restores the limit
                        // to 2 even if the retry throws.
                        if (startedModel.Category == VendorCategory.FineDrive && _automationService.FineGaveUp)
                        {
                            AppendLog("[파인] '아이디 또는 패스워드가 잘못되었습니다' 2번 - 파인 프로그램을 다시 켜고 한 번 더 해 봅니다.");
                            try
                            {
                                _updaterService.KillUpdater(VendorCategory.FineDrive);
                            }
                            catch
                            {
                            }
                            // The 1.5 second wait gives the killed FineDrive process time to close
                            // before the same updater is launched again without a deep link.
                            await Task.Delay(1500);
                            bool relaunched = _updaterService.LaunchUpdaterProcess(startedModel.Category, drive.DriveLetter, out string relaunchResult,
                                startedModel.CategoryName, startedModel.ModelName, startedModel.Company, loginId, loginPass, "");
                            AppendLog("[파인] 다시 켜기: " + relaunchResult);
                            if (relaunched)
                            {
                                MonitorUpdaterExitAndRestoreAsync(VendorCategory.FineDrive, null);
                                _automationService.FineStrikeLimit = 1;
                                try
                                {
                                    automated = await Task.Run(() => RunVendorAutomationAsync(startedModel, loginId, loginPass));
                                }
                                finally
                                {
                                    _automationService.FineStrikeLimit = 2;
                                }
                            }
                            // The retry counts as failed if the relaunch did not start or the last
                            // verdict is still Failed. A relaunch failure skips the second
                            // automation run entirely.
                            bool stillFailed = !relaunched || _automationService.LastLoginVerdict == WindowAutomationService.VendorLoginVerdict.Failed;
                            try
                            {
                                new BranchEventService().LogAsync("vendor_login", _loginAccount?.Id ?? "(로그인전)", "파인드라이브|" + (startedModel.RegId ?? "").Trim(),
                                    startedModel.ModelName + " · 틀림창 2번 → 파인 다시 켜고 " + (stillFailed ? "★그래도 실패" : "성공"), !stillFailed, null);
                            }
                            catch
                            {
                            }
                            if (stillFailed)
                            {
                                AppendLog("[파인] 파인을 다시 켜도 로그인이 안 됩니다 - 본사에 알렸습니다.");
                                // When the main window is minimized the notice gets no owner, so
                                // it is not hidden behind the minimized form.
                                Forms.UiStyle.ShowNotice(WindowState == FormWindowState.Minimized ? null : this, "⚠️", "파인 로그인이 안 됩니다",
                                    "파인 프로그램이 아이디·비밀번호를 계속 받아 주지 않습니다.\n여러 번 다시 넣고 프로그램도 다시 켜 봤지만 안 됐습니다.\n\n본사에 자동으로 알렸습니다. 잠시 뒤 다시 해 보시거나\n전화 주세요. (" + Forms.ContactInfo.Tel + ")",
                                    Color.FromArgb(235, 150, 30), null, null, null, null, true);
                                try
                                {
                                    _updaterService.KillUpdater(VendorCategory.FineDrive);
                                }
                                catch
                                {
                                }
                            }
                        }

                        // The web login fallback only runs when automation reported that Inavi
                        // needs it. The missing-window case is also reported as a branch event
                        // first.
                        if (startedModel.Category == VendorCategory.Inavi && _automationService.InaviWebLoginNeeded)
                        {
                            if (_automationService.InaviWebLoginWithoutWindow)
                            {
                                AppendLog("[아이나비] 업데이터 창이 안 보입니다 - 매니저가 이미 로그인 화면에 멈춰 있는 것으로 보입니다. 맵토리 로그인 창으로 대신합니다.");
                                try
                                {
                                    new BranchEventService().LogAsync("vendor_browser", BranchEventService.BranchId ?? "(로그인전)", "아이나비|창없음", "업데이터 창 못 찾음 - 우리 로그인 창으로 감 · " + startedModel.ModelName, true, null);
                                }
                                catch
                                {
                                }
                            }
                            await ShowInaviWebLoginAsync(loginId, loginPass, startedModel, "");
                        }

                        CloseGiniBusyToast();
                        if (automated)
                        {
                            AppendLog($"[완료] {startedModel.ModelName} ({startedModel.CategoryName}) 업데이터 계정 연동 및 자동화가 완료되었습니다!");
                        }
                        else
                        {
                            AppendLog("[완료] " + startedModel.CategoryName + " 업데이터가 정상 구동되었습니다.");
                        }

                        // A verdict is reported only when it is known and the model has a real
                        // account (longer than one character and not "0"). For the note, Inavi's
                        // message comes first, FineDrive retries replace it, and a Gini
                        // wrong-password prompt replaces both.
                        var verdict = _automationService.LastLoginVerdict;
                        string account = (startedModel.RegId ?? "").Trim();
                        if (verdict != WindowAutomationService.VendorLoginVerdict.Unknown && account.Length > 1 && account != "0")
                        {
                            bool loggedIn = verdict == WindowAutomationService.VendorLoginVerdict.Success;
                            string vendorName = VendorAccountName(startedModel.Category);
                            AppendLog(loggedIn
                                ? $"[계정 확인] {vendorName} 계정 '{account}' 로 로그인됐습니다."
                                : $"[계정 확인] {vendorName} 계정 '{account}' 로 로그인되지 않았습니다.");
                            string said = !loggedIn && startedModel.Category == VendorCategory.Inavi ? _automationService.InaviLoginSaid : "";
                            int fineRetries = startedModel.Category == VendorCategory.FineDrive ? _automationService.FineWrongPwRetries : 0;
                            if (fineRetries > 0)
                            {
                                said = $"틀림창 뒤 재입력 {fineRetries}번";
                            }
                            if (!loggedIn && startedModel.Category == VendorCategory.GiniMappy && _automationService.GiniWrongPwSeen)
                            {
                                said = "아이디 또는 비밀번호가 정확하지 않습니다(지니 틀림창)";
                                AppendLog("[지니] 계정 '" + account + "' 에 '아이디 또는 비밀번호가 정확하지 않습니다' 창이 떴습니다 - 본사에 기록했습니다.");
                            }
                            new BranchEventService().LogAsync("vendor_login", _loginAccount?.Id ?? "(로그인전)", vendorName + "|" + account,
                                said.Length > 0
                                    ? startedModel.ModelName + " · 안내창: " + said
                                    : !loggedIn && startedModel.Category == VendorCategory.Inavi
                                        ? startedModel.ModelName + " · 안내창 없음(응답 늦음)"
                                        : startedModel.ModelName,
                                loggedIn, null);
                        }

                        // A Gini wrong-password prompt shows a notice and closes the Gini updater,
                        // so the shop does not keep trying the rejected account.
                        if (startedModel.Category == VendorCategory.GiniMappy && _automationService.GiniWrongPwSeen)
                        {
                            Forms.UiStyle.ShowNotice(WindowState == FormWindowState.Minimized ? null : this, "⚠️", "지니 계정에 문제가 생겼습니다",
                                "지니 쪽에서 이 모델의 계정을 받아 주지 않습니다\n(이 모델은 정지된 모델이거나 기타 다른 문제가 있습니다).\n\n본사에 자동으로 알렸습니다. 계정을 고친 뒤 다시 해 주시면 됩니다.\n급하시면 전화 주세요. (" + Forms.ContactInfo.Tel + ")",
                                Color.FromArgb(235, 150, 30), null, null, null, null, true);
                            try
                            {
                                _updaterService.KillUpdater(VendorCategory.GiniMappy);
                            }
                            catch
                            {
                            }
                        }

                        // This record is written only for the model Id "product_2012_3d" when it
                        // has a MemoryVer and the Inavi login failed.
                        if (startedModel.Category == VendorCategory.Inavi && _automationService.InaviLoginFailed
                            && startedModel.Id == "product_2012_3d" && !string.IsNullOrWhiteSpace(startedModel.MemoryVer))
                        {
                            AppendLog($"[아이나비] 3D 등록 계정으로 로그인되지 않았습니다 " + $"({startedModel.MemoryVer} / {startedModel.RegId}).");
                            new BranchEventService().LogAsync("inavi3d_reg", _loginAccount?.Id ?? "(로그인전)", startedModel.MemoryVer, "등록된 계정으로 로그인 실패 (" + startedModel.RegId + ")", false, null);
                        }

                        if (startedModel.Category == VendorCategory.Inavi && !string.IsNullOrEmpty(_automationService.InaviDeviceOutcome))
                        {
                            var deviceLog = new BranchEventService();
                            string deviceWho = _loginAccount?.Id ?? "(로그인전)";
                            string deviceModel = startedModel.ModelName;
                            string outcome = _automationService.InaviDeviceOutcome;
                            // The popup note is empty when no registration popup was seen. A popup
                            // seen but never closed gives the note that the shop chose.
                            string popupNote = _automationService.InaviRegPopupSeen <= 0
                                ? ""
                                : " · 제품등록 안내창 뜸" + (_automationService.InaviRegPopupClosed > 0
                                    ? "(닫아 줌 " + _automationService.InaviRegPopupClosed.ToString() + "회)"
                                    : "(안 닫음 - 매장이 고름)");
                            // InaviCoverNoticeCleared is a static counter, so the reported number
                            // is cumulative and not limited to this launch.
                            string coverNote = WindowAutomationService.InaviCoverNoticeCleared > 0
                                ? " · 가린 안내창 치움(누적 " + WindowAutomationService.InaviCoverNoticeCleared.ToString() + ")"
                                : "";
                            deviceLog.LogAsync("inavi_device", deviceWho, deviceModel,
                                outcome + popupNote + coverNote + await Inavi3dLedgerCountTailAsync(startedModel),
                                _automationService.InaviDeviceOk, null);
                        }

                        if (startedModel.Category == VendorCategory.Inavi && _automationService.InaviDeviceNotRegistered)
                        {
                            bool serialOnly = WindowAutomationService.IsSerialOnlyInavi3d(startedModel.ModelGubun, startedModel.ModelName);
                            string key3d = Inavi3dKeyFor(startedModel);
                            // Registration is offered only for serial-only 3D units that have a
                            // key and a logged-in account; all other cases get the info card
                            // below.
                            if (serialOnly && key3d.Length > 0 && _loginAccount != null)
                            {
                                AppendLog("[3D] 이 계정에 이 기기가 없습니다 - 등록 창을 내밉니다.");
                                await OfferInavi3dRegistrationAsync(startedModel.ModelName ?? "아이나비3D", startedModel.MemorySize ?? "", key3d, false, "", "", true);
                                // Ledger rows are moved only when automation read the whole device
                                // list and the ledger's RegId matches the model's account,
                                // ignoring case.
                                if (_automationService.InaviDeviceListComplete && !string.IsNullOrWhiteSpace(startedModel.RegId))
                                {
                                    try
                                    {
                                        // A key is normalized so its base has no ".ver" ending.
                                        // For example, "ABC.ver" and "ABC" both give base "ABC"
                                        // and the file "ABC.ver".
                                        string baseKey = key3d.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)
                                            ? key3d.Substring(0, key3d.Length - 4)
                                            : key3d;
                                        string verFile = baseKey + ".ver";
                                        var ledgerModel = await _dbService.FindInavi3dModelAsync(baseKey, null);
                                        if (ledgerModel != null && string.Equals((ledgerModel.RegId ?? "").Trim(), startedModel.RegId.Trim(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The branch name is used as the operator, with the
                                            // account Id when it is null.
                                            int moved = await _dbService.DeleteInavi3dDeviceAsync(verFile, _loginAccount.BranchName ?? _loginAccount.Id, AppendLog, false,
                                                "로그인 계정(" + startedModel.RegId.Trim() + ")에 기기 없음 - 목록 끝까지 봄 · " + _loginAccount.Id);
                                            if (moved > 0)
                                            {
                                                AppendLog("[3D] 이 기기는 대장의 계정(" + startedModel.RegId.Trim() + ")에 없어 대장 줄을 보관함으로 옮겼습니다.");
                                            }
                                            new BranchEventService().LogAsync("inavi3d_reg", _loginAccount.Id, key3d,
                                                $"계정에 기기 없음 → 대장 줄 보관함으로 {moved}줄 · 계정 {startedModel.RegId.Trim()}", moved > 0, null);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        AppendLog("[3D] 대장 줄 보관함 옮기기 실패: " + ex.Message);
                                    }
                                }
                            }
                            else
                            {
                                Forms.SettingsForm.ShowInfoCard(this, "⚠  아이나비에 기기 등록이 필요합니다",
                                    "이 아이나비 계정에 이 기기가 등록되어 있지 않습니다.\n아이나비 홈페이지(www.inavi.com) 마이페이지에서 제품 등록을 먼저 해주세요.\n등록 후 다시 시도하시면 진행됩니다.\n문의: " + Forms.ContactInfo.Who + " 고객센터 " + Forms.ContactInfo.Tel,
                                    Forms.UiStyle.Warning);
                            }
                        }
                    }

                    // The form minimizes itself only when _windowPushed is set, and only if it is
                    // not already minimized.
                    if (_windowPushed && WindowState != FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Minimized;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the launch steps is only logged. The outer finally still
                    // re-enables the button and applies the search reset.
                    AppendLog("[오류 발생] " + ex.Message);
                }
            }
            finally
            {
                btnStartUpdate.Enabled = true;
                // The flag is cleared before the controls are touched. Failures while resetting
                // the UI are swallowed, so they cannot escape the finally block.
                if (_searchResetAfterStart)
                {
                    _searchResetAfterStart = false;
                    try
                    {
                        txtSearchModel.Text = "";
                        if (cmbSearchGubun.Items.Count > 0)
                        {
                            // Index 0 is set only when the list has items, because setting an
                            // index on an empty list would throw.
                            cmbSearchGubun.SelectedIndex = 0;
                        }
                        ResetIdleBoard();
                    }
                    catch
                    {
                    }
                }
            }

            // This helper covers the same four categories as isOem. It is static, so it cannot
            // read any form state.
            static bool IsOemCategory(VendorCategory category) =>
                category == VendorCategory.Hyundai || category == VendorCategory.Kia
                || category == VendorCategory.Genesis || category == VendorCategory.Oem;

            // The reason is logged in the same card-learning format as the other card-learning
            // messages.
            void SkipCardLearn(string why) => AppendLog("[카드 학습] " + why + " - 배울 것 없음");
        }
    }
}
