/*
 * Checks whether an inserted memory card suits the chosen navigation model and reports or fixes
 * the mismatch. It also lets the user pick one model when a card matches several, and shows card
 * speed and reader advice. The exFAT/FAT32 paths read the drive through DriveInfo, log through
 * AppendLog and BranchEventService, and show warnings as corner toasts or confirm dialogs. A FAT32
 * reformat holds CardWorkGuard for the drive and keeps its busy toast in _giniBusyToast until
 * CloseGiniBusyToast clears it. Speed probes share _speedRunning, so only one runs at a time, and
 * they keep their last result in the _speed* fields for the banner line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.Json;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.Core.Utils;
using Dalvavel.UI.Forms;
using Microsoft.Win32;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Reports whether several matches would all lead to the same result, so the caller need
        /// not ask the user. It needs at least two matches and a non-blank RegId on the first one.
        /// Each match is reduced to a key of category, company, RegId, RegInfo and discontinued
        /// flag, and every key is compared with the first. Company and RegId are trimmed and
        /// lower-cased, but RegInfo is only trimmed, so " AB1" and "ab1" count as the same RegId
        /// while RegInfo differences in case do not.
        /// </summary>
        private static bool AllSameOutcome(List<(string, NaviModelItem, CardDetection)> matches)
        {
            // 분류·제조사·등록번호·등록 정보·단종 여부가 모두 같으면 같은 결과로 본다.
            string Key(NaviModelItem m) => $"{m.Category}|{(m.Company ?? "").Trim().ToLowerInvariant()}|{(m.RegId ?? "").Trim().ToLowerInvariant()}|{(m.RegInfo ?? "").Trim()}|{(LooksDiscontinued(m.ModelName) ? "단종" : "살아있음")}";
            if (matches.Count < 2) return false;
            var regId = (matches[0].Item2.RegId ?? "").Trim();
            if (regId.Length == 0) return false;
            var first = Key(matches[0].Item2);
            return matches.All(x => Key(x.Item2) == first);
        }

        /// <summary>
        /// Shows a modal list of the matched models and returns the one picked, or null if the user
        /// cancels or closes the window. The list rows are added in the same order as matches, so a
        /// list index is also an index into matches. Setting SelectedIndex to 0 needs at least one
        /// match.
        /// </summary>
        internal NaviModelItem ShowModelChoiceDialog(List<(string Source, NaviModelItem Item, CardDetection Det)> matches)
        {
            // When every match comes from the same source, ignoring case, the dialog asks which
            // device it is. Otherwise it asks which map to use and adds the source to each row.
            bool sameMap = matches.Select(x => x.Source).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
            // The height grows by one 34-unit row per match, up to 8 rows. For example, 3 matches
            // give 206+102+8 = 316 scaled units, and more than 8 rows scroll inside the list.
            using var dlg = UiStyle.MakeCardDialog(new Size(S(780), S(206) + Math.Min(matches.Count, 8) * S(34) + S(8)));
            dlg.Controls.Add(new Label
            {
                Text = sameMap ? "🖥  어느 기기인가요?" : "🗺  지도 여러 개 인식",
                Font = new Font("맑은 고딕", 13f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
                Location = new Point(S(28), S(22)), AutoSize = true, BackColor = Color.White
            });
            dlg.Controls.Add(new Label
            {
                Text = sameMap
                    ? $"이 메모리를 쓰는 기기가 {matches.Count}가지입니다. 쓰시는 기기를 골라 주세요."
                    : $"메모리에서 지도가 {matches.Count}개 인식되었습니다. 진행할 지도를 선택하세요.",
                Font = new Font("맑은 고딕", 10f), ForeColor = Color.FromArgb(70, 75, 85),
                Location = new Point(S(30), S(58)), AutoSize = true, BackColor = Color.White
            });
            dlg.Controls.Add(new Label
            {
                Text = "기기 뒷면 라벨 또는 내비게이션 화면의 [설정 → 정보]에서 모델명을 확인하실 수 있습니다.",
                Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(120, 125, 135),
                Location = new Point(S(30), S(80)), AutoSize = true, BackColor = Color.White
            });
            var listWrap = new Panel
            {
                Location = new Point(S(30), S(114)),
                Size = new Size(S(720), Math.Min(matches.Count, 8) * S(34) + S(8) + S(6)),
                BackColor = Color.White
            };
            // The rounded clipping region is rebuilt on every paint so it follows the panel's
            // current size. It is also set once below, so the first paint is already clipped.
            listWrap.Paint += (s, pe) =>
            {
                using var path = UiStyle.RoundedRect(new Rectangle(0, 0, listWrap.Width, listWrap.Height), 10);
                listWrap.Region = new Region(path);
            };
            using (var wrapPath = UiStyle.RoundedRect(new Rectangle(0, 0, listWrap.Width, listWrap.Height), 10))
                listWrap.Region = new Region(wrapPath);
            dlg.Controls.Add(listWrap);
            // The list is inset by 3 units inside the rounded panel so its square corners stay
            // inside the clipped area.
            var list = new ListBox
            {
                Font = new Font("맑은 고딕", 10f),
                Location = new Point(S(3), S(3)), Size = new Size(S(714), listWrap.Height - S(6)),
                IntegralHeight = false, ItemHeight = S(34),
                DrawMode = DrawMode.OwnerDrawFixed, BorderStyle = BorderStyle.None, Parent = listWrap
            };
            // Puts the category in brackets in front of the model name unless the name already
            // contains it, checked without regard to case.
            string Prefixed(NaviModelItem m) => m.ModelName.Contains(m.CategoryName, StringComparison.OrdinalIgnoreCase)
                ? m.ModelName : "[" + m.CategoryName + "]  " + m.ModelName;
            foreach (var (src, mod, _) in matches)
                list.Items.Add(sameMap ? (object)Prefixed(mod) : Prefixed(mod) + "   (" + src + ")");
            // Owner drawing gives selected rows a tint and bold text and cuts long names off with
            // an ellipsis. The index check skips the -1 index that can be drawn for an empty list.
            list.DrawItem += (s, de) =>
            {
                if (de.Index < 0 || de.Index >= list.Items.Count) return;
                bool hl = (de.State & DrawItemState.Selected) != 0;
                using var bg = new SolidBrush(hl ? UiStyle.SelectTint : Color.White);
                de.Graphics.FillRectangle(bg, de.Bounds);
                using var fnt = hl ? UiStyle.ListItemBold : UiStyle.ListItem;
                TextRenderer.DrawText(de.Graphics, list.Items[de.Index].ToString(), fnt,
                    new Rectangle(de.Bounds.X + S(12), de.Bounds.Y, de.Bounds.Width - S(24), de.Bounds.Height),
                    UiStyle.TitleNavy, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            list.SelectedIndex = 0;

            NaviModelItem chosen = null;
            // The buttons sit 20 units below the list's bottom edge (114 + list height + 6). With
            // 3 rows that is 134+102+8 = 244 scaled units.
            int btnY = S(134) + Math.Min(matches.Count, 8) * S(34) + S(8);
            var ok = UiStyle.MakeCardButton("✔  선택한 지도로 진행", new Point(S(392), btnY), new Size(S(230), S(48)), UiStyle.Accent);
            ok.Click += (s, e) => { chosen = matches[list.SelectedIndex].Item2; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
            var cancel = UiStyle.MakeCardButton("취  소", new Point(S(636), btnY), new Size(S(114), S(48)), UiStyle.CancelGray);
            cancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
            // A double-click confirms the row just like the OK button does.
            list.DoubleClick += (s, e) => { chosen = matches[list.SelectedIndex].Item2; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
            dlg.Controls.Add(ok);
            dlg.Controls.Add(cancel);

            dlg.ShowDialog(this);
            return chosen;
        }

        // 버전 파일(최대 3개)과 검색어를 한 줄 꼬리로 붙인다.
        private static string NoUidHint(CardDetection d, string keyword)
        {
            try
            {
                // Prefers the list of version files and falls back to the single MemoryVersion
                // when the list is empty.
                List<string> versions = d.MemoryVersions.Count > 0
                    ? d.MemoryVersions
                    : d.MemoryVersion.Length > 0 ? new List<string> { d.MemoryVersion } : new List<string>();
                // Drops empty entries and case-insensitive duplicates, then keeps the first three.
                // For example, a,A,b,c,d becomes "a,b,c".
                var shown = versions.Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
                string hint = "";
                if (shown.Count > 0) hint += " · 버전파일 " + string.Join(",", shown);
                if (keyword.Length > 0) hint += " · 검색어 " + keyword;
                return hint;
            }
            catch { return ""; }
        }

        // 순정 모델이 요구하는 카드 파일 시스템(모르면 빈 문자열).
        internal static string OemRequiredFileSystem(string modelName)
        {
            // Spaces are removed first, so a model name written with spaces between its words
            // still matches. Names that match none of the markers get "", which means no rule is
            // known.
            string name = (modelName ?? "").Replace(" ", "");
            if (name.Contains("표준형5W세대", StringComparison.OrdinalIgnoreCase)) return "exFAT";
            if (name.Contains("고급형5세대") || name.Contains("고급형6세대")) return "exFAT";
            if (name.Contains("표준형4세대") || name.Contains("표준형5세대") || name.Contains("고급형2세대") || name.Contains("EQ900", StringComparison.OrdinalIgnoreCase))
                return "FAT32";
            return "";
        }

        /// <summary>
        /// Only logs a mismatch between the card's file system and the one the model needs. It
        /// shows no prompt and does nothing when the model has no known rule or the drive is not
        /// ready.
        /// </summary>
        private void CheckOemCardFormat(string driveLetter, NaviModelItem model)
        {
            try
            {
                if (string.IsNullOrEmpty(driveLetter)) return;
                string need = OemRequiredFileSystem(model.ModelName);
                if (need.Length == 0) return;
                var drive = new DriveInfo(char.ToUpperInvariant(driveLetter[0]) + ":\\");
                if (!drive.IsReady) return;
                string fs = drive.DriveFormat ?? "";
                if (fs.Equals(need, StringComparison.OrdinalIgnoreCase)) return;
                // Divides by 2^30 and keeps one optional decimal. For example, 31,914,983,424
                // bytes shows as "29.7GB".
                string gb = $"{drive.TotalSize / 1073741824.0:0.#}GB";
                AppendLog($"[카드 맞춤] 순정 '{model.ModelName}' 는 {need} 카드를 씁니다 - 지금 카드는 {gb} {fs} 입니다" + " (안내는 안 띄운다 - 업데이터가 알아서 포맷한다)");
                if (_loginAccount != null)
                    new BranchEventService().LogAsync("card_detect", _loginAccount.Id, model.ModelName,
                        $"cardfit · 순정 형식 다름 · 필요 {need} · 카드 {gb} {fs}" + " · 안내 안 띄움(업데이터가 포맷함)", false, null);
            }
            catch { }
        }

        /// <summary>
        /// Returns true to carry on with the update and false to stop. Cards that are not exFAT, or
        /// not ready, pass straight through. An exFAT card that already holds a map is only logged.
        /// A card over GiniCardMaxBytes gets a warning that can still be accepted. Any other exFAT
        /// card is offered a FAT32 reformat.
        /// </summary>
        private async Task<bool> OfferGiniFat32Async(string driveLetter, NaviModelItem model, bool hasMap = false)
        {
            try
            {
                if (string.IsNullOrEmpty(driveLetter)) return true;
                char letter = char.ToUpperInvariant(driveLetter[0]);
                var drive = new DriveInfo(letter + ":\\");
                if (!drive.IsReady || !(drive.DriveFormat ?? "").Equals("exFAT", StringComparison.OrdinalIgnoreCase)) return true;
                string gb = $"{drive.TotalSize / 1073741824.0:0.#}GB";
                bool tooBig = drive.TotalSize > GiniCardMaxBytes;
                if (hasMap)
                {
                    LogCardFit(model, "지니 exFAT " + gb + " · 지도 든 카드라 안 물음");
                    return true;
                }
                if (tooBig)
                {
                    bool go = UiStyle.ShowConfirm(this, "⚠  이 카드는 지니에 맞지 않습니다", UiStyle.Warning,
                        "꽂은 메모리가 " + gb + " exFAT 입니다.\n\n지니 업데이터는 exFAT 카드를 포맷하지 못하고, 32GB 가 넘는 카드는 FAT32 로 바꿀 수도 없습니다.\n32GB 이하 카드로 바꿔 주세요.\n\n(지도가 이미 들어 있는 카드를 '포맷 안 함' 으로 하실 거면 그대로 진행하셔도 됩니다)",
                        "그대로 진행", UiStyle.Accent, "그만두기");
                    LogCardFit(model, "지니 exFAT " + gb + " · 32GB 넘어 못 바꿈 · " + (go ? "그대로 진행" : "그만둠"));
                    return go;
                }
                // Declining the reformat still goes ahead with the card as it is. Only the format
                // branch below can stop the update, when the format fails.
                if (!UiStyle.ShowConfirm(this, "💾  지니는 이 카드를 포맷하지 못합니다", UiStyle.Warning,
                        "꽂은 메모리가 " + gb + " exFAT 입니다.\n\n지니 업데이터는 exFAT 카드를 포맷하지 못해 중간에 멈춥니다.\nFAT32 로 바꾸고 진행할까요?\n\n⚠ 카드 내용은 지워지고, 지도는 지니가 새로 받아 넣습니다.\n(지도가 이미 든 카드를 '포맷 안 함' 으로 하실 거면 [그대로 진행])",
                        "💾 FAT32로 바꾸고 진행", Color.FromArgb(216, 67, 21), "그대로 진행", null, true))
                {
                    LogCardFit(model, "지니 exFAT " + gb + " · 그대로 진행");
                    return true;
                }
                AppendLog($"[카드 맞춤] {letter}: exFAT → FAT32 로 바꿉니다 (지니가 exFAT 를 포맷하지 못함).");
                var busy = new BusyToast("💾  카드를 FAT32 로 바꾸는 중", $"{letter}: 메모리를 FAT32 로 포맷하고 있습니다... (몇 초)");
                try { busy.ShowAtCorner(this); } catch { }
                // The toast is kept in a field so the watcher task below and other callers can
                // close it through CloseGiniBusyToast.
                _giniBusyToast = busy;
                bool ok;
                // The drive stays under CardWorkGuard for both the format and the wait until it is
                // ready again.
                using (CardWorkGuard.Enter(letter))
                {
                    ok = await Task.Run(() => _driveService.FormatDrive(letter + ":", AppendLog, null, null, "FAT32"));
                    // 포맷 뒤 드라이브가 다시 준비될 때까지 최대 10초 기다린다.
                    for (int i = 0; ok && i < 20; i++)
                    {
                        // After a successful format the drive is polled every 500 ms, up to 20
                        // times. DriveInfo errors while the volume is coming back are ignored.
                        try { if (new DriveInfo(letter + ":\\").IsReady) break; } catch { }
                        await Task.Delay(500);
                    }
                }
                LogCardFit(model, "지니 exFAT " + gb + " · FAT32 로 바꿈 " + (ok ? "성공" : "실패"));
                if (!ok)
                {
                    // The busy toast is closed before the failure card so the two do not overlap.
                    CloseGiniBusyToast();
                    SettingsForm.ShowInfoCard(this, "⚠  FAT32 로 바꾸지 못했습니다",
                        "카드 포맷에 실패했습니다. 카드를 다시 꽂고 [SD카드 수동 포맷] 에서 FAT32 로 포맷해 보시고,\n또 안 되면 카드나 리더기를 바꿔 주세요.",
                        UiStyle.Danger);
                    return false;
                }
                AppendLog($"[카드 맞춤] {letter}: FAT32 로 바꿨습니다 - 지니를 띄웁니다.");
                busy.SetText("FAT32 로 바꿨습니다 ✓\n지니 업데이터를 띄우는 중입니다... (지니 창이 뜰 때까지 10~20초)");
                // 지니 업데이터 창이 뜨면(최대 40초) 안내를 닫는다.
                _ = Task.Run(async () =>
                {
                    var until = DateTime.UtcNow.AddSeconds(40);
                    while (DateTime.UtcNow < until && _giniBusyToast != null)
                    {
                        await Task.Delay(300);
                        try
                        {
                            foreach (var p in Process.GetProcessesByName("UpdateCenter"))
                            {
                                using (p)
                                {
                                    if (p.MainWindowHandle != IntPtr.Zero)
                                    {
                                        CloseGiniBusyToast();
                                        return;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    CloseGiniBusyToast();
                });
                return true;
            }
            catch (Exception ex)
            {
                // Errors while checking never block the update. They are logged and the method
                // returns true.
                AppendLog("[카드 맞춤] exFAT 확인 중 오류(그대로 진행): " + ex.Message);
                return true;
            }
        }

        internal void CloseGiniBusyToast()
        {
            // The field is cleared before closing, so a second call, such as from the watcher
            // task, does nothing.
            var toast = _giniBusyToast;
            _giniBusyToast = null;
            if (toast == null) return;
            try
            {
                // The watcher calls this from a pool thread, so the close is posted to the toast's
                // own UI thread when needed.
                if (toast.InvokeRequired) toast.BeginInvoke(new Action(toast.Close));
                else toast.Close();
            }
            catch { }
        }

        /// <summary>
        /// Sends a "cardfit" event only when someone is logged in. The event is flagged
        /// unsuccessful when the text contains the failure word used by the format branch.
        /// </summary>
        private void LogCardFit(NaviModelItem model, string what)
        {
            try
            {
                if (_loginAccount != null)
                    new BranchEventService().LogAsync("card_detect", _loginAccount.Id, model.ModelName, "cardfit · " + what, !what.Contains("실패"), null);
            }
            catch { }
        }

        /// <summary>
        /// Warns, without blocking, when a card is exFAT or larger than GiniCardMaxBytes. The size
        /// message wins when both apply.
        /// </summary>
        private void CheckGiniCardFit(string driveLetter, NaviModelItem model)
        {
            try
            {
                if (string.IsNullOrEmpty(driveLetter)) return;
                var drive = new DriveInfo(char.ToUpperInvariant(driveLetter[0]) + ":\\");
                if (!drive.IsReady) return;
                string fs = drive.DriveFormat ?? "";
                bool isExFat = fs.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
                bool tooBig = drive.TotalSize > GiniCardMaxBytes;
                if (!isExFat && !tooBig) return;
                string what = $"{drive.TotalSize / 1073741824.0:0.#}GB" + " " + fs;
                AppendLog("[카드 맞춤] 지니·맵피 카드가 " + what + " 입니다 - 지니 기기는 32GB 이하 FAT32 카드를 씁니다.");
                if (_loginAccount != null)
                    new BranchEventService().LogAsync("card_detect", _loginAccount.Id, model.ModelName,
                        "cardfit · 지니 큰 카드 · " + what + (tooBig ? " · SDXC" : "") + (isExFat ? " · exFAT" : "") + " · 안내 띄움", false, null);
                string body = tooBig
                    ? "지니 기기는 32GB 이하 카드를 씁니다. 큰 카드는 업데이트가 끝나지 않거나\n기기가 못 읽을 수 있습니다. 32GB 이하 카드로 바꿔 주세요."
                    : "지니 기기는 FAT32 카드를 씁니다. 지금 카드는 exFAT 입니다.\n[메모리 포맷] 을 하면 FAT32 로 바뀝니다.";
                // BeginInvoke puts the toast on the form's UI thread, so this check may be called
                // from a worker thread.
                BeginInvoke(new Action(() =>
                    new SlowCardToast("⚠  이 카드는 지니 기기에 안 맞을 수 있습니다", "꽂은 메모리", what, body).ShowAtCorner(this)));
            }
            catch { }
        }

        /// <summary>
        /// Creates the speed pill once. It returns early if the pill already exists or grpProgress
        /// is missing, and it wires the handlers that keep the pill placed and hidden.
        /// </summary>
        private void InitCardSpeedPill()
        {
            if (_speedPill != null || grpProgress == null) return;
            var parent = grpProgress.Parent ?? this;
            _speedPill = new PillControl(this) { Visible = false, Cursor = Cursors.Hand };
            parent.Controls.Add(_speedPill);
            _speedTip = new ToolTip { InitialDelay = 200, AutoPopDelay = 15000 };
            // 클릭 = 지금 선택된 카드로 다시 재기(강제).
            _speedPill.Click += (s, e) => { var l = SelectedDriveLetter(); if (l != '\0') StartCardSpeedProbe(l, allowWrite: true, force: true); };
            grpProgress.Resize += (s, e) => PlaceSpeedPill();
            grpProgress.Move += (s, e) => PlaceSpeedPill();
            parent.Resize += (s, e) => PlaceSpeedPill();
            // The pill belongs to one drive letter, so choosing a different drive hides it.
            cmbDrives.SelectedIndexChanged += (s, e) => { if (SelectedDriveLetter() != _speedLetter) HideSpeedPill(); };
        }

        private char SelectedDriveLetter()
        {
            var d = (cmbDrives?.SelectedItem as DriveInfoModel)?.DriveLetter ?? "";
            // Returns '\0' when nothing is selected or the item has no drive letter.
            return d.Length > 0 ? char.ToUpperInvariant(d[0]) : '\0';
        }

        private void HideSpeedPill()
        {
            var p = _speedPill;
            if (p != null && !p.IsDisposed) p.Visible = false;
        }

        private void PlaceSpeedPill()
        {
            var pill = _speedPill; var gb = grpProgress;
            if (pill == null || pill.IsDisposed || gb == null || gb.IsDisposed || pill.Parent == null) return;
            try
            {
                using (var g = pill.CreateGraphics())
                using (var f = new Font("맑은 고딕", 9f, FontStyle.Bold))
                {
                    // The width is the measured text plus 26 px of padding, using a placeholder
                    // text until a result exists. The height is fixed at 22 px.
                    int w = System.Windows.Forms.TextRenderer.MeasureText(g, _speedText.Length > 0 ? _speedText : "메모리 속도 재는 중", f).Width + Px(26), h = Px(22);
                    // Screen coordinates turn group-box points into the pill parent's coordinates.
                    // The right edge sits 12 px inside the group box, and the pill is centered
                    // vertically on the caption line, half the font height down.
                    var rt = pill.Parent.PointToClient(gb.PointToScreen(new Point(gb.ClientSize.Width - Px(12), 0)));
                    var ml = pill.Parent.PointToClient(gb.PointToScreen(new Point(0, gb.Font.Height / 2)));
                    pill.SetBounds(rt.X - w, ml.Y - h / 2, w, h);
                    pill.BringToFront();
                }
            }
            catch { }
        }

        /// <summary>
        /// Records the result for the given letter and hands it to NoteIdleCardSpeed. The pill
        /// itself is left hidden here, and the tooltip carries the longer explanation.
        /// </summary>
        private void ShowSpeed(char letter, string text, Color color, string tip)
        {
            NoteIdleCardSpeed(text, color);
            var pill = _speedPill; if (pill == null || pill.IsDisposed) return;
            _speedLetter = letter; _speedText = text; _speedColor = color;
            _speedTip?.SetToolTip(pill, tip);
            pill.Visible = false;
        }

        private void StartCardSpeedProbe(char letter, bool allowWrite, bool force = false)
        {
            try
            {
                InitCardSpeedPill();
                // Interlocked.Exchange lets only one probe run at a time, and a call made while
                // one is running is dropped.
                if (Interlocked.Exchange(ref _speedRunning, 1) == 1) return;  // 이미 잰다
                letter = char.ToUpperInvariant(letter);
                ShowSpeed(letter, "💾 메모리 속도 재는 중…", Color.FromArgb(120, 130, 145), "메모리를 꽂은 자리의 속도를 재고 있습니다.");
                // The probe runs on a pool thread without being awaited. The catch below clears
                // the running flag only when starting it throws.
                Task.Run(() => RunCardSpeedProbeAsync(letter, allowWrite, force));
            }
            catch { Interlocked.Exchange(ref _speedRunning, 0); }
        }

        // 카드 용량·종류(SDSC/SDHC/SDXC)·파일 시스템 + 쓰기 잠금 — 1.5초 안에 못 얻으면 빈 문자열.
        private static string CardShape(char letter)
        {
            try
            {
                // The query runs on a separate task and is given up after 1.5 seconds, so a slow
                // reader cannot freeze the caller. The task may keep running after it is
                // abandoned.
                var task = Task.Run(() =>
                {
                    var drive = new DriveInfo(letter + ":\\");
                    if (!drive.IsReady) return "";
                    double gb = drive.TotalSize / 1024d / 1024d / 1024d;
                    // The size class comes from the reported capacity. Up to 2.1 GiB is SDSC and
                    // up to 32.5 GiB is SDHC, so a 32 GB card reporting about 29.7 is SDHC, while
                    // a 64 GB card at about 59.5 is SDXC.
                    string kind = gb <= 2.1 ? "SDSC" : gb <= 32.5 ? "SDHC" : "SDXC";
                    // Asks only for the volume flags. The write-locked note is added when the call
                    // succeeds and flag bit 0x80000 is set.
                    bool locked = GetVolumeInformationW(letter + ":\\", null, 0, out _, out _, out uint flags, null, 0)
                                  && (flags & 0x80000u) != 0;
                    // The result starts with a separator so it can be appended to another line,
                    // for example " · 29.7GB SDHC FAT32".
                    return $" · {gb:0.0}GB {kind} {drive.DriveFormat}" + (locked ? " · 쓰기잠김" : "");
                });
                return task.Wait(1500) ? task.Result : "";
            }
            catch { return ""; }
        }

        private string ReaderBannerLine()
        {
            try
            {
                // 선택된 드라이브의 결과가 있으면 그것을, 없으면 마지막 결과를 쓴다.
                char l = '\0';
                try { l = SelectedDriveLetter(); } catch { }
                // Without a port survey or any speed result the banner line is empty.
                var res = (l != '\0' && _speedByLetter.TryGetValue(l, out var mine)) ? mine : _speedResult;
                if (res == null || _portSurvey == null) return "";
                // A negative write speed is left out, so only the link type is shown.
                string link = res.WriteMBps >= 0
                    ? $"지금 {res.Link}·{res.WriteMBps:0.0}MB/s"
                    : "지금 " + res.Link;
                // Any advice other than the three handled below gives an empty line.
                switch (UsbSpeedProbe.ReaderAdvice(res, _portSurvey))
                {
                    case UsbSpeedProbe.Advice.Novice:
                        return "🔌 " + link + " · 다음엔 파란 USB 자리에 끝까지 꾹 꽂아 주세요(1.35배쯤 빨라집니다)";
                    case UsbSpeedProbe.Advice.OtherPort:
                        return "🔌 " + link + " · 다음엔 다른 USB 자리(되도록 PC 뒷면)에 꽂아 보세요";
                    case UsbSpeedProbe.Advice.UsbSlow:
                        return "🔌 " + link + " · 리더기가 2.0 입니다 - 3.0 리더기로 바꾸면 빨라집니다";
                }
                return "";
            }
            catch { return ""; }
        }
    }
}
