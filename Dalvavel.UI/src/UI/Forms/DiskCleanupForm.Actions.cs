/*
 * Measures the drives, the temp folders and several download folders, empties them on request, and
 * finds large files to send to the recycle bin. Each measurement marks a hidden folder label's
 * SizeBar busy through BarBusy, then stores the byte count with BarSet. RefreshCleanButtons runs
 * on the form's animation timer and reads those bars to set button captions, the total and the
 * platter drawing. The Show*Async methods fill _inaviDirs, _oemDirs, _busDirs and _mineDir, which
 * EmptyVendorAsync and RowDrive later read. Scan and advise share _scanCts, _jobKind and _jobSeq,
 * so one runs at a time and late results from a stopped run are dropped.
 */
using Dalvavel.Core.Services;
using Dalvavel.Core.Models;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms
{
    public partial class DiskCleanupForm
    {
        /// <summary>비우기 단추의 글·합계·원판 그림을 지금 잰 양에 맞춘다.</summary>
        void RefreshCleanButtons()
        {
            // Runs on every animation tick, so it only reads the measured bars and never touches
            // the disk; pkg, best and bestBtn collect totals over the buttons that can be emptied
            // right now.
            long pkg = 0;           // 지금 지울 수 있는 양의 합
            long best = 0;          // 가장 많이 비울 수 있는 단추의 양
            CleanButton? bestBtn = null;
            foreach (var (btn, row) in _rowOf)
            {
                // A bar that is still measuring, or a label with no bar, gives -1, which the
                // caption below shows as "measuring".
                long bytes = _barOf.TryGetValue(row, out var b) && !b.Busy ? b.Bytes : -1;
                // The order of tests matters: unknown first, then nothing to free, then a disabled
                // idle button, then the size. For example, 2147483648 bytes on an enabled button
                // reads "2.0GB 비우기".
                var sub = bytes < 0 ? "재는 중…"
                        : bytes == 0 ? "비울 것 없음 ✓"
                        : !btn.Enabled && !btn.Working ? "여기서는 비우지 않습니다"
                        : ArtControl.Gb(bytes) + " 비우기";
                // The caption is set only when it differs, so repeated ticks do not reassign the
                // same text every 40 ms.
                if (btn.SubText != sub)
                {
                    btn.SubText = sub;
                }
                // Only enabled buttons that are not running count toward the total, so a folder
                // being emptied drops out of the sum at once.
                if (bytes > 0 && btn.Enabled && !btn.Working)
                {
                    pkg += bytes;
                    if (bytes > best)
                    {
                        best = bytes;
                        bestBtn = btn;
                    }
                }
                // Each button's animation advances once per refresh, along with the caption.
                btn.Step(0.04f);
            }
            foreach (var btn in _rowOf.Keys)
            {
                // Only the single largest button is flagged, and only when it can free at least 1L
                // << 30 = 1073741824 bytes; with 800 MB as the largest, no button is flagged.
                btn.Hot = ReferenceEquals(btn, bestBtn) && best >= 1L << 30;   // 1GB 넘게 비울 수 있는 단추를 돋보이게
            }

            // With pkg = 3221225472 the label reads "지금 비울 수 있는 공간\n약 3.0GB"; with nothing to free
            // it shows the "almost nothing" line.
            var total = pkg > 0 ? "지금 비울 수 있는 공간\n약 " + ArtControl.Gb(pkg) : "비울 것이 거의 없습니다 ✓";
            if (_lblTotal.Text != total)
            {
                _lblTotal.Text = total;
            }

            // The platter drawing is only visible in the wide layout that Relayout picks, so this
            // grouping is skipped otherwise.
            if (_art.Visible)
            {
                // 비울 몫을 드라이브별로 묶어, 가장 많은 드라이브의 원판을 그린다
                var byDrive = new Dictionary<string, List<DiskPlatterArt.Slice>>(StringComparer.OrdinalIgnoreCase);
                foreach (var (btn, row) in _rowOf)
                {
                    var bytes = _barOf.TryGetValue(row, out var b) && !b.Busy ? b.Bytes : -1;
                    if (bytes > 0 && btn.Enabled)
                    {
                        var dr = RowDrive(btn);
                        // Buttons whose folder has no readable drive root are left out of every
                        // drive's slices.
                        if (dr.Length > 0)
                        {
                            if (!byDrive.TryGetValue(dr, out var ls))
                                byDrive[dr] = ls = new List<DiskPlatterArt.Slice>();
                            // The slice name is the button caption with its emoji and the words
                            // for empty and clean removed, e.g. "🧹  아이나비" becomes "아이나비".
                            ls.Add(new DiskPlatterArt.Slice(btn.Text.Replace("🧹", "").Replace("📥", "").Replace("비우기", "").Replace("청소", "").Trim(), bytes, btn.Fill));
                        }
                    }
                }
                // Picks the drive whose slices add up to the most bytes; when no button has bytes,
                // the drawing falls back to "C:".
                var drv = byDrive.OrderByDescending(kv => kv.Value.Sum(s => s.Bytes)).Select(kv => kv.Key).FirstOrDefault() ?? "C:";
                _art.Drive = drv;
                // Total and free are only updated when ShowDisks has measured that drive, so an
                // unmeasured drive keeps the previous figures.
                if (_driveSize.TryGetValue(drv, out var ds)) { _art.Total = ds.Total; _art.Free = ds.Free; }
                _art.Slices = byDrive.TryGetValue(drv, out var sl) ? sl : new List<DiskPlatterArt.Slice>();
                _art.Info = _diskInfo.TryGetValue(drv, out var info) ? info : "";
                _art.Step(0.04f);
            }
        }

        /// <summary>비우기 단추가 덮는 폴더가 있는 드라이브.</summary>
        string RowDrive(CleanButton btn)
        {
            // Maps each button to one folder: the temp path, _mineDir, or the first entry of the
            // matching list; any button not matched earlier uses _busDirs. An empty list gives "".
            string dir = ReferenceEquals(btn, _btnClean) ? Path.GetTempPath()
                       : ReferenceEquals(btn, _btnMine) ? _mineDir
                       : ReferenceEquals(btn, _btnInavi) ? _inaviDirs.FirstOrDefault() ?? ""
                       : ReferenceEquals(btn, _btnOem) ? _oemDirs.FirstOrDefault() ?? "" : _busDirs.FirstOrDefault() ?? "";
            // "C:\Users\x\AppData\Local\Temp\" gives root "C:\" and returns "C:"; an empty or
            // unparseable path returns "".
            try { return dir.Length == 0 ? "" : (Path.GetPathRoot(dir) ?? "").TrimEnd('\\'); } catch { return ""; }
        }

        /// <summary>
        /// Labels without a registered bar are ignored.
        /// </summary>
        void BarBusy(Label lbl, bool busy) { if (_barOf.TryGetValue(lbl, out var b)) b.Busy = busy; }
        /// <summary>
        /// Storing a size clears the busy flag, then rescales every bar to a shared maximum so
        /// their lengths compare.
        /// </summary>
        void BarSet(Label lbl, long bytes)
        {
            if (!_barOf.TryGetValue(lbl, out var b)) return;
            b.Busy = false; b.SetBytes(bytes);
            // The scale never drops below 1 GiB. Bars of 300 MB and 2.5 GB share a 2.5 GB maximum,
            // while all bars under 1 GB share a 1 GB maximum, so small amounts draw short.
            var mx = Math.Max(1L << 30, _barOf.Values.Max(x => x.Bytes));
            foreach (var x in _barOf.Values) x.Max = mx;
        }

        /// <summary>드라이브별 용량을 읽어 게이지·드라이브 목록에 채운다.</summary>
        async void ShowDisks()
        {
            // Drive sizes are read off the UI thread; any failure leaves the list empty or partial
            // instead of throwing.
            var items = await Task.Run(() =>
            {
                var list = new List<(string Name, long Total, long Free)>();
                try
                {
                    foreach (var d in DriveService.LocalFixedDrives())
                        list.Add((d.Name.TrimEnd('\\'), d.TotalSize, d.TotalFreeSpace));
                }
                catch { }
                return list;
            });
            // The await can finish after the window closed, so nothing is touched on a disposed
            // form.
            if (IsDisposed) return;

            // Each drive becomes "D: 여유 x / 전체 y". With 5 drives the loop makes one line of 3 and
            // one of 2, and only the first two lines are kept, so at most 6 drives are shown.
            var ds = items.Select(d => $"{d.Name} 여유 {Gb(d.Free)} / 전체 {Gb(d.Total)}").ToList();
            var lines = new List<string>();
            for (int i = 0; i < ds.Count; i += 3) lines.Add(string.Join("      ", ds.Skip(i).Take(3)));
            _lblDisk.Text = string.Join(Environment.NewLine, lines.Take(2));
            // The gauge gets the full list regardless of the two-line text limit.
            _gauge.SetDrives(items.Select(d => new DiskGaugeStrip.Drive(d.Name, d.Total, d.Free)).ToList());
            foreach (var d in items)
            {
                var root = d.Name.TrimEnd('\\');
                // _driveSize is what RefreshCleanButtons reads for the platter's total and free
                // space.
                _driveSize[root] = (d.Total, d.Free);
                if (!_diskInfo.ContainsKey(root))   // 구매 의뢰용 설명은 드라이브마다 한 번만 읽는다
                {
                    // The empty placeholder marks the drive as requested, so later ShowDisks calls
                    // do not start a second read while the first is running.
                    _diskInfo[root] = "";
                    // The description is read on a worker thread and stored on the UI context; a
                    // failed or cancelled read keeps the empty placeholder.
                    Task.Run(() => DriveService.DescribeDiskOf(root))
                        .ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) _diskInfo[root] = t.Result; },
                            TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
            // The selected drive survives the refill by matching its root. "D:  (120.5GB 여유)"
            // gives "D:", which matches the new item beginning "D: ". If there is no match, the
            // first drive is selected.
            var before = _cmbDrive.SelectedItem as string;
            var keepRoot = before?.Split(' ')[0];
            _cmbDrive.Items.Clear();
            foreach (var d in items) _cmbDrive.Items.Add($"{d.Name}  ({Gb(d.Free)} 여유)");
            var keep = keepRoot == null ? -1 : _cmbDrive.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith(keepRoot + " ", StringComparison.Ordinal));
            if (_cmbDrive.Items.Count > 0) _cmbDrive.SelectedIndex = keep >= 0 ? keep : 0;
        }

        /// <summary>
        /// Divides by 1073741824 (1 GiB) with one decimal, so 1610612736 gives "1.5GB". The Bytes
        /// helper below switches to whole MB under 1 GiB, so 524288000 gives "500MB" and 2147483648
        /// gives "2.00GB".
        /// </summary>
        static string Gb(long b) => $"{b / 1073741824.0:F1}GB";

        /// <summary>1GB 아래면 MB로, 그 이상이면 GB로.</summary>
        static string Bytes(long b) => b < 1L << 30 ? $"{b / 1048576.0:F0}MB" : $"{b / 1073741824.0:F2}GB";

        // ---------------------------------------------------------- 제조사 프로그램 폴더

        /// <summary>순정 지도 프로그램의 기본 받는 폴더.</summary>
        internal static string OemDefaultFolder()
        {
            // This path under the user profile's Downloads is checked by ShowOemAsync even when no
            // setting names a folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "NaU");
        }

        /// <summary>
        /// Returns two configured download folders read from text settings, or "" for each one not
        /// found. Read errors are swallowed, so callers always get two strings.
        /// </summary>
        static (string inavi, string oem) VendorFolders()
        {
            var inavi = "";
            try
            {
                // Each install home found by ProgramHomes is tried in turn; the first non-empty
                // DefaultDownloadFolder= value ends the search.
                foreach (var home in ProgramHomes("아이나비 매니저"))
                {
                    var ini = Path.Combine(home, "INaviLauncherConfig.ini");
                    if (!File.Exists(ini)) continue;
                    foreach (var line in File.ReadAllLines(ini))
                    {
                        var t = line.Trim();
                        if (t.StartsWith("DefaultDownloadFolder=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the text after the key is kept, trimmed. A key with an empty
                            // value leaves inavi empty, so the next home is tried.
                            inavi = t.Substring("DefaultDownloadFolder=".Length).Trim();
                            break;
                        }
                    }
                    if (inavi.Length > 0) break;
                }
            }
            catch { }

            var oem = "";
            try
            {
                // Two ini names under the roaming AppData folder are tried in order. The first
                // non-empty StorageFolder= value wins, with forward slashes turned into
                // backslashes.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navigation Updater");
                foreach (var name in new[] { "nau.ini", "nau_KR.ini" })
                {
                    var ini = Path.Combine(dir, name);
                    if (!File.Exists(ini)) continue;
                    foreach (var t in File.ReadAllLines(ini).Select(l => l.Trim()))
                    {
                        if (t.StartsWith("StorageFolder=", StringComparison.OrdinalIgnoreCase))
                        {
                            var p = t.Substring("StorageFolder=".Length).Trim().Replace('/', '\\');
                            if (p.Length > 0) { oem = p; break; }
                        }
                    }
                    if (oem.Length > 0) break;
                }
            }
            catch { /* 설정 읽기 실패여도 표준 경로 폴더는 살펴본다 */ }
            return (inavi, oem);
        }

        /// <summary>드라이브 통째나 시스템·개인 폴더라 비우면 안 되는 자리인가.</summary>
        static bool UnsafeToEmpty(string dir)
        {
            // Guards every emptying path: a drive root or one of six special folders counts as
            // unsafe. Any path error also counts as unsafe, so doubtful paths are never emptied.
            try
            {
                var full = Path.GetFullPath(dir).TrimEnd('\\');
                var root = (Path.GetPathRoot(full) ?? "").TrimEnd('\\');
                // "D:\" normalises to "D:", the same length as its root, so it is caught; "D:\A"
                // (length 4) is longer than root + 1 and passes.
                if (full.Length <= root.Length + 1) return true;   // 드라이브 전체
                foreach (var e in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                              Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile,
                              Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments })
                {
                    var p = Environment.GetFolderPath(e).TrimEnd('\\');
                    // Only an exact case-insensitive match with a special folder counts here. A
                    // folder beneath one of them is judged like any other path.
                    if (p.Length > 0 && string.Equals(full, p, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { return true; }
            return false;
        }

        /// <summary>폴더를 통째로 지운다 — 링크는 안을 건드리지 않고 링크만 지운다.</summary>
        static void DeleteTree(DirectoryInfo d)
        {
            // Recursive delete that keeps going past failures. Unreadable files and locked folders
            // are skipped silently, so the tree may be left partly in place.
            try
            {
                // For a link (reparse point) only the link entry is removed, so the folder it
                // points to is never walked or emptied.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { try { d.Delete(false); } catch { } return; }
                foreach (var f in d.EnumerateFiles())
                {
                    // The read-only flag is cleared first, because a read-only file would
                    // otherwise refuse deletion.
                    try { f.IsReadOnly = false; f.Delete(); } catch { }
                }
                // _백업 folders at any depth are kept, as DirBytes leaves them out of the size.
                foreach (var sub in d.EnumerateDirectories())
                    if (!IsKeptBackup(sub.FullName)) DeleteTree(sub);
                // Attributes are reset so a read-only or hidden folder can go; the delete is not
                // recursive, so a folder that still holds a kept backup or a locked file stays.
                try { d.Attributes = FileAttributes.Directory; d.Delete(false); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Sums file sizes for the emptying features. It does not follow links, skips folders it
        /// cannot read, and leaves out anything inside a _백업 folder, so the total matches what
        /// DeleteTree would really remove.
        /// </summary>
        static long DirBytes(string dir)
        {
            long sum = 0;
            try
            {
                // RecurseSubdirectories with IgnoreInaccessible walks the whole tree without
                // stopping at a denied folder.
                var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                                   AttributesToSkip = FileAttributes.ReparsePoint };
                foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", opt))
                {
                    // IsKeptBackup matches "\_백업\" anywhere in the path, or a path ending in
                    // "\_백업": "D:\x\_백업\a.img" is skipped, "D:\x\_백업2\a.img" is not.
                    if (IsKeptBackup(f.FullName)) continue;
                    try { sum += f.Length; } catch { }
                }
            }
            catch { }
            return sum;
        }

        /// <summary>덮기 전에 떠 둔 '_백업' 폴더 안인가.</summary>
        static bool IsKeptBackup(string path) =>
            path.IndexOf("\\_백업\\", StringComparison.OrdinalIgnoreCase) >= 0
            || path.EndsWith("\\_백업", StringComparison.OrdinalIgnoreCase);

        /// <summary>맵토리 받는 폴더와 같은 자리인가.</summary>
        static bool SameAsDalvavelPlace(string dir)
        {
            // The settings are loaded on every call, so a changed download path is picked up at
            // once; any load failure means "not the same".
            try
            {
                // Both sides are trimmed of spaces and trailing backslashes and compared without
                // case, so "D:\Maps\" equals "d:\maps". No full-path normalisation is done.
                var mine = (new AppSettingsService().Load().DownloadPath ?? "").Trim().TrimEnd('\\');
                return mine.Length > 0 && string.Equals(dir.Trim().TrimEnd('\\'), mine, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the four folder measurements one after another, each awaiting its own background
        /// size walk. VendorFolders runs first on the calling thread, because two of the
        /// measurements need its configured paths.
        /// </summary>
        async Task MeasureVendorsAsync()
        {
            var (inaviDir, oemDir) = VendorFolders();
            await ShowInaviAsync(inaviDir);
            await ShowMineAsync();   // 제조사 지도를 내려받아 두는 맵토리 받는 폴더
            await ShowOemAsync(oemDir);
            await ShowBusAsync();    // 상용차 프로그램 받는 폴더 — 받은 지도 파일이 쌓인다
        }

        /// <summary>모든 고정 드라이브의 Program Files 아래에 있는 그 이름의 설치 폴더.</summary>
        static List<string> ProgramHomes(string name)
        {
            // For each fixed drive, checks both Program Files folder names for a subfolder with
            // the given name. Existing paths are kept once each, ignoring case.
            var homes = new List<string>();
            try
            {
                foreach (var d in DriveService.LocalFixedDrives())
                    foreach (var pf in new[] { "Program Files (x86)", "Program Files" })
                    {
                        var p = Path.Combine(d.Name, pf, name);
                        if (Directory.Exists(p) && !homes.Contains(p, StringComparer.OrdinalIgnoreCase)) homes.Add(p);
                    }
            }
            catch { }
            return homes;
        }

        /// <summary>아이나비 받는 폴더는 한 곳이 아니다 — 설정 파일이 가리키는 폴더와 설치 폴더의 Download 를 함께 본다.</summary>
        async Task ShowInaviAsync(string configured)
        {
            // Rebuilds _inaviDirs from scratch on each call, so a rerun after emptying never keeps
            // stale entries.
            _inaviDirs.Clear();
            var pool = new List<string>();
            try { pool.AddRange(InaviBootstrapService.DownloadDirs()); } catch { }
            foreach (var home in ProgramHomes("아이나비 매니저"))
            {
                var down = Path.Combine(home, "Download");
                if (!pool.Contains(down, StringComparer.OrdinalIgnoreCase)) pool.Add(down);
            }
            // Candidates are kept only if they exist, are not a root or special folder, are not
            // the app's own download folder, and are not already listed.
            foreach (var d in pool)
                if (Directory.Exists(d) && !UnsafeToEmpty(d) && !SameAsDalvavelPlace(d) && !_inaviDirs.Contains(d, StringComparer.OrdinalIgnoreCase)) _inaviDirs.Add(d);

            // When the configured folder is the app's own download folder, the label gets a note
            // that it is emptied by the other button instead.
            var mineNote = configured.Length > 0 && SameAsDalvavelPlace(configured) ? "  ·  지금은 맵토리 받는 폴더에 받아 위에서 같이 비웁니다" : "";
            // The configured folder is added last, only when the same checks pass and it is not
            // already present under a trailing-backslash variant.
            if (configured.Length > 0 && !SameAsDalvavelPlace(configured)
                && Directory.Exists(configured) && !UnsafeToEmpty(configured)
                && !_inaviDirs.Any(d => string.Equals(d.TrimEnd('\\'), configured.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                _inaviDirs.Add(configured);

            // With no folder, the label says either that the program is absent (no candidates at
            // all) or that its first candidate does not exist. The bar is set to 0 so it leaves
            // the busy state.
            if (_inaviDirs.Count == 0)
            {
                _lblInavi.Text = pool.Count == 0 ? "아이나비 매니저가 이 PC 에 없습니다" : pool[0] + "  ·  폴더 없음" + mineNote;
                BarSet(_lblInavi, 0);
                _btnInavi.Enabled = false;
                return;
            }
            _lblInavi.Text = string.Join("  |  ", _inaviDirs) + "  ·  용량 계산 중...";
            BarBusy(_lblInavi, true);
            // sizes[i] belongs to dirsNow[i], a copy that a second measurement cannot change; the
            // label below relies on that order.
            var dirsNow = _inaviDirs.ToList();
            var sizes = await Task.Run(() => dirsNow.Select(DirBytes).ToList());
            // If the window was closed during the walk, the labels and bars are left untouched.
            if (IsDisposed) return;
            _lblInavi.Text = string.Join("   |   ", dirsNow.Select((d, i) => $"{d}  ·  {Bytes(sizes[i])}")) + mineNote;
            BarSet(_lblInavi, sizes.Sum());
            // The button is enabled only when there is something to free. A zero total keeps it
            // disabled and shows "nothing to free".
            _btnInavi.Enabled = sizes.Sum() > 0;
        }

        async Task ShowOemAsync(string configured)
        {
            // The default folder is listed first if it exists; a configured folder is added only
            // when it is different, safe, and not the app's own folder.
            _oemDirs.Clear();
            var standard = OemDefaultFolder();
            if (Directory.Exists(standard)) _oemDirs.Add(standard);
            // 설정이 맵토리 받는 폴더를 가리키면 여기서는 비우지 않는다
            var cfgIsMine = configured.Length > 0 && SameAsDalvavelPlace(configured);
            if (configured.Length > 0 && !cfgIsMine
                && Directory.Exists(configured) && !string.Equals(configured.TrimEnd('\\'), standard.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && !UnsafeToEmpty(configured))
                _oemDirs.Add(configured);

            // When neither folder exists, the label shows the default path, plus the configured
            // one if it points at the app's own folder.
            if (_oemDirs.Count == 0)
            {
                _lblOem.Text = standard + "  ·  폴더 없음" + (cfgIsMine ? "  (지금 설정은 맵토리 받는 폴더 " + configured + ")" : "");
                BarSet(_lblOem, 0);
                _btnOem.Enabled = false;
                return;
            }

            _lblOem.Text = string.Join("  |  ", _oemDirs) + "  ·  용량 계산 중...";
            BarBusy(_lblOem, true);
            // Taking a copy keeps each size aligned with its path even if _oemDirs is rebuilt
            // during the await.
            var dirsNow = _oemDirs.ToList();
            var sizes = await Task.Run(() => dirsNow.Select(DirBytes).ToList());
            if (IsDisposed) return;
            var lines = dirsNow.Select((d, i) => $"{d}  ·  {Bytes(sizes[i])}");
            _lblOem.Text = string.Join("   |   ", lines) + (cfgIsMine ? "  ·  지금은 맵토리 받는 폴더에 받아 위에서 같이 비웁니다" : "");
            BarSet(_lblOem, sizes.Sum());
            _btnOem.Enabled = sizes.Sum() > 0;
        }

        /// <summary>맵토리가 받아 둔 폴더 용량 — 비워도 되는 것. 비우면 필요할 때 다시 받는다.</summary>
        async Task ShowMineAsync()
        {
            // The setting is re-read each time, and _mineDir is set even when the folder is
            // missing, so RowDrive and EmptyVendorAsync see the current value.
            var dir = "";
            try { dir = (new AppSettingsService().Load().DownloadPath ?? "").Trim(); } catch { }
            _mineDir = dir;
            // Empty setting and missing folder get different messages, and both disable the
            // button.
            if (dir.Length == 0 || !Directory.Exists(dir))
            {
                _lblMine.Text = dir.Length == 0 ? "받는 폴더가 정해져 있지 않습니다" : dir + "  ·  폴더 없음";
                BarSet(_lblMine, 0);
                _btnMine.Enabled = false;
                return;
            }
            _lblMine.Text = dir + "  ·  용량 계산 중...";
            BarBusy(_lblMine, true);
            var bytes = await Task.Run(() => DirBytes(dir));
            if (IsDisposed) return;
            // The size is still measured and shown for a root or special folder, but the button
            // stays disabled for it.
            var danger = UnsafeToEmpty(dir);

            _lblMine.Text = dir + "  ·  " + Bytes(bytes) + (danger ? "  (드라이브 전체라 여기서는 비우지 않습니다)" : "  (지우면 필요할 때 다시 받습니다)");
            BarSet(_lblMine, bytes);
            _btnMine.Enabled = bytes > 0 && !danger;
        }

        /// <summary>상용차 프로그램(Smart Update Partner) — 받은 지도 파일이 쌓이는 폴더.</summary>
        async Task ShowBusAsync()
        {
            // Candidate paths go into pool for the label text, while only existing and safe ones
            // go into _busDirs for measuring and emptying.
            _busDirs.Clear();
            var pool = new List<string>();
            var mineNote = "";
            foreach (var name in new[] { "Smart Update Partner", "Smart Update Partner TDCV" })
                foreach (var home in ProgramHomes(name))
                {
                    // The download folder lies two levels under each install home of both program
                    // variants.
                    var dl = Path.Combine(home, "Updater", "Download");
                    if (!pool.Any(x => string.Equals(x.TrimEnd('\\'), dl, StringComparison.OrdinalIgnoreCase))) pool.Add(dl);
                    if (Directory.Exists(dl) && !_busDirs.Contains(dl, StringComparer.OrdinalIgnoreCase)) _busDirs.Add(dl);
                }
            // 레지스트리에 적힌 예약 다운로드 경로
            foreach (var sub in new[] { @"Software\SmartUpdatePartner\Updater\reserved", @"Software\SmartUpdatePartnerTDCV\Updater\reserved" })
            {
                try
                {
                    // Reads DOWNLOAD_PATH from two current-user registry keys. A missing key or a
                    // non-string value yields "" and is skipped.
                    using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sub);
                    var p = (k?.GetValue("DOWNLOAD_PATH") as string ?? "").Trim();
                    if (p.Length == 0 || pool.Any(x => string.Equals(x.TrimEnd('\\'), p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) continue;
                    pool.Add(p);
                    // A registry path equal to the app's own download folder is remembered only
                    // for the note and never measured here.
                    if (SameAsDalvavelPlace(p)) { mineNote = p; continue; }
                    if (Directory.Exists(p) && !UnsafeToEmpty(p)) _busDirs.Add(p);
                }
                catch { }
            }
            // The no-folder label lists candidates other than the app's own folder.
            if (_busDirs.Count == 0)
            {
                _lblBus.Text = (pool.Count == 0 ? "상용차 프로그램을 쓰지 않은 PC 입니다" : string.Join("  |  ", pool.Where(x => !SameAsDalvavelPlace(x))) + "  ·  폴더 없음")
                             + (mineNote.Length > 0 ? "  ·  지금은 맵토리 받는 폴더에 받아 위에서 같이 비웁니다" : "");
                // No BarSet call is made on this path; the bar keeps whatever value it held
                // before.
                _btnBus.Enabled = false;
                return;
            }
            _lblBus.Text = string.Join("  |  ", _busDirs) + "  ·  용량 계산 중...";
            BarBusy(_lblBus, true);
            var dirsNow = _busDirs.ToList();
            var sizes = await Task.Run(() => dirsNow.Select(DirBytes).ToList());
            if (IsDisposed) return;
            _lblBus.Text = string.Join("   |   ", dirsNow.Select((d, i) => $"{d}  ·  {Bytes(sizes[i])}")) + (mineNote.Length > 0 ? "  ·  지금은 맵토리 받는 폴더에 받아 위에서 같이 비웁니다" : "");
            BarSet(_lblBus, sizes.Sum());
            _btnBus.Enabled = sizes.Sum() > 0;
        }

        /// <summary>제조사 프로그램의 받는 폴더를 비운다 — _백업 사본은 남긴다.</summary>
        async Task EmptyVendorAsync(bool inavi, bool bus = false, bool mine = false)
        {
            // The flags are tested in the order mine, bus, inavi; all false means the
            // default-folder case. who is both the message word and the log label.
            var who = mine ? "맵토리" : bus ? "상용차" : inavi ? "아이나비" : "순정";
            // The list is filtered again at click time, because folders may have been removed or
            // changed since they were measured.
            var dirs = (mine ? new List<string> { _mineDir } : bus ? _busDirs : inavi ? _inaviDirs : _oemDirs)
                .Where(d => d.Length > 0 && Directory.Exists(d) && !UnsafeToEmpty(d)).ToList();
            if (dirs.Count == 0) return;
            var listing = string.Join("\n", dirs);

            // 그 프로그램이 켜져 있으면 비우지 않는다 — 받는 중인 업데이트가 깨진다
            var procs = mine
                ? new[] { "INAVI", "Navigation Updater", "NavigationUpdater", "NaU",
                          "SmartUpdatePartner", "UpdateCenter", "AtlanUpdateManager", "FineUpdateManager", "FineEz", "FineDrive" }
                : bus ? new[] { "SmartUpdatePartner" }
                : inavi ? new[] { "INAVI" } : new[] { "Navigation Updater", "NavigationUpdater", "NaU" };
            // Matching is by process-name prefix, ignoring case, so "NaU" also matches any name
            // starting with it. The mine case checks every listed name; the others check only
            // their own.
            if (Process.GetProcesses().Any(p =>
            {
                // Reading ProcessName can throw for a process that just exited, and such a process
                // is treated as not running.
                try { return procs.Any(n => p.ProcessName.StartsWith(n, StringComparison.OrdinalIgnoreCase)); }
                catch { return false; }
            }))
            {
                UiStyle.ShowNotice(this, "⚠", mine ? "지도 프로그램이 켜져 있습니다" : who + " 프로그램이 켜져 있습니다",
                    (mine ? "제조사 지도 프로그램을 모두 닫은 뒤 다시 눌러 주세요." : who + " 프로그램을 닫은 뒤 다시 눌러 주세요.") + "\n받는 중에 비우면 그 업데이트가 깨집니다.", UiStyle.Warning);
                return;
            }
            // The stronger warning in the confirm text is shown when a vendor folder is the same
            // as the app's own download folder.
            var mineHit = dirs.Any(SameAsDalvavelPlace);
            if (!UiStyle.ShowConfirm(this, "🧹  " + who + " 폴더 비우기", UiStyle.Accent,
                "아래 폴더 안의 받아 둔 파일을 모두 지웁니다.\n\n" + listing + "\n\n"
                + (mine ? "★ 맵토리가 받아 둔 모든 제조사 지도가 지워집니다.\n" : mineHit ? "★ 맵토리 받는 폴더와 같은 곳이라 다른 제조사 지도도 같이 지워집니다.\n" : "")
                + "다음에 업데이트할 때 필요한 지도는 다시 받습니다.\n(카드를 덮기 전에 떠 둔 _백업 폴더는 지우지 않습니다)",
                "비우기", UiStyle.Accent, "취  소")) return;

            // The button shows a working state until the end, and RefreshCleanButtons leaves it
            // out of the total meanwhile.
            var btn = mine ? _btnMine : bus ? _btnBus : inavi ? _btnInavi : _btnOem;
            btn.Working = true;
            BarBusy(mine ? _lblMine : bus ? _lblBus : inavi ? _lblInavi : _lblOem, true);
            // The before and after sizes use DirBytes, so kept backups and links are not counted
            // in the freed amount.
            var before = await Task.Run(() => dirs.Sum(DirBytes));
            await Task.Run(() =>
            {
                // Only the contents are removed; the top folder itself stays, so the program's
                // configured path still exists afterwards.
                foreach (var dir in dirs)
                {
                    try
                    {
                        var di = new DirectoryInfo(dir);
                        foreach (var f in di.EnumerateFiles())
                        {
                            try { f.IsReadOnly = false; f.Delete(); } catch { }
                        }
                        foreach (var sub in di.EnumerateDirectories())
                        {
                            if (IsKeptBackup(sub.FullName)) continue;   // _백업 사본은 남긴다
                            DeleteTree(sub);
                        }
                    }
                    catch { }
                }
            });
            var after = await Task.Run(() => dirs.Sum(DirBytes));
            listing = string.Join(" | ", dirs);
            _log($"[디스크 정리] {who} 폴더 비움 - {listing} · {Bytes(before)} → {Bytes(after)}");
            // The freed amount is clamped at 0 in case files appeared during the delete; e.g. 3 GB
            // before and 0.2 GB after records 2.80GB.
            _done.Add(who + " 폴더 " + Bytes(Math.Max(0, before - after)));
            // Remote logging is fire-and-forget; the last argument reports success as "the size
            // went down".
            try { new BranchEventService().LogAsync("download_room", BranchEventService.BranchId ?? "(로그인전)", "폴더비움·" + who, $"{listing} · {Bytes(before)} → {Bytes(after)}", after < before); } catch { }
            btn.Working = false;

            // Drives and all four folder groups are measured again, so captions, bars and enabled
            // states reflect what is left.
            ShowDisks();
            await MeasureVendorsAsync();
        }

        /// <summary>표준 임시 폴더들(TEMP·TMP·Windows\Temp) — 소문자, 겹침 없이.</summary>
        static string[] TempDirs()
        {
            // Collects up to four temp locations; the two variables often repeat the temp path.
            var dirs = new List<string>
            {
                Path.GetTempPath(),
                Environment.GetEnvironmentVariable("TEMP") ?? "",
                Environment.GetEnvironmentVariable("TMP") ?? "",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")
            };
            // Paths are lowercased and stripped of the trailing backslash before Distinct, so
            // "C:\Temp\" and "c:\temp" count once; InsideTemp relies on this lowercase form.
            return dirs.Where(d => d.Length > 0 && Directory.Exists(d))
                       .Select(d => d.TrimEnd('\\').ToLowerInvariant())
                       .Distinct().ToArray();
        }

        /// <summary>맵토리가 제조사 지도를 받아 두는 캐시 — 비워도 필요할 때 다시 받는다.</summary>
        static string[] DalvavelCacheDirs()
        {
            // Lists the app's map cache folders that exist, with duplicates removed ignoring case.
            return new[] { Path.Combine(Path.GetTempPath(), "dalvavel_tmap"), TelenavPrefetchService.WorkRoot }
                .Where(Directory.Exists)
                .Select(d => d.TrimEnd('\\'))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>임시 폴더 안이면 임시 폴더를 비울 때 같이 비워지니 따로 세지 않는다.</summary>
        static bool InsideTemp(string dir) => TempDirs().Any(t => dir.ToLowerInvariant().StartsWith(t + "\\"));

        /// <summary>임시 폴더와 맵토리 캐시에서 비울 수 있는 양을 잰다.</summary>
        async Task MeasureJunkAsync()
        {
            var (junk, cache) = await Task.Run(() =>
            {
                var j = TempDirs().Sum(DirSize);
                var c = DalvavelCacheDirs().Where(d => !InsideTemp(d)).Sum(DirSize);
                return (j, c);
            });
            // The bar shows temp plus cache together, matching what CleanTempAsync removes.
            BarSet(_lblJunk, junk + cache);
            _lblJunk.Text = cache > 0
                ? $"정리 가능: 임시 폴더 약 {Bytes(junk)} + 받아 둔 지도 {Bytes(cache)}  (지도는 지우면 다시 받습니다)"
                : "임시 폴더에서 정리 가능: 약 " + Bytes(junk) + "  (표준 Temp 폴더만 안전하게 지웁니다)";
        }

        /// <summary>
        /// Walks with an explicit stack instead of recursion, so deep trees cannot overflow the
        /// call stack; unreadable folders and files are skipped.
        /// </summary>
        static long DirSize(string dir)
        {
            long sum = 0;
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                // Subfolders are pushed before the folder's files are summed; a failure listing
                // one folder does not stop the others.
                try { foreach (var sub in Directory.EnumerateDirectories(d)) stack.Push(sub); } catch { }
                try { foreach (var f in Directory.EnumerateFiles(d)) { try { sum += new FileInfo(f).Length; } catch { } } } catch { }
            }
            return sum;
        }

        async Task CleanTempAsync()
        {
            // The cache size is measured first only to word the confirm message.
            var cacheDirs = DalvavelCacheDirs();
            var cacheBytes = await Task.Run(() => cacheDirs.Where(d => !InsideTemp(d)).Sum(DirSize));
            var extra = cacheBytes > 0 ? "\n\n맵토리가 받아 둔 지도(" + Bytes(cacheBytes) + ")도 함께 지웁니다.\n지운 뒤 그 지도가 필요하면 다시 받습니다." : "";
            if (!UiStyle.ShowConfirm(this, "🧹  임시파일 청소", UiStyle.TitleNavy,
                "표준 임시(Temp) 폴더의 파일을 정리할까요?\n사용 중인 파일은 건너뜁니다." + extra, "청소", UiStyle.Accent, "취  소")) return;

            // The working state keeps the button out of the total and blocks a second click until
            // cleaning ends.
            _btnClean.Working = true;
            _lblJunk.Text = "청소 중...";
            BarBusy(_lblJunk, true);
            var (deleted, files, skipped) = await Task.Run(() =>
            {
                // Targets are the temp folders plus cache folders outside them, the same set that
                // MeasureJunkAsync counts.
                var targets = TempDirs().Concat(cacheDirs.Where(d => !InsideTemp(d))).ToArray();
                long freed = 0; int count = 0, missed = 0;
                foreach (var root in targets)
                {
                    // 아래 폴더부터 하나씩 지운다 — 한 번에 통째로 지우면 열린 파일 하나로 임시 폴더 전체가 안 지워진다
                    var stack = new Stack<string>();
                    stack.Push(root);
                    var dirs = new List<string>();
                    while (stack.Count > 0)
                    {
                        var dir = stack.Pop();
                        try
                        {
                            foreach (var sub in new DirectoryInfo(dir).EnumerateDirectories())
                            {
                                // Link folders are recorded for the final empty-folder pass but
                                // not descended, so files behind a link are never deleted.
                                if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(sub.FullName);
                                dirs.Add(sub.FullName);
                            }
                        }
                        catch { }
                        try
                        {
                            foreach (var f in Directory.EnumerateFiles(dir))
                            {
                                try
                                {
                                    // The size is read before deleting and added only after the
                                    // delete succeeds; any failure counts as skipped, so freed and
                                    // count cover removed files only.
                                    var size = new FileInfo(f).Length;
                                    File.Delete(f);
                                    freed += size;
                                    count++;
                                }
                                catch { missed++; }
                            }
                        }
                        catch { }
                    }
                    // Directory.Delete without recursion fails on any folder that still holds a
                    // skipped file, so that folder and its parents stay; a child path is always
                    // longer than its parent's.
                    foreach (var sub in dirs.OrderByDescending(s => s.Length))   // 깊은 폴더부터 빈 폴더를 지운다
                        try { Directory.Delete(sub); } catch { }
                }
                return (freed, count, missed);
            });

            // The skipped count is reported so that files left behind in use are visible in the
            // log and the info card.
            _log($"[디스크 정리] 임시파일 {files}개, {Bytes(deleted)} 정리 (건너뜀 {skipped}).");
            _done.Add("임시파일 " + Bytes(deleted));
            SettingsForm.ShowInfoCard(this, "✅  청소 완료", $"임시파일 {files}개, 약 {Bytes(deleted)}를 정리했습니다.\n(사용 중이라 건너뛴 파일: {skipped}개)", UiStyle.Success);
            // The working flag is cleared before remeasuring, so the button becomes clickable
            // again once the new size arrives.
            _btnClean.Working = false;
            ShowDisks();
            await MeasureJunkAsync();
        }

        /// <summary>
        /// Index 0 is 50 MB (52428800 bytes), 2 is 500 MB, 3 is 1 GiB; index 1 and any other value
        /// fall back to 100 MB (104857600 bytes).
        /// </summary>
        long Threshold() => _cmbSize.SelectedIndex switch { 0 => 50L << 20, 2 => 500L << 20, 3 => 1L << 30, _ => 100L << 20 };

        // ---------------------------------------------------------------- 스캔

        static bool SkipScanDir(string dir)
        {
            // Returns true to skip a folder. An unreadable folder is skipped too, because reading
            // its attributes throws.
            try
            {
                // 시스템 폴더는 건너뛴다
                if (SkipDirNames.Contains(Path.GetFileName(dir))) return true;
                return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0;   // 링크는 따라가지 않는다
            }
            catch { return true; }
        }

        /// <summary>분석 단추 — 드라이브를 묻지 않고 다운로드·바탕화면·문서·영상·사진 자리에서 지울 만한 것을 까닭과 함께 권한다.</summary>
        async Task AdviseAsync()
        {
            // A second click on the advise button cancels the running advise. Any other running
            // job is stopped first and waited for (up to 5 s) before advise starts.
            if (_scanCts != null)
            {
                if (_jobKind == "advise") { _scanCts.Cancel(); return; }   // 분석 중이면 같은 단추로 멈춘다
                await StopJobAsync();                                      // 다른 일이 돌고 있으면 멈춘 뒤 시작한다
                if (IsDisposed) return;
            }
            // _jobSeq goes up for each new job; callbacks and the end of the method compare it to
            // job, so a stopped run cannot write into a newer run's grid.
            _scanCts = new CancellationTokenSource();
            _jobKind = "advise";
            var job = ++_jobSeq;
            var ct = _scanCts.Token;
            (_grid.Columns["why"]!).Visible = true;
            _btnScan.Enabled = false;
            _btnAdvise.Text = "⏹ 중단";
            if (_grid.Rows.Count == 0 && !_guideShown)
            {
                _guideShown = true;
                ShowGuideBubble();
            }
            ResetGrid();
            _lblScan.Text = "분석 중... (다운로드·바탕화면·문서·영상·사진 자리를 봅니다)";
            _barScan.Busy = true;
            _barScan.Visible = true;
            var thr = Threshold();

            DiskAdvisorService.Result? res = null;
            try
            {
                // The progress callback can run off the UI thread, so it posts through
                // BeginInvoke. Posting can fail after the handle is gone, and that failure is
                // ignored.
                res = await new DiskAdvisorService().AnalyzeAsync(thr, (scanned, found) =>
                {
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            if (!IsDisposed && _jobSeq == job)
                                _lblScan.Text = $"분석 중... {scanned:N0}개 살펴봄 · 후보 {found}개";
                        }));
                    }
                    catch { }
                }, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log("[디스크 정리] 분석 중 문제: " + ex.Message); }

            // The shared state is reset on every exit path before the stale check, so the buttons
            // are usable again even when a newer job has taken over.
            _barScan.Busy = false;
            _barScan.Visible = false;
            _btnAdvise.Text = "🧠  분석";
            _btnScan.Enabled = true;
            _scanCts?.Dispose();
            _scanCts = null;
            _jobKind = "";
            if (_jobSeq != job) return;   // 더 새 작업이 시작됐으면 늦은 결과는 버린다

            // res stays null when the run was cancelled or threw, and both cases show the stopped
            // message.
            if (res == null)
            {
                _lblScan.Text = "분석을 멈췄습니다.";
                return;
            }
            _guideArt.Working = false;
            if (res.Items.Count > 0) _guide.Visible = false;   // 결과가 올라오면 안내 말풍선을 닫는다
            _rowSource = "분석";
            _recommended.Clear();
            foreach (var d in res.Items)
            {
                // Recommended paths are kept separately from the checkboxes, so DeleteChecked can
                // count them even after the user changes the checks.
                if (d.Recommend) _recommended.Add(d.Path);
                var ri = _grid.Rows.Add(d.Recommend, Bytes(d.Size), d.Path, d.Why);
                _grid.Rows[ri].Tag = d.Path;
                if (d.Recommend) _grid.Rows[ri].DefaultCellStyle.ForeColor = Color.FromArgb(150, 40, 40);   // 권고 항목은 붉게
            }
            // With no candidates, the label still shows how many entries were looked at and the
            // size floor used.
            if (res.Items.Count == 0)
            {
                _lblScan.Text = $"지울 만한 것을 찾지 못했습니다 ({res.Scanned:N0}개 살펴봄 · {Bytes(thr)} 이상만 봅니다).";
                return;
            }
            // The UnsureCount part is added only when above zero, and the text asks the user to
            // review the pre-checked rows before deleting.
            _lblScan.Text = $"후보 {res.Items.Count}개 {Bytes(res.TotalBytes)} · 그중 권고 {Bytes(res.RecommendBytes)}(미리 체크됨)"
                + (res.UnsureCount > 0 ? $" · 판단 못 한 것 {res.UnsureCount}개" : "") + " — 체크를 보고 고치신 뒤 [선택 삭제]";
            _log($"[디스크 정리] 분석: 후보 {res.Items.Count}개 {Bytes(res.TotalBytes)} · 권고 {Bytes(res.RecommendBytes)} · 판단 못 함 {res.UnsureCount}개 ({res.Scanned:N0}개 살펴봄)");
            try { new BranchEventService().LogAsync("download_room", BranchEventService.BranchId ?? "(로그인전)", "분석", $"후보 {res.Items.Count}개 {Bytes(res.TotalBytes)} · 권고 {Bytes(res.RecommendBytes)} · 모름 {res.UnsureCount} · 살펴봄 {res.Scanned}" + (_openedFrom.Length > 0 ? " · 열기 " + _openedFrom : ""), res.Items.Count > 0); } catch { }
        }

        /// <summary>분석 안내 말풍선을 안내 단추 아래에 띄운다.</summary>
        void ShowGuideBubble()
        {
            // All sizes pass through S() so the bubble scales with DPI; the art area is 588 by 150
            // design units.
            var bw = S(588);
            var bh = S(126) + S(24);
            var size = new Size(bw + S(28), S(12) + S(12) + bh + S(10) + S(44));
            // The bubble is kept inside the 860-wide design area and sits at least 420 units left
            // of the guide button; x is clamped to 24 from the left edge.
            var x = Math.Min(S(836) - size.Width, _btnGuide.Left - S(420));
            if (x < S(24)) x = S(24);
            _guide.Bounds = new Rectangle(x, _btnGuide.Bottom + S(6), size.Width, size.Height);
            // The tail position is relative to the bubble, pointing at the middle of the guide
            // button.
            _guide.TailCenterX = _btnGuide.Left + _btnGuide.Width / 2 - x;
            _guideArt.Bounds = new Rectangle(S(14), S(12) + S(12), bw, bh);
            // The art animates only while an advise run is active.
            _guideArt.Working = _scanCts != null && _jobKind == "advise";
            _guide.Visible = true;
            _guide.BringToFront();
        }

        /// <summary>돌고 있는 검색·분석을 멈추고 끝날 때까지 잠시(최대 5초) 기다린다.</summary>
        async Task StopJobAsync()
        {
            // Cancelling alone does not end the job; the loop waits, at 25 ms steps for up to 200
            // tries (5 s), for the job's own cleanup to null _scanCts.
            if (_scanCts == null) return;
            try { _scanCts.Cancel(); } catch { }
            for (int i = 0; i < 200 && _scanCts != null && !IsDisposed; i++)
                await Task.Delay(25);
        }

        void ResetGrid()
        {
            try
            {
                // Ends any open checkbox edit and drops the current cell before clearing; failures
                // here are ignored so the clear still runs.
                _grid.EndEdit();
                _grid.CurrentCell = null;
            }
            catch { }
            _grid.Rows.Clear();
        }

        /// <summary>검색 단추 — 고른 드라이브에서 기준보다 큰 파일을 찾는다(최대 1000개 표시).</summary>
        async Task ScanAsync()
        {
            // The drive text "D:  (120.5GB 여유)" gives "D:" and then "D:\"; with nothing selected
            // root is "" and the length check stops there.
            _guide.Visible = false;
            var sel = _cmbDrive.SelectedItem as string;
            var root = sel != null ? sel.Split(' ')[0].TrimEnd('\\') + "\\" : "";
            if (root.Length < 2 || !Directory.Exists(root))
            {
                SettingsForm.ShowInfoCard(this, "⚠  드라이브 선택", "검색할 드라이브를 선택하세요.", UiStyle.Warning);
                return;
            }
            // Like AdviseAsync, a second click on scan cancels it, and another running job is
            // stopped first.
            if (_scanCts != null)
            {
                if (_jobKind == "scan") { _scanCts.Cancel(); return; }
                await StopJobAsync();
                if (IsDisposed) return;
            }
            _scanCts = new CancellationTokenSource();
            _jobKind = "scan";
            // The why column is hidden and advise is disabled for the length of the scan, and
            // _recommended is emptied so a later delete counts no recommendations.
            var job = ++_jobSeq;
            var ct = _scanCts.Token;
            (_grid.Columns["why"]!).Visible = false;
            _btnAdvise.Enabled = false;
            var thr = Threshold();
            _rowSource = "검색";
            _recommended.Clear();
            _btnScan.Text = "⏹ 중단";
            ResetGrid();
            _lblScan.Text = "검색 중... (" + Bytes(thr) + " 넘는 것만)";
            _barScan.Busy = true;
            _barScan.Visible = true;

            await Task.Run(() =>
            {
                var stack = new Stack<string>();
                stack.Push(root);
                int seen = 0, found = 0, shown = 0;
                // A depth-first walk with an explicit stack; cancellation is checked per folder
                // and per file, so a stop takes effect quickly.
                while (stack.Count > 0 && !ct.IsCancellationRequested)
                {
                    var dir = stack.Pop();
                    try
                    {
                        foreach (var sub in Directory.EnumerateDirectories(dir))
                            if (!SkipScanDir(sub)) stack.Push(sub);
                    }
                    catch { }
                    string[] files;
                    // The files of one folder are read into an array at once; a folder that cannot
                    // be listed is skipped whole.
                    try { files = Directory.EnumerateFiles(dir).ToArray(); }
                    catch { continue; }
                    foreach (var f in files)
                    {
                        if (ct.IsCancellationRequested) break;
                        if (SystemFileNames.Contains(Path.GetFileName(f))) continue;
                        long len;
                        try { len = new FileInfo(f).Length; }
                        catch { continue; }
                        if (len >= thr)
                        {
                            found++;
                            // found keeps counting past 1000, but only the first 1000 matches are
                            // posted to the grid, so the final label can show both numbers.
                            if (shown < 1000)
                            {
                                shown++;
                                var szStr = Bytes(len);
                                var path = f;
                                try
                                {
                                    // Rows are added on the UI thread and dropped if the window is
                                    // gone or a newer job has started.
                                    BeginInvoke(new Action(() =>
                                    {
                                        if (!IsDisposed && _jobSeq == job)
                                        {
                                            var ri = _grid.Rows.Add(false, szStr, path, "");
                                            _grid.Rows[ri].Tag = path;
                                        }
                                    }));
                                }
                                catch { }
                            }
                        }
                        // Progress is posted every 1500 files; sc and fo are copied so the posted
                        // text does not read counters that keep changing.
                        if (++seen % 1500 == 0)
                        {
                            int sc = seen, fo = found;
                            try
                            {
                                BeginInvoke(new Action(() =>
                                {
                                    if (!IsDisposed && _jobSeq == job)
                                        _lblScan.Text = $"검색 중... ({sc:N0}개 확인, {fo:N0}개 발견)";
                                }));
                            }
                            catch { }
                        }
                    }
                }
                int total = found;
                // The cancelled flag is captured on the worker, so the final text says "stopped"
                // or gives the count with min(total, 1000) shown.
                bool cancelled = ct.IsCancellationRequested;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (!IsDisposed && _jobSeq == job)
                            _lblScan.Text = cancelled ? $"중단됨 - {total:N0}개 발견" : $"{Bytes(thr)} 넘는 것 {total:N0}개 (표시 {Math.Min(total, 1000):N0})";
                    }));
                }
                catch { }
            }, ct);

            // Reset runs after the walk; the stale-result check happens inside the posted actions,
            // not here.
            _btnScan.Text = "🔍  검색";
            _btnAdvise.Enabled = true;
            _barScan.Visible = false;
            _scanCts?.Dispose();
            _scanCts = null;
            _jobKind = "";
        }

        /// <summary>하나라도 안 찍혀 있으면 모두 찍고, 모두 찍혀 있으면 모두 푼다.</summary>
        void ToggleAll()
        {
            // The open edit is committed first, so a checkbox just clicked counts in the test.
            try { _grid.EndEdit(); } catch { }
            // If any row is unchecked, all rows get checked; only when every row is checked are
            // all cleared. An empty grid sets nothing.
            var check = _grid.Rows.Cast<DataGridViewRow>().Any(r => !(bool)(r.Cells["chk"].Value ?? false));
            foreach (DataGridViewRow r in _grid.Rows) r.Cells["chk"].Value = check;
        }

        /// <summary>체크한 파일을 휴지통으로 보낸다(되살릴 수 있게).</summary>
        void DeleteChecked()
        {
            // Rows without a string Tag are never deleted, even if checked.
            _grid.EndEdit();
            var paths = _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => (bool)(r.Cells["chk"].Value ?? false) && r.Tag is string)
                .Select(r => (string)r.Tag)
                .ToList();
            if (paths.Count == 0)
            {
                SettingsForm.ShowInfoCard(this, "안내", "삭제할 파일을 선택하세요.", UiStyle.Warning);
                return;
            }
            if (!UiStyle.ShowConfirm(this, "🗑  파일 삭제", UiStyle.Danger,
                $"선택한 {paths.Count}개 파일을 삭제할까요?\n(휴지통으로 보내므로 복구할 수 있습니다)", "삭제", UiStyle.Danger, "취  소")) return;

            int ok = 0, fail = 0;
            long bytes = 0;
            // Each length is read before deletion, and failures count separately, so one locked
            // file does not stop the rest.
            foreach (var p in paths)
            {
                long len = 0;
                try { len = new FileInfo(p).Length; } catch { }
                try
                {
                    // The file goes to the recycle bin with only error dialogs shown; a throw
                    // counts it as failed.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                        Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                    ok++;
                    bytes += len;
                }
                catch { fail++; }
            }
            // rec counts recommended paths among the checked ones, and the log caps it at ok.
            var rec = paths.Count(t => _recommended.Contains(t));
            _log($"[디스크 정리] 큰 파일 삭제(휴지통): 성공 {ok}, 실패 {fail}"
                + (_rowSource == "분석" ? $" (권고 {rec}개 중 {Math.Min(rec, ok)}개 포함)" : "") + ".");
            if (ok > 0) _done.Add($"큰 파일 {ok}개 {Bytes(bytes)}(휴지통으로)");
            try
            {
                if (ok > 0)
                    new BranchEventService().LogAsync("download_room", BranchEventService.BranchId ?? "(로그인전)",
                        (_rowSource.Length > 0 ? _rowSource : "검색") + " 삭제",
                        $"{ok}개 {Bytes(bytes)} · 권고 {rec}개 · 권고 아닌 것 {Math.Max(0, ok - rec)}개 · 실패 {fail}", fail == 0);
            }
            catch { }
            SettingsForm.ShowInfoCard(this, fail == 0 ? "✅  삭제 완료" : "⚠  일부 실패", $"휴지통으로 {ok}개 보냈습니다. (실패 {fail}개)", fail == 0 ? UiStyle.Success : UiStyle.Warning);
            // Checked rows are removed from the bottom up, so removing one does not shift the
            // indexes still to visit.
            for (int i = _grid.Rows.Count - 1; i >= 0; i--)
            {
                if ((bool)(_grid.Rows[i].Cells["chk"].Value ?? false)) _grid.Rows.RemoveAt(i);
            }
            // Drive free space and the recycle bin panel are refreshed, because deleted files now
            // sit in the bin.
            ShowDisks();
            _bin.Refresh2();
        }

        /// <summary>검색에서 건너뛰는 시스템 폴더 이름.</summary>
        static readonly HashSet<string> SkipDirNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Windows", "Program Files", "Program Files (x86)", "ProgramData",
            "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent",
            "$Windows.~BT", "$Windows.~WS", "Config.Msi", "AppData", "WindowsApps"
        };

        /// <summary>검색 결과에서 빼는 시스템 파일.</summary>
        static readonly HashSet<string> SystemFileNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log", "DumpStack.log.tmp", "MEMORY.DMP"
        };

        /// <summary>GB 한 자리 — 잴 수 없었으면(음수) '?'.</summary>
        internal static string GbOrUnknown(long b) => b >= 0 ? $"{b / 1073741824.0:0.0}GB" : "?";
    }
}
