/*
 * Runs three MainForm chores, each with its own transient UI: emptying downloaded map folders,
 * downloading and applying an app update, and showing an admin notice. Cleanup shows a borderless
 * topmost card while deletion runs on the thread pool, and removes the card in a finally block.
 * The update path feeds download progress into an UpdateProgressCard, writes and re-reads an
 * applied marker, and logs branch events. It then hands off or notifies remote support, calls
 * ApplyAndRestart and exits the application. The notice path filters empty or repeated text, logs
 * and shows it, and records an acknowledgement when the dialog returns true.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Dalvavel.UI.RemoteSupport;
using Tlhelp32Native = Dalvavel.Core.Services.Tlhelp32Native;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    private async Task RunAutoCleanupAsync()
    {
        // Re-entry guard; the flag is cleared in the finally block, so a cleanup that throws does
        // not block later runs.
        if (_cleanupBusy) return;
        _cleanupBusy = true;

        var card = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Size = new Size(N(400), N(110)),
            BackColor = Color.White,
            TopMost = true,
            ShowInTaskbar = false
        };
        // A minimized form's bounds are useless for centering, so the card is centered on the
        // primary working area instead, falling back to 1280×800 when there is no primary screen;
        // e.g. a 1920-wide area and a 400-pixel card give x = 760.
        card.Location = WindowState == FormWindowState.Minimized
            ? new Point(((Screen.PrimaryScreen?.WorkingArea.Width ?? 1280) - card.Width) / 2,
                        ((Screen.PrimaryScreen?.WorkingArea.Height ?? 800) - card.Height) / 2)
            : new Point(Left + (Width - card.Width) / 2, Top + (Height - card.Height) / 2);
        card.Load += (_, _) =>
        {
            try
            {
                // The region is applied in Load, once the window handle exists, giving 16-pixel
                // rounded corners; any failure is swallowed and leaves a square card.
                IntPtr hrgn = CreateRoundRectRgn(0, 0, card.Width + 1, card.Height + 1, 16, 16);
                SetWindowRgn(card.Handle, hrgn, true);
            }
            catch { }
        };
        card.Paint += (_, ev) =>
        {
            using var pen = new Pen(Color.FromArgb(205, 215, 232), 1f);
            // Width-1 and Height-1 keep the 1-pixel border inside the client area so the right and
            // bottom edges are drawn.
            ev.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        card.Controls.Add(new Label
        {
            Text = "🧹  다운받은 지도파일 삭제 중...",
            Font = new Font("맑은 고딕", 12f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy,
            AutoSize = true,
            Location = new Point(N(34), N(40)),
            BackColor = Color.White,
        });
        card.Show();
        // Forces an immediate paint so the label is visible before the await hands the UI thread
        // back.
        card.Refresh();

        try
        {
            try
            {
                var settings = new AppSettingsService().Load();
                // The result is the count of folders emptied, which goes straight into the log
                // line.
                var removed = await Task.Run(() =>
                    DownloadCleanupService.DeleteDownloadedFiles(settings));
                AppendLog($"[자동삭제] 다운로드 폴더 {removed}곳을 비웠습니다.");
            }
            catch (Exception)
            {
                // 자동삭제는 보조 기능이라 오류로 매번 놀라게 하지 않는다.
            }
        }
        finally
        {
            card.Close();
            card.Dispose();
            _cleanupBusy = false;
        }
    }

    // ── 자동 업데이트 진행 ─────────────────────────────
    // UpdateProgressCard 하나로 받기 → 설치 준비를 보여준다.
    //  • 로그인 전 → MainForm을 숨기고 카드를 작업표시줄 창으로 띄운다.
    //  • 로그인 후 → MainForm을 소유 창으로 열어 띄운다.
    //  • 조용한 업데이트(최소화 상태이거나 밤) → 카드를 띄우지 않고 받는다.
    private async Task StartAppUpdateAsync(AppUpdateService updater, string currentVer, Version serverVer, string cause)
    {
        _appUpdateInProgress = true;
        // inPlace captures the minimized state at the start and night means before 07:00 local
        // time. Quiet needs the quiet setting, a login, and either condition; e.g. logged in at
        // 03:00 with the window open is quiet through night.
        bool inPlace = WindowState == FormWindowState.Minimized;
        bool night = DateTime.Now.Hour < 7;
        bool quiet = _quietUpdate && IsLoggedIn && (inPlace || night);
        if (quiet)
            AppendLog(inPlace ? "[업데이트] 최소화 상태라 화면에 띄우지 않고 조용히 받습니다(끝나도 최소화로 켜집니다)."
                              : "[업데이트] 밤이라 화면에 띄우지 않고 조용히 받습니다(끝나면 창 그대로 켜집니다).");

        using var dlg = new UpdateProgressCard
        {
            Title = "맵토리 새 버전 업데이트",
            FromVer = currentVer,
            ToVer = serverVer.ToString(),
            Phase = 0,
            Percent = 0,
            Status = "새 버전을 받는 중",
            FootNote = "다 받으면 저절로 설치하고 다시 시작합니다 · 끄지 말고 잠시만 기다려 주세요"
        };
        // 재설치도 같은 카드를 쓰되 제목만 바꾼다(버전이 안 올라가는데 뜨니 "업데이트"라고 하면 헷갈린다).
        if (cause == ReinstallCause)
        {
            dlg.Title = "맵토리 다시 설치";
            dlg.FromVer = "";
            dlg.Status = "설치본을 받는 중";
        }

        // 로그인 전(창이 숨겨진 트레이 상태)에는 부모 창이 없으니 MainForm을 "창 호스트"로 삼아 정중앙으로 띄운다.
        bool hostless = !IsLoggedIn;
        if (!quiet)
        {
            if (hostless)
            {
                // Before login there is no owner window, so MainForm is hidden and the card takes
                // its place in the taskbar, using this form as CenterHost.
                Hide();
                dlg.Text = "맵토리 업데이트";
                dlg.ShowInTaskbar = true;
                dlg.CenterHost = this;
                dlg.Show();
            }
            else dlg.Show(this);  // 로그인 후 — 이 폼을 소유 창으로 열어 MainForm을 중심에 맞춘다.
        }

        var progress = new Progress<AppUpdateService.DownloadStatus>(s =>
        {
            if (s.Total is long total && total > 0)
            {
                // Capped at 99 so 100 appears only after the download returns; e.g. 50 of 80 bytes
                // gives 5000/80 = 62 by integer division. An unknown or zero total shows 0% with
                // only the received size.
                dlg.Percent = (int)Math.Min(99, (s.Received * 100) / total);
                dlg.DetailRight = $"{s.Received / 1024.0 / 1024.0:0.0} / {total / 1024.0 / 1024.0:0.0} MB";
            }
            else
            {
                dlg.Percent = 0;
                dlg.DetailRight = $"{s.Received / 1024.0 / 1024.0:0.0} MB 받는 중";
            }
        });

        var dlStopwatch = Stopwatch.StartNew();
        var filePath = await updater.DownloadInstallerAsync(progress, AppendLog);
        dlStopwatch.Stop();

        long fileSize = 0;
        try { fileSize = new FileInfo(filePath).Length; } catch { }
        // The speed is omitted when the file size could not be read (left at 0) or the elapsed
        // time is 0.05 s or less; e.g. 60 MB in 12 s reads "받기 12.0초 (5.0MB/s)".
        var timing = $"받기 {dlStopwatch.Elapsed.TotalSeconds:0.0}초" +
                     (fileSize > 0 && dlStopwatch.Elapsed.TotalSeconds > 0.05
                        ? $" ({fileSize / 1024.0 / 1024.0 / dlStopwatch.Elapsed.TotalSeconds:0.0}MB/s)"
                        : "");

        // '받기 완료' — 100%로 채운 채 잠깐 멈춰 "끝났다"는 신호를 준다.
        dlg.Percent = 100;
        dlg.Phase = 1;
        dlg.Status = "받기 완료 · 설치를 시작합니다";
        dlg.DetailRight = "";
        if (!quiet)
            await Task.Delay(1200);

        // MarkQuietRestart depends on the quiet setting alone, so it also runs when this
        // particular update was shown on screen.
        _exitingForUpdate = true;
        if (_quietUpdate) MarkQuietRestart();

        // 적용 표식 — "이 판으로 실제 갈아탔다"는 흔적.
        MarkUpdateApplied(serverVer.ToString());
        // 표식이 제대로 남았는지 바로 검증 — 못 남겼으면 로그에 드러나 다음에 어긋난 이유를 바로 짚는다.
        var applied = ReadApplied();
        if (applied is null || applied.Value.Ver != serverVer.ToString())
            AppendLog($"[업데이트] ⚠ 적용 표식을 남기지 못했습니다 (읽은 값: {(applied is null ? "없음" : $"{applied.Value.Ver} @ {applied.Value.At:yyyy-MM-dd HH:mm:ss}")}). 다음 확인에서 같은 판을 또 받을 수 있습니다.");
        var pkgKind = updater.LastPackageKind;
        // Joins cause and package kind and then prefixes the timing; e.g. cause "재설치" with kind
        // "full" becomes "{timing} · 재설치 · full", and with both empty only the timing remains.
        var updateInfo = pkgKind.Length > 0
            ? (cause.Length > 0 ? $"{cause} · {pkgKind}" : pkgKind)
            : cause;
        updateInfo = updateInfo.Length > 0 ? $"{timing} · {updateInfo}" : timing;
        await WaitAtMostAsync(new BranchEventService().LogAsync("update", _loginAccount?.Id ?? "(로그인전)", $"v{currentVer} → v{serverVer}", updateInfo), 3000);

        // 원격지원 중이면 재시작 전에 독립 원격으로 넘긴다.
        bool handedOff = false;
        if (RemoteSupport.RemoteSupportAgent.IsSharing)
        {
            AppendLog("[업데이트] 원격지원 중 - 독립 원격으로 넘기고 재시작합니다.");
            var handoffTask = RemoteSupport.RemoteSupportAgent.HandOffToStandaloneAsync();
            // IsCompletedSuccessfully is checked before Result, so a handoff still running after
            // the 45000 ms wait counts as a failure and Result never blocks.
            await WaitAtMostAsync(handoffTask, 45000);
            // 제때 끝나지 않았거나 실패했으면 '실패'로 본다.
            handedOff = handoffTask.IsCompletedSuccessfully && handoffTask.Result;

            await WaitAtMostAsync(new BranchEventService().LogAsync("remote",
                _loginAccount?.Id ?? "(로그인전)",
                handedOff ? "업데이트 재시작 - 독립 원격 인계" : "업데이트 재시작 - 인계 실패",
                $"v{currentVer} → v{serverVer}",
                handedOff), 3000);
        }
        if (!handedOff)
        {
            // Runs when nothing was shared or the handoff failed.
            await WaitAtMostAsync(RemoteSupport.RemoteSupportAgent.NotifyAppRestartAsync(), 3000);
        }

        // 받는 사이 상황이 바뀌었으면(창을 열었거나 사용 중이거나 원격지원 중) 조용한 재시작을 접는다.
        if (quiet && inPlace && WindowState != FormWindowState.Minimized) quiet = false;
        if (quiet && !inPlace && SecondsSinceLastInput() < QuietBlockReportGapMinutes) quiet = false;
        if (quiet && RemoteSupport.RemoteSupportAgent.IsSharing) quiet = false;
        // The stealth marker is written only for the minimized quiet case that survived the
        // rechecks above.
        if (quiet && inPlace) MarkStealthRestart();

        // The last argument is !quiet. The 600 or 1800 ms delay comes before Application.Exit,
        // which closes this process.
        updater.ApplyAndRestart(filePath, AppendLog, currentVer, serverVer.ToString(), !quiet);
        await Task.Delay(quiet ? 600 : 1800);
        Application.Exit();
    }

    /// <summary>관리자 안내가 새로 왔으면 한 번 띄우고, 확인 단추를 누르면 확인을 남긴다.</summary>
    private async Task ShowAdminNoticeAsync(BranchAccount account, string notice, string via)
    {
        var text = (notice ?? "").Trim();
        // An empty or "0" value means no notice.
        if (text.Length == 0 || text == "0") return;
        // _noticeShownText is set before ShouldShowNotice runs, so text that ShouldShowNotice
        // rejects is not checked again until the text changes.
        if (text == _noticeShownText) return;
        _noticeShownText = text;
        if (!ShouldShowNotice(account.Id, text)) return;

        AppendLog("[공지] 관리자 안내가 있습니다.");
        var preview = AdminBranchService.StripNoticeMark(text);
        // Only the first 92 characters of the stripped text go into the event log; the logging
        // task is not awaited.
        if (preview.Length > 92) preview = preview.Substring(0, 92);
        bool oncePerDay = AdminBranchService.IsOncePerDayNotice(text);
        _ = new BranchEventService().LogAsync("notice_shown", account.Id, account.BranchName,
            $"{via} · {(oncePerDay ? "안내(확인 단추)" : "독촉(확인 단추 없음)")} · {preview}");

        var link = AdminBranchService.ExtractLink(text);
        bool needsAck = AdminBranchService.IsOncePerDayNotice(text);
        // The acknowledge button label is passed only for once-per-day notices, and
        // AcknowledgeNoticeAsync runs when ShowNotice returns true.
        if (UiStyle.ShowNotice(this, "📢", account.BranchName + " 사장님",
                AdminBranchService.StripNoticeMark(text) + _noticeContactTail,
                UiStyle.Warning, null, link, "여기를 눌러 받으세요",
                needsAck ? "확인했습니다" : null, false))
        {
            await AcknowledgeNoticeAsync(account, text);
        }
    }
}
