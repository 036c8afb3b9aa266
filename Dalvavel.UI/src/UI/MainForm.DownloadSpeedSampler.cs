/*
 * Measures vendor map download speed from network-adapter counters and reports it, and handles the
 * installer guide shown when the login browser control is missing. It also keeps windows on screen
 * after display changes and holds parsing, sizing, formatting and event-logging helpers for the
 * main form. The speed sampler runs on a background task and reads the total received bytes of all
 * active adapters every five seconds. A generation counter shared with the form stops older
 * samplers when a new one starts. Results go to the log, to a per-vendor dictionary updated on the
 * UI thread, and to the branch event service.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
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
        /// Starts a background sampler for one vendor download; only the most recently started
        /// sampler stays current, and it reports only after a substantial download.
        /// </summary>
        private void StartVendorDlSampler(VendorCategory category, string model)
        {
            // Maps the category to the vendor label used for logs, the per-vendor dictionary and
            // the VendorServers table; any other category falls back to its enum name.
            var vendor = category switch { VendorCategory.Volkswagen or VendorCategory.VWZipUpdate or VendorCategory.VWZipAny or VendorCategory.VWZipInBase => "순정", VendorCategory.GiniMappy => "지니", VendorCategory.Inavi => "아이나비", VendorCategory.Atlan => "아틀란", VendorCategory.FineDrive => "파인", _ => category.ToString() };
            // Bumping the generation atomically retires any sampler still running, because each
            // loop compares its captured gen with _dlSamplerGen.
            int gen = System.Threading.Interlocked.Increment(ref _dlSamplerGen);
            _ = Task.Run(async () =>
            {
                 try
                {
                     // Counters are machine-wide, so this measures all traffic on the PC, not only
                     // this download.
                     long last = NicRxTotal(); var sw = Stopwatch.StartNew(); double lastT = 0, activeSec = 0, peak = 0; long activeBytes = 0, total = 0;
                     // Stops when a newer sampler starts, after three hours, or, through the break
                     // below, once the updater has stopped.
                     while (gen == _dlSamplerGen && sw.Elapsed < TimeSpan.FromHours(3))
                     {
                         await Task.Delay(5000);
                         long cur = NicRxTotal(); double t = sw.Elapsed.TotalSeconds; double dt = t - lastT;
                         // The delta is clamped at zero because the sum can fall when an adapter
                         // goes down and drops out of the total.
                         long delta = Math.Max(0, cur - last); last = cur; lastT = t; total += delta;
                         // For example, 10,485,760 bytes over 5.0 s gives 2.0 MB/s.
                         double mbps = delta / dt / 1048576.0;
                         // Only intervals above 0.30 MB/s (about 1.5 MB per five-second tick)
                         // count as active time, so idle gaps do not drag the average down. Shared
                         // fields are written only while this sampler is still current.
                         if (mbps > 0.30) { activeSec += dt; activeBytes += delta; peak = Math.Max(peak, mbps); if (gen == _dlSamplerGen) { _dlActiveSec = activeSec; _dlActiveBytes = activeBytes; _dlPeak = peak; _dlLastActiveAt = DateTime.Now; } }
                         // The t > 10 guard gives the updater at least two samples to start before
                         // its stopped flag ends sampling.
                         if (!_updaterRunning && t > 10) break;
                     }
                    // Reports nothing if superseded or if the download was small: under 10 active
                    // seconds or under 500 MiB (524,288,000 bytes).
                    if (gen != _dlSamplerGen || activeSec < 10 || activeBytes < (500L << 20)) return;
                     // Average over active time only, e.g. 600 MiB in 120 active seconds gives 5.0
                     // MB/s.
                     double avg = activeBytes / activeSec / 1048576.0;
                     var info = $"받은 {total / 1048576}MB · 받는 중 평균 {avg:0.0}MB/s · 최고 {peak:0.0}MB/s · 받는 시간 {activeSec / 60:0.0}분 · PC 전체 기준";
                     AppendLogSafe("[받는 속도] " + vendor + " " + info);
                     // The dictionary is written through BeginInvoke so that only the UI thread
                     // touches it.
                     BeginInvoke(new Action(() => _vendorDlToday[vendor] = (avg, DateTime.Now)));
                    // The event counts as successful when the active average reached at least 1.0
                    // MB/s.
                    await new BranchEventService().LogAsync("vendor_dl", _loginAccount?.Id ?? "(로그인전)", vendor + " · " + model, info, avg >= 1.0);
                 }
                 catch { }
             });
        }
        /// <summary>
        /// Sums received bytes over adapters that are up and not loopback. An adapter whose
        /// statistics throw is skipped, and a failed enumeration yields whatever was summed so far.
        /// </summary>
        private static long NicRxTotal()
        { long s = 0; try { foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) { if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue; try { s += ni.GetIPStatistics().BytesReceived; } catch { } } } catch { } return s; }
        /// <summary>
        /// Recognises the two error texts that mean the browser runtime is absent, ignoring case.
        /// </summary>
        private static bool IsWebView2Missing(string why) => why.IndexOf("WebView2RuntimeNotFound", StringComparison.OrdinalIgnoreCase) >= 0 || why.IndexOf("Couldn't find a compatible Webview2", StringComparison.OrdinalIgnoreCase) >= 0;
        private void OpenVolkswagen(string modelName)
        {
            AppendLog($"[모델 선택] 폭스바겐 순정({modelName}) - 지도 받기 창을 엽니다.");
            // The shared note hook is set only while it is null, so the first opening wires it and
            // later openings keep it; step text is cut to 150 characters before logging.
            if (Dalvavel.UI.Forms.VolkswagenUpdateForm.Note == null) Dalvavel.UI.Forms.VolkswagenUpdateForm.Note = (what, step, ok) => { try { new Dalvavel.Core.Services.BranchEventService().LogAsync("eol_map", _loginAccount?.Id ?? "(로그인전)", "폭스바겐 " + what, step.Length > 150 ? step.Substring(0, 150) : step, ok); } catch { } };
            new VolkswagenUpdateForm(modelName, AppendLog).Show(this);
        }
        /// <summary>
        /// Acts only for missing-runtime failures; other open errors return without trying an
        /// install.
        /// </summary>
        private async Task TryWebView2AfterOpenFailAsync(string why)
        {
            if (!IsWebView2Missing(why)) return;
            await EnsureWebView2BeforeInaviAsync();
        }
        private void ShowWebView2FailedGuide()
        {
            // Older Windows cannot host the login window, so the user only gets a notice and no
            // install offer.
            if (OsInfo.BelowWin10())
            {
                AppendLog("[아이나비] " + OsInfo.Name() + " 라 로그인 창을 띄울 수 없습니다 - 안내만 합니다.");
                UiStyle.ShowNotice(this, "🖥", "윈도우 10 이상이어야 합니다", "이 PC 의 윈도우가 낮아 아이나비 로그인 창을 띄울 수 없습니다." + Environment.NewLine + "지금 이 PC: " + OsInfo.Name() + Environment.NewLine + Environment.NewLine + "아이나비 매니저 창에서 직접 로그인해 주세요." + Environment.NewLine + "지도 업데이트는 그대로 됩니다." + Environment.NewLine + Environment.NewLine + "문의: 010-0000-0000", UiStyle.Warning); return;
            }
            var go = UiStyle.ShowConfirm(this,
                "🧩  아이나비 로그인에 필요한 프로그램을 못 깔았습니다",
                System.Drawing.Color.FromArgb(0xD8, 0x43, 0x15),
                "아이나비는 로그인을 인터넷 창으로 하도록 바뀌었고,\n" +
                "맵토리가 그 창을 대신 띄워 아이디와 비밀번호를 채워 줍니다.\n" +
                "그 창을 그리는 프로그램(엣지 WebView2)이 이 PC 에 없어\n" +
                "방금 깔아 보았지만 끝내지 못했습니다." +
                "\n\n【 흔한 까닭 】" +
                "\n  · 인터넷이 막혀 있거나 아주 느립니다(설치기가 받아서 깝니다)." +
                "\n  · 백신이나 사내 보안 프로그램이 설치를 막았습니다." +
                "\n\n【 어떻게 고치나 】" +
                "\n  1) 아래 [설치본 받기] 를 누릅니다." +
                "\n  2) 받은 DalvavelSmartManagerSetup.exe 를 실행합니다." +
                "\n     (설정·기록은 그대로 남습니다. 이 프로그램도 같이 깔립니다)" +
                "\n  3) 맵토리가 꺼졌다 다시 켜지면 아이나비를 다시 눌러 보세요." +
                "\n\n【 그동안은 】" +
                "\n  · 매장에 다른 PC 가 있으면 그 PC 에서는 그대로 됩니다." +
                "\n  · 급하시면 아이나비 매니저를 직접 켜서 로그인하셔도 됩니다." +
                "\n\n잘 안 되시면 전화 주세요. 010-0000-0000",
                "설치본 받기", UiStyle.Accent, "나중에");
            // Declining the confirm leaves without opening anything.
            if (!go) return;
            try
            {
                // UseShellExecute hands the address to the default browser.
                Process.Start(new ProcessStartInfo("https://downloads.example/DalvavelSmartManagerSetup.exe") { UseShellExecute = true });
            }
            catch (Exception e)
            {
                AppendLog("[아이나비] 설치본 주소를 못 열었습니다: " + e.Message);
                // If no browser could be launched, the address is shown as text so it can be typed
                // by hand.
                UiStyle.ShowNotice(this, "🌐", "받는 자리", "인터넷 창이 안 열렸습니다. 주소를 직접 쳐 주세요." + "\n\n" + "downloads.example/DalvavelSmartManagerSetup.exe", UiStyle.Accent);
            }
        }
        private static readonly (string id, string name)[] JyMapPlan =
        {
            ("YOUR_DRIVE_FILE_ID", "JyMap.zip"),
        };
        /// <summary>
        /// Nine entries named part01 to part09 through the two-digit format.
        /// </summary>
        private static readonly (string url, string name)[] JyMapSplitPlan =
            Enumerable.Range(1, 9).Select(i => ("", $"jymap-split/JyMap_part{i:00}.zip")).ToArray();
        /// <summary>
        /// One expected byte size per split part, in the same order as JyMapSplitPlan.
        /// </summary>
        private static readonly long[] JyMapSplitBytes =
        {
            72_381_526L, 1_080_245_014L, 1_033_202_382L, 2_149_823_220L,
            2_862_355_200L, 841_176_166L, 1_420_226_762L, 1_420_148_303L, 470_143_607L,
        };
        /// <summary>
        /// Shared lock object for log-file access across all MainForm instances.
        /// </summary>
        private static readonly object _logFileLock = new object();
        private static readonly Color GameAccent = Color.FromArgb(120, 200, 120);
        /// <summary>
        /// One shared client with a 20-second timeout, reused rather than created per request.
        /// </summary>
        private static readonly HttpClient IdleHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly string[] KnownBrowserNames = new[] { "msedge", "chrome", "whale", "firefox", "iexplore" };
        private static readonly Color NoticeCardFill = Color.FromArgb(243, 247, 253);
        private static readonly Color NoticeCardBorder = Color.FromArgb(198, 214, 238);
        private static readonly Color MarketGold = Color.FromArgb(214, 160, 60);
        /// <summary>
        /// Matches a discontinued or update-ended marker at the very end of a model name, with the
        /// whitespace before it, for example a trailing "(2019년 5월 단종)" or "[2020년 3월 업글종료모델]". The
        /// $ anchor keeps markers in mid-name from matching.
        /// </summary>
        private static readonly Regex _eolTail = new Regex(@"\s*(\((\d{4}년\s*\d{1,2}월\s*단종|단종모델)\)|-?\s*\[\s*\d{4}[.년]\s*\d{1,2}월[^\]]*(중단|종료)[^\]]*\]|-?\s*\[?\s*\d{4}년\s*\d{1,2}월\s*업글종료모델\s*\]?|-\s*\d{4}년\s*업글종료모델\s*-)\s*$", RegexOptions.Compiled);
        private static readonly Color GuideAccent = Color.FromArgb(92, 176, 255);
        private static readonly Color MarketAccent = Color.FromArgb(236, 178, 70);
        private static readonly Color BtnBlue = Color.FromArgb(30, 86, 160);
        private static readonly Color BtnGray = Color.FromArgb(120, 120, 130);
        private static readonly Color VerifyBoxFill = Color.FromArgb(232, 239, 250);
        private static readonly Color VerifyBoxEdge = Color.FromArgb(200, 216, 238);
        private static readonly string[] StepNames = new[] { "메모리 인식", "준비", "실행", "로그인", "완료" };
        /// <summary>
        /// Display changes can arrive off the UI thread, so the re-layout is posted through UiPost.
        /// </summary>
        private void OnDisplaySettingsChanged(object s, EventArgs e) => UiPost(KeepWindowsOnScreen);
        private async Task CloseLeftoverLoginBrowsersAsync()
        {
            try
            {
                int closed = await CloseVendorLoginBrowsersAsync(QuietBlockReportGapMinutes);
                int left = _vendorLoginLeftInShopWindow;
                // Logs only when at least one browser was closed or left minimized.
                if (closed > 0 || left > 0)
                    UiPost(() => AppendLog($"[아이나비] 표 로그인 뒤 매니저가 띄운 로그인 브라우저 - 닫음 {closed} · 매장 창이라 최소화 {left}"));
            }
            catch { }
        }
        /// <summary>
        /// Pulls this form and every other visible open form back inside the working area, then
        /// lays out the main form again. Any failure is swallowed.
        /// </summary>
        private void KeepWindowsOnScreen()
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                // A minimized window is left alone; clamping it would move it out of its minimized
                // position.
                if (WindowState == FormWindowState.Minimized) return;
                ClampToWorkingArea();
                // The main form keeps a 60-pixel margin and other forms 40, both scaled by Px.
                UiStyle.KeepOnScreen(this, Px(60));
                foreach (Form of in System.Windows.Forms.Application.OpenForms)
                    if (!ReferenceEquals(of, this) && !of.IsDisposed && of.Visible) { try { UiStyle.KeepOnScreen(of, Px(40)); } catch { } }
                // Re-runs the layout routines because clamping can change the form's size.
                AlignSearchArea(); AlignDriveRow(); ArrangeBottomBar(); FitMainBody();
            }
            catch (Exception) { }
        }
        private static readonly Color UiNavyDeep = Color.FromArgb(8, 15, 36);
        private static readonly Color UiNavBack = Color.FromArgb(14, 26, 58);
        private static readonly Color UiNavyLit = Color.FromArgb(30, 54, 104);
        private static readonly Color UiAccent = Color.FromArgb(38, 84, 154);
        private static readonly Color UiSoftFill = Color.FromArgb(0xDB, 0xE6, 0xF5);
        private static readonly Color UiSoftText = Color.FromArgb(0x18, 0x40, 0x74);
        private static readonly Color UiBodyBack = Color.FromArgb(0xF4, 0xF7, 0xFB);
        private static readonly Color UiCardBorder = Color.FromArgb(0xDE, 0xE5, 0xEE);
        private static readonly Color UiInputFill = Color.FromArgb(0xF5, 0xF8, 0xFC);
        /// <summary>
        /// Host and port pairs per vendor label; the labels match those produced in
        /// StartVendorDlSampler.
        /// </summary>
        private static readonly (string name, (string host, int port)[] ports)[] VendorServers =
        {
            ("순정", new[] { ("api.map-care.com", 443) }),
            ("지니", new[] { ("update.hyundai-autoever.com", 443) }),
            ("아이나비", new[] { ("account.thinkware.co.kr", 443), ("dn.cdn1.inavi.com", 443) }),
            ("아틀란", new[] { ("aumapp.atlan.co.kr", 80) }),
            ("파인", new[] { ("api.fine-drive.com", 80), ("ezlog.fine-drive.com", 8192), ("research.fine-drive.com", 8196) }),
        };
        /// <summary>
        /// Keeps in best the entry with the latest parsable date. Blank versions and unparsable
        /// dates are ignored, and a tie keeps the earlier entry because only a strictly later date
        /// replaces it.
        /// </summary>
        private static void KeepNewest(string ver, string at, ref (string ver, DateTime at)? best)
        {
            if (string.IsNullOrWhiteSpace(ver) || !DateTime.TryParse(at, out var when)) return;
            if (!best.HasValue || when > best.Value.at) best = (ver, when);
        }
        private void LogMenuOpen(string which) { try { new Dalvavel.Core.Services.BranchEventService().LogAsync("menu_open", _loginAccount?.Id ?? "(로그인전)", which); } catch { } }
        /// <summary>
        /// Rounded pill that draws the owner form's current speed text on its speed colour.
        /// </summary>
        private sealed class PillControl : Control
        {
            private readonly MainForm _f;
            public PillControl(MainForm f) { _f = f; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true); BackColor = System.Drawing.Color.Transparent; }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
                // A radius of half the height gives fully round ends.
                using (var path = UiStyle.RoundedRect(r, Height / 2))
                using (var brush = new SolidBrush(_f._speedColor))
                {
                    g.FillPath(brush, path);
                    using (var f = new Font("맑은 고딕", 9f, FontStyle.Bold)) TextRenderer.DrawText(g, _f._speedText, f, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
            }
        }
        private sealed class NavBlinkItem
        {
            public Button Button;
            public Image Normal;
            public Image Bright;
        }
        private sealed partial class OemRunResult
        {
            public bool NoticeTold;
            public bool DoneSeen;
            public bool DoneAnnounced;
            public bool CopyPromptShown;
            public int CopyFinish;
            public int CopyError;
            public DateTime CopyTickAt;
            public long CopyTotalBytes;
            public int CopyFiles;
            public bool CopyStageSeen;
            public bool CopyTried => CopyFinish > 0 || CopyError > 0 || CopyTotalBytes > 0 || CopyStartAt != DateTime.MinValue;
            public bool CopyExpected => CopyStageSeen || Saw("PORTABLE_DEVICE") || Saw("SD_CARD_FORMAT");
            /// <summary>
            /// Reads one updater log line and updates the device name, copy counters and scene
            /// history.
            /// </summary>
            public void Feed(string ln)
            {
                const string deviceMarker = "SceneController::setSelectedDeviceName ";
                int at = ln.IndexOf(deviceMarker, StringComparison.Ordinal);
                if (at >= 0)
                {
                    string car = ln.Substring(at + deviceMarker.Length).Trim();
                    // The device name is cut to 80 characters.
                    if (car.Length > 0) Car = car.Length > 80 ? car.Substring(0, 80) : car;
                }
                if (ln.Contains("[COPY]", StringComparison.Ordinal))
                {
                    // An ERROR line counts as an error even when it also carries FINISH; only
                    // error-free FINISH lines set the end time.
                    if (ln.Contains("ERROR", StringComparison.Ordinal)) CopyError++;
                    else if (ln.Contains("[PROCESS][FINISH]", StringComparison.Ordinal)) { CopyFinish++; CopyEndAt = DateTime.Now; }
                    if (ln.Contains("mCopyTotalBytes", StringComparison.Ordinal))
                    {
                        // The first progress line fixes the start time; later lines only move
                        // CopyTickAt.
                        if (CopyStartAt == DateTime.MinValue) CopyStartAt = DateTime.Now;
                        CopyTickAt = DateTime.Now;
                        var cm = CopyRe.Match(ln);
                        if (cm.Success)
                        {
                            // Group 1 is the total byte count and group 2 the file count; a failed
                            // parse leaves 0.
                            long.TryParse(cm.Groups[1].Value, out CopyTotalBytes);
                            int.TryParse(cm.Groups[2].Value, out CopyFiles);
                        }
                    }
                }
                if (ln.Contains("SCENE_PORTABLE_DEVICE", StringComparison.Ordinal) || ln.Contains("SCENE_UPDATE_SD_CARD_FORMAT", StringComparison.Ordinal)) CopyStageSeen = true;
                // Lines without a state or scene id marker are skipped before the regex runs.
                if (!ln.Contains("nState:", StringComparison.Ordinal) && !ln.Contains("sceneid", StringComparison.Ordinal)) return;
                var m = SceneRe.Match(ln);
                if (!m.Success) return;
                // Consecutive repeats of the same scene are collapsed, so _scenes holds
                // transitions only.
                if (_scenes.Count == 0 || _scenes[_scenes.Count - 1] != m.Value) _scenes.Add(m.Value);
                if (m.Value == "SCENE_UPDATE_DOWNLOAD_COMPLETE") DoneSeen = true;
            }
            /// <summary>
            /// Builds a duration, size and file-count summary, or an empty string if copying never
            /// started. An unfinished copy is timed up to now.
            /// </summary>
            public string CopyText()
            {
                if (CopyStartAt == DateTime.MinValue) return "";
                var span = (CopyEndAt != DateTime.MinValue ? CopyEndAt : DateTime.Now) - CopyStartAt;
                int min = (int)span.TotalMinutes;
                // For example, 155 seconds gives "2분 35초"; under a minute shows at least "1초".
                string time = min > 0 ? $"{min}분 {span.Seconds}초" : $"{Math.Max(1, span.Seconds)}초";
                // 1.5 GiB gives "1.5GB", 300 MiB gives "300MB" through integer division, and zero
                // bytes omits the size.
                string size = CopyTotalBytes >= 1073741824L ? $"{CopyTotalBytes / 1073741824.0:0.0}GB" : CopyTotalBytes > 0 ? $"{CopyTotalBytes / 1048576L}MB" : "";
                return time + (size.Length > 0 ? " · " + size : "") + (CopyFiles > 0 ? $" · 파일 {CopyFiles}개" : "");
            }
            private bool Saw(string part) => _scenes.Any(x => x.Contains(part, StringComparison.Ordinal));
        }
        /// <summary>
        /// A failing step is logged once until the step changes, and a success clears the memory so
        /// the next failure logs again.
        /// </summary>
        private void ReportRestartStep(string step, bool ok, string branch) { if (!ok) { if (_lastRestartSkip == step) return; _lastRestartSkip = step; } else _lastRestartSkip = string.Empty; new BranchEventService().LogAsync("admin_cmd", branch, "restart", step, ok); }
        private void SetIconButton(Button b, char glyph, string text, Color color, int size = 18)
        {
            // The gap is zero for icon-only buttons so the glyph stays centred.
            int icon = Px(size), gap = text.Length > 0 ? Px(7) : 0;
            b.Image = RenderGlyph(glyph, icon, gap, color, null);
            // Records the glyph, size and gap per button.
            _iconSpec[b] = (glyph, icon, gap);
            b.Text = text; b.ImageAlign = ContentAlignment.MiddleCenter; b.TextAlign = ContentAlignment.MiddleCenter; b.TextImageRelation = TextImageRelation.ImageBeforeText;
        }
        internal static string GetWindowTitle(nint h)
        {
            int len = Win.GetWindowTextLength(h);
            // One extra character of room for the terminating null the API writes.
            var sb = new StringBuilder(len + 1);
            Win.GetWindowText(h, sb, len + 1);
            return sb.ToString();
        }
        internal static long FreeMegabytes(string anyPath)
        {
            // Returns long.MaxValue when the root is unknown, the drive is not ready or a call
            // throws, so an unreadable drive never becomes the minimum.
            try { string root = Path.GetPathRoot(anyPath ?? "") ?? ""; if (root.Length == 0) return long.MaxValue; var di = new DriveInfo(root); return di.IsReady ? di.AvailableFreeSpace / 1024 / 1024 : long.MaxValue; }
            catch { return long.MaxValue; }
        }
        /// <summary>
        /// The lower free space of the temp folder's drive and the app folder's drive.
        /// </summary>
        internal static long MinFreeMegabytes() => Math.Min(FreeMegabytes(Path.GetTempPath()), FreeMegabytes(AppContext.BaseDirectory));
        private void LogTelenavPrefetch(string s) => AppendLog("[텔레나브 미리받기] " + s);
        private bool CanPrefetchNow() => CanUpdateQuietly();
        /// <summary>
        /// Returns when t finishes or after ms milliseconds, whichever comes first; t keeps running
        /// and its exceptions are not observed here.
        /// </summary>
        internal static async Task WaitAtMost(Task t, int ms) { try { await Task.WhenAny(t, Task.Delay(ms)); } catch { } }
        /// <summary>
        /// Nothing is reported before login or when no codes were found.
        /// </summary>
        private void ReportCardDetect(string codes, string why, bool went = false) { if (_loginAccount == null || codes.Length == 0) return; new Dalvavel.Core.Services.BranchEventService().LogAsync("card_detect", _loginAccount.Id, codes, why, went); }
        /// <summary>
        /// The version is used as the subject when present, otherwise the code.
        /// </summary>
        private void ReportInavi3dRegistration(string step, bool ok, string code, string ver) { new Dalvavel.Core.Services.BranchEventService().LogAsync("inavi3d_reg", _loginAccount?.Id ?? "(로그인전)", ver.Length > 0 ? ver : code, code + " · " + step, ok); }
        private static void AddIfNew(string s, List<string> seen) { if (s.Length > 0 && !seen.Contains(s)) seen.Add(s); }
        /// <summary>
        /// Strings over 46 characters become the first 44 plus an ellipsis, 45 in all.
        /// </summary>
        internal static string ShortenForList(string s) => s.Length > 46 ? s.Substring(0, 44) + "…" : s;
        /// <summary>
        /// A company of "0" counts the same as a blank one.
        /// </summary>
        internal static bool HasNoCompany(NaviModelItem m) => string.IsNullOrWhiteSpace(m.Company) || m.Company.Trim() == "0";
        private static void LogJyMapStep(string step, bool ok, BranchEventService log, string who) => log.LogAsync("eol_map", who, "JyMap", step, ok);
        private void LogEolStep(string step, bool ok, BranchEventService eol, string eolWho) => eol.LogAsync("eol_map", eolWho, _selectedModel.ModelName, step, ok);
        private void LogLearnSkip(string why) { AppendLog("[카드 학습] " + why); new Dalvavel.Core.Services.BranchEventService().LogAsync("learn_skip", _loginAccount?.Id ?? "(로그인전)", _selectedModel.ModelName, why); }
        private static void CloseUnlessKept(Form f, Form keep) { try { if (f != null && !f.IsDisposed && f != keep) f.Close(); } catch { } }
        /// <summary>
        /// A card watch is stale once a newer watch has bumped _cardWatchGeneration.
        /// </summary>
        private bool IsCardWatchStale(int myGen) => myGen != _cardWatchGeneration;
        private static bool IsOnRoot(string p, string root)
        {
            if (string.IsNullOrWhiteSpace(p)) return false;
            // Compares drive roots ignoring case; invalid paths count as not on the root.
            try { return string.Equals(Path.GetPathRoot(p.Trim()), root, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        private void UpdateCapsLockHint()
        {
            // The warning shows only while the password box has focus.
            bool caps = Control.IsKeyLocked(Keys.CapsLock) && txtLoginPw.Focused;
            // The label's Tag caches the shown state, so the label is rewritten only when that
            // state changes.
            if ((lblLoginPw.Tag as string) == (caps ? "caps" : "")) return;
            lblLoginPw.Tag = caps ? "caps" : "";
            lblLoginPw.Text = caps ? "비밀번호 ⚠ CapsLock" : "비밀번호";
            lblLoginPw.ForeColor = caps ? Color.FromArgb(255, 210, 90) : Color.FromArgb(180, 200, 240);
        }
        /// <summary>
        /// Fills the log box down to 12 scaled pixels above the group's bottom, leaving it
        /// unchanged when the room would be 24 scaled pixels or less.
        /// </summary>
        private void FitLogBox() { int h = grpProgress.ClientSize.Height - txtLog.Top - Px(12); if (h > Px(24)) txtLog.Height = h; }
        internal static string GigabytesText(long b) => (b / 1024.0 / 1024 / 1024).ToString("0.0") + "GB";
        internal static string GigabytesLabel(long b) => (b / 1024.0 / 1024 / 1024).ToString("0.0") + "GB";
        private void CloseInstallingBannerQuietly() { try { CloseInstallingBanner(); } catch { } }
        /// <summary>
        /// Also true when any updater process is running, even one not started from this form.
        /// </summary>
        private bool IsBusyWithUpdate() => _updaterRunning || _installFlowBusy || _cardDetectBusy || _cleanupBusy || DownloadCleanupService.AnyUpdaterRunning();
        /// <summary>
        /// Integer division truncates, e.g. 1500 gives "1KB"; negative values mean none.
        /// </summary>
        internal static string KilobytesText(long b) => b >= 0 ? (b / 1024).ToString() + "KB" : "없음";
    }
}
