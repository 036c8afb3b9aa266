/*
 * Housekeeping and UI builders for the main form. A once-a-day background sweep deletes older
 * copies of the product's setup and launcher executables from the Downloads and Desktop folders,
 * then logs the result locally and through BranchEventService. SafeFiles filters the candidates,
 * TryDeleteWhy reports each file's outcome as text, and DownloadsFolder resolves one of the target
 * folders. Banner nav pills are painted by DrawNavPill, while HookNavPills and two WinForms timers
 * drive the hover state and a periodic light sweep through the shared _pillHover and _pillShine
 * fields. The remaining helpers build DPI-scaled rounded cards and the PC authentication reset
 * overlay, which validates input, checks the daily quota and then asks the server to reset.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        // 다운로드·바탕화면 폴더에 남은 옛 설치본 셋업을 하루 한 번 백그라운드에서 정리한다.
        private void SweepOldSetupsSoon() {
            // Both values are read on the calling thread before Task.Run, so the background work
            // uses a snapshot; the account id becomes the event's actor, or the placeholder text
            // before login.
            string who = _loginAccount?.Id ?? "(로그인전)";
            string curText = CurrentVersionText();
            // The body runs on a pool thread inside one try, so any failure ends as a single log
            // line instead of an unobserved exception.
            System.Threading.Tasks.Task.Run(async () => {
                try {
                    // Without a parseable current version there is nothing to compare setup
                    // versions against, so the sweep stops before it touches the registry.
                    if (!System.Version.TryParse(curText, out System.Version cur)) return;
                    // The sweep is skipped entirely when this particular file exists on the
                    // machine.
                    if (System.IO.File.Exists(@"D:\dalvavelal\Dalvavel\Dalvavel.sln")) return;
                    // 운영자 흔적: C:\ProgramData\Dalvavel\keep-old-setups.txt 가 있으면 이력 보관(정리 생략).
                    if (System.IO.File.Exists(System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                            "Dalvavel", "keep-old-setups.txt"))) return;
                    // 하루 1회만 살펴본다.
                    using (var tag = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Dalvavel")) {
                        // The stamp is a local yyyy-MM-dd string, so a second launch on the same
                        // calendar day returns here; it is written before scanning, so a run that
                        // later fails still counts as today's run.
                        if (tag?.GetValue(OldSetupSweepValue) is string last && last == System.DateTime.Now.ToString("yyyy-MM-dd")) return;
                        tag?.SetValue(OldSetupSweepValue, System.DateTime.Now.ToString("yyyy-MM-dd"));
                    }

                    // Downloads comes first; a null Downloads path or an empty Desktop path is
                    // left out, and Distinct below drops Desktop when both resolve to the same
                    // folder, ignoring case.
                    var folders = new System.Collections.Generic.List<string>();
                    string dl = DownloadsFolder();
                    if (dl != null) folders.Add(dl);
                    string desk = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                    if (desk.Length > 0) folders.Add(desk);
                    var deleted = new System.Collections.Generic.List<string>();
                    var kept = new System.Collections.Generic.List<string>();
                    foreach (var dir in System.Linq.Enumerable.Distinct(folders, System.StringComparer.OrdinalIgnoreCase)) {
                        if (!System.IO.Directory.Exists(dir)) continue;
                        // 1) 설치본 셋업: 현재 판본 이상은 보관, 그보다 낮은 판본만 정리.
                        foreach (var pattern in new[] { "DalvavelSmartManagerSetup*.exe", "DalvavelSmartManagerPatch*.exe" }) {
                            // SafeFiles has already excluded cloud-only files and anything created
                            // or written in the last 24 hours.
                            foreach (var file in SafeFiles(dir, pattern)) {
                                string pv = null;
                                try { pv = System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion; } catch { }
                                System.Version ver = (pv != null && System.Version.TryParse(pv.Trim(), out var pvv) && pvv.Major >= 2026)
                                    ? System.Version.Parse(pv.Trim()) : null;   // 2026+ 만 판본으로 인정
                                // Example: with current version 2026.3.0, a setup stamped 2026.2.1
                                // falls through to deletion, while 2026.3.0 or 2026.4.0 takes this
                                // continue and is kept; both sides go through Normalize first.
                                if (ver != null && Normalize(ver) >= Normalize(cur)) continue;   // 같은 판/신버전 → 보관
                                string label = ver != null ? System.IO.Path.GetFileName(file) + " v" + ver
                                                           : System.IO.Path.GetFileName(file) + " (판 없음)";
                                string why = TryDeleteWhy(file);
                                // An empty reason means the delete succeeded; any other text is
                                // why the file stayed, and it is appended to the label.
                                if (why.Length == 0) deleted.Add(label); else kept.Add(label + "(" + why + ")");
                            }
                        }
                        // 2) 옛 설치·실행기 exe는 판본과 무관하게 정리.
                        foreach (var pattern in new[] { "Dalvavel_Setup*.exe", "dalvavelstart*.exe" }) {
                            // These two name patterns are deleted without any version check.
                            foreach (var file in SafeFiles(dir, pattern)) {
                                string why = TryDeleteWhy(file);
                                if (why.Length == 0) deleted.Add(System.IO.Path.GetFileName(file) + " (옛 설치·실행기)");
                                else kept.Add(System.IO.Path.GetFileName(file) + "(" + why + ")");
                            }
                        }
                        // 3) 원격창 셋업: 판본·수정 시각 순으로 정리.
                        foreach (var file in System.Linq.Enumerable.ToList(
                                     System.Linq.Enumerable.ThenByDescending(
                                         System.Linq.Enumerable.OrderByDescending(
                                             System.Linq.Enumerable.Select(SafeFiles(dir, "DalvavelRemote*.exe"),
                                                 f => new System.IO.FileInfo(f)),
                                             fi => FileVer(fi.FullName)),
                                         fi => fi.LastWriteTimeUtc))) {
                            // Every matching remote-window setup is deleted. The sort by FileVer
                            // (an unreadable version counts as 0.0) and then by newest write time
                            // only sets the order in which names enter the lists, and so which
                            // names survive the Take limits in the log lines below.
                            string why = TryDeleteWhy(file.FullName);
                            if (why.Length == 0) deleted.Add(file.Name);
                            else kept.Add(file.Name + "(" + why + ")");
                        }
                    }
                    // When both lists are empty, no local log line is written and no server event
                    // is sent.
                    if (deleted.Count == 0 && kept.Count == 0) return;   // 정리할 것 없음 → 흔적 없음
                    // The local log line gives the counts and then at most 6 deleted names and 4
                    // kept names.
                    AppendLogSafe($"[옛 설치본] 지움 {deleted.Count}개"
                        + (deleted.Count > 0 ? " - " + string.Join(", ", System.Linq.Enumerable.Take(deleted, 6)) : "")
                        + (kept.Count > 0 ? $" · 남김 {kept.Count}개 - " + string.Join(", ", System.Linq.Enumerable.Take(kept, 4)) : ""));
                    // The event carries up to 12 names, deleted first and then kept; the last
                    // argument is true only when every matched file was removed.
                    await new Dalvavel.Core.Services.BranchEventService().LogAsync("old_setup", who,
                        $"지움 {deleted.Count} · 남김 {kept.Count}",
                        string.Join(", ", System.Linq.Enumerable.Take(System.Linq.Enumerable.Concat(deleted, kept), 12)),
                        kept.Count == 0);
                } catch (System.Exception ex) {
                    // Exceptions from the checks, the registry, the scan or the event call all end
                    // here; the date stamp may already be written, so the next attempt comes the
                    // following day.
                    AppendLogSafe("[옛 설치본] 살펴보다 실패(무시): " + ex.Message);
                }
            });
        }

        // 셋업 파일의 실제 판본(실패 시 0.0 = 아주 옛것 취급)
        private static System.Version FileVer(string path) {
            // Serves as the sort key for remote setups: a missing or unparseable FileVersion, or
            // any exception while reading it, yields 0.0, which sorts below every real version.
            try {
                var pv = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
                if (pv != null && System.Version.TryParse(pv.Trim(), out var v)) return v;
            } catch { }
            return new System.Version(0, 0);
        }

        // 클라우드 전용(아직 내려받지 않은) 파일과 최근 24시간 안에 수정/생성된 파일(방금 내려받은 셋업)은 제외
        private static System.Collections.Generic.IEnumerable<string> SafeFiles(string dir, string pattern) {
            // Offline | RECALL_ON_OPEN | RECALL_ON_DATA_ACCESS
            const System.IO.FileAttributes CloudOnly = System.IO.FileAttributes.Offline | (System.IO.FileAttributes)0x40000 | (System.IO.FileAttributes)0x400000;
            try {
                // GetFiles lists only the top folder, and ToArray runs the filter now, so the
                // 24-hour cutoff is measured at this moment and the caller gets a fixed list; a
                // listing failure yields an empty array.
                return System.IO.Directory.GetFiles(dir, pattern, System.IO.SearchOption.TopDirectoryOnly)
                    .Where(f => {
                        try {
                            var fi = new System.IO.FileInfo(f);
                            // Any of these three attributes marks a placeholder whose content is
                            // not on local disk, so the file is neither read for its version nor
                            // deleted.
                            if ((fi.Attributes & CloudOnly) != 0) return false;
                            // The later of the write time and the creation time is used. Example:
                            // a file created 3 hours ago but last written two years ago counts as
                            // 3 hours old and is excluded.
                            var newest = fi.LastWriteTime > fi.CreationTime ? fi.LastWriteTime : fi.CreationTime;
                            // Only files whose newest timestamp is more than 24 hours old qualify;
                            // a file that cannot be inspected is excluded.
                            return (System.DateTime.Now - newest) > System.TimeSpan.FromHours(24);
                        } catch { return false; }
                    })
                    .ToArray();
            } catch { return System.Array.Empty<string>(); }
        }

        /// <summary>
        /// Returns an empty string on success and a short Korean reason otherwise, which is why
        /// callers test Length == 0 instead of a bool.
        /// </summary>
        private static string TryDeleteWhy(string path) {
            try {
                var fi = new System.IO.FileInfo(path);
                // The read-only flag is cleared first because FileInfo.Delete fails on read-only
                // files.
                if (fi.IsReadOnly) fi.IsReadOnly = false;
                fi.Delete();
                // A delete can return without error and still leave the file in place, so
                // existence is checked again and reported as not deleted.
                return System.IO.File.Exists(path) ? "안 지워짐" : "";
            } catch (System.UnauthorizedAccessException) { return "권한 없음"; }
            catch (System.IO.IOException ex) {
                const int ERROR_SHARING_VIOLATION = 32, ERROR_LOCK_VIOLATION = 33;
                // The low 16 bits of an HResult built from a Win32 error hold that error code.
                // Example: 0x80070020 gives 32, a sharing violation, which is what a setup that is
                // still running produces.
                int code = ex.HResult & 0xFFFF;
                if (code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION) return "다른 프로그램이 쥐고 있음";  // 실행 잠김
                // Other IO errors are reported with their numeric code.
                return "못 지움 " + code;
            } catch (System.Exception ex) { return ex.GetType().Name; }
        }

        /// <summary>
        /// True exactly when TryDeleteWhy reports no reason.
        /// </summary>
        private static bool TryDelete(string path) => TryDeleteWhy(path).Length == 0;

        // 다운로드 폴더의 실제 경로 — 리디렉트된 위치 포함, 실패 시 사용자 폴더의 Downloads
        private static string DownloadsFolder() {
            try {
                // Asks the shell for the known folder with this id, which follows a redirected
                // location; a null token means the current user, and 0 is the success result.
                if (SHGetKnownFolderPath(new System.Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, System.IntPtr.Zero, out var ptr) == 0) {
                    // The shell allocates the returned string with the COM allocator, so it is
                    // freed in finally even if marshalling throws.
                    try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr); }
                    finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptr); }
                }
            } catch { }
            // Reached when the shell call fails or throws. The profile's Downloads subfolder is
            // used only if it exists; otherwise null tells the sweep to leave Downloads out.
            var home = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"Downloads");
            return System.IO.Directory.Exists(home) ? home : null;
        }
        /// <summary>
        /// Paints one pill into r: a glow when hovered, a glass or white body depending on whether
        /// a banner image exists, an icon circle at the left, the label, and a light streak while
        /// _pillShine puts this idx inside its sweep window.
        /// </summary>
        private void DrawNavPill(System.Drawing.Graphics g, System.Drawing.Rectangle r, string icon, string text, System.Drawing.Color accent, bool hover, int idx) {
            if (r.Width <= 0 || r.Height <= 0) return;     // 0크기면 ArgumentException → 조기 return
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool hasImg = _bannerImage != null;
            // A hovered pill is drawn one pixel higher, and the glow, body and streak below all
            // follow the shifted rectangle.
            if (hover) r.Offset(0, -1);
            using var path = Forms.UiStyle.RoundedRect(r, r.Height / 2);
            if (hover) {   // 호버 글로우
                // Two glow rings are stacked, outer one first, each inflating r on every side;
                // over a banner image the alpha is 26 instead of 18.
                for (int k = 2; k >= 1; k--) {
                    var gr = System.Drawing.Rectangle.Inflate(r, Px(2 * k), Px(2 * k));
                    using var gp = Forms.UiStyle.RoundedRect(gr, gr.Height / 2);
                    using var gb = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(hasImg ? 26 : 18, accent));
                    g.FillPath(gb, gp);
                }
            }
            if (hasImg) {   // 배너 이미지 위 — 반투명 유리 + 흰 테두리
                using (var glass = new System.Drawing.Drawing2D.LinearGradientBrush(r,
                        System.Drawing.Color.FromArgb(hover ? 70 : 46, 255, 255, 255), System.Drawing.Color.FromArgb(hover ? 34 : 18, 255, 255, 255), 90f))
                    g.FillPath(glass, path);
                using var rim = new System.Drawing.Pen(System.Drawing.Color.FromArgb(hover ? 150 : 90, 255, 255, 255), 1f);
                g.DrawPath(rim, path);
            } else {        // 이미지 없음(대체 표시) — 흰 알약 + 진한 테두리
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.White)) g.FillPath(fill, path);
                using var rim = new System.Drawing.Pen(System.Drawing.Color.FromArgb(hover ? 255 : 170, accent), 1.2f);
                g.DrawPath(rim, path);
            }
            // 아이콘 + 텍스트(가로 막대: 앞에 아이콘 원 + 오른쪽 글씨)
            int circD = r.Height - Px(8);
            // The icon circle is a square whose side is the pill height minus Px(8), placed Px(4)
            // from the left and the top.
            var iconRect = new System.Drawing.Rectangle(r.X + Px(4), r.Y + Px(4), circD, circD);
            using (var circ = new System.Drawing.Drawing2D.LinearGradientBrush(iconRect, System.Windows.Forms.ControlPaint.Light(accent, 0.25f), accent, 90f))
                g.FillEllipse(circ, iconRect);
            using (var f2 = new System.Drawing.Font("Segoe UI Emoji", 8.5f))
                System.Windows.Forms.TextRenderer.DrawText(g, icon, f2, iconRect, System.Drawing.Color.White, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPadding);
            using (var f1 = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold)) {
                // The label box starts Px(4) after the circle and stops Px(10) short of the right
                // edge; the text is centered in that box, not in the whole pill.
                var txtRect = new System.Drawing.Rectangle(iconRect.Right + Px(4), r.Y, r.Right - iconRect.Right - Px(10), r.Height);
                System.Windows.Forms.TextRenderer.DrawText(g, text, f1, txtRect,
                    hasImg ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(30, 50, 80),
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPadding);
            }
            // 빛 쓸기(애니메이션 진행 중일 때만)
            float prog = _pillShine - idx;
            // prog lies between 0 and 1 only while _pillShine is between idx and idx+1, so pills
            // with successive idx values light up one after another as the timer advances.
            if (prog > 0 && prog < 1) {
                var st = g.Save();
                // Clipping to the pill path keeps the streak inside the rounded shape; Save and
                // Restore put the previous clip back for later drawing on this Graphics.
                g.SetClip(path, System.Drawing.Drawing2D.CombineMode.Intersect);
                int bw = Px(26);
                // bx moves from bw left of the pill to bw past its right edge as prog goes from 0
                // to 1. Example: width 100, bw 26 and prog 0.5 give bx = r.X + 50.
                float bx = r.X - bw + (r.Width + bw * 2) * prog;
                using var bp = new System.Drawing.Drawing2D.GraphicsPath();
                // The slanted quadrilateral runs from bx to bx+0.5·bw along the bottom and from
                // bx+0.6·bw to bx+1.1·bw along the top, so it leans right.
                bp.AddPolygon(new[] {
                    new System.Drawing.PointF(bx, r.Bottom), new System.Drawing.PointF(bx + bw * 0.6f, r.Y),
                    new System.Drawing.PointF(bx + bw * 1.1f, r.Y), new System.Drawing.PointF(bx + bw * 0.5f, r.Bottom) });
                using var bs = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(hasImg ? 70 : 90, 255, 255, 255));
                g.FillPath(bs, bp);
                g.Restore(st);
            }
        }

        /// <summary>
        /// Each call adds another set of mouse handlers to the banner and replaces _pillIdle with a
        /// new started timer.
        /// </summary>
        private void HookNavPills(System.Windows.Forms.Panel banner) {
            banner.MouseMove += (s, e) => {
                // The hover index is 1, 2 or 3 for the guide, market and game rectangles, checked
                // in that order so an overlap goes to the earlier one, and 0 for none.
                int h = _guideRect.Contains(e.Location) ? 1 : _marketRect.Contains(e.Location) ? 2 : _gameRect.Contains(e.Location) ? 3 : 0;
                // Repaints only when the hovered pill changes, not on every mouse move.
                if (h == _pillHover) return;
                _pillHover = h;
                InvalidatePills();
            };
            banner.MouseLeave += (s, e) => { if (_pillHover != 0) { _pillHover = 0; InvalidatePills(); } };
            // Every 9 seconds a shine pass starts, provided the form is not minimized, some form
            // of the application is active and the banner is visible.
            _pillIdle = new System.Windows.Forms.Timer { Interval = 9000 };
            _pillIdle.Tick += (s, e) => {
                if (WindowState == System.Windows.Forms.FormWindowState.Minimized ||
                    System.Windows.Forms.Form.ActiveForm == null) return;   // 최소화/비활성 → 빛 OFF
                if (_bannerPanel == null || !_bannerPanel.Visible) return;  // 배너가 보일 때만
                _pillShine = 0f;
                // The animation timer is created once and reused; because _pillShine was reset to
                // 0 just above, a pass that is still running starts over.
                if (_pillAnim == null) _pillAnim = NewPillAnim();
                _pillAnim.Start();
            };
            _pillIdle.Start();
        }
        private System.Windows.Forms.Timer NewPillAnim() {
            var t = new System.Windows.Forms.Timer { Interval = 40 };
            t.Tick += (s, e) => {
                // Each 40 ms tick adds 0.09, so a pass from 0 to 3 takes 34 ticks, about 1.4
                // seconds.
                _pillShine += 0.09f;
                // Parking _pillShine at -1 makes prog negative for every non-negative idx, so no
                // streak is drawn between passes.
                if (_pillShine >= 3f) { _pillShine = -1f; t.Stop(); }
                InvalidatePills();
            };
            return t;
        }
        private void InvalidatePills() {
            if (_bannerPanel == null || _bannerPanel.IsDisposed) return;
            // Only the union of the three pill rectangles is invalidated, inflated by Px(10) so
            // that the hover lift and glow outside each pill are repainted too.
            var u = System.Drawing.Rectangle.Union(System.Drawing.Rectangle.Union(_guideRect, _marketRect), _gameRect);
            if (!u.IsEmpty) _bannerPanel.Invalidate(System.Drawing.Rectangle.Inflate(u, Px(10), Px(10)));
        }
        /// <summary>
        /// Example: at 144 DPI Sc(16) is 24; the cast truncates, so Sc(7) at 120 DPI is 8, not
        /// 8.75.
        /// </summary>
        private int Sc(int v) => (int)(v * this.CurrentDpi / 96f);  // DPI 배율 적용

        // 카드 안 내용을 가운데 정렬 + 카드 크기 변경 시 자동 재정렬
        private void CenterCardContents(System.Windows.Forms.Panel card, int contentH, int contentW = 0) {
            // Positions are captured once, at call time; controls added to the card afterwards are
            // not moved by this method.
            var baseSpots = new System.Collections.Generic.List<(System.Windows.Forms.Control c, int l, int t)>();
            foreach (System.Windows.Forms.Control c in card.Controls) baseSpots.Add((c, c.Left, c.Top));
            void ctr() {
                int w = card.ClientSize.Width > 10 ? card.ClientSize.Width : contentW;
                // Example: a client height of 600 at 96 DPI with contentH 436 gives dy = 82; a
                // card shorter than its content gets 0, never a negative shift.
                int dy = Math.Max(0, (card.ClientSize.Height - Sc(contentH)) / 2);
                // A button whose right edge passes Sc(contentW − 40) is narrowed, but never below
                // Sc(110). With contentW 520 at 96 DPI the limit is 480, so a button at left 185
                // that is 400 wide becomes 295 wide.
                for (int i = 0; i < baseSpots.Count; i++) {
                    var s = baseSpots[i];
                    // 버튼 가로폭은 본문 폭(여백 제외)을 넘지 않게
                    if (s.c is System.Windows.Forms.Button && s.l + s.c.Width > Sc(contentW - 40))
                        s.c.Width = Math.Max(Sc(110), Sc(contentW - 40) - s.l);
                    // Each pass rebuilds positions from the captured originals, so repeated
                    // resizes do not accumulate the vertical offset.
                    s.c.Left = s.l; s.c.Top = s.t + dy;  // 가로는 좌측 시작
                }
            }
            // The handler is added on every call, so calling this twice for one card would stack
            // two layout passes.
            card.Resize += (s, e) => ctr();
            ctr();
        }

        // 단계 안내 밴드(정보 입력 → 이메일 인증 → 아이디·임시비밀번호 받기) — 라운드 카드 + 번호 배지
        private System.Windows.Forms.Panel MakeArtBand(System.Windows.Forms.Control parent) {
            // The band gets no position or size here; painting adapts to whatever size the caller
            // assigns.
            var band = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.White, Parent = parent };
            band.Paint += (s, e) => {
                int w = band.ClientSize.Width, h = band.ClientSize.Height;
                if (w <= 0 || h <= 0) return;
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var cp = Forms.UiStyle.RoundedRect(new System.Drawing.Rectangle(0, 0, w - 1, h - 1), Sc(16)))
                using (var cb = new System.Drawing.SolidBrush(NoticeCardFill))
                using (var pen = new System.Drawing.Pen(NoticeCardBorder, 1.5f)) { g.FillPath(cb, cp); g.DrawPath(pen, cp); }
                using var f1 = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold);
                using var fno = new System.Drawing.Font("맑은 고딕", 9f, System.Drawing.FontStyle.Bold);
                using var f2 = new System.Drawing.Font("맑은 고딕", 9f);
                // The badge diameter grows with band height but never drops below Sc(22); for
                // example a 150-pixel band gives 33.
                float badge = Math.Max(Sc(22), h * 0.22f), gap = Sc(9), step = Sc(30), pad = Sc(16);
                // The block is one badge row plus pad plus one caption line, and rowTop is where
                // that block starts when it is centered vertically.
                float rowTop = (h - (badge + pad + f2.Height)) / 2f;   // 세 칸 + 하단 안내를 세로 가운데로
                var labels = new[] { "정보 입력", "이메일 인증", "아이디 · 임시비밀번호 받기" };
                var widths = new float[labels.Length];
                float totalW = 0;
                // Each step's width is its badge, the gap and its measured label, so the row
                // centers exactly at the current font and DPI.
                for (int i = 0; i < labels.Length; i++) { widths[i] = g.MeasureString(labels[i], f1).Width; totalW += badge + gap + widths[i]; }
                // Two connector gaps of width step separate the three steps.
                totalW += step * (labels.Length - 1);
                // bx starts where the whole row is horizontally centered; cy is the badge center
                // line shared by badges, labels and connectors.
                float bx = (w - totalW) / 2f, cy = rowTop + badge / 2f;
                using var nb = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(30, 110, 190));
                using var nf = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                using var ink = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(64, 84, 112));
                using var connector = new System.Drawing.Pen(System.Drawing.Color.FromArgb(178, 206, 236), 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                var cs = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                for (int i = 0; i < labels.Length; i++) {
                    g.FillEllipse(nb, bx, cy - badge / 2f, badge, badge);
                    g.DrawString((i + 1).ToString(), fno, nf, new System.Drawing.RectangleF(bx, cy - badge / 2f, badge, badge), cs);
                    g.DrawString(labels[i], f1, ink, bx + badge + gap, cy - f1.Height / 2f);
                    bx += badge + gap + widths[i];
                    if (i < labels.Length - 1) {                   // 칸 사이를 잇는 점선(진행 흐름)
                        // The dotted connector is inset Sc(6) at each end of its gap so it does
                        // not touch the neighboring label or badge.
                        g.DrawLine(connector, bx + Sc(6), cy, bx + step - Sc(6), cy);
                        bx += step;
                    }
                }
                using var muted = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 140, 168));
                var fc = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center };
                g.DrawString("찾으신 정보로 로그인하시면 바로 이용하실 수 있습니다", f2, muted,
                    new System.Drawing.RectangleF(0, rowTop + badge + pad, w, f2.Height + 2), fc);
            };
            band.Resize += (s, e) => band.Invalidate();   // 크기 변경 시 다시 그림
            SetRoundedCardRegion(band);   // 둥근 모서리 영역
            return band;
        }

        // 카드 안에 들어가는 라벨/입력칸/버튼 헬퍼
        private System.Windows.Forms.Panel MakeCardOn(System.Windows.Forms.Control parent, int x, int y, int w, int h) {
            // x, y, w and h are 96-DPI units that pass through Sc.
            var p = new System.Windows.Forms.Panel { Location = new System.Drawing.Point(Sc(x), Sc(y)), Size = new System.Drawing.Size(Sc(w), Sc(h)), BackColor = System.Drawing.Color.White, Parent = parent };
            p.Paint += RoundedCardPaint;
            SetRoundedCardRegion(p);
            return p;
        }
        // 카드 제목
        private System.Windows.Forms.Label CardTitle(System.Windows.Forms.Control parent, string text)
            => new System.Windows.Forms.Label { Text = text, Location = new System.Drawing.Point(Sc(20), Sc(14)), AutoSize = true, Font = new System.Drawing.Font("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(30, 86, 160), BackColor = NoticeCardFill, Parent = parent };
        // 라벨–입력칸 같은 줄: 라벨을 y+6 에 두어 입력칸과 가로 중심선을 맞춤
        private System.Windows.Forms.Label CardLabel(System.Windows.Forms.Control parent, string text, int x, int y)
            => new System.Windows.Forms.Label { Text = text, Location = new System.Drawing.Point(Sc(x), Sc(y + 6)), AutoSize = true, Font = new System.Drawing.Font("맑은 고딕", 9f), ForeColor = System.Drawing.Color.FromArgb(50, 50, 50), BackColor = NoticeCardFill, Parent = parent };
        private System.Windows.Forms.TextBox CardBox(System.Windows.Forms.Control parent, int x, int y, int w, bool password = false) {
            var t = new System.Windows.Forms.TextBox { Location = new System.Drawing.Point(Sc(x), Sc(y)), Font = new System.Drawing.Font("맑은 고딕", 9f) };
            // 세로는 폰트 기준 자동, 폭만 DPI 배율 적용
            t.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            t.UseSystemPasswordChar = password;
            t.Parent = parent;
            t.Width = Sc(w);
            return t;
        }
        private System.Windows.Forms.Button CardButton(System.Windows.Forms.Control parent, string text, int x, int y, int w, int h, System.Drawing.Color back, float fontSize = 9f) {
            var b = Dalvavel.UI.Forms.UiStyle.MakeCardButton(text, new System.Drawing.Point(Sc(x), Sc(y)), new System.Drawing.Size(Sc(w), Sc(h)), back);
            // The font set here replaces any font MakeCardButton assigned, so fontSize decides the
            // text size.
            b.Font = new System.Drawing.Font("맑은 고딕", fontSize, System.Drawing.FontStyle.Bold);
            b.Parent = parent;
            return b;
        }

        // 라이트 패널(범용 오버레이용)
        private System.Windows.Forms.Panel MakeOverlayPanel() {
            // The panel starts hidden, fills its parent, and scrolls when its content is larger
            // than it.
            return new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White, AutoScroll = true, Visible = false };
        }
        private void ShowResetPanel() {
            // The panel is built and registered only on first use and reused afterwards, so typed
            // values persist between showings until ClearResetPanelInputs runs.
            if (_pnlReset == null) { _pnlReset = BuildResetPanel(); RegisterOverlay(_pnlReset); }
            ShowOverlay(_pnlReset);
            _ = UpdateResetQuotaAsync();   // 오늘 남은 초기화 횟수 — 호출 실패해도 무시
        }

        // 인증 초기화(한 지점당 IP 1개 정책 대응)
        private System.Windows.Forms.Panel BuildResetPanel() {
            var p = MakeOverlayPanel();
            // 카드는 고정 크기로 가운데 배치, 넘치면 세로 스크롤.
            var host = BuildOverlayShell(p, null, 520);
            // CardW and CardH are 96-DPI units; ctr scales them with Sc.
            const int CardW = 520, CardH = 436;
            var card = MakeCardOn(host, 0, 0, CardW, CardH);
            void ctr() {
                // The scroll minimum is cleared first so that a host that grows back above the
                // card height loses its scrollbar.
                host.AutoScrollMinSize = new System.Drawing.Size(0, 0);
                int sw = Sc(CardW), sh = Sc(CardH);
                // Example: a host 900 wide at 96 DPI puts the 520-wide card at left 190; a host
                // narrower than the card pins it at 0 rather than a negative offset.
                int left = Math.Max(0, (host.ClientSize.Width - sw) / 2);
                int top = Math.Max(0, (host.ClientSize.Height - sh) / 2);
                card.Location = new System.Drawing.Point(left, top);
                // Only vertical overflow gets a scroll range; the width stays 0.
                if (sh > host.ClientSize.Height) host.AutoScrollMinSize = new System.Drawing.Size(0, sh);
            }
            host.Resize += (s, e) => ctr();
            ctr();

            CardTitle(card, "🔄 맵토리 PC 인증 초기화");
            var hint = new System.Windows.Forms.Label { Text = "한 지점당 IP 1개만 사용할 수 있습니다. 새 PC로 옮기려면 아래 정보를 입력해\n기존 인증을 초기화하세요. (공유기 사용 시 여러 대 사용 가능)", Location = new System.Drawing.Point(Sc(24), Sc(48)), AutoSize = true, Font = new System.Drawing.Font("맑은 고딕", 8.5f), ForeColor = System.Drawing.Color.FromArgb(90, 90, 90), BackColor = NoticeCardFill, Parent = card };

            // Labels sit at x 24 and boxes at x 119, 300 wide, in rows every 36 units from y 88;
            // the last row adds 4 more, so the verify box lands at y 236.
            int lx = 24, fx = 24 + 95, fw = 300, ty = 88, rh = 36;
            CardLabel(card, "아 이 디", lx, ty); _rsId = CardBox(card, fx, ty, fw); ty += rh;        // 아이디(지점 식별)
            CardLabel(card, "대 표 자", lx, ty); _rsPresident = CardBox(card, fx, ty, fw); ty += rh;  // 대표자명(본인 확인)
            CardLabel(card, "비밀번호", lx, ty); _rsPw = CardBox(card, fx, ty, fw, true); ty += rh;  // 비밀번호(본인 확인)
            CardLabel(card, "사업자번호", lx, ty); _rsBizNo = CardBox(card, fx, ty, fw); ty += rh + 4;        // 사업자번호(본인 확인)

            // 인증요청→번호입력 흐름: 본인확인 정보 선검증 → 통과 시 이메일 발송
            _rsVerify = new Forms.VerifyBox(_formMailService, _dbService, Dalvavel.Core.Services.FormMailService.CodePurpose.PcReset, null, true){ PreCheckAsync = VerifyResetInfoAsync, Parent = card };
            // The verify box spans the label column and the box column together, fw + 95 = 395
            // units.
            _rsVerify.SetBounds(Sc(lx), Sc(ty), Sc(fw + 95), _rsVerify.PreferredHeight);

            // 아이디 입력란을 떠나면(인증요청 전에도) 남은 횟수를 먼저 표시
            _rsId.Leave += (s, e) => _ = UpdateResetQuotaAsync();

            var go = CardButton(card, "✅ 인증 초기화", 185, 364, 150, 36, BtnBlue);
            go.Click += async (s, e) => {
                // The checks run in a fixed order: business number, id and representative, email
                // verification, password, online state, daily quota, and only then the server
                // request. The first failure shows an alert and stops.
                string id = _rsId.Text.Trim(), president = _rsPresident.Text.Trim(), bizNo = _rsBizNo.Text.Trim();
                string pw = Dalvavel.Core.Utils.IntranetUtil.NormalizeCompat(_rsPw.Text);   // 호환형 문자 정규화
                if (!Dalvavel.Core.Utils.IntranetUtil.IsBizNo(bizNo)) { ShowCustomAlert("사업자번호", "세무·매출 보고에 쓰는 사업자번호를 정확히 입력해 주세요."); return; }
                if (id.Length == 0 || president.Length == 0) { ShowCustomAlert("인증 초기화", "아이디와 대표자명을 입력하세요."); return; }
                if (!_rsVerify.IsVerified) { ShowCustomAlert("인증 초기화", "인증요청을 누르신 후 이메일 인증번호를 확인 버튼으로 검증하세요."); return; }
                // 본인 확인(계정 비밀번호) 통과 시 서버 검증 후 초기화한다.
                if (pw.Length == 0) { ShowCustomAlert("인증 초기화", "계정 비밀번호를 입력하세요. 초기 비밀번호인 경우도 초기비밀번호(초기화 안내 자동배포본) 를 입력하시면 확인 후 초기화됩니다."); return; }
                // 온라인 전용 — 오프라인/망차단이면 서버 확인이 불가능하므로 안내만 표시.
                if (!_dbService.IsOnline) { ShowCustomAlert("인증 초기화", "온라인 연결이 꼭 필요합니다.\n오프라인/망차단 환경에서는 인증 초기화를 진행할 수 없습니다."); return; }
                // 인증코드 소모 전에 오늘 남은 횟수를 먼저 확인한다 — 한도 도달 시 인증코드는 소모하지 않는다.
                int resetCap = 2;
                // The quota is read before the reset request so that an exhausted day does not
                // spend the issued email code; -1 means unknown and lets the request go ahead.
                long remain = await _dbService.GetPcResetRemainingTodayAsync(id);
                if (remain != -1 && remain <= 0) { ShowCustomAlert("인증 초기화", $"이 아이디/계정은 '오늘' 인증 초기화를 이미 {resetCap}회 사용해 더 이상 진행할 수 없습니다.\n❗ 한지점당 IP 1개 정책이며, 한 지점 다른 PC에는 영향을 주지 않습니다."); await UpdateResetQuotaAsync(); return; }
                // The code last issued by the mail service is sent together with the identity
                // fields.
                var fr = await _dbService.RequestPcIpResetAsync(id, president, pw, _formMailService.LastIssuedCode, bizNo);
                // On success the verification and the mail session are cleared and the inputs
                // wiped, so a later reset needs a new code; the login screen is shown last.
                if (fr?.Ok == true) { await UpdateResetQuotaAsync(); ShowCustomAlert("인증 초기화", fr.Message); _rsVerify.Reset(); _formMailService.InvalidateSession(); ClearResetPanelInputs(); ShowLogin(); }   // 인증 사용됨 → 다음 시도는 새 인증번호
                else ShowCustomAlert("인증 실패", fr?.Message ?? "입력한 신원 정보(아이디/대표자명/비밀번호)를 다시 확인해 주세요.");
            };
            // Starts empty and is filled by UpdateResetQuotaAsync.
            _rsQuotaLabel = new System.Windows.Forms.Label { Text = "", Location = new System.Drawing.Point(Sc(24), Sc(408)), AutoSize = true, Font = new System.Drawing.Font("맑은 고딕", 8.5f), ForeColor = System.Drawing.Color.FromArgb(120, 130, 150), BackColor = NoticeCardFill, Parent = card };
            Dalvavel.UI.Forms.UiStyle.RoundifyFields(card, Dalvavel.UI.Forms.UiStyle.FieldFill);   // 입력칸 둥글게
            Dalvavel.UI.Forms.UiStyle.AttachPasswordEyes(card);   // 비밀번호 보기 버튼
            // CenterCardContents snapshots the card's controls, so it is called after they have
            // been created.
            CenterCardContents(card, CardH, CardW);
            return p;
        }
        private void ClearResetPanelInputs() {
            // The input fields exist only after BuildResetPanel has run, so without the panel
            // there is nothing to clear.
            if (_pnlReset == null) return;
            _rsId.Clear(); _rsPresident.Clear(); _rsPw.Clear(); _rsBizNo.Clear(); _rsVerify.Reset();
        }

        // 인증 초기화 화면: "오늘 남은 초기화 횟수" 표시(하루 2회 한도) — 서버에서 산출
        private async System.Threading.Tasks.Task UpdateResetQuotaAsync(string idOverride = null) {
            if (_pnlReset == null) return;
            var id = (idOverride ?? _rsId.Text).Trim();
            // When the id box is empty, the last looked-up id is reused, so clearing the box keeps
            // showing the same count.
            if (id.Length == 0) id = _rsLastQuotaId ?? "";   // 조회할 아이디가 없어지면 마지막 값 유지
            int cap = 2;   // 하루 인증 초기화 허용 횟수
            if (id.Length == 0) { SetResetQuotaText($"인증 초기화는 하루 {cap}회까지 가능합니다.", System.Drawing.Color.FromArgb(120, 130, 150)); return; }
            _rsLastQuotaId = id;                 // 아이디칸이 비워져도 횟수 줄을 유지
            int remain = await _dbService.GetPcResetRemainingTodayAsync(id);
            // The form may have been disposed while the lookup was awaited, in which case the
            // label is left alone.
            if (_pnlReset == null || IsDisposed) return;
            // A negative result such as -1 is treated as unknown and shows only the general daily
            // limit.
            if (remain < 0) { SetResetQuotaText($"인증 초기화는 하루 {cap}회까지 가능합니다.", System.Drawing.Color.FromArgb(120, 130, 150)); return; }
            // Zero is shown in red; a positive count is shown in blue with the number remaining.
            if (remain == 0) SetResetQuotaText($"금일 인증 초기화 가능 횟수를 모두 사용했습니다. (하루 {cap}회)", System.Drawing.Color.FromArgb(216, 67, 21));
            else SetResetQuotaText($"금일 남은 인증 초기화 가능 횟수: {remain}회 (하루 {cap}회)", System.Drawing.Color.FromArgb(30, 86, 160));
        }

    }
}
