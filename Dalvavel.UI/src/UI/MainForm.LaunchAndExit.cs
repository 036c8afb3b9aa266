using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    private async System.Threading.Tasks.Task HandleTmapAutoAsync(Dalvavel.Core.Models.NaviModelItem m,
        Dalvavel.Core.Models.DriveInfoModel? targetDrive, string url)
    {
        var tlog = new Dalvavel.Core.Services.BranchEventService();

        // 이번 시도의 진행을 매장 기록에 남긴다
        void LogStep(string detail, bool ok) =>
            tlog.LogAsync("tmap_auto", _loginAccount?.Id ?? "(로그인전)", m.ModelName, detail, ok, null);

        LogStep("", true);
        if (string.IsNullOrEmpty(url))
        {
            if (!Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "USB 에 지도를 넣는 방식입니다",
                    Dalvavel.UI.Forms.UiStyle.Accent,
                    m.ModelName +
                    "\n\n이 차는 업데이트 프로그램으로 하지 않고, 지도 파일을 USB 에 넣어 차에 꽂습니다.\n\n" +
                    "  ① 아래 [받는 곳 열기] 에서 내 차 화면에 맞는 지도를 받습니다\n" +
                    "  ② 압축을 풀면 나오는 폴더를 USB 맨 위(루트)에 통째로 넣습니다\n" +
                    "  ③ USB 를 차 USB 단자에 꽂고 시동을 걸면 차가 알아서 설치합니다\n\n" +
                    "USB 는 FAT32 로 포맷하고 16GB 이상을 쓰세요(지도가 4~6GB 입니다).",
                    "받는 곳 열기", Dalvavel.UI.Forms.UiStyle.Accent, "취  소"))
            {
                LogStep("", false);
                return;
            }
            LogStep("", true);
            ShowLegacyTmapPage(m, "https://www.tmapmobility.com/support/auto/renault/s-link/update");
            return;
        }

        if (targetDrive == null)
        {
            // 넣을 USB 가 없으면 예전대로 제조사 페이지를 그대로 보여 준다
            AppendLog("[T맵 오토] 중단 - 넣을 메모리(USB)가 없습니다.");
            if (Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "메모리(USB)를 먼저 꽂아 주세요",
                    Dalvavel.UI.Forms.UiStyle.Warning,
                    m.ModelName +
                    "\n\n이 차는 지도를 USB 에 넣어 차에 꽂는 방식입니다.\n" +
                    "맵토리가 대신 받아 넣어 드리려면 **넣을 USB 가 먼저 꽂혀 있어야** 합니다.\n" +
                    "USB 를 꽂고 위 [Target SD 카드] 에서 고른 뒤 다시 눌러 주세요.\n" +
                    "지도가 4~10GB 라 16GB 이상(FAT32)을 권합니다.\n\n" +
                    "지금 USB 가 없으시면, 예전처럼 제조사 페이지에서 직접 받아 두셔도 됩니다.",
                    "예전 페이지 열기", Dalvavel.UI.Forms.UiStyle.Accent, "닫  기"))
            {
                LogStep("", true);
                ShowLegacyTmapPage(m, url);
            }
            else
            {
                LogStep("", false);
            }

            return;
        }

        // 파일 목록을 읽어 둔다 - 페이지에는 시리즈 파일이 여러 개 있다
        var files = new System.Collections.Generic.List<Dalvavel.Core.Services.TmapAutoInstallService.MapFile>();
        Dalvavel.Core.Services.TmapAutoInstallService.MapFile chosen;
        if (Dalvavel.Core.Services.TmapAutoInstallService.IsPageUrl(url))
        {
            var probe = new Dalvavel.Core.Services.TmapAutoInstallService();
            AppendLog("[T맵 오토] 받을 수 있는 파일을 알아보는 중...");
            files = await probe.ListFilesAsync(url);
            var all = files.Count;
            files = Dalvavel.Core.Services.TmapAutoInstallService.OnlyFor(files, m.ModelName);
            if (files.Count != all)
            {
                AppendLog($"[T맵 오토] 이 모델 것만 남겼습니다 - {all}개 중 {files.Count}개.");
            }

            if (files.Count == 0)
            {
                // 못 읽어도 막지는 않는다 - 받는 곳을 보여 주고, 못 읽은 사유를 남겨 둔다
                AppendLog("[T맵 오토] 페이지에서 파일을 찾지 못했습니다 - 받는 곳만 열어 줍니다.");
                if (Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "받는 곳을 엽니다", Dalvavel.UI.Forms.UiStyle.Warning,
                        m.ModelName +
                        "\n\n지금은 파일 목록을 읽지 못했습니다.\n받는 곳을 열어 드릴 테니 내 차에 맞는 파일을 받아\n압축을 풀어 나온 폴더를 메모리 맨 위에 넣어 주세요.",
                        "받는 곳 열기", Dalvavel.UI.Forms.UiStyle.Accent, "취  소"))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                }

                new Dalvavel.Core.Services.BranchEventService().LogAsync("tmap_auto", _loginAccount?.Id ?? "(로그인전)",
                    m.ModelName, "파일 목록을 읽지 못함", false, null);
                return;
            }

            var picked = Dalvavel.UI.Forms.UiStyle.ShowPickList(this, "🗺", "어느 것을 넣을까요?",
                m.ModelName +
                "\n\n이 차 계열에서 받을 수 있는 것들입니다. 내 차에 맞는 것을 고르세요.\n" +
                "한 페이지에 여러 차종 파일이 함께 있으니, 이름의 차종을 보고 고르세요.\n" +
                "같은 차라도 화면 크기별로 파일이 다릅니다 - 이름의 숫자(7 · 9.3inch 등)를 보세요.\n" +
                "괄호 안이 나온 날짜입니다 - 새 것이 위에 있습니다.\n" +
                "잘 안 되면 왼쪽 [예전 방식으로] 로 지금까지 하던 대로 하시면 됩니다.",
                files.Select(f => f.Title).ToList(), "이걸로 받기", "예전 방식으로",
                () =>
                {
                    tlog.LogAsync("tmap_auto_change", _loginAccount?.Id ?? "",
                        m.ModelName + " · 예전 방식으로 전환", null);
                    ShowLegacyTmapPage(m, url);
                });

            if (string.IsNullOrEmpty(picked))
            {
                LogStep($"목록 {files.Count}개 - 매장이 안 고르고 닫음", false);
                return;
            }

            chosen = files.First(f => f.Title == picked);
            AppendLog($"[T맵 오토] 고른 것: {chosen.Title}");
            LogStep($"목록 {files.Count}개에서 고름: {chosen.Title}", true);
        }
        else
        {
            // 파일 주소를 바로 받은 경우 - 파일 이름에서 버전을 읽는다
            string fileName = url.Split('/')[^1];
            if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName[..^4];
            }
            chosen = new Dalvavel.Core.Services.TmapAutoInstallService.MapFile(
                "지도", fileName, url, Dalvavel.Core.Services.TmapAutoInstallService.VersionFromName(fileName), "");
        }

        // ── 파일을 받아 넣는다 ──
        bool installed;
        while (true)
        {
            installed = await RunTmapAutoInstallAsync(chosen);

            // 받은 것을 뺀다. 남은 것이 있으면 차례로 이어 받자고 묻는다(확인창 하나에서 정리)
            files.RemoveAll(f => f.Url == chosen.Url);
            if (!installed || files.Count == 0)
            {
                return;
            }

            var nowProduct = chosen.Product;
            // 고르는 순서: ① 같은 제품 → ② 펌웨어 → ③ 앱 → ④ 지도.
            var leftover = files
                .OrderByDescending(f => nowProduct.Length > 0 && string.Equals(f.Product, nowProduct, StringComparison.Ordinal))
                .ThenBy(f => f.Kind == "펌웨어" ? 0 : f.Kind == "앱" ? 1 : 2)
                .ToList();
            // 지금 받은 것과 같은 제품의 몫이 남아 있는지 — 있으면 본문에서 이어 넣으라고 풀어 쓴다
            var sameLeft = nowProduct.Length == 0 ? 0 : leftover.Count(f => string.Equals(f.Product, nowProduct, StringComparison.Ordinal));

            var next = Dalvavel.UI.Forms.UiStyle.ShowPickList(this, "📦", "같은 제품에 함께 올라온 파일입니다",
                m.ModelName +
                "\n\n" + (sameLeft > 0
                    ? $"제조사 페이지는 '{nowProduct}' 에 파일 {sameLeft + 1}개를 함께 올려 둡니다.\n"
                      + "그 중 방금 하나를 넣었고, 남은 것이 위에 있습니다 - 차례로 넣으시면 됩니다.\n"
                    : "방금 넣은 것 말고 이런 파일도 함께 올라와 있습니다.\n")
                + "차종에 따라 펌웨어나 프로그램을 같이 넣어야 하는 경우가 있습니다.\n"
                + "필요한 것이 있으면 고르세요. 없으면 그냥 닫으시면 됩니다.",
                leftover.Select(f => f.Title).ToList(), "이걸로 받기", "예전 방식으로",
                () =>
                {
                    tlog.LogAsync("tmap_auto_change", _loginAccount?.Id ?? "",
                        m.ModelName + " · 예전 방식으로 전환", null);
                    ShowLegacyTmapPage(m, "https://www.tmapmobility.com/support/auto/renault/s-link/update");
                });

            if (string.IsNullOrEmpty(next))
            {
                LogStep($"남은 {files.Count}개 - 더 안 받고 끝냄", true);
                return;
            }

            chosen = files.First(f => f.Title == next);
            AppendLog("[T맵 오토] 이어서: " + chosen.Title);
        }
    }

    /// <summary>분류키를 대리점 이름(envconfig.Vendors 의 Name)으로.</summary>
    private static string VendorAccountName(Dalvavel.Core.Models.VendorCategory c) => c switch
    {
        Dalvavel.Core.Models.VendorCategory.GiniMappy => "지니",
        Dalvavel.Core.Models.VendorCategory.Inavi => "아이나비",
        Dalvavel.Core.Models.VendorCategory.Atlan => "아틀란",
        Dalvavel.Core.Models.VendorCategory.FineDrive => "파인드라이브",
        _ => c.ToString()
    };

    private async void btnStartUpdate_Click(object sender, EventArgs e)
    {
        if (IsAgencyAdminAccount)
        {
            // 대리점 관리 전용 계정은 지도 업그레이드를 차단한다.
            Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "🏬", "대리점 관리 계정",
                "이 계정은 대리점 관리 전용입니다.\n지도 업그레이드는 매장 계정으로 진행하세요.", Dalvavel.UI.Forms.UiStyle.Warning);
            return;
        }

        // 설치 파일 받아 설치하기(예전 것)가 업데이트 시작이 쓰는 공용 자원을 집어가고 있으면 겹쳐 돌리지 않는다
        if (_installFlowBusy)
        {
            AppendLog("[업데이트 시작] 앞선 설치 준비가 아직 끝나지 않았습니다 - 잠시 뒤 다시 눌러 주세요.");
            Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⏳", "잠시만요",
                "앞서 누른 설치를 준비하는 중입니다." + Environment.NewLine + "곧 끝나니 잠시 뒤 다시 눌러 주세요.",
                Dalvavel.UI.Forms.UiStyle.Warning);
            return;
        }

        // 업데이터가 진행 중이면 모델이 같을 때만 막는다. 업데이터가 버려졌거나 표식이 죽었으면 진행 중으로 믿지 않는다.
        if (_updaterRunning && !UpdaterLooksAbandoned && !UpdaterLockIsDead && _selectedModel != null &&
            string.Equals(_runningFlowModel, _selectedModel.ModelName, StringComparison.Ordinal))
        {
            // 같은 모델이 이미 돌고 있으면 새로 시작하지 않는다 - 한 번 더 눌러도 아무 일이 없게 한다
            if ((DateTime.Now - _runningFlowAt).TotalSeconds < 40)
            {
                AppendLog($"[업데이트 시작] 같은 모델({_selectedModel.ModelName})이 이미 진행 중이라 새로 시작하지 않습니다.");
                Dalvavel.UI.Forms.UiStyle.ShowNotice(this, "⏳", "이미 진행 중입니다",
                    "같은 모델의 업데이트가 이미 돌고 있습니다." + Environment.NewLine + "제조사 창에서 이어서 진행해 주세요." +
                    Environment.NewLine + Environment.NewLine + "두 번 시작하면 두 작업이 서로 창을 눌러 엉킵니다.",
                    Dalvavel.UI.Forms.UiStyle.Warning);
                return;
            }
        }

        // 여기까지 왔다는 것은 새로 시작하는 것이다 - 돌리는 모델과 시각을 적어 둔다.
        if (_selectedModel != null)
        {
            _runningFlowModel = _selectedModel.ModelName;
            _runningFlowAt = DateTime.Now;
        }

        // 기다리는 동안 다시 누른 시작도 막히도록 바쁨 표시는 기다리기 전에 건다.
        _installFlowBusy = true;
        // 방금 업데이터를 끝냈다면 그 정리가 끝나도록, 업데이터 종료 후 2.5초까지는 기다린 뒤 시작한다.
        try
        {
            var sinceExit = (DateTime.Now - _updaterExitedAt).TotalMilliseconds;
            if (sinceExit < 2500)
            {
                var waitMs = (int)(2500 - sinceExit);
                AppendLog($"[업데이트 시작] 앞 업데이터 정리가 끝나길 {waitMs}ms 기다립니다(창이 앞으로 나오게).");
                await System.Threading.Tasks.Task.Delay(waitMs);
            }
        }
        catch
        {
        }

        _jobSeq++;
        // 시작하는 동안 버튼을 잠근다.
        var busyUi = BeginStartButtonBusy();
        try
        {
            await StartUpdateFlowAsync();
        }
        finally
        {
            _installFlowBusy = false;
            EndStartButtonBusy(busyUi);
        }

        // "파기→설치"로 시작해(설치파일 없음) 설치 완료 시 본 흐름을 이어서 시작한다(1회만)
        if (_resumeUpdateAfterInstall)
        {
            _resumeUpdateAfterInstall = false;
            btnStartUpdate.PerformClick();
        }
    }

    // ------------------------------------------------------------------
    // 포맷 버튼
    // ------------------------------------------------------------------
    private void btnFormatDrive_Click(object? sender, EventArgs e)
    {
        OpenFormatWindow();
    }

    // 포맷 전용 화면 - 닫히면 드라이브 목록을 새로 읽는다.
    private void OpenFormatWindow(string? preselectLetter = null, bool preferExfat = false)
    {
        using var dlg = new Dalvavel.UI.Forms.FormatDriveForm(_driveService, AppendLog, preselectLetter, preferExfat);
        dlg.ShowDialog(this);
        RefreshDrives();
        ForgetRunningFlow();
    }

    /// <summary>
    /// 업데이터 실행 실패 처리. 실행 파일이 없거나 깨져서 실패한 경우
    /// 설치 파일을 내려받아 설치할지 물어본다.
    /// 그 외의 실패는 실행 경로를 포함한 오류를 알려 실제 원인을 확인할 수 있게 한다.
    /// </summary>
    private async System.Threading.Tasks.Task HandleLaunchFailureAsync(
        Dalvavel.Core.Models.VendorCategory category, string vendorName, Func<System.Threading.Tasks.Task>? retry = null)
    {
        var target = _updaterService.LastLaunchTargetPath;
        if (target.Length == 0)
        {
            // 실행 경로조차 구하지 못한(등록표에 없는) 경우이므로 직접 설치로 진행
            await OfferInstallMissingUpdaterAsync(category, vendorName, retry, null);
            return;
        }

        // 실행 파일이 없거나 깨져서 못 뜬 경우에만 설치를 안내한다.
        var win32 = _updaterService.LastLaunchWin32Error;
        // 권한 창에서 취소(1223)는 따로 안내한다
        var cancelled = win32 == 1223;
        var missing = win32 == 2 || win32 == 3;   // 파일 없음 / 경로 없음
        try
        {
            if (!System.IO.File.Exists(target)) missing = true;   // 파일이 실제로 없으면 없음으로 본다
        }
        catch
        {
        }
        var binaryBroken = win32 == 193 || win32 == 216;   // 실행 파일 형식이 맞지 않음 / 잘못된 버전
        if (missing || binaryBroken)
        {
            AppendLog($"[업데이터 실행] {vendorName} 실행 파일이 {(missing ? "없습니다(지워짐)" : "깨졌습니다")} - 설치본으로 다시 깝니다: {target} (오류 {win32})");
            new Dalvavel.Core.Services.BranchEventService().LogAsync(
                "updater_missing", _loginAccount?.Id ?? "(로그인전)", vendorName,
                (missing ? "실행 파일 없음(지워짐)" : "실행 파일 깨짐") + $" - 설치 안내 · 오류 {win32}", false, null);
            await OfferInstallMissingUpdaterAsync(category, vendorName, retry, null);
            return;
        }

        // 설치는 돼 있는데 실행이 막혔다(백신·권한) - 설치본을 다시 까는 것은 답이 아니다
        var blocked = win32 == 225;
        AppendLog($"[업데이터 실행] {vendorName} 은(는) 설치돼 있습니다 - 실행이 막혔습니다: {target} (오류 {win32})");
        new Dalvavel.Core.Services.BranchEventService().LogAsync(
            "updater_missing", _loginAccount?.Id ?? "(로그인전)", vendorName,
            (cancelled ? "권한 창 취소" : blocked ? "백신이 실행을 막음" : "실행 실패") + $" - 설치는 돼 있음 · 오류 {win32}", false, null);
        Dalvavel.UI.Forms.SettingsForm.ShowInfoCard(this,
            cancelled ? "⚠  권한 창에서 취소되었습니다" : "⚠  실행하지 못했습니다",
            cancelled
                ? vendorName + " 프로그램은 PC에 설치되어 있습니다.\n" +
                  "실행할 때 뜨는 [사용자 계정 컨트롤] 창에서 [예]를 눌러 주세요.\n\n" +
                  "다시 [업데이트 시작]을 누르시면 됩니다."
                : blocked
                    ? vendorName + " 프로그램을 백신이 막았습니다.\n" + target +
                      "\n\n백신 프로그램에서 이 파일을 허용(예외)하거나 격리함에서 복원한 뒤 다시 시도해 주세요."
                    : vendorName + " 프로그램은 PC에 설치되어 있는데 실행하지 못했습니다.\n" + target +
                      "\n\n떠 있는 업데이터 창이 있으면 닫고 다시 시도해 주세요.",
            Dalvavel.UI.Forms.UiStyle.Warning);
    }

    /// <summary>업데이터 미설치 안내(CustomCard). 설치 가능 여부에 따라 버튼을 달리한다.</summary>
    private bool ShowUpdaterMissingCard(string vendorName, bool canInstall)
    {
        if (!canInstall)
        {
            Dalvavel.UI.Forms.SettingsForm.ShowInfoCard(this, "⚠  업데이터 미설치",
                vendorName + " 업데이터 프로그램이 PC에 설치되어 있지 않습니다.\n" +
                "환경설정의 [미설치파일모두설치]에서 설치 후 다시 시도하세요.",
                Dalvavel.UI.Forms.UiStyle.Warning);
            return false;
        }
        return Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "⚠  업데이터 미설치", Dalvavel.UI.Forms.UiStyle.Warning,
            vendorName + " 업데이터 프로그램이 PC에 설치되어 있지 않습니다.\n" +
            "지금 설치 파일을 내려받아 설치하시겠습니까?", "📥  다운로드 및 설치", Dalvavel.UI.Forms.UiStyle.Accent, "취  소");
    }

    // ------------------------------------------------------------------
    // 앱 아이콘 설정
    // ------------------------------------------------------------------

    /// <summary>
    /// 앱 아이콘을 설정한다. 내장 리소스의 아이콘을 우선 쓰고,
    /// 없으면 실행 파일에 연결된 아이콘을 쓴다. 그 뒤 화면 로고를 그린다.
    /// </summary>
    private void ApplyAppIcon()
    {
        try
        {
            Icon? icon = null;

            // 1) 내장 리소스
            try
            {
                using var icoStream = typeof(MainForm).Assembly.GetManifestResourceStream("Dalvavel.UI.Resources.dalvavel.ico");
                if (icoStream != null)
                    icon = new Icon(icoStream);
            }
            catch { }

            // 2) 실행 파일 연결 아이콘
            if (icon == null)
            {
                icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }

            if (icon == null) return;

            Icon = icon;
            BuildBrandMark();
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// 맵토리 창을 최소화해, [국가지도 및 펌웨어 업그레이드]를 누르기 전까지는 고객 눈에 띄지 않게 한다.
    /// 창이 이미 최소화돼 있으면 창 상태는 건드리지 않는다.
    /// </summary>
    private void PushWindowToBackBottomLeft()
    {
        try
        {
            if (WindowState != FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Minimized;
            }
            _windowPushed = true;
            _pushGeneration++;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 처리가 끝나거나 대화상자에서 취소하면 맵토리 창을 다시 앞으로 가져온다.
    /// 맵토리를 처음 띄웠을 때처럼 창 크기를 따로 바꾸지는 않고, 최소화만 풀어 앞에 나오게 한다.
    /// _windowPushed가 이미 꺼져 있으면(처리 중, 끝남 표시가 먼저 된 경우) 건드리지 않는다.
    /// <paramref name="generation"/>이 있으면 [취소] 예약과 그 세대가 같을 때만 되돌린다 - 예약 사이에 곧바로 다시 누르면 세대가 올라가 예약이 무시된다.
    /// </summary>
    private void RestoreWindowFront(int? generation = null)
    {
        try
        {
            if (!_windowPushed) return;
            if (generation.HasValue && generation.Value != _pushGeneration) return;
            // 아이나비 구매 이력 안내가 떠 있는 동안에는 창을 앞으로 끌어올리지 않는다(안내를 덮지 않게).
            if (_inaviPaidNoticeUp) return;
            _windowPushed = false;
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
            BringToFront();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>아이나비 매니저가 멈추면(서버 점검·장애 추정) 닫고 안내를 띄운다.</summary>
    private async void ShowInaviStalledNotice(string why)
    {
        try
        {
            int killed = 0;
            try { killed = await System.Threading.Tasks.Task.Run(() => _updaterService.KillUpdater(VendorCategory.Inavi)); } catch { }
            AppendLog($"[아이나비] 매니저가 멈춰({why}) 닫았습니다({killed}개) - 아이나비 서버 점검·장애로 보입니다.");
            RestoreWindowFront();
            Dalvavel.UI.Forms.UiStyle.ShowNotice(WindowState == FormWindowState.Minimized ? (System.Windows.Forms.IWin32Window?)null : this, "⚠️", "아이나비 서버가 응답하지 않습니다",
                "아이나비 서버가 점검 중이거나 장애가 있어\n" +
                "아이나비 매니저가 멈춰 있었습니다.\n\n" +
                "멈춘 아이나비 매니저는 맵토리가 닫았습니다.\n" +
                "PC 는 그대로 쓰셔도 됩니다.\n\n" +
                "잠시 뒤 다시 해 주세요.\n" +
                "맵토리나 매장 PC 문제가 아닙니다.",
                Dalvavel.UI.Forms.UiStyle.Warning, null, null, null, null, true);
        }
        catch (Exception ex)
        {
            AppendLog("[아이나비] 멈춤 안내 중 오류: " + ex.Message);
        }
    }


    // ------------------------------------------------------------------
    // 종료 시 다운로드 파일 자동 삭제
    // ------------------------------------------------------------------

    /// <summary>
    /// 창 닫기 전 정리. 중복 호출을 막고, 받은 파일 삭제 중에도 창을 살려 둔다.
    /// </summary>
    private async void OnFormClosingCleanup(object? sender, FormClosingEventArgs e)
    {
        // 원격지원 중이면 원격 연결은 그대로 두고 맵토리만 닫는다.
        // 원격 종료는 오른쪽 아래 [원격지원 연결됨] 창의 [원격 종료]로만 한다.
        if (IsRemoteSharing() && !_exitingForUpdate && !_remoteCloseConfirmed)
        {
            e.Cancel = true;
            if (Dalvavel.UI.Forms.UiStyle.ShowConfirm(this, "🖥  원격지원 중입니다",
                    Color.FromArgb(200, 120, 0),
                    "맵토리를 끄고, 원격 연결은 그대로 이어 갑니다.\n" +
                    "상담원 화면은 몇 초 끊겼다가 저절로 돌아옵니다.\n\n" +
                    "그래도 닫으시겠습니까?\n" +
                    "(원격까지 끝내시려면 오른쪽 아래\n [원격지원 연결됨] 창의 [원격 종료]를 누르세요.)",
                    "닫기", Color.FromArgb(200, 120, 0), "취소"))
            {
                _remoteCloseConfirmed = true;
                try
                {
                    AppendLog("[원격지원] 맵토리를 끄기 전에 독립 원격으로 넘기는 중...");
                    var handoff = Dalvavel.UI.RemoteSupport.RemoteSupportAgent.HandOffToStandaloneAsync();
                    if (await System.Threading.Tasks.Task.WhenAny(handoff, System.Threading.Tasks.Task.Delay(45000)) != handoff
                        || !handoff.Result)
                    {
                        await System.Threading.Tasks.Task.WhenAny(
                            Dalvavel.UI.RemoteSupport.RemoteSupportAgent.EndSessionAsync(),
                            System.Threading.Tasks.Task.Delay(3000));
                    }
                }
                catch
                {
                }
                Close();
            }

            return;
        }

        if (_exitCleanupDone)
        {
            return; // 두 번째 Close() 호출 - 그대로 닫힘
        }

        _exitCleanupDone = true;
        bool spoke = PlayExitAnnouncement();
        RunExitTraceCleanup();

        if (!AutoDeleteEnabled())
        {
            // 다운로드 정리는 안 돌리지만, 종료 음성·표시는 그대로 보여 준다.
            if (spoke)
            {
                e.Cancel = true;
                await System.Threading.Tasks.Task.Delay(ExitWaitMs);
                Close();
            }

            return;
        }

        e.Cancel = true;
        // 다운로드 정리를 마치고, 음성이 나왔으면 끝날 때까지 기다린 뒤 닫는다.
        await RunDownloadCleanupAsync();
        if (spoke)
        {
            await System.Threading.Tasks.Task.Delay(ExitWaitMs);
        }

        Close();
    }

    /// <summary>종료 시 받은 파일 자동 삭제를 켰는지. 설정을 읽지 못하면 꺼짐으로 본다.</summary>
    private static bool AutoDeleteEnabled()
    {
        try { return new Dalvavel.Core.Services.AppSettingsService().GetAutoDeleteOnExit(); } catch { return false; }
    }

    /// <summary>원격지원을 보내는 중인지</summary>
    private bool IsRemoteSharing()
    {
        return Dalvavel.UI.RemoteSupport.RemoteSupportAgent.IsSharing;
    }

    // 원격지원 중 화면 오른쪽 아래 [원격지원 연결됨] 창 — 매장은 그 [원격 종료]로 세션을 끝낸다.
    private Form? _remoteConnectedWin;

    private void ShowRemoteConnectedWindow()
    {
        if (_remoteConnectedWin is { IsDisposed: false }) return;
        var f = new Form { Font = Forms.UiStyle.BaseFont, BackColor = Color.White, TopMost = true, ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual, ClientSize = new Size(Px(260), Px(124)) };
        int top = Forms.UiStyle.ApplyCardChrome(f, "🖥", "원격지원 연결됨", showClose: false);
        var end = Forms.UiStyle.MakeCardButton("원격 종료", new Point(Px(16), top + Px(14)),
            new Size(f.ClientSize.Width - Px(32), Px(44)), Forms.UiStyle.Danger);
        end.Click += async (_, _) => { end.Enabled = false; await Dalvavel.UI.RemoteSupport.RemoteSupportAgent.EndSessionAsync(); };
        f.Controls.Add(end);
        var wa = Forms.UiStyle.AppWorkArea;
        f.Location = new Point(wa.Right - f.Width - Px(12), wa.Bottom - f.Height - Px(12));
        _remoteConnectedWin = f;
        f.Show();
    }

    /// <summary>종료 작업은 하더라도 화면이 곧바로 닫히지 않도록 최소 대기 시간(ms)을 반환한다.</summary>
    private int ExitWaitMs => _exitWaitMs > 0 ? _exitWaitMs : ExitVoiceMs;

    /// <summary>
    /// 맵토리 종료 시 "맵토리를 종료합니다" 음성을 재생하고 대기 시간을 정한다.
    /// 재생 시간에 여유를 더해 음성이 다 나온 뒤 닫히게 한다.
    /// </summary>
    private bool PlayExitAnnouncement()
    {
        try
        {
            if (_quietUpdate) return false;
            var s = new Dalvavel.Core.Services.AppSettingsService().Load();
            if (!s.GreetingVoice) return false;

            _voice ??= new Dalvavel.UI.Services.VoiceService();
            // 업데이트 때문에 종료하는 경우는 "업그레이드 때문에 잠시 종료합니다"를 고른다.
            int ms = _voice.PlayBuiltInRandom(_exitingForUpdate ? "app_exit_update" : "app_exit");
            if (ms <= 0) return false;
            _exitWaitMs = ms + 400;
            AppendLog(_exitingForUpdate ? "[안내] 맵토리 업그레이드로 인해 잠시 종료합니다." : "[안내] 맵토리를 종료합니다. 수고하셨습니다.");
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 관리 계정이면 대리점 관리 화면을, 아니면 보고서를 메뉴 탭으로 연다.
    /// </summary>
    private void ShowReportWindow()
    {
        if (_loginAccount == null)
        {
            return;
        }

        if (Dalvavel.Admin.AgencyAdminForm.IsAgencyAdmin(_loginAccount.Grant))
        {
            if (_agencyAdminForm is { IsDisposed: false } open)
            {
                _agencyAdminForm.WindowState = FormWindowState.Normal;
                _agencyAdminForm.Activate();
            }
            else
            {
                _ = OpenAgencyAdminAsync();
            }
            return;
        }

        OpenMenuTab("report", () => new Dalvavel.UI.Forms.ReportForm(_dbService, _loginAccount.Id, _loginAccount.BranchName), true);
    }

    /// <summary>대리점 관리 창을 연다. ShowReportWindow 에서 갈린 경로.</summary>
    private async System.Threading.Tasks.Task OpenAgencyAdminAsync()
    {
        if (_loginAccount == null)
        {
            return;
        }

        if (!await PassAgencyGateAsync())
        {
            return;
        }

        if (_agencyAdminForm is { IsDisposed: false } open)
        {
            _agencyAdminForm.Activate();
            return;
        }

        var form = new Dalvavel.Admin.AgencyAdminForm(_loginAccount);
        // 닫히면 창 참조와 관리 화면 통과 기록을 지운다.
        form.FormClosed += (_, _) =>
        {
            _agencyAdminForm = null;
            _agencyGatePassedId = "";
        };
        _agencyAdminForm = form;
        form.Show(this);
    }

    /// <summary>
    /// 메모리 설치가 끝나면 넣은 모델을 그 메모리(mt.ini)에 적도록 설치 창에 연결한다.
    /// 모델이 없으면 적지 않는다.
    /// </summary>
    private void BindCardHistory(Dalvavel.UI.Forms.DriveInstallForm f, Dalvavel.Core.Models.NaviModelItem? historyModel)
    {
        if (historyModel is null) { f.OnInstalledToCard = null; return; }
        var hm = historyModel;
        f.OnInstalledToCard = root =>
        {
            try
            {
                if (Dalvavel.Core.Services.CardHistoryService.WriteHistory(root[..1], hm, "", false, false, true))
                {
                    AppendLog("[메모리 기록] " + root[..2] + " 에 넣은 모델을 적었습니다(mt.ini): " + hm.ModelName);
                }
            }
            catch (Exception ex) { AppendLog("[메모리 기록] mt.ini 를 못 남겼습니다: " + ex.Message); }
        };
    }
}
