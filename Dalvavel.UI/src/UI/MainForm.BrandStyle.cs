/*
 * Styles the main window and draws its brand header. ApplyModernStyle turns the form borderless,
 * adds a custom title strip, hooks the paint and resize handlers, and recolours existing panels,
 * the model grid, inputs and buttons. BuildBrandMark adds a header panel whose Paint calls
 * DrawBrand, and a timer that moves a glow drawn by DrawBrandShine. DrawBrand stores the version
 * pill's bounds in _verPillRect, which the panel's mouse handlers use for hover and click, so the
 * pill does nothing until the first paint. RenderGlyph and IconFontAvailable turn icon-font
 * characters into bitmaps.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Restyles controls that already exist and creates pnlTitleStrip, so it must run after those
    /// controls are built and only once, because every call adds the handlers again and grows
    /// Height.
    /// </summary>
    private void ApplyModernStyle()
    {
        BackColor = UiBodyBack;

        // Double buffering on the custom-painted containers and the grid keeps repaints from
        // flickering.
        foreach (Control c in new Control[] { this, pnlContent, pnlHeader, pnlTopNav, pnlSearchArea, pnlMainBody, pnlLeftSidebar, pnlBottomBar, grpSearchResults, grpDriveInfo, grpProgress, dgvModels })
            EnableDoubleBuffer(c);

        // Header: transparent bottom bar.
        pnlHeader.Paint += DfHooks.PaintHeader;        // 헤더 바탕 그라데이션(소리 단추도 같은 결로 칠한다)
        // Paint handlers run in the order they were added, so the hairline is drawn on top of the
        // header gradient.
        pnlHeader.Paint += DrawHeaderHairline;
        // Only direct Label and CheckBox children become transparent, so the gradient shows behind
        // their text; other controls keep their own colour.
        foreach (Control hc in pnlHeader.Controls)
            if (hc is Label || hc is CheckBox)
                hc.BackColor = Color.Transparent;

        // 창 테두리 제거, 크기조절은 유지.
        FormBorderStyle = FormBorderStyle.None;
        // The window region depends on the form's size, so it is applied when the handle is
        // created and again on every resize.
        HandleCreated += DfHooks.ApplyRegionOnHandle;   // 창 모서리를 둥글게(최대화면 풀림)
        Resize += DfHooks.ApplyRegionOnResize;
        Load += (_, _) => { };
        Resize += OuterFormResize;
        Resize += (_, _) => ReinstallDockIfNeeded();
        UiStyle.EnableWindowSizing(this, true, false, 8);

        // Custom title strip
        _stripH = Px(30);
        // The strip's height comes from _stripH, the same value later added to the form height.
        pnlTitleStrip = new Panel { Dock = DockStyle.Top, Height = _stripH, BackColor = UiNavyDeep };
        EnableDoubleBuffer(pnlTitleStrip);
        // DfHooks holds a reference to the strip, which its PaintTitleStrip handler can use.
        DfHooks.titleStrip = pnlTitleStrip;
        pnlTitleStrip.Paint += DfHooks.PaintTitleStrip;
        pnlTitleStrip.Paint += DrawTitleStripSeam;
        btnWinClose = UiStyle.MakeCircleCloseButton(this);
        btnWinMin = UiStyle.MakeCircleMinimizeButton(this);
        btnWinClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnWinMin.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Both buttons are anchored top-right, and LayoutTitleButtons places them again whenever
        // the strip resizes and once on Load.
        pnlTitleStrip.Controls.Add(btnWinClose);
        pnlTitleStrip.Controls.Add(btnWinMin);
        pnlTitleStrip.Resize += (_, _) => LayoutTitleButtons();
        Controls.Add(pnlTitleStrip);
        // WinForms docks controls from the end of the collection first, so putting the strip last
        // gives it the top edge above the other top-docked panels.
        Controls.SetChildIndex(pnlTitleStrip, Controls.Count - 1);
        UiStyle.EnableDragMove(this, pnlTitleStrip);
        Load += (_, _) => LayoutTitleButtons();
        // The form grows by the strip height, so the content below keeps the client height it had
        // before the strip was added.
        Height += _stripH;
        // 서비스 공지 띠 — 상단/좌측 띠 사이(콘텐츠 창에 묻히는 문제 해결).
        pnlPreLogin.Controls.SetChildIndex(pnlServiceStrip, pnlPreLogin.Controls.Count - 1);

        // 로그인 전 콘텐츠 — 연파랑 스카이
        Color skyBack = Color.FromArgb(244, 248, 252);
        pnlPreLogin.Dock = DockStyle.Fill;
        pnlPreLogin.BackColor = skyBack;
        pnlNoticeArea.BackColor = skyBack;
        EnableDoubleBuffer(pnlPreLogin);
        // With no background image, the pre-login area keeps the flat sky colour and its default
        // cards. With an image, it switches to a picture layout: the logo and cards are hidden,
        // the IP labels sit directly on the image and _noticeBgOn is set.
        _noticeBgImg = LoadNoticeBg();
        if (_noticeBgImg != null)
        {
            pnlPreLogin.BackgroundImage = _noticeBgImg;
            pnlPreLogin.BackgroundImageLayout = ImageLayout.Stretch;
            lblLoginNotice.Visible = false;
            lblServiceTitle.Visible = true;
            lblServiceSub.Visible = true;
            pnlNoticeArea.BackColor = Color.Transparent;
            pnlNoticeCard1.Visible = false;
            pnlNoticeCard2.Visible = false;
            picLogo.Visible = false;
            pnlServiceStrip.BackColor = Color.Transparent;
            // IP/공유기 라벨을 배경 패널 위에 직접 배치
            lblIpValue.Parent = pnlPreLogin;
            // A transparent label paints its parent's background, so it had to be moved onto
            // pnlPreLogin before the image could show behind it.
            lblIpValue.BackColor = Color.Transparent;
            lblIpValue.ForeColor = UiAccent;          // 파란 잉크(손글씨 톤)
            lblIpValue.Font = new Font("맑은 고딕", 23F, FontStyle.Bold);
            lblIpValue.BringToFront();
            lblRouterStatus.Parent = pnlPreLogin;
            lblRouterStatus.AutoSize = false;         // AutoSize=true 면 TextAlign 이 무시됨
            lblRouterStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblRouterStatus.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
            lblRouterStatus.ForeColor = Color.FromArgb(190, 88, 12);
            lblRouterStatus.BackColor = Color.FromArgb(255, 238, 214);  // 라벨 자체로 주황 채움
            lblRouterStatus.BringToFront();
            _noticeBgOn = true;
            pnlPreLogin.Resize += (_, _) => PositionIpOnBg();
            // Called once now, because the Resize hook only fires on the next size change.
            PositionIpOnBg();
        }
        pnlTopNav.BackColor = UiNavBack;
        // Only Button children of the top nav are restyled.
        foreach (Control c in pnlTopNav.Controls)
            if (c is Button b)
            {
                b.BackColor = UiNavBack;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(26, 82, 146);
                b.FlatAppearance.MouseDownBackColor = UiAccent;
                b.Cursor = Cursors.Hand;
                // Each font is rebuilt one point larger than its current size, so a second pass
                // would enlarge it again.
                b.Font = new Font(b.Font.FontFamily, b.Font.Size + 1F, b.Font.Style);
            }

        // Result body panel
        pnlSearchArea.BackColor = UiBodyBack;
        pnlSearchArea.Paint += DrawResultBodyPanel;
        lblSearchTitle.BackColor = Color.White;

        // Model list
        Color greenFill = Color.FromArgb(208, 227, 247);   // 포커스 잃어도 유지되는 부드러운 하늘색 채움
        // The same selection colours are set on the default and alternating row styles, so a
        // selected row looks alike on every row.
        Color greenText = Color.FromArgb(20, 30, 45);
        dgvModels.EnableHeadersVisualStyles = false;
        dgvModels.BorderStyle = BorderStyle.None;
        dgvModels.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dgvModels.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        dgvModels.GridColor = Color.FromArgb(233, 238, 245);
        dgvModels.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 244, 250);
        dgvModels.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(55, 65, 80);
        dgvModels.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(240, 244, 250);
        dgvModels.DefaultCellStyle.SelectionBackColor = greenFill;
        dgvModels.DefaultCellStyle.SelectionForeColor = greenText;
        dgvModels.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
        dgvModels.AlternatingRowsDefaultCellStyle.SelectionBackColor = greenFill;
        dgvModels.AlternatingRowsDefaultCellStyle.SelectionForeColor = greenText;
        dgvModels.CellPainting += PaintModelCell;
        SetupModelListPainting();
        // Selection changes only drive UpdateAttentionMotion while the user is not logged in.
        dgvModels.SelectionChanged += (_, _) => { if (!_loggedIn) UpdateAttentionMotion(); };

        // Group cards
        BuildResultSideArt();    // 좌측 사이드 패널 — 결과 카드 가용 영역 채움
        BuildBottomBanner();     // 진행 카드 하단 채움 — ▶ 업데이트 시작 위
        foreach (GroupBox box in new[] { grpSearchResults, grpDriveInfo, grpProgress })
            box.ForeColor = UiStyle.TitleNavy;

        // Inputs — rounded chrome (soft blue-gray fill + radius).
        StyleCombo(cmbSearchGubun, UiInputFill);
        StyleCombo(cmbDrives);
        txtSearchModel.BorderStyle = BorderStyle.None;
        txtSearchModel.BackColor = UiInputFill;
        // _inputWrappers maps each input to the rounded wrapper RoundInput returns. cmbDrives
        // passes null for the fill.
        _inputWrappers[cmbSearchGubun] = RoundInput(cmbSearchGubun, 6, 3, 3, UiInputFill);
        _inputWrappers[txtSearchModel] = RoundInput(txtSearchModel, 8, 10, 7, UiInputFill);
        _inputWrappers[cmbDrives] = RoundInput(cmbDrives, 6, 3, 3, null);
        lblDriveDetails.ForeColor = Color.FromArgb(110, 120, 135);

        // Buttons — one brand scheme; full flat for 다시 확인.
        btnRefreshDrives2.FlatStyle = FlatStyle.Flat;
        btnRefreshDrives2.BackColor = Color.White;
        btnRefreshDrives2.ForeColor = Color.FromArgb(40, 70, 110);
        btnRefreshDrives2.FlatAppearance.BorderColor = Color.FromArgb(190, 202, 218);
        btnRefreshDrives2.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 245, 251);
        btnRefreshDrives2.Cursor = Cursors.Hand;
        // 서비스 프로그램 카드 버튼 — 신청(파랑 강조) + 그 외 4개는 연파랑 보조.
        btnSvcApply.BackColor = UiAccent; btnSvcApply.ForeColor = Color.White;
        foreach (Button sb in new[] { btnSvcRemote, btnSvcIpReset, btnSvcFindIdPw, btnSvcAsk })
        { sb.BackColor = UiSoftFill; sb.ForeColor = UiSoftText; }
        btnLogin.BackColor = UiAccent;
        foreach (Button b in new[] { btnSvcApply, btnSvcRemote, btnSvcIpReset, btnSvcFindIdPw, btnSvcAsk, btnLogin, btnLogout })
        {
            // A fill whose R+G+B is under 600 counts as dark. For example, (48,124,205) sums to
            // 377, so it lightens on hover (35%) and press (15%). White sums to 765, so it darkens
            // by 5% and 15% instead. btnLogout keeps whatever BackColor it already had.
            bool strongFill = b.BackColor.R + b.BackColor.G + b.BackColor.B < 600;  // 진한 채움 버튼(로그인=파랑 등)
            b.FlatAppearance.MouseOverBackColor = strongFill ? ControlPaint.Light(b.BackColor, 0.35f) : ControlPaint.Dark(b.BackColor, 0.05f);
            b.FlatAppearance.MouseDownBackColor = strongFill ? ControlPaint.Light(b.BackColor, 0.15f) : ControlPaint.Dark(b.BackColor, 0.15f);
            b.Cursor = Cursors.Hand;
            RoundButton(b, 9);
        }
        // 서버 카드 4개 버튼 — 호버/클릭 색을 한 단계 진한 연청으로.
        foreach (Button sb in new[] { btnSvcRemote, btnSvcIpReset, btnSvcFindIdPw, btnSvcAsk })
        {
            // These overwrite the hover and press colours just set in the loop above, so this loop
            // must come after it.
            sb.FlatAppearance.MouseOverBackColor = Color.FromArgb(210, 224, 242);
            sb.FlatAppearance.MouseDownBackColor = Color.FromArgb(194, 213, 236);
        }
        // 메인 액션 버튼은 SmoothRoundButton 이 모서리까지 직접 그림.
        SmoothRoundButton(btnStartUpdate, Color.FromArgb(48, 124, 205), 13);
        SmoothRoundButton(btnFormatDrive, Color.FromArgb(232, 120, 82), 13);
        SmoothRoundButton(btnHdkia,       UiSoftFill, 13);
        SmoothRoundButton(btnMyInavi3d,   UiSoftFill, 13);
        SmoothRoundButton(btnRefreshDrives, UiSoftFill, 13);
        SmoothRoundButton(btnSearchModel, UiSoftFill, 13, Color.White); // 모델번호 입력옆 검색버튼
        // The icons and the pre-login and login art are built last, after all colours above are in
        // place.
        ApplyMenuIcons();
        BuildPreLoginArt();
        BuildLoginCard();
    }

    /// <summary>
    /// Replaces the title labels with a transparent panel in the header. The panel is Px(520) wide
    /// and at least Px(82) tall, or as tall as the header if that is taller. Its mouse handlers
    /// hit-test _verPillRect, which DrawBrand sets on each paint.
    /// </summary>
    private void BuildBrandMark()
    {
        lblTitle.Visible = false;
        lblSubtitle.Visible = false;
        // BrandPanel — 상단 헤더. 로고 마크는 맨 왼쪽, 타이틀·부제는 그 오른쪽.
        Panel brand = new() { Location = new Point(Px(14), 0), Size = new Size(Px(520), Math.Max(Px(82), pnlHeader.ClientSize.Height)), BackColor = Color.Transparent, Parent = pnlHeader };
        brand.Paint += (_, e) => DrawBrand(e.Graphics, brand.ClientSize);
        ToolTip pillTip = new() { InitialDelay = 400, ReshowDelay = 200 };
        brand.MouseMove += (_, e) =>
        {
            // An empty rectangle means the pill is hidden, so there is no hover cursor and no
            // tooltip.
            bool onPill = _verPillRect != Rectangle.Empty && _verPillRect.Contains(e.Location);
            brand.Cursor = onPill ? Cursors.Hand : Cursors.Default;
            if (onPill != _verPillHover)
            {
                _verPillHover = onPill;
                // Only the pill plus a Px(3) margin is repainted when the hover state flips, not
                // the whole panel.
                brand.Invalidate(Rectangle.Inflate(_verPillRect, Px(3), Px(3)));
                if (onPill) pillTip.SetToolTip(brand, "눌러서 맵토리 다시 설치");
            }
        };
        brand.MouseLeave += (_, _) => { if (_verPillHover) { _verPillHover = false; brand.Invalidate(); } };
        brand.MouseClick += (_, e) =>
        {
            // Clicks outside the pill are ignored. ReinstallByUserAsync is started without
            // awaiting it.
            if (_verPillRect == Rectangle.Empty || !_verPillRect.Contains(e.Location)) return; // 버전 알약 클릭 = 앱 재설치
            ReinstallByUserAsync();
        };
        brand.BringToFront();
        EnableDoubleBuffer(brand);
        _brandPanel = brand;
        // brand.BringToFront placed the panel above its siblings, so the speaker button is raised
        // again afterwards.
        _soundBtn?.BringToFront();      // 스피커는 타이틀보다 위
        _shineTimer = new System.Windows.Forms.Timer { Interval = 70 };
        // Every 70 ms the phase moves up by 0.0035 and wraps back into [0,1), so one orbit takes
        // about 286 ticks, roughly 20 seconds. Ticks are skipped while the panel is missing,
        // disposed or hidden.
        _shineTimer.Tick += (_, _) => { var bp = _brandPanel; if (bp == null || bp.IsDisposed || !bp.Visible) return; _shineT += 0.0035F; if (_shineT > 1) _shineT -= 1; _brandPanel.Invalidate(); };
        _shineTimer.Start();
        // Exceptions while stopping or disposing the timer on close are swallowed.
        FormClosed += (_, _) => { try { _shineTimer?.Stop(); _shineTimer?.Dispose(); } catch { } };
    }
    /// <summary>
    /// Places a soft glow of radius Px(26) on an ellipse centred in area, at angle _shineT·2π. Each
    /// semi-axis is clamped so the glow stays inside the panel. At scale 1, with area x=78, width
    /// 300 and panel width 520: cx=228 and ax=min(150, min(228,292)−26)=150.
    /// </summary>
    private void DrawBrandShine(Graphics g, Size size, RectangleF area)
    {
        // 타원 궤도를 따라 도는 빛.
        float rr = Px(26);
        float cx = area.X + area.Width / 2f, cy = area.Y + area.Height / 2f;
        float ax = Math.Min(area.Width / 2f, Math.Min(cx, size.Width - cx) - rr); if (ax < 0) ax = 0;
        // The vertical semi-axis is at most area height / 2.6. A negative limit is clamped to 0,
        // which keeps the glow on one line.
        float ay = Math.Min(area.Height / 2.6f, Math.Min(cy, size.Height - cy) - rr); if (ay < 0) ay = 0;
        double ang = _shineT * Math.PI * 2;
        float px = cx + ax * (float)Math.Cos(ang), py = cy + ay * (float)Math.Sin(ang);
        using GraphicsPath path = new();                 // 둥근 흰 빛 — 가장자리만 부드럽게 번짐
        path.AddEllipse(px - rr, py - rr, rr * 2, rr * 2);
        using PathGradientBrush pgb = new(path) { CenterPoint = new PointF(px, py), CenterColor = Color.FromArgb(104, 255, 255, 255), SurroundColors = new[] { Color.FromArgb(0, 255, 255, 255) } };
        // The centre colour is white at alpha 104 and fades to alpha 0 at the edge.
        g.FillEllipse(pgb, px - rr, py - rr, rr * 2, rr * 2);
    }
    /// <summary>
    /// Draws the logo tile, then the title, version pill, subtitle and shine. Each text item is
    /// drawn only if its measured right edge fits inside the ink limit.
    /// </summary>
    private void DrawBrand(Graphics g, Size size)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        int m = Px(62);
        // The logo is an m×m square at the left edge, centred vertically.
        Rectangle r = new(0, (size.Height - m) / 2, m, m);
        using (GraphicsPath rounded = UiStyle.RoundedRect(r, Px(18)))
        using (LinearGradientBrush hero = new(r, Color.FromArgb(78, 166, 240), Color.FromArgb(0, 92, 174), 55F))
            g.FillPath(hero, rounded);
        float s = r.Width, ox = r.X, oy = r.Y;
        // Five points as fractions of the tile size form an M-shaped line. The last point gets a
        // white dot of diameter 0.16·m with a centre in the tile's dark gradient colour.
        PointF[] pins = { new PointF(ox + s * .24F, oy + s * .73F), new PointF(ox + s * .35F, oy + s * .30F),
                          new PointF(ox + s * .50F, oy + s * .57F), new PointF(ox + s * .65F, oy + s * .30F),
                          new PointF(ox + s * .76F, oy + s * .73F) };
        // The stroke is 0.088·m wide but never thinner than 2.
        using (Pen pen = new(Color.White, Math.Max(2F, m * 0.088F)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLines(pen, pins);
        float dr = m * 0.16F;
        using (var ring = new SolidBrush(Color.White)) g.FillEllipse(ring, pins[4].X - dr / 2, pins[4].Y - dr / 2, dr, dr);
        using (var core = new SolidBrush(Color.FromArgb(0, 92, 174))) g.FillEllipse(core, pins[4].X - dr / 4, pins[4].Y - dr / 4, dr / 2, dr / 2);
        // 타이틀(19pt)과 부제, 버전 알약.
        int x = r.Right + Px(16), y = r.Y + Px(3);
        using (Font strong = new("맑은 고딕", 19F, FontStyle.Bold))
        using (Font light = new("맑은 고딕", 19F, FontStyle.Regular))
        using (Font sub = new("맑은 고딕", 10F, FontStyle.Regular))
        using (Font verF = new("맑은 고딕", 9F, FontStyle.Bold))
        {
            // A positive _brandInkLimit caps the usable width further, never beyond the panel
            // width.
            int inkLimit = _brandInkLimit > 0 ? Math.Min(_brandInkLimit, size.Width) : size.Width;
            Size m1 = TextRenderer.MeasureText(g, "DalvaVel", strong, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // At scale 1, x=62+16=78. If "DalvaVel" measures 110, its ink ends at 188 and
            // "SmartManager" starts at 191.
            int gap = x + m1.Width + Px(3);
            Size m2 = TextRenderer.MeasureText(g, "SmartManager", light, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            int s2End = gap + m2.Width;                   // "SmartManager" 실제 잉크 끝
            int titleInk = x + m1.Width;                  // "DalvaVel" 실제 잉크 끝 (측정)
            // "SmartManager" is drawn only when the title fits too. The pill also needs
            // "SmartManager" to fit and its own right edge within the limit.
            bool hasStrong = s2End <= inkLimit;
            bool hasTitle = titleInk <= inkLimit;
            if (hasTitle) TextRenderer.DrawText(g, "DalvaVel", strong, new Point(x, y), Color.White, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            if (hasTitle && hasStrong) TextRenderer.DrawText(g, "SmartManager", light, new Point(gap, y), Color.FromArgb(166, 199, 240), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            string ver = "v" + CurrentVersionText();
            Size vm = TextRenderer.MeasureText(g, ver, verF, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // 클릭하면 다시 설치 알약. 표시 한계(inkLimit)를 넘으면 숨김.
            Rectangle pill = new(s2End + Px(10), y + Px(9), vm.Width + Px(15), vm.Height + Px(6));
            bool pillOk = hasStrong && pill.Right <= inkLimit;
            // Publishes the pill bounds for hit-testing. Empty means hidden, so clicks fall
            // through.
            _verPillRect = pillOk ? pill : Rectangle.Empty;
            if (pillOk)
            {
                // 호버 시 알약이 진해짐.
                using (var pen = new SolidBrush(Color.FromArgb(_verPillHover ? 110 : 56, 255, 255, 255)))
                using (GraphicsPath pp = UiStyle.RoundedRect(pill, pill.Height / 2))
                {
                    // The fill alpha is 110 on hover and 56 otherwise. The outline is drawn only
                    // on hover.
                    g.FillPath(pen, pp);
                    if (_verPillHover) using (var edge = new Pen(Color.FromArgb(150, 255, 255, 255))) g.DrawPath(edge, pp);
                }
                TextRenderer.DrawText(g, ver, verF, new Point(pill.X + Px(7), pill.Y + Px(3)), _verPillHover ? Color.White : Color.FromArgb(214, 232, 252), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }
            Size sm = TextRenderer.MeasureText(g, "차량용 네비게이션 SD 카드 맵 통합 업데이터", sub, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            if (hasTitle && x + Px(2) + sm.Width <= inkLimit)   // 부제도 표시폭 초과 시 숨김
                TextRenderer.DrawText(g, "차량용 네비게이션 SD 카드 맵 통합 업데이터", sub, new Point(x + Px(2), y + Px(37)), Color.FromArgb(156, 189, 234), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // 글자 밑 반짝임 — 타이틀 시작에서 버전 알약 오른쪽까지.
            int sEnd = pillOk ? pill.Right : hasStrong ? s2End : titleInk;
            // The shine runs from the title start to the rightmost visible item, and only if that
            // span is at least Px(92).
            if (hasTitle && sEnd - x >= Px(92))
                DrawBrandShine(g, size, new RectangleF(x, y, sEnd - x, Px(30)));
        }
    }

    /// <summary>
    /// Font construction falls back to another family when the requested one is not installed, so
    /// comparing the resulting Name detects a missing icon font. Any exception also returns false.
    /// </summary>
    private static bool IconFontAvailable()
    {
        try
        {
            using Font f = new Font(IconFontName, 12F);
            return string.Equals(f.Name, IconFontName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns a new bitmap of (box+gapRight)×box that the caller owns and must dispose. The glyph
    /// is centred in the left box×box square, and gapRight is left empty as spacing before text.
    /// </summary>
    private Bitmap RenderGlyph(char glyph, int box, int gapRight, Color color, Color? glow = null)
    {
        // 정사각 박스(box) 안에 글리프를 정중앙 배치 + 우측에 텍스트와의 간격(gapRight).
        Bitmap bmp = new(box + gapRight, box);
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The glyph's pixel size is 0.68 of box; for box 20 that is 13.6 px, and the glow copy is
        // 1.22 times larger at about 16.6 px.
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using Font f = new(IconFontName, box * 0.68F, GraphicsUnit.Pixel);
        using SolidBrush b = new(color);
        using StringFormat sf = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The larger glow glyph is drawn first, then the main glyph at the same centre on top, so
        // only a rim of the glow shows.
        if (glow.HasValue)  // 후광용 — 본문 글자보다 살짝 크게 그린 뒤 같은 자리에 본문을 덮어 외곽이 드러나게 함
        {
            using Font fg = new(IconFontName, box * 0.68F * 1.22F, GraphicsUnit.Pixel);
            using SolidBrush bg = new(glow.Value);
            g.DrawString(glyph.ToString(), fg, bg, new RectangleF(0, 0, box, box), sf);
        }
        g.DrawString(glyph.ToString(), f, b, new RectangleF(0, 0, box, box), sf);
        return bmp;
    }
}
