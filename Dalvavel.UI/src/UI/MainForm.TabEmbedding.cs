/*
 * Handles the model search box and model list, and the menu tabs that are embedded in the main
 * window. The search helpers place one cached hint bubble under the search box and match typed
 * keywords. When a search finds nothing, they offer a pick list, and the chosen name is fed back
 * into PerformSearchAsync. The grid's selection and click handlers read each NaviModelItem's
 * discontinued, archive, URL and company fields. From these they either enable the start button,
 * show a notice, or open a separate update window. Menu tab forms are built once, embedded in a
 * shared _menuHost panel and cached by key in _menuTabs. _activeTab and _bannerForced together
 * decide whether the bottom banner shows, and ClampToWorkingArea keeps the window on screen and
 * folds the banner on short screens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Automation;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using System.IO.Compression;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Setting the flag alone changes nothing on screen, so ApplyBannerVisibility is called at
        /// once to reapply the rule, even while the customer tab is open.
        /// </summary>
        internal void SetBannerForced(bool on) { _bannerForced = on; ApplyBannerVisibility(); }

        // =================== 한눈에 보기 말풍선 ===================
        // 검색칸 바로 아래, 모델 목록 위에 말풍선을 띄운다. text 가 비면 말풍선을 숨긴다.
        private void ShowInavi3dBubble(string text, string actionText = null, EventHandler onAction = null,
                                       bool tail = true, string dismissText = null, EventHandler onDismiss = null)
        {
            // A null or empty text is the hide signal. The bubble instance and its current parent
            // are kept for the next call.
            if (string.IsNullOrEmpty(text))
            {
                if (_inavi3dBubble != null) _inavi3dBubble.Visible = false;
                return;
            }

            // The grid's container is preferred so the bubble sits with the list. The form is the
            // fallback when the grid has no parent.
            Control host = dgvModels.Parent ?? this;
            if (_inavi3dBubble == null) _inavi3dBubble = new HintBubble();
            // The minimum height depends on the number of text lines and whether an action button
            // exists. It is computed first because it decides which host is tall enough.
            int minHeight = _inavi3dBubble.PreferredHeight(text.Split('\n').Length, actionText != null);
            // 목록 그릇이 말풍선보다 낮으면 주인창에 띄운다
            if (host != this && host.ClientSize.Height < minHeight + Px(36)) host = this;
            // The single cached bubble is detached from its old parent before being added to the
            // new host, so it can move between the list container and the form.
            if (_inavi3dBubble.Parent != host)
            {
                _inavi3dBubble.Parent?.Controls.Remove(_inavi3dBubble);
                host.Controls.Add(_inavi3dBubble);
            }

            _inavi3dBubble.Text = text;
            _inavi3dBubble.ShowTail = tail;
            _inavi3dBubble.SetAction(actionText, onAction);
            // When dismissText is given, the handler is wrapped so a null onDismiss still yields a
            // button whose click does nothing. When dismissText is null, no dismiss handler is
            // passed.
            _inavi3dBubble.SetDismiss(dismissText,
                dismissText == null ? null : new EventHandler((s, e) => onDismiss?.Invoke(s, e)));

            // 입력칸 바깥 색테가 있으면 그 테를 기준으로 잡는다
            Control anchor = _inputWrappers.TryGetValue(txtSearchModel, out var wrap) && wrap != null
                ? wrap : (Control)txtSearchModel;
            // The search box and the grid may belong to other containers, so both are converted
            // through screen coordinates into host client coordinates.
            Rectangle box = host.RectangleToClient(anchor.RectangleToScreen(anchor.ClientRectangle));
            Point grid = host.PointToClient(dgvModels.PointToScreen(Point.Empty));

            // maxWidth never drops below Px(340), even when the host is narrower.
            int maxWidth = Math.Max(Px(340), host.ClientSize.Width - Px(24));
            Size need = _inavi3dBubble.Measure(text, maxWidth, actionText != null);
            // minWidth is capped at maxWidth, so Math.Clamp below always gets min <= max and
            // cannot throw.
            int minWidth = Math.Min(Px(dismissText != null ? 420 : 340), maxWidth);
            // Example: need.Width 300, box.Width 500, maxWidth 800, minWidth 340 gives max(300,
            // min(500, 800)) = 500, and clamping to 340..800 leaves 500.
            int width = Math.Clamp(Math.Max(need.Width, Math.Min(box.Width, maxWidth)), minWidth, maxWidth);
            int height = Math.Max(minHeight, need.Height);
            // x lines up with the search box's left edge. It is pulled left so the bubble keeps
            // Px(8) from the host's right edge, and never starts left of Px(8).
            int x = Math.Max(Px(8), Math.Min(box.Left, host.ClientSize.Width - width - Px(8)));
            // y is below the search box and at least at the grid's top. If the bubble would
            // overflow the bottom, it is raised, but never above Px(4).
            int y = Math.Max(box.Bottom + Px(8), grid.Y + Px(4));
            if (y + height > host.ClientSize.Height - Px(6))
                y = Math.Max(Px(4), host.ClientSize.Height - height - Px(6));

            _inavi3dBubble.SetBounds(x, y, width, height);
            // The tail position is relative to the bubble's left edge and points at the middle of
            // the search box. Example: box.Left 20, box.Width 200, x 20 gives 100.
            _inavi3dBubble.TailCenterX = box.Left + box.Width / 2 - x;
            _inavi3dBubble.Visible = true;
            _inavi3dBubble.BringToFront();

            // 말풍선이 어디에 놓였는지 (진단용)
            _inavi3dBubbleWhere =
                $"말풍선 {_inavi3dBubble.Width}x{_inavi3dBubble.Height}@{_inavi3dBubble.Left},{_inavi3dBubble.Top}" +
                $" 부모={host.Name}({host.ClientSize.Width}x{host.ClientSize.Height})" +
                $" 목록={dgvModels.Width}x{dgvModels.Height}@{dgvModels.Left},{dgvModels.Top}" +
                $" 보임={_inavi3dBubble.Visible}/{_inavi3dBubble.Parent?.Visible}";
        }

        // =================== 모델 찾기 ===================

        private static bool IsTelenavKeyword(string kw)
        {
            // Spaces are removed and the text lowercased before the exact comparisons, so spaced
            // or upper-case input still matches. kw must not be null.
            kw = kw.Replace(" ", "").ToLowerInvariant();
            return kw == "텔레나브" || kw == "텔레나" || kw == "telenav" || kw == "테레나브";
        }

        /// <summary>
        /// Any model name that contains the Korean word matches, not only an exact name.
        /// </summary>
        private static bool IsTelenavModel(string modelName)
            => !string.IsNullOrWhiteSpace(modelName) && modelName.Contains("텔레나브");

        // 쉐보레 텔레나브 = SD 카드를 직접 잡아 업데이트 창을 연다. 카드가 없으면 꽂아 달라고 안내한다.
        private void OpenTelenavFromSearch()
        {
            // An empty string means no card was found, and the length check below tests for it.
            string card = "";
            try
            {
                // The first removable, ready drive that passes LooksLikeTelenavCard wins; later
                // drives are not checked.
                foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
                {
                    if (d.DriveType == System.IO.DriveType.Removable && d.IsReady
                        && ChevyTelenavService.LooksLikeTelenavCard(d.Name))
                    {
                        card = d.Name;
                        break;
                    }
                }
            }
            catch { }

            if (card.Length == 0)
            {
                SettingsForm.ShowInfoCard(this, "🚗  쉐보레 텔레나브 업데이트",
                    "쉐보레(텔레나브) 내비게이션 SD 카드를 컴퓨터에 꽂으면\n자동으로 업데이트 창이 열립니다.\n\n카드를 먼저 꽂아 주세요. (Lock 스위치가 위로 올라가 있어야 합니다)",
                    UiStyle.Accent);
                return;
            }
            // The update window opens modeless and owned by this form. It receives the drive root
            // and AppendLog for its messages.
            new TelenavUpdateForm(card, AppendLog).Show(this);
        }

        private static bool IsSamsungCarKeyword(string keyword)
        {
            // Normalize strips spaces and hyphens and uppercases, so "sm-5" and "SM 5" both become
            // "SM5".
            static string Normalize(string s) => s.Replace(" ", "").Replace("-", "").ToUpperInvariant();

            string[] names =
            {
                "SM3", "SM5", "SM6", "SM7", "QM3", "QM5", "QM6", "XM3", "SM520", "SM525", "SM530",
                "SM3네오", "뉴SM3", "뉴SM5", "뉴SM7", "SM5노바", "SM7노바", "뉴QM5", "뉴QM3",
                "아르카나", "그랑콜레오스", "콜레오스", "클리오", "마스터", "트위지", "조에",
                "르노삼성", "삼성자동차", "삼성차", "르노코리아", "르노"
            };
            string typed = Normalize(keyword ?? "");
            // Fewer than two characters after normalizing never counts as a match.
            if (typed.Length < 2) return false;
            // 한/영을 잘못 놓고 친 경우도 잡는다
            string hangul = Normalize(KeyboardHangul.ToHangul(keyword) ?? "");
            foreach (string name in names)
            {
                // Only exact equality counts, against either the typed form or the
                // keyboard-converted form.
                if (typed == name || (hangul.Length > 0 && hangul == name)) return true;
            }
            return false;
        }

        // 후보가 하나도 없을 때 "혹시 이걸 찾으세요?" — 비슷한 이름을 모아 고르게 하고, 고르면 그 이름으로 다시 찾는다.
        private async Task ShowSearchSuggestionsAsync(string keyword)
        {
            List<string> found;
            bool byHead;
            string usedPart;
            string koCand = "";
            // If the suggestion lookup fails, the method ends silently and no dialog appears.
            try
            {
                (found, byHead, usedPart) = await _dbService.SuggestModelsDetailedAsync(keyword, 6);
            }
            catch
            {
                return;
            }

            // 한/영 전환을 잊고 친 글자면 되돌린 이름을 맨 앞 후보로 올린다
            try
            {
                // ToLatin is tried only when ToHangul returns null.
                string ko = KeyboardHangul.ToHangul(keyword) ?? KeyboardHangul.ToLatin(keyword);
                if (ko != null && !found.Contains(ko))
                {
                    // The converted text is promoted only if a database search finds at least one
                    // model with it.
                    var hits = await _dbService.SearchModelsFromDbAsync(ko, "전체");
                    if (hits.Count > 0)
                    {
                        // Inserting at index 0 puts the converted name first in the pick list.
                        // koCand remembers it so a later choice of it can be logged.
                        found.Insert(0, ko);
                        koCand = ko;
                        AppendLog($"[검색] '{keyword}' - 한/영이 영문이었던 것 같아 '{ko}' 를 후보로 올립니다({hits.Count}건).");
                        // The log task is discarded and not awaited, so logging never delays the
                        // suggestion dialog.
                        _ = new BranchEventService().LogAsync("search_fail", _loginAccount?.Id ?? "(로그인전)", keyword,
                            $"한/영 되돌려 후보로 올림 - '{ko}' {hits.Count}건", true, null);
                    }
                }
            }
            catch { }

            // With no candidates at all, no dialog is shown.
            if (found.Count == 0) return;

            // byHead means the service found candidates by cutting off the keyword's leading part;
            // usedPart is the part it searched with.
            if (byHead)
            {
                AppendLog($"[검색] '{keyword}' - 앞 글자를 떼어('{usedPart}') 후보 {found.Count}개를 찾았습니다.");
                _ = new BranchEventService().LogAsync("search_fail", _loginAccount?.Id ?? "(로그인전)", keyword,
                    $"머리 자르기로 후보 {found.Count}개 ('{usedPart}')", true, null);
            }

            string pick = UiStyle.ShowPickList(this, "🔎", "혹시 이걸 찾으세요?",
                "'" + keyword + "' 로는 찾지 못했습니다. 비슷한 이름을 모아 봤습니다.\n고르면 그 이름으로 다시 찾습니다.",
                found, "이걸로 찾기", null, null);
            // A cancelled or empty pick leaves the search box untouched.
            if (string.IsNullOrEmpty(pick)) return;

            if (byHead)
                _ = new BranchEventService().LogAsync("search_fail", _loginAccount?.Id ?? "(로그인전)", keyword,
                    "머리 자르기 후보를 골랐습니다 - " + pick, true, null);
            // This is logged only when the user chose the keyboard-converted candidate.
            if (koCand.Length > 0 && pick == koCand)
                _ = new BranchEventService().LogAsync("search_fail", _loginAccount?.Id ?? "(로그인전)", keyword,
                    "한/영 되돌림을 골랐습니다 - '" + pick + "'", true, null);

            // The picked name is written into the search box first, because the new search reads
            // it from there.
            txtSearchModel.Text = pick;
            await PerformSearchAsync(false);
        }

        // 모델 목록은 모델명 한 칸만 보인다
        private void ConfigureGridColumns()
        {
            // Before binding creates columns there is nothing to configure.
            if (dgvModels.Columns.Count == 0) return;
            foreach (DataGridViewColumn col in dgvModels.Columns)
            {
                // The column name is matched case-insensitively, and every other column is hidden.
                if (col.Name.Equals("ModelName", StringComparison.OrdinalIgnoreCase))
                {
                    col.Visible = true;
                    col.HeaderText = "내비게이션 차종 / 모델명";
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                }
                else
                {
                    col.Visible = false;
                }
            }
        }

        private void dgvModels_SelectionChanged(object sender, EventArgs e)
        {
            // With no selection, the stored model is cleared and the start button disabled.
            if (dgvModels.SelectedRows.Count == 0)
            {
                _selectedModel = null;
                lblSelectedModelInfo.Text = "선택된 모델: 없음";
                btnStartUpdate.Enabled = false;
                return;
            }

            // A row not bound to a NaviModelItem leaves the previous label and button state
            // unchanged.
            _selectedModel = dgvModels.SelectedRows[0].DataBoundItem as NaviModelItem;
            if (_selectedModel == null) return;

            string head = $"선택된 모델: [{_selectedModel.CategoryName}] {_selectedModel.ModelName}";
            // For models that are still active, the button is enabled unless this is an agency
            // admin account.
            if (!_selectedModel.IsDiscontinued)
            {
                lblSelectedModelInfo.Text = $"{head} (DB구분: {_selectedModel.Company})";
                btnStartUpdate.Enabled = !IsAgencyAdminAccount;
                return;
            }

            // 지도 업그레이드가 끝난 모델 — 본사 보관본이 있으면 그것으로 설치
            var archived = GiniEolMapService.FindCached(_selectedModel.MemoryVer);
            if (archived != null)
            {
                // This check only changes the label text; the button is enabled whether or not the
                // card already holds the map.
                bool alreadyHas = cmbDrives.SelectedItem is DriveInfoModel drive
                                  && GiniEolMapService.CardAlreadyHas(drive.DriveLetter, archived);
                lblSelectedModelInfo.Text = alreadyHas
                    ? $"{head} ✔ 이 메모리에 이미 최종 지도가 들어 있습니다 (받을 필요 없음)"
                    : $"{head} ✅ 업그레이드 종료 - 본사 보관본으로 설치";
                btnStartUpdate.Enabled = !IsAgencyAdminAccount;
                return;
            }

            // A discontinued model with no archive but a vendor URL gets a label based on whether
            // the URL is on our server and whether it is a zip map.
            if (_selectedModel.VendorSiteUrl != null)
            {
                bool ourServer = IsOurServerMapUrl(_selectedModel.VendorSiteUrl);
                lblSelectedModelInfo.Text = ourServer
                    ? (_selectedModel.IsVendorZipMap
                        ? $"{head} 📦 제조사 지도파일 - 맵토리가 받아서 넣어 드립니다"
                        : $"{head} ✅ 업그레이드 종료 - 본사 보관본으로 설치")
                    : $"{head} 🌐 제조사 홈페이지에서 받는 모델";
                btnStartUpdate.Enabled = !IsAgencyAdminAccount;
                return;
            }

            // A discontinued model with neither an archive nor a vendor URL cannot be updated.
            lblSelectedModelInfo.Text = $"{head} ⛔ 지도 업그레이드 종료 모델";
            btnStartUpdate.Enabled = false;
        }

        // 모델 목록 클릭 — 종료 모델 안내, 텔레나브·폭스바겐·트립 모델은 각자의 창으로, 그 밖에는 설치 확인 후 업데이트 시작.
        private async void dgvModels_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // The handler is async void and shows dialogs, so _modelConfirmOpen blocks clicks that
            // arrive while it runs. Header clicks (row -1) are ignored.
            if (e.RowIndex < 0 || _modelConfirmOpen) return;
            if (dgvModels.Rows[e.RowIndex].DataBoundItem is not NaviModelItem m) return;

            // The flag is set before any dialog and cleared in finally, so every return path
            // releases it.
            _modelConfirmOpen = true;
            try
            {
                if (m.IsDiscontinued)
                {
                    var archived = GiniEolMapService.FindCached(m.MemoryVer);
                    if (archived == null)
                    {
                        // TryOpenVendorEolSite returning true means the vendor site handled the
                        // click.
                        if (TryOpenVendorEolSite(m)) return;
                        AppendLog("[모델 선택] 지도 업그레이드 종료 모델: " + m.ModelName);
                        EolNoticeCard.Show(this, m?.CategoryName ?? "", m?.ModelName ?? "");
                        return;
                    }

                    // If the selected card already has map data, only a notice is shown and
                    // nothing is installed. mapDate stays empty unless the card holds the archived
                    // final map.
                    if (cmbDrives.SelectedItem is DriveInfoModel drive && GiniEolMapService.CardHasMapData(drive.DriveLetter))
                    {
                        string mapDate = GiniEolMapService.CardAlreadyHas(drive.DriveLetter, archived)
                            ? GiniEolMapService.MapDateText(archived) : "";
                        AppendLog("[모델 선택] 지도가 들어 있어 넣지 않습니다: " + m.ModelName
                                  + (mapDate.Length > 0 ? " (최종본 " + mapDate + ")" : " (최종본 여부는 확인 못 함)"));
                        using (var notice = new GiniEolNoticeForm(m.ModelName, mapDate, false))
                        {
                            notice.ShowDialog(this);
                            return;
                        }
                    }
                    // Otherwise the click falls through to the normal confirm-and-install flow
                    // below.
                    AppendLog($"[모델 선택] 종료 모델이지만 본사 보관본이 있습니다: {m.ModelName} ({archived.Note})");
                }

                // Company "0" models that are not Mpeon go to their own windows. An unmatched one
                // returns without doing anything.
                if (m.Company.Trim() == "0" && !MpeonInstallService.IsMpeon(m.Company, m.ModelName, m.CategoryName))
                {
                    if (IsTelenavModel(m.ModelName))
                    {
                        _selectedModel = m;
                        AppendLog("[모델 선택] 쉐보레 텔레나브(" + m.ModelName + ") - 업데이트 창을 엽니다.");
                        OpenTelenavFromSearch();
                        return;
                    }
                    if (VolkswagenNaviService.IsModel(m.ModelName))
                    {
                        _selectedModel = m;
                        OpenVolkswagen(m.ModelName);
                        return;
                    }
                    if (m.ModelName.Contains("트립"))
                    {
                        AppendLog("[모델 선택] 트립 모델(" + m.ModelName + ") - 자료실 [트립] 칸을 엽니다.");
                        await ShowLibraryAsync("trip");
                    }
                    return;
                }

                // The model is assigned again after the awaited login check, so the click that
                // starts the update uses m even if selection events changed the field meanwhile.
                _selectedModel = m;
                if (!ShowInstallModelConfirm(m)) return;
                if (!await CheckConcurrentLoginAsync()) return;
                _selectedModel = m;
                btnStartUpdate.PerformClick();
            }
            finally
            {
                _modelConfirmOpen = false;
            }
        }

        #region 화면 맞춤 (screenfit)

        private void ClampToWorkingArea()
        {
            try
            {
                // Only a normal window is adjusted.
                if (WindowState != FormWindowState.Normal) return;          // 최대화·최소화는 OS가 맡음
                var wa = Screen.FromControl(this).WorkingArea;
                if (wa.Width <= 0 || wa.Height <= 0) return;
                // The size is shrunk to fit first, then the position is clamped using the new
                // size. Example: a 0..1366 area, Width 1400 and Left 100 give w 1366 and x =
                // min(100, 0) = 0.
                int w = Math.Min(Width, wa.Width), h = Math.Min(Height, wa.Height);
                if (w != Width || h != Height)
                {
                    _screenClampNote = $"화면에 맞춰 줄임 {Width}x{Height}→{w}x{h}";
                    Size = new Size(w, h);
                }
                int x = Math.Min(Left, wa.Right - w);
                int y = Math.Min(Top, wa.Bottom - h);
                x = Math.Max(x, wa.Left);                                    // 화면 왼쪽·위로 삐져나가면
                y = Math.Max(y, wa.Top);                                     //   타이틀 띠를 잡을 수가 없다
                if (x != Left || y != Top) Location = new Point(x, y);

                // 화면이 세로로 낮으면 바닥 배너 띠를 접고, 배너의 알약은 상단 메뉴줄로 옮긴다.
                var bp = _bannerPanel;
                if (bp != null && !bp.IsDisposed)
                {
                    // The banner folds when the working area is shorter than Px(900).
                    bool fold = wa.Height < Px(900);
                    if (fold && !_bannerFolded)
                    {
                        // _bannerFolded makes folding happen once per fold. The VisibleChanged
                        // hook below is added each time a fold starts.
                        _bannerFolded = true;
                        AppendLog($"[화면] 세로가 좁아(작업 {wa.Height}) 바닥 배너 띠를 접었습니다.");
                        MoveBannerPillsToTopNav();
                        // 다른 곳에서 배너를 다시 켜도 접힘을 지킨다
                        bp.VisibleChanged += (s2, e2) =>
                        {
                            // The hook checks _bannerFolded, so after unfolding it stops hiding
                            // the banner.
                            if (_bannerFolded && bp != null && !bp.IsDisposed
                                && bp.Visible)
                            {
                                bp.Visible = false;
                                try { FitMainBody(); } catch { }
                            }
                        };
                        bp.Visible = false;
                        try { FitMainBody(); } catch { }
                    }
                    else if (!fold && _bannerFolded)
                    {
                        // When the working area grows back, the banner is shown again and the body
                        // refitted.
                        _bannerFolded = false;
                        bp.Visible = true;
                        try { FitMainBody(); } catch { }
                    }
                }
            }
            catch (Exception) { /* 화면 정보가 없을 때는 원래 크기를 유지한다 */ }
        }

        /// <summary>
        /// The handler is removed on FormClosed because the static SystemEvents would otherwise
        /// keep referencing this form.
        /// </summary>
        private void HookDisplayChanges()
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            FormClosed += (s, e) =>
            {
                try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; } catch { }
            };
        }

        #endregion

        #region 메뉴 카드 타일 칸

        // 메뉴 줄의 화면 Y 좌표 — 칸 창이 끼일 자리의 기준.
        public int MenuAreaTopScreenY()
            => pnlTopNav.PointToScreen(Point.Empty).Y;

        // 칸 창 자리의 화면 사각형.
        public Rectangle MenuBodyScreenRect()
        {
            // The host panel's own rectangle is used once its handle exists. Otherwise the area
            // from below the top nav to the client bottom is computed, cut at the banner's top
            // when the banner is visible.
            if (_menuHost != null && _menuHost.IsHandleCreated)
                return _menuHost.RectangleToScreen(_menuHost.ClientRectangle);
            int top = MenuAreaTopScreenY() + pnlTopNav.Height;
            var org = PointToScreen(Point.Empty);
            int bottom = org.Y + ClientSize.Height;
            // 바닥 배너 띠가 보이면 그 위까지만
            var bp = _bannerPanel;
            if (bp != null && !bp.IsDisposed && bp.Visible && bp.IsHandleCreated)
                bottom = Math.Min(bottom, bp.PointToScreen(Point.Empty).Y);
            return new Rectangle(org.X, top, ClientSize.Width, bottom - top);
        }

        // 메뉴 창 자리 그릇 — 주인창 자식, 남은 영역을 채운다.
        private void EnsureMenuHost()
        {
            // The host is created once and stays hidden until a tab opens.
            if (_menuHost != null) return;
            _menuHost = new Panel { Dock = DockStyle.Fill, Visible = false,
                                    BackColor = UiBodyBack };
            EnableDoubleBuffer(_menuHost);
            Controls.Add(_menuHost);
        }

        // 메뉴를 바꿀 때 떠 있던 보조 창들을 닫는다.
        private void CloseTransientChildWindows()
        {
            StopSearchNudge();
            // The matches are copied with ToList before closing, because closing forms changes
            // Application.OpenForms during enumeration.
            var transient = Application.OpenForms.Cast<Form>()
                .Where(w => w is DiskCleanupForm || w is CustomerUploadForm || w is StatsForm
                            || w is CustomerDownloadForm || w is GradeAdminForm || w is HdkiaForm)
                .ToList();
            foreach (Form f in transient)
            {
                try { f.Close(); } catch { }
            }
        }

        // 칸을 연다 — 칸별 창은 한 번만 만들고 다시 열 때는 보이기만 한다. 열린 칸을 다시 누르면 닫는다.
        private Form OpenMenuTab(string key, Func<Form> factory, bool scaleContent)
        {
            CloseTransientChildWindows();
            EnsureMenuHost();
            // Clicking the active, visible tab closes it, and callers then receive null.
            if (_activeTab == key && _menuHost.Visible)
            {
                CloseMenuTab();
                return null;
            }

            try { if (_boardForm != null && !_boardForm.IsDisposed) _boardForm.Close(); } catch { }

            Form tab;
            // BeginFreeze and EndFreeze are paired through finally, so a factory exception still
            // ends the freeze.
            BeginFreeze();
            try
            {
                _menuHost.Visible = true;
                _menuHost.BringToFront();
                // A cached tab is reused unless disposed; the factory runs only for a missing or
                // disposed tab.
                if (!_menuTabs.TryGetValue(key, out tab) || tab.IsDisposed)
                {
                    tab = factory();
                    EmbedInHost(tab, scaleContent);
                    // When a tab form closes, its cache entry is dropped so the next open rebuilds
                    // it. If it was the active tab, the host is hidden.
                    tab.FormClosed += (s, e) =>
                    {
                        _menuTabs.Remove(key);
                        if (_activeTab == key) CloseMenuTab();
                    };
                    _menuTabs[key] = tab;
                }
                // Only the requested tab is made visible, and disposed entries are skipped.
                foreach (var kv in _menuTabs)
                {
                    if (!kv.Value.IsDisposed) kv.Value.Visible = kv.Key == key;
                }
                _activeTab = key;
                ApplyBannerVisibility();
            }
            finally
            {
                EndFreeze();
            }
            return tab;
        }

        /// <summary>
        /// The host is hidden but the cached forms stay in _menuTabs for reuse.
        /// </summary>
        private void CloseMenuTab()
        {
            CloseTransientChildWindows();
            BeginFreeze();
            try
            {
                if (_menuHost != null) _menuHost.Visible = false;
                _activeTab = null;
                ApplyBannerVisibility();
            }
            finally
            {
                EndFreeze();
            }
        }

        // 고객 칸이 열려 있으면 바닥 배너를 내린다 — 프로그램 고지가 켠 동안은 내리지 않는다.
        private void ApplyBannerVisibility()
        {
            var bp = _bannerPanel;
            if (bp == null || bp.IsDisposed) return;
            // The banner hides only while the customer tab is active and not forced on. An
            // unchanged state returns early without touching Visible.
            bool hide = _activeTab == "customer" && !_bannerForced;
            if (bp.Visible == !hide) return;
            bp.Visible = !hide;
        }

        #endregion

        #region 칸 창 끼우기

        /// <summary>
        /// Puts a form as a child over the whole client area below the top strip. It first closes
        /// the menu tab, the transient windows and any previous cover form.
        /// </summary>
        private void CoverWholeWindow(Form form)
        {
            CloseMenuTab();
            CloseTransientChildWindows();
            // 앞서 덮어 둔 창이 있으면 닫는다
            try { if (_coverForm != null && !_coverForm.IsDisposed) _coverForm.Close(); } catch { }
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            try { form.Region = null; } catch { }
            form.Dock = DockStyle.None;
            Controls.Add(form);
            // Child index 0 puts the form at the front of the z-order.
            Controls.SetChildIndex(form, 0);
            EnableDoubleBuffer(form);
            // 위쪽 띠 높이만큼 비워 두고 나머지를 덮는다
            int stripH = _stripH;
            Action relayout = () =>
            {
                // Math.Max(1, …) keeps the bounds positive when the client area collapses, for
                // example while minimized.
                form.Bounds = new Rectangle(0, stripH,
                    Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height - stripH));
            };
            relayout();
            Resize += (s, e) => relayout();
            _coverForm = form;
            form.FormClosed += (s, e) =>
            {
                // The field is cleared only while it still refers to this form, so a newer cover
                // is not lost.
                if (ReferenceEquals(_coverForm, form)) _coverForm = null;   // 자신의 커버 자리만 비운다
                CloseMenuTab();                      // 칸이 닫히면 탭도 정리
            };
            form.Show();
            form.BringToFront();
        }

        // 칸 창을 메뉴 창 자리에 끼운다.
        // scaleContent: 칸 창을 디자인 크기 그대로 그릇에 담아 통째로 배율해 호스트 폭에 맞춘다.
        private void EmbedInHost(Form form, bool scaleContent)
        {
            // A Form must stop being top-level before it can be added as a child control.
            form.TopLevel = false;                    // 주인창의 자식 칸 창
            form.FormBorderStyle = FormBorderStyle.None;
            try { form.Region = null; } catch { }
            // The host size is read first; a zero width or height skips the scaling setup
            // entirely.
            int hw = _menuHost.ClientSize.Width, hh = _menuHost.ClientSize.Height;
            if (scaleContent && hw > 0 && hh > 0)
            {
                var design = form.ClientSize;
                // 칸 창의 모든 컨트롤을 디자인 크기의 그릇에 옮겨 담고, 그 그릇을 호스트 크기로 배율
                var root = new Panel { Location = Point.Empty, Size = design, BackColor = form.BackColor };
                // The controls are copied into an array first, because moving them into root
                // changes form.Controls during the loop.
                var owned = new Control[form.Controls.Count];
                form.Controls.CopyTo(owned, 0);
                foreach (Control c in owned) root.Controls.Add(c);
                form.Controls.Add(root);
                form.ClientSize = new Size(hw, hh);
                // applied holds the scale already applied, and ScaleControlTree gets only the
                // relative step. Example: design 800x600 and host 1200x900 give f 1.5; a later
                // host of 1000x900 gives f 1.25 and rel about 0.833.
                float applied = 1f;
                void Relayout()
                {
                    if (root.IsDisposed) return;
                    int w = _menuHost.ClientSize.Width, h = _menuHost.ClientSize.Height;
                    if (w <= 0 || h <= 0) return;   // 최소화 중에는 배율을 건드리지 않는다
                    // Taking the smaller of the two ratios makes the content fit both ways, and
                    // Math.Max(1, …) guards against a zero design size.
                    float f = Math.Min(w / (float)Math.Max(1, design.Width), h / (float)Math.Max(1, design.Height));
                    float rel = f / applied;
                    if (Math.Abs(rel - 1f) > 0.0001f)
                    {
                        ScaleControlTree(root, rel, true);
                        applied = f;
                    }
                    // The scaled content is centred horizontally and kept at the top. Example: w
                    // 1200, design width 700 and f 1.5 give 1050 wide and x 75.
                    root.Location = new Point((w - (int)Math.Round(design.Width * f)) / 2, 0);
                }
                Relayout();
                EventHandler onHostResize = (s, e) => Relayout();
                _menuHost.Resize += onHostResize;
                // The resize handler is removed when the form is disposed, so later host resizes
                // no longer touch the disposed root.
                form.Disposed += (s, e) => _menuHost.Resize -= onHostResize;
            }
            // The form fills the host. In scaled mode the root panel inside it is positioned by
            // Relayout instead.
            form.Dock = DockStyle.Fill;
            _menuHost.Controls.Add(form);
            EnableDoubleBuffer(form);
            form.Show();
        }

        #endregion
    }
}
