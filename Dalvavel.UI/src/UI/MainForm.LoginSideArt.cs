/*
 * Builds and paints the login-side visuals of MainForm: sidebar and service button icons, the
 * login card in the header, the IP label over the notice background, and a small road picture
 * shown before login and beside the model grid after login. BuildResultSideArt starts a 60 ms
 * timer that advances the shared _artPulse value and repaints the main art, overlay arts and
 * registered external arts, so every DrawSideArt call animates from the same pulse. DrawSideArt
 * first tries UiArtCache.TryDraw and draws the gradient, road, GPS dots and destination pin itself
 * only when that returns false. Weather for the pre-login art is loaded asynchronously, from a
 * region remembered in the current user's registry when one exists, and is applied only while
 * _weather is still null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Dalvavel.UI.Forms;
using static Dalvavel.UI.Forms.UiStyle;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Gives each sidebar nav button and each service button a glyph, caption, color and size
        /// through SetButtonIcon, then starts the nav blink.
        /// </summary>
        void ApplyMenuIcons()
        {
            if (!IconFontAvailable()) return;                  // OS 아이콘글꼴이 없으면 사이드바 기존 표시를 그대로 둔다
            Color ic = Color.FromArgb(216, 231, 250);          // 사이드바 흐린 청색
            SetButtonIcon(btnNavGini, '\uE700', "메인메뉴", ic, 18);
            SetButtonIcon(btnNavInavi3D, '\uE713', "환경설정", ic, 18);
            SetButtonIcon(btnNavInavi2D, '\uE7EE', "원격지원", ic, 18);
            SetButtonIcon(btnNavHdkia, '\uE8F1', "자료실", ic, 18);
            SetButtonIcon(btnNavAtlan, '\uE753', "웹하드", ic, 18);
            SetButtonIcon(btnNavTmap, '\uE7C3', "게시판", ic, 18);
            SetButtonIcon(btnNavCustomer, '\uE716', "고객관리", ic, 18);
            SetButtonIcon(btnNavQna, '\uE8F2', "1:1문의", ic, 18);
            SetButtonIcon(btnNavNotice, '\uE789', "공지사항", ic, 18);
            SetButtonIcon(btnNavReport, '\uE9D9', "", ic, 18);
            SetButtonIcon(btnNavReport, '\uEB05', "", ic, 19);
            // The blink starts only after the nav icons are set, and not at all when the icon font
            // check returned early.
            StartNavBlink(btnNavGini, btnNavInavi3D, btnNavInavi2D, btnNavHdkia, btnNavAtlan,
                          btnNavTmap, btnNavCustomer, btnNavQna, btnNavNotice, btnNavReport);
            // Only the apply button is drawn in white; the other service buttons use UiSoftText.
            SetButtonIcon(btnSvcApply, '\uE70F', "신규신청서", Color.White, 18);
            SetButtonIcon(btnSvcRemote, '\uE7EE', "PC 원격지원", UiSoftText, 18);
            SetButtonIcon(btnSvcIpReset, '\uE72C', "인증IP초기화", UiSoftText, 18);
            SetButtonIcon(btnSvcFindIdPw, '\uE721', "ID/PW 찾기", UiSoftText, 18);
            SetButtonIcon(btnSvcAsk, '\uE8F2', "1:1문의(요청사항)", UiSoftText, 18);
        }

        /// <summary>
        /// Places the IP value label at a fixed fraction of pnlPreLogin's client size, vertically
        /// centred on that point, and puts the router status badge just to its right; it does
        /// nothing unless the notice board background is on.
        /// </summary>
        void PositionIpOnBg()
        {
            if (!_noticeBgOn) return;
            int w = pnlPreLogin.ClientSize.Width, h = pnlPreLogin.ClientSize.Height;
            // A panel that is minimized or not yet laid out has zero size, and positioning against
            // it would put the label at the origin.
            if (w <= 0 || h <= 0) return;
            // Example: an 800 by 600 panel gives x = (int)358.16 = 358 and y = (int)186.6 = 186.
            int x = (int)(w * 0.4477f), y = (int)(h * 0.311f);                    // 배경 사진 기준 비율 위치
            lblIpValue.Left = x; lblIpValue.Top = y - lblIpValue.Height / 2;
            lblIpValue.BringToFront();
            Label b = lblRouterStatus;
            // The badge is moved only while it is alive and a direct child of pnlPreLogin; without
            // the board, BuildLoginCard handles it with Place instead.
            if (b != null && !b.IsDisposed && b.Parent == pnlPreLogin)
            {
                Size sz = TextRenderer.MeasureText(b.Text, b.Font);               // IP 값 글자 옆에 둔다
                // Text height plus Px(10) and text width plus Px(22) leave padding around the text
                // inside the rounded shape.
                int bh = sz.Height + Px(10);
                b.Size = new Size(sz.Width + Px(22), bh);
                b.Left = lblIpValue.Right + Px(14);
                b.Top = y - bh / 2;
                // The corner radius is half the height, so the clipped region has fully round ends
                // like a pill.
                using (var gp = RoundedRect(new Rectangle(0, 0, b.Width, bh), bh / 2)) b.Region = new Region(gp);
                b.BringToFront();
            }
        }

        // 로그인 전 우측 영역의 공지 보드 배경. 리소스가 없으면 null.
        Image LoadNoticeBg()
        {
            try
            {
                // The using disposes the stream once UiImage.Load returns; any exception from the
                // lookup or the load becomes null through the catch below.
                using var st = typeof(MainForm).Assembly.GetManifestResourceStream("Dalvavel.UI.Resources.dalvavel_notice_bg.jpg");
                return UiImage.Load(st);
            }
            catch { return null; }
        }


        // 로그인 카드 — 파란 그라데이션 패널 + 흰 글씨 "아이디 ( 입력칸 )"
        void BuildLoginCard()
        {
            // The card height comes from VerifyBoxHeight; the dark navy back color is replaced
            // with light sky blue further down when the notice background is on.
            var card = new Panel
            {
                Size = new Size(Px(644), Px(VerifyBoxHeight)),
                BackColor = Color.FromArgb(20, 38, 78),             // 짙은 곤색
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The header grows to fit the card plus Px(6) but is never shrunk here.
            if (pnlHeader.Height < card.Height + Px(6)) pnlHeader.Height = card.Height + Px(6);
            // Paint stacks layers inside one rounded path: a vertical blue gradient, a diagonal
            // gradient, a faint white shine, then a thin light outline.
            card.Paint += (_, e) =>
            {
                using var gp = RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), Px(10));
                // 본체는 맑은 파랑, 상단은 밝은 새 파랑, 하단은 브랜드 남색으로 약하게 보강한다.
                using var vertical = new LinearGradientBrush(card.ClientRectangle,
                    Color.FromArgb(54, 108, 218),
                    Color.FromArgb(22, 48, 118), 90f);
                var sg = new Blend();
                {
                    // Blend factors are the share of the end color, so halfway down (0.55) only
                    // 34% of the dark bottom blue is mixed in and the bright top holds longer.
                    sg.Positions = new[] { 0f, 0.55f, 1f };
                    sg.Factors = new[] { 0f, 0.34f, 1f };
                    vertical.Blend = sg;
                }
                e.Graphics.FillPath(vertical, gp);
                using var diagonal = new LinearGradientBrush(card.ClientRectangle,
                    Color.FromArgb(88, 170, 255),
                    Color.FromArgb(32, 80, 165), 18f);
                var dg = new Blend();
                {
                    dg.Positions = new[] { 0f, 0.36f, 1f };
                    // Here the factors fall from 0.56 to 0, so the far end returns fully to the
                    // lighter start color.
                    dg.Factors = new[] { 0.56f, 0.20f, 0f };
                    diagonal.Blend = dg;
                }
                e.Graphics.FillPath(diagonal, gp);
                // The shine runs from fully transparent white to white at alpha 32 along a -35
                // degree angle.
                using var shine = new LinearGradientBrush(card.ClientRectangle,
                Color.FromArgb(0, 255, 255, 255),
                Color.FromArgb(32, 255, 255, 255),
                -35f);
                e.Graphics.FillPath(shine, gp);
                e.Graphics.DrawPath(new Pen(Color.FromArgb(95, 185, 230, 255), 1f), gp);
            };
            // The clip region is rebuilt on every resize so the corners stay rounded at any size;
            // zero size is skipped because the rounded path needs a real rectangle.
            card.Resize += (_, __) =>
            {
                if (card.Width > 0 && card.Height > 0)
                    card.Region = new Region(RoundedRect(new Rectangle(0, 0, card.Width, card.Height), Px(10)));
            };
            if (_noticeBgOn)    // 보드 사진 배경에서는 연한 하늘색 바로
                card.BackColor = Color.FromArgb(178, 228, 248);
            else
            {
                // Without the board the card is undocked and the Top|Left anchor set above is
                // cleared.
                card.Dock = DockStyle.None;
                card.Anchor = AnchorStyles.None;
            }
            pnlHeader.Controls.Add(card);
            card.BringToFront();          // 같은 칸을 보드가 또 차지해도 카드가 위

            // 라벨과 입력칸 글자 크기를 맞춘다
            lblLoginId.Font = lblLoginPw.Font = new Font("맑은 고딕", 10f);
            txtLoginId.Font = txtLoginPw.Font = new Font("맑은 고딕", 10.5f);
            chkSaveId.Font = chkSavePw.Font = chkAutoLogin.Font = new Font("맑은 고딕", 8.5f);
            // Reparenting keeps each control's Location numbers, which are now read relative to
            // the card.
            foreach (var c in new Control[] { lblLoginId, txtLoginId, lblLoginPw, txtLoginPw, chkSaveId, chkSavePw, chkAutoLogin, btnLogin })
                c.Parent = card;              // 입력칸도 카드 위로
            txtLoginId.Width = txtLoginPw.Width = Px(124);
            btnLogin.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            txtLoginId.BorderStyle = txtLoginPw.BorderStyle = BorderStyle.None;
            txtLoginId.BackColor = txtLoginPw.BackColor = Color.White;
            // Both labels take the wider label's preferred width plus Px(4) and align right, so
            // their text ends at the same x beside the input boxes.
            int lw = Math.Max(lblLoginId.PreferredWidth, lblLoginPw.PreferredWidth) + Px(4);
            foreach (var l in new[] { lblLoginId, lblLoginPw })
            {
                l.AutoSize = false; l.Size = new Size(lw, l.PreferredHeight); l.TextAlign = ContentAlignment.MiddleRight;
                l.BackColor = Color.Transparent;
            }
            // Layout sync runs on header resize and once on Shown, so it happens at least once
            // after the form appears even if the header never resizes.
            pnlHeader.Resize += (_, __) => SyncPreLoginVisuals();
            Shown += (_, __) => SyncPreLoginVisuals();
            // With a fixed size and AutoEllipsis, a long branch name is cut with an ellipsis
            // instead of growing past the card.
            lblBranchInfo.Parent = card;
            lblBranchInfo.AutoSize = false;
            lblBranchInfo.TextAlign = ContentAlignment.MiddleCenter;
            lblBranchInfo.AutoEllipsis = true;
            lblBranchInfo.BackColor = Color.Transparent;
            lblBranchInfo.ForeColor = Color.White;
            lblBranchInfo.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
            // The logout button moves onto the card and gets flat navy colors with lighter hover
            // and press shades.
            btnLogout.Parent = card;
            btnLogout.FlatStyle = FlatStyle.Flat;
            btnLogout.FlatAppearance.BorderSize = 0;
            btnLogout.BackColor = Color.FromArgb(32, 64, 122);
            btnLogout.FlatAppearance.MouseOverBackColor = Color.FromArgb(48, 104, 172);
            btnLogout.FlatAppearance.MouseDownBackColor = Color.FromArgb(30, 74, 130);
            btnLogout.ForeColor = Color.White;
            btnLogout.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            // Only without the board background is the router status placed here as plain amber
            // text; with the board, PositionIpOnBg sizes it as a pill beside the IP value.
            if (!_noticeBgOn)
            {
                Place(lblRouterStatus, 248, 76);
                lblRouterStatus.BackColor = Color.Transparent;      // 테두리·칸 없이 글씨만
                lblRouterStatus.Font = new Font("맑은 고딕", 8f, FontStyle.Bold);
                lblRouterStatus.ForeColor = Color.FromArgb(255, 178, 96);  // 호박색
                lblRouterStatus.BringToFront();
            }
            // The card is kept in _loginCard, and the sound toggle is built and then laid out
            // against this card.
            _loginCard = card;
            BuildSoundToggle();
            LayoutSoundToggle(card);
        }

        // 로그인 후 목록표 우측의 미니 그림 슬롯
        void BuildResultSideArt()
        {
            // The art panel takes a third of the grid's current width and sits gap pixels to the
            // right of it, with the grid's top and height.
            int gap = Px(12);
            int w = dgvModels.Width / 3;                              // 우측 3등분
            // Anchoring the grid on all four sides lets it stretch with the main body.
            dgvModels.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var art = new Panel
            {
                Location = new Point(dgvModels.Right + gap, dgvModels.Top),
                Size = new Size(w, dgvModels.Height),
                BackColor = Color.White
            };
            _sideArt = art;
            _sideArtWidth = w;
            // The picture is drawn in fractions of its size, so it is invalidated on every resize
            // to redraw at the new size.
            art.Resize += (_, __) => art.Invalidate();
            DrawSideArt(art);
            // Passing slot "main" lets DrawSideArt add the recent-work list and reset the
            // safe-road tag rectangle for this panel.
            art.Paint += (__, e) => DrawSideArt(e.Graphics, art.ClientSize, false, "main");
            HookRecentWork(art);
            pnlMainBody.Controls.Add(art);
            EnableDoubleBuffer(art);
            // A WinForms timer raises Tick on the UI thread, so the handler can invalidate
            // controls directly.
            _artPulseTimer = new System.Windows.Forms.Timer { Interval = 60 };
            _artPulseTimer.Tick += (_, __) =>
            {
                // Once the main art is gone the tick does nothing, including the overlay and
                // external repaints below.
                if (_sideArt == null || _sideArt.IsDisposed) return;
                // The pulse rises by 0.055 per tick, about 0.92 per second, and wraps back to 0 past 1.
                // It feeds the alpha and radius of the GPS dots and the destination fan below.
                _artPulse = (_artPulse + 0.055f) % 1f;
                // Starting from 0, the 19th tick reaches 1.045 and wraps to about 0.045, so one
                // cycle takes a little over a second.
                _sideArt.Invalidate();
                // The verify art window, when an instance exists, is asked to render on the same
                // beat.
                frmVerifyArt.Instance?.RequestArtRender();
                // urgentFrame holds only while the verify form is open, not paused and urgent, and
                // the menu result row has an urgent check on with time remaining.
                bool urgentFrame = VerifyForm != null
                    && !VerifyForm.IsDisposed
                    && !VerifyForm.ValueArtPaused
                    && VerifyForm.Value01Urgent
                    && MenuResultRow != null
                    && MenuResultRow.UrgentCheckOn
                    && MenuResultRow.UrgentCheckRemaining > 0;
                // On urgent frames the overlays repaint on every tick; otherwise only when the
                // counter value modulo 3 is below 1.
                if (_overlayArts.Count > 0 && (urgentFrame || (_artTick++ % 3.0) < 1))
                {
                    // Null and disposed entries are pruned before repainting so the list does not
                    // keep dead controls.
                    _overlayArts.RemoveAll(p => p == null || p.IsDisposed);
                    foreach (var ov in _overlayArts) if (!ov.IsDisposed) ov.Invalidate();
                }
                if (_externalArts.Count > 0 && (urgentFrame || (_artTick++ % 3.0) < 1))
                {
                    _externalArts.RemoveAll(c => c == null || c.IsDisposed);
                    foreach (var ex in _externalArts) if (!ex.IsDisposed) ex.Invalidate();
                }
            };
            _artPulseTimer.Start();
            // The timer's lifetime is tied to the form, so no tick runs after the form has closed.
            FormClosed += (__, ___) => { _artPulseTimer.Stop(); _artPulseTimer.Dispose(); };
            _sideArt = art;
        }

        /// <summary>
        /// Repaints every art surface the form knows; each invalidate sits in its own try so one
        /// failing control does not stop the rest.
        /// </summary>
        void RefreshSideArt()
        {
            try { if (_sideArt != null && !_sideArt.IsDisposed) _sideArt.Invalidate(); } catch { }
            try { if (_preLoginArt != null && !_preLoginArt.IsDisposed) _preLoginArt.Invalidate(); } catch { }
            foreach (var art in _overlayArts)
                try { if (art != null && !art.IsDisposed) art.Invalidate(); } catch { }
            foreach (var art in _externalArts)
                try { if (art != null && !art.IsDisposed) art.Invalidate(); } catch { }
        }

        // 로그인 전(첫 화면) 우측 영역 — 미니 그림
        void BuildPreLoginArt()
        {
            // The pre-login art uses the default slot, so it never gets the recent-work list or
            // the main-slot tag reset.
            var art = new Panel { BackColor = Color.White, Parent = pnlPreLogin };
            art.Paint += (_, e) => DrawSideArt(e.Graphics, art.ClientSize, false);
            // Layout is resynced on panel resize, form load and form resize.
            pnlPreLogin.Resize += (_, __) => SyncPreLoginVisuals();
            Load += (_, __) => SyncPreLoginVisuals();
            Resize += (_, __) => SyncPreLoginVisuals();
            EnableDoubleBuffer(art);
            art.BringToFront();
            _preLoginArt = art;
            // The weather load is started without awaiting; the method catches its own failures
            // and repaints when data arrives.
            _ = LoadPreLoginWeatherAsync();
        }

        /// <summary>
        /// Coordinates are stored as invariant-culture strings so they parse back the same way in
        /// LoadLastWeatherRegion under a locale that uses a decimal comma; registry errors are
        /// ignored.
        /// </summary>
        void SaveLastWeatherRegion(string name, double lat, double lon)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(WeatherRegistryPath);
                if (key == null) return;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                key.SetValue("Region", name);
                key.SetValue("Lat", lat.ToString(ci));
                key.SetValue("Lon", lon.ToString(ci));
            }
            catch { }
        }

        (string name, double lat, double lon)? LoadLastWeatherRegion()
        {
            // Returns null when the key or name is missing or either coordinate fails to parse, so
            // a partly written entry counts as absent.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(WeatherRegistryPath);
                // When the subkey does not exist key is null, the name comes out null, and the
                // method returns before key is used again.
                var name = key?.GetValue("Region") as string;
                if (string.IsNullOrEmpty(name)) return null;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                if (!double.TryParse(key.GetValue("Lat") as string,
                        System.Globalization.NumberStyles.Float, ci, out var lat))
                    return null;
                if (!double.TryParse(key.GetValue("Lon") as string,
                        System.Globalization.NumberStyles.Float, ci, out var lon))
                    return null;
                return (name, lat, lon);
            }
            catch { return null; }
        }

        async Task LoadPreLoginWeatherAsync()
        {
            try
            {
                // The remembered region is used when present; otherwise the service is asked by
                // address with null.
                var last = LoadLastWeatherRegion();
                var weather = last.HasValue
                    ? await _weatherService.GetByRegionAsync(last.Value.name, last.Value.lat, last.Value.lon)
                    : await _weatherService.GetByAddressAsync(null);
                // The result is dropped if the form was disposed during the await or _weather is
                // already set, so a value that is already there is never overwritten.
                if (weather == null || IsDisposed || _weather != null) return;
                _weather = weather;
                // The repaint goes through UiPost because the code after the await may not be
                // running on the UI thread.
                UiPost(RefreshSideArt);
            }
            catch { }
        }

        /// <summary>
        /// Adds a control to the external list that the pulse timer repaints; null and duplicates
        /// are ignored, and the control removes itself from the list when disposed.
        /// </summary>
        void RegisterAnimatedArt(Control art)
        {
            if (art == null || _externalArts.Contains(art)) return;
            EnableDoubleBuffer(art);
            _externalArts.Add(art);
            art.Disposed += (_, __) => _externalArts.Remove(art);
        }

        // 미니 그림 — 도로·신호 꼭짓점·목적지 표식. showContact면 상담 문구까지 그린다.
        void DrawSideArt(System.Drawing.Graphics g, System.Drawing.Size size, bool showContact = false,
                         string slot = "etc")
        {
            // Every coordinate below is a fraction of w or h, so the picture scales with the
            // control.
            int w = size.Width, h = size.Height;
            // _drawingMainArt and the cleared _safeRoadTagRect are state shared with the helpers
            // during this draw; only the main slot without contact text resets the tag rectangle.
            _drawingMainArt = slot == "main" && !showContact;
            if (_drawingMainArt) _safeRoadTagRect = RectangleF.Empty;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // compact is true below Px(110) height; it skips the text layers (weather, recent
            // work, contact and title).
            bool compact = h < Px(110);
            // When the cache draws the base picture, only the overlays are added on top and the
            // hand-drawn path below is skipped.
            if (UiArtCache.TryDraw(g, size, slot))
            {
                if (!compact) DrawWeather(g, w);
                if (!compact && !showContact && slot == "main") DrawRecentWork(g, w, h);
                if (showContact && !compact) DrawContact(g, w, h);
                return;
            }
            var bg = new Rectangle(0, 0, w, h);
            // verify means the main slot with recent work on, a logged-in account and at least one
            // recent item; it brightens the gradient, fades the road and hides the start marker.
            bool verify = slot == "main" && !showContact && _recentOn && _loginAccount != null && _recent.Count > 0;
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(bg,
                verify ? Color.FromArgb(20, 96, 180) : Color.FromArgb(0, 38, 84),
                verify ? Color.FromArgb(70, 165, 235) : Color.FromArgb(0, 118, 200), 35f))
                g.FillRectangle(brush, bg);
            using (var soft = new SolidBrush(Color.FromArgb(14, 255, 255, 255)))
            {
                // Two faint white circles, sized from the width, spill off the bottom-right and
                // top-left corners.
                g.FillEllipse(soft, w * 0.62f, h * 0.55f, w * 0.70f, w * 0.70f);
                g.FillEllipse(soft, -w * 0.25f, -w * 0.30f, w * 0.60f, w * 0.60f);
            }
            var pts = showContact
                ? new[] { new PointF(w * 0.12f, h * 0.70f), new PointF(w * 0.32f, h * 0.52f),
                    new PointF(w * 0.28f, h * 0.34f), new PointF(w * 0.56f, h * 0.29f),
                    new PointF(w * 0.70f, h * 0.45f), new PointF(w * 0.86f, h * 0.19f) }
                : new[] { new PointF(w * 0.12f, h * 0.72f), new PointF(w * 0.32f, h * 0.55f),
                    new PointF(w * 0.28f, h * 0.37f), new PointF(w * 0.56f, h * 0.31f),
                    new PointF(w * 0.70f, h * 0.48f), new PointF(w * 0.86f, h * 0.24f) };
            // 아래쪽 문구와 겹치지 않도록 도로 전체를 위로 눌러 담는다.
            float lowestAllowed = h - Px(showContact ? 160 : 78);
            // Example with Px(78) equal to 78: at h = 200 the limit is 122 while the lowest point
            // is 0.72 × 200 = 144, so every Y is scaled by 122/144 ≈ 0.85; at h = 400 the point
            // (288) is under the limit (322) and nothing moves.
            float highest = 0f;
            foreach (var p in pts) highest = Math.Max(highest, p.Y);
            // Scaling Y toward zero lifts the road while keeping its vertical proportions; a road
            // already inside the limit is left as is.
            if (highest > lowestAllowed && highest > 0)
            {
                float shift = lowestAllowed / highest;
                for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(pts[i].X, pts[i].Y * shift);
            }
            bool road = verify;
            // The road pen is alpha 70 in verify mode and 170 otherwise.
            using (var pen = new System.Drawing.Pen(Color.FromArgb(road ? 70 : 170, 140, 210, 255), Px(4)))
            {
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawLines(pen, pts);
            }
            // With motion off the pulse is fixed at 1, so the dots stay at full brightness and the
            // fan is invisible.
            float pulse = UiArtCache.ShowMotion ? _artPulse : 1f;
            // Example: at pulse 0.5 the dot alpha is 110 + 72 = 182, the halo alpha 35 and the
            // halo radius Px(6) + 0.5 × Px(5).
            int pulseAlpha = 110 + (int)(145 * pulse), haloAlpha = (int)(70 * pulse);
            float haloR = Px(6) + Px(5) * pulse;
            // 반짝이는 꼭짓점 — GPS 신호 자리
            foreach (var k in new[] { pts[1], pts[3] })
            {
                using (var halo = new SolidBrush(Color.FromArgb(haloAlpha, 190, 225, 255)))
                    g.FillEllipse(halo, k.X - haloR, k.Y - haloR, haloR * 2, haloR * 2);
                using (var dot = new SolidBrush(Color.FromArgb(pulseAlpha, 255, 255, 255)))
                    g.FillEllipse(dot, k.X - Px(3), k.Y - Px(3), Px(6), Px(6));
            }
            using (var white = new SolidBrush(Color.White))
            using (var navy = new SolidBrush(TitleNavy))
            {
                // The start marker, a white ring with a navy centre, is drawn only outside verify
                // mode.
                var a = pts[0];
                if (!road)
                {
                    g.FillEllipse(white, a.X - Px(6), a.Y - Px(6), Px(12), Px(12));
                    g.FillEllipse(navy, a.X - Px(3), a.Y - Px(3), Px(6), Px(6));
                }
                var b = pts[pts.Length - 1];
                float pr = Px(10);
                // 목적지 점 주위로 얇은 부채꼴이 퍼지게 해 도착 지점을 분명하게 한다.
                float motion = 1f - pulse;
                // The fan runs opposite to the pulse: at pulse 0 it has alpha 80 and radius 1.8 ×
                // pr, shrinking to alpha 0 and 1.25 × pr as the pulse nears 1.
                int fanAlpha = (int)(80 * motion);
                float fanR = pr * (1.25f + 0.55f * motion);
                var fanC = new PointF(b.X, b.Y - pr * 1.4f);
                using (var fan = new SolidBrush(Color.FromArgb(fanAlpha, 190, 225, 255)))
                    g.FillEllipse(fan, fanC.X - fanR, fanC.Y - fanR, fanR * 2, fanR * 2);
                // The pin head's centre is 1.4 × pr above the point, and the triangle below it
                // ends exactly on the destination.
                g.FillEllipse(white, b.X - pr, b.Y - pr * 2.4f, pr * 2, pr * 2);
                g.FillPolygon(white, new[] { new PointF(b.X - pr * 0.55f, b.Y - pr * 0.9f),
                    new PointF(b.X + pr * 0.55f, b.Y - pr * 0.9f), new PointF(b.X, b.Y) });
                // The core color moves from (40, 134, 205) at pulse 0 to (0, 44, 95) at pulse 1.
                using (var core = new SolidBrush(Color.FromArgb(255, (int)(0 + 40 * motion),
                                 (int)(44 + 90 * motion), (int)(95 + 110 * motion))))
                    g.FillEllipse(core, b.X - pr * 0.4f, b.Y - pr * 1.8f, pr * 0.8f, pr * 0.8f);
            }
            // DrawRouteCar gets the final road points and 26 in the contact layout, 15 otherwise.
            DrawRouteCar(g, pts, showContact ? 26 : 15);
            // Compact drawings end after the road and car.
            if (compact) return;
            DrawWeather(g, w);
            if (showContact)
            {
                using (var f1 = new Font("맑은 고딕", 30f, FontStyle.Bold))
                using (var f2 = new Font("맑은 고딕", 10.5f))
                {
                    // The contact layout uses a larger title set higher, leaving the bottom band
                    // for DrawContact.
                    TextRenderer.DrawText(g, "DALVAVEL", f1, new Point(Px(30), h - Px(152)), Color.White);
                    TextRenderer.DrawText(g, "전국 내비게이션 지도 통합 업데이터", f2, new Point(Px(32), h - Px(104)), Color.FromArgb(185, 210, 240));
                    DrawContact(g, w, h);
                }
            } else if (slot == "main" && DrawRecentWork(g, w, h))
            {
                // 메뉴결과의 최근 작업 내역은 고정 라벨보다 실제 목록을 먼저 표시한다.
            } else using (var f1 = new Font("맑은 고딕", 15f, FontStyle.Bold))
            using (var f2 = new Font("맑은 고딕", 8.5f))
            {
                TextRenderer.DrawText(g, "DALVAVEL", f1, new Point(Px(18), h - Px(64)), Color.White);
                TextRenderer.DrawText(g, "전국 내비게이션 지도 통합 업데이터", f2, new Point(Px(19), h - Px(34)), Color.FromArgb(185, 210, 240));
                // The safe-road tag is drawn only when its text is non-empty, placed Px(80) above
                // the bottom.
                if (_safeRoadTag.Length > 0)
                    DrawSafeRoadTag(g, w, h - Px(80));
            }
        }

        void DrawContact(System.Drawing.Graphics g, int w, int h)
        {
            // The text is drawn only when UiArtCache.ShowContact allows it; it fills the bottom
            // Px(68) band, which the contact layout keeps clear by holding the road above h -
            // Px(160).
            if (!UiArtCache.ShowContact) return;
            using (var fs = new Font("맑은 고딕", 9f))
            using (var fb = new Font("맑은 고딕", 17f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "상담 · 원격지원", fs, new Point(Px(32), h - Px(68)), Color.FromArgb(150, 185, 225));
                TextRenderer.DrawText(g, "010-1234-5678", fb, new Point(Px(30), h - Px(48)), Color.White);
            }
        }
    }
}
