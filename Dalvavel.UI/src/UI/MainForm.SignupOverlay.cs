/*
 * Builds and switches the overlay screens shown inside pnlPreLogin before login (the signup form
 * and the remote-support request), and pins menu windows below the top navigation so they track
 * the main window. Overlays are built once on first use, registered into pnlPreLogin and
 * _overlayPanels, then shown one at a time through ShowOverlay. BuildOverlayShell gives each
 * overlay a painted background panel and a centred content host scaled by DPI. BuildSignupPanel
 * fills that host and hands later layout and button handling to a SignupLayout object.
 * AttachFollowToMainWindow and PinAndFillBelowMenu size and anchor windows such as the board
 * window.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Automation;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    // ════════════════════════════════════════ 모델명 검색창 다음메뉴 유도 ═══

    /// <summary>모델 검색창 다음메뉴 유도를 멈추고 말풍선을 걷어낸다</summary>
    private void StopSearchNudge()
    {
        // The whole teardown sits in one try, so a failure partway leaves the rest undone rather
        // than throwing into the caller.
        try
        {
            // Unsubscribing a handler that is not attached does nothing, so this method can run
            // again after a previous stop without effect.
            txtSearchModel.TextChanged -= SearchNudge_TextChanged;
            // Move and Resize share one handler, so both are removed here.
            Move -= SearchNudge_Move;
            Resize -= SearchNudge_Move;

            // The null-conditional calls let this run when no timer was ever started; nulling the
            // field makes a later call skip the timer entirely.
            _searchNudgeTimer?.Stop();
            _searchNudgeTimer?.Dispose();
            _searchNudgeTimer = null;
            // 말풍선은 타이머와 무관하게 즉시 닫는다
            if (_searchNudgeTip != null)
            {
                // Hide is given the same control the tip was shown against; a Hide failure is
                // swallowed so Dispose and the null reset still happen.
                try { _searchNudgeTip.Hide(LayoutOf(txtSearchModel)); } catch { /* */ }
                _searchNudgeTip.Dispose();
                _searchNudgeTip = null;
            }
            // Clearing the flag before invalidating makes the repaint draw the box in its non-hot
            // state.
            if (_searchHot)
            {
                _searchHot = false;
                LayoutOf(txtSearchModel).Invalidate();
            }
        }
        catch { /* 해제 실패는 치명적이지 않음 */ }
    }

    // ════════════════════════════════════════ 로그인 전 오버레이 화면 ═══

    /// <summary>지정한 오버레이만 보이게 한다(null 이면 모두 숨기고 공지 영역을 보인다).</summary>
    private void ShowOverlay(Panel? panel)
    {
        // Layout is suspended so toggling several panels triggers one layout pass;
        // ResumeLayout(true) sits in finally so layout resumes even if a toggle throws.
        pnlPreLogin.SuspendLayout();
        try
        {
            // Matching is by reference: a panel not in _overlayPanels hides every overlay, and the
            // notice area stays hidden too because panel is not null.
            foreach (Panel p in _overlayPanels)
                p.Visible = p == panel;
            pnlNoticeArea.Visible = panel == null;
            // The IP label is only toggled while the notice background is on; otherwise its
            // visibility is left as it was.
            if (_noticeBgOn)
                lblIpValue.Visible = panel == null;
        }
        finally
        {
            pnlPreLogin.ResumeLayout(true);
        }
    }

    /// <summary>
    /// DoubleBuffered is protected on Control, so it is set through reflection; any failure leaves
    /// the control single-buffered instead of throwing.
    /// </summary>
    private static void EnableDoubleBuffer(Control c)
    {
        try
        {
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(c, true, null);
        }
        catch { /* */ }
    }

    /// <summary>오버레이 패널에 그림 배경과 내용 영역을 깔고, 내용 영역을 돌려준다.</summary>
    private Panel BuildOverlayShell(Panel panel, Action<Graphics, Size>? painter = null, int minContent = 520)
    {
        // The art panel fills the whole overlay and is tracked in _overlayArts; with a null
        // painter it stays plain white.
        var art = new Panel
        {
            BackColor = Color.White,
            Parent = panel
        };
        // The painter gets art.ClientSize at paint time, so drawings follow the current size
        // rather than the size at build time.
        art.Paint += (_, e) => painter?.Invoke(e.Graphics, art.ClientSize);
        EnableDoubleBuffer(art);
        _overlayArts.Add(art);

        // The host is transparent so the art underneath shows around and behind the content.
        var host = new Panel
        {
            BackColor = Color.Transparent,
            Parent = panel
        };

        // Arrange fills the overlay with art and centres the host, capping its width at minContent
        // scaled by DPI. Example: minContent 520 at 144 DPI gives 780; a 1000-wide panel puts the
        // host at x 110, while a 600-wide panel gives width 600 at x 0.
        void Arrange()
        {
            Rectangle r = panel.ClientRectangle;
            art.Bounds = r;
            int w = Math.Min(r.Width, (int)(minContent * this.CurrentDpi / 96f));
            host.Bounds = new Rectangle(r.Left + (r.Width - w) / 2, r.Top, w, r.Height);
        }

        panel.Resize += (_, _) => Arrange();
        // Arranging on becoming visible as well as on Resize applies the size and CurrentDpi
        // current at the moment the overlay appears.
        panel.VisibleChanged += (_, _) => { if (panel.Visible) Arrange(); };
        Arrange();
        // BringToFront puts the host above the art in z-order so its controls receive input and
        // paint on top.
        host.BringToFront();
        return host;
    }

    /// <summary>
    /// Adds an overlay to pnlPreLogin and to _overlayPanels; ShowOverlay only manages panels
    /// registered here.
    /// </summary>
    private void RegisterOverlay(Panel panel)
    {
        EnableDoubleBuffer(panel);
        pnlPreLogin.Controls.Add(panel);
        // Child index 0 is the front of the z-order, so the overlay covers the other pre-login
        // content.
        pnlPreLogin.Controls.SetChildIndex(panel, 0);
        // The background image comes from a cache, so every overlay shares one Image instance.
        Image? bg = LoadBlankBg();
        if (bg != null)
        {
            panel.BackgroundImage = bg;
            panel.BackgroundImageLayout = ImageLayout.Stretch;
        }
        _overlayPanels.Add(panel);
        try
        {
            // The overlay is sized to pnlPreLogin once here; layout errors at this point are
            // ignored.
            panel.Bounds = pnlPreLogin.ClientRectangle;
            panel.PerformLayout();
        }
        catch { /* */ }
    }

    /// <summary>
    /// Loads the embedded blank background once and caches it. If the resource is missing or fails
    /// to load, null is returned and the cache stays empty, so the next call tries again.
    /// </summary>
    private Image? LoadBlankBg()
    {
        if (_blankBgImg != null) return _blankBgImg;
        try
        {
            using Stream? s = typeof(MainForm).Assembly.GetManifestResourceStream("Dalvavel.UI.Resources.dalvavel_blank_bg.jpg");
            if (s != null)
                _blankBgImg = UiImage.Load(s);
        }
        catch { /* */ }
        return _blankBgImg;
    }

    /// <summary>로그인 전 빈 화면에 가입 화면을 표시한다.</summary>
    private void ShowSignupPanel()
    {
        // The signup panel is built once; later calls reuse it, so typed values remain until
        // ClearSignupInputs runs.
        if (_pnlSignup == null)
        {
            _pnlSignup = BuildSignupPanel();
            RegisterOverlay(_pnlSignup);
        }
        ShowOverlay(_pnlSignup);
    }

    /// <summary>
    /// Passing null hides every registered overlay, not only the signup one, and brings back the
    /// notice area.
    /// </summary>
    private void HideSignupPanel() => ShowOverlay(null);

    /// <summary>가입 입력칸을 비운다.</summary>
    private void ClearSignupInputs()
    {
        // Before the panel is built the input fields are still unassigned, so there is nothing to
        // clear.
        if (_pnlSignup == null) return;
        foreach (TextBox t in new[] { _suId, _suPw, _suBranch, _suCell, _suPhone, _suAuth,
                     _suPresident, _suBizNo, _suBirth, _suAccount })
            t.Clear();
        _suAddr.Clear();
        _suBizType.Clear();
        _suEmail.Clear();
        // An index of -1 removes the selection from the drop-down list.
        _suBank.SelectedIndex = -1;
        _suAgreeTerms.Checked = _suAgreePrivacy.Checked = _suAgreeCms.Checked = false;
        // Resetting both verify boxes keeps a previous mail or SMS verification from counting for
        // the next applicant.
        _suVerifyMail.Reset();
        _suVerifySms.Reset();
    }

    /// <summary>
    /// 자식 창을 메인 창의 메뉴 아래에 붙여, 메인 창이 움직이거나 크기가 바뀌면 따라가게 한다.
    /// </summary>
    private void AttachFollowToMainWindow(Form child, bool matchWidth = true, bool closeOnMinimize = true, Func<int>? topScreenY = null, bool matchHeight = false)
    {
        // Manual start position makes the Location set by Follow take effect instead of a
        // system-chosen position.
        child.StartPosition = FormStartPosition.Manual;
        EnableDoubleBuffer(child);

        // 자리를 잡기 전까지는 감춰 두었다가 표시될 때 보인다
        child.Opacity = 0;
        // Opacity returns to 1 only on Shown, after Follow has already placed the window.
        child.Shown += (_, _) => child.Opacity = 1;

        // offset keeps the user's drag displacement from the anchor; driving marks moves made by
        // Follow; hiddenWithMain remembers a hide caused by minimising.
        Point offset = Point.Empty;
        bool driving = false;
        bool hiddenWithMain = false;

        // The anchor is the main window's left edge, and either the caller's Y or the screen Y of
        // the bottom of pnlTopNav.
        Point Anchor() => new(Left, topScreenY != null ? topScreenY()
            : PointToScreen(new Point(0, pnlTopNav.Bottom)).Y);

        void Follow()
        {
            if (child.IsDisposed) return;
            // driving is raised so the child's LocationChanged handler ignores this programmatic
            // move; finally clears it even if sizing throws.
            driving = true;
            try
            {
                Point at = Anchor();
                child.Location = new Point(at.X + offset.X, at.Y + offset.Y);
                if (matchWidth) child.Width = Width;
                // Height runs from the anchor to the bottom of the main client area, never below
                // 200. Example: anchor Y 150 and client bottom at screen Y 900 give 750.
                if (matchHeight)
                    child.Height = Math.Max(200, PointToScreen(new Point(0, ClientSize.Height)).Y - at.Y);
            }
            finally
            {
                driving = false;
            }
        }

        // Placed immediately and again on Load, so the position is reapplied just before the
        // window first appears.
        Follow();
        child.Load += (_, _) => Follow();

        EventHandler onMainMove = (_, _) => Follow();
        EventHandler onMainResize = (_, _) =>
        {
            if (child.IsDisposed) return;
            // On minimise the child is closed or hidden; only a child hidden here is marked, so on
            // restore just those are shown again and a child the user hid stays hidden.
            if (WindowState == FormWindowState.Minimized)
            {
                if (closeOnMinimize) child.Close();
                else if (child.Visible)
                {
                    child.Hide();
                    hiddenWithMain = true;
                }
                return;
            }
            if (hiddenWithMain)
            {
                hiddenWithMain = false;
                child.Show();
            }
            Follow();
        };
        // The handlers are kept in locals so FormClosed can remove exactly these delegates;
        // otherwise the main form would keep calling into a closed child.
        LocationChanged += onMainMove;
        Resize += onMainResize;

        // A user drag stores the new displacement from the anchor, which later Follow calls keep.
        // Example: anchor (100,150) and child dropped at (130,200) give offset (30,50).
        child.LocationChanged += (_, _) =>
        {
            if (driving) return;
            Point at = Anchor();
            offset = new Point(child.Left - at.X, child.Top - at.Y);
        };
        child.FormClosed += (_, _) =>
        {
            LocationChanged -= onMainMove;
            Resize -= onMainResize;
        };
    }

    /// <summary>
    /// 창을 메인 창 메뉴 아래에서 하단 끝까지 채운다 — scaleContent 면 안의 컨트롤도 같은 비율로 키운다.
    /// </summary>
    private void PinAndFillBelowMenu(
        Form child,
        bool scaleContent = true,
        Func<int>? topScreenY = null)
    {
        // Top comes from the caller or the bottom of pnlTopNav; width is at least 400 and height
        // at least 200.
        int topScreen = topScreenY != null ? topScreenY()
            : PointToScreen(new Point(0, pnlTopNav.Bottom)).Y;
        int bottomScreen = PointToScreen(new Point(0, ClientSize.Height)).Y;
        int w = Math.Max(400, Width);
        int h = Math.Max(200, bottomScreen - topScreen);

        if (scaleContent)
        {
            // 내용물을 한 패널에 모은 뒤 창 크기를 키우고, 그 패널을 같은 비율로 늘려 바닥까지 채운다
            Size before = child.ClientSize;
            // All existing controls are moved into one body panel so they can be scaled together.
            var body = new Panel
            {
                Location = Point.Empty,
                Size = before,
                BackColor = child.BackColor
            };
            // The controls are copied to an array first because adding each to body removes it
            // from child.Controls, which would change the collection during enumeration.
            Control[] kids = new Control[child.Controls.Count];
            child.Controls.CopyTo(kids, 0);
            foreach (Control c in kids) body.Controls.Add(c);
            child.Controls.Add(body);

            child.ClientSize = new Size(w, h);          // 메인창 폭·높이까지 키운 다음
            // A zero dimension would divide by zero, so scaling is skipped and the body keeps its
            // old size.
            if (before.Width > 0 && before.Height > 0)
            {
                // Scale multiplies the body's and its children's positions and sizes. Example:
                // 600x400 grown to 1200x800 scales by 2 on each axis.
                body.Scale(new SizeF((float)w / before.Width,
                                     (float)h / before.Height));
                // Scale also moves and resizes body itself, so both are reset to exactly fill the
                // new client area.
                body.Location = Point.Empty;
                body.Size = new Size(w, h);
            }
        }
        else
        {
            child.ClientSize = new Size(w, h);
        }
        // matchWidth and matchHeight are off so the size set here is kept; minimising the main
        // window closes this window by default.
        AttachFollowToMainWindow(child, matchWidth: false, matchHeight: false,
                                 topScreenY: topScreenY);
    }

    /// <summary>관리자용 원격지원 상담 창을 연다.</summary>
    private void ShowRemoteViewer()
    {
        // Temporary windows are closed before the viewer opens.
        CloseTransientChildWindows();   // 열린 임시 창을 닫는다

        // 이미 상담 창이 열려 있어도 새 창을 더 여는 것을 막지 않는다 — 지점마다 접속코드가 다르다
        int alreadyOpen = System.Windows.Forms.Application.OpenForms.OfType<RemoteViewerForm>()
            .Count(f => !f.IsDisposed);

        // The viewer gets the account's Grant, or an empty string when no one is logged in.
        RemoteViewerForm viewer = new(null,
            _loginAccount?.Grant ?? string.Empty, false);
        viewer.Show(this);
        // The count is taken before Show, so it excludes the new window; the log reports
        // alreadyOpen + 1 as the total.
        if (alreadyOpen > 0)
            AppendLog($"[원격지원] 상담 창을 하나 더 열었습니다. (현재 {alreadyOpen + 1}개 — 지점마다 접속코드가 다릅니다)");
    }

    private void ShowRemoteWindow()
    {
        if (_loginAccount != null)
        {
            // Grant is trimmed and compared case-insensitively, so " Admin " also opens the
            // viewer.
            string grant = _loginAccount.Grant?.Trim() ?? string.Empty;
            if (grant.Equals("superadmin", StringComparison.OrdinalIgnoreCase)
                || grant.Equals("admin", StringComparison.OrdinalIgnoreCase))
            {
                ShowRemoteViewer();
                return;
            }

            // A cached, undisposed tab form is reopened by handing OpenMenuTab a factory that
            // returns the same instance.
            if (_menuTabs.TryGetValue("remote_self", out var open) && !open.IsDisposed)
            {
                OpenMenuTab("remote_self", () => open, false);
                return;
            }

            // A new request form gets the remote art painter and has its ArtSurface registered
            // with RegisterAnimatedArt.
            OpenMenuTab("remote_self", () =>
            {
                RemoteRequestForm form = new(_loginAccount.DisplayName, true, _loginAccount.Id, false);
                form.ArtPainter = (g, sz) => DrawRemoteArt(g, sz);
                RegisterAnimatedArt(form.ArtSurface);
                return form;
            }, false);
        }
        else ShowRemotePanel();
    }

    /// <summary>
    /// Without a login the request form is shown inside a pre-login overlay; it is built on first
    /// call and reused after.
    /// </summary>
    private void ShowRemotePanel()
    {
        if (_pnlRemote == null)
        {
            Panel panel = MakeOverlayPanel();
            // 원격지원 그림을 배경으로 그린다
            Panel wrapper = BuildOverlayShell(panel, (g, sz) => DrawRemoteArt(g, sz), minContent: 640);

            var rr = new RemoteRequestForm("(로그인 전)", false, "", true);
            rr.HideWatermark();
            // TopLevel must be false before a Form can be added to another control's Controls
            // collection.
            rr.TopLevel = false;
            rr.FormBorderStyle = FormBorderStyle.None;
            rr.Dock = DockStyle.Fill;
            wrapper.Controls.Add(rr);
            rr.Show();
            // The field is set before RegisterOverlay so later calls find the overlay already
            // built.
            _pnlRemote = panel;
            RegisterOverlay(_pnlRemote);
        }

        ShowOverlay(_pnlRemote);
    }

    /// <summary>웹하드</summary>
    private void ShowWebhardWindow()
    {
        // An undisposed cached webhard tab is reopened instead of creating another form.
        if (_menuTabs.TryGetValue("webhard", out Form? cachedWh) && !cachedWh.IsDisposed)
        {
            OpenMenuTab("webhard", () => cachedWh, false);
            // 탭에서 다시 열 때는 목록도 새로 읽는다
            (cachedWh as WebhardForm)?.ReloadListAsync();
            return;
        }
        // The new form receives the logged-in account, which may be null, and AppendLog as its log
        // callback.
        OpenMenuTab("webhard",
            () => new WebhardForm(_loginAccount, AppendLog), false);
    }

    /// <summary>
    /// 이전 웹하드(종료모델 자료)를 웹 보기 창으로 연다
    /// </summary>
    private void ShowLegacyWebhardDriveWindow() =>
        OpenMenuTab("webhard-legacy",
            () => new WebView2Form(
                "https://drive.google.com/drive/folders/FOLDER_ID",
                "웹하드 (종료모델 자료)"), false);

    /// <summary>보드 창을 메뉴 아래에 하나만 띄운다 — 같은 보드를 다시 누르면 닫는다</summary>
    private void ShowSingleBoardWindow(string url, Func<Form> create)
    {
        // Closing happens only when the visible, undisposed board was opened with the same url; a
        // different url replaces it.
        if (_boardForm is { IsDisposed: false } f && f.Visible && _boardUrl == url)
        {
            _boardForm.Close();                         // 다시 누르면 닫힘
            return;
        }

        // Other menu windows and the open tab are closed first, so only this board occupies the
        // area below the menu.
        CloseAllMenuWindows(null);
        CloseMenuTab();                                 // 탭이 열려 있으면 접고 보드를 펼침

        _boardForm = create();
        _boardUrl = url;
        // scaleContent is off, so the board's own controls keep their designed sizes while the
        // window fills the area.
        PinAndFillBelowMenu(_boardForm, scaleContent: false);   // 보드 창은 원래 비율 그대로
        _boardForm.Show(this);
        _boardForm.BringToFront();
        _boardForm.Activate();
    }

    /// <summary>
    /// 메뉴 아래 오버레이에 펼쳐지는 회원가입(CMS 자동이체 신청서) 양식 —
    /// 중복확인 · 휴대폰/메일 인증 · 주소 입력 · 약관 동의 후 가입 신청을 접수한다.
    /// </summary>
    private Panel BuildSignupPanel()
    {
        // f is the DPI scale factor, e.g. 1.5 at 144 DPI.
        float f = this.CurrentDpi / 96f;
        var fontLabel = new Font("맑은 고딕", 9f, FontStyle.Regular);
        var fontBox   = new Font("맑은 고딕", 9f, FontStyle.Regular);
        Panel panel = MakeOverlayPanel();
        // A null painter leaves a plain white background; minContent 800 caps the host at 800
        // times f pixels.
        Panel host = BuildOverlayShell(panel, null, minContent: 800);   // 입력칸들이 잘리지 않게 넉넉하게

        // MakeCol2 adds a transparent second-column panel at the card origin; only its parent and
        // origin are set here.
        Panel MakeCol2(Control card)
        {
            var p = new Panel
            {
                BackColor = Color.Transparent,
                Parent = card,
                Location = new Point(0, 0)
            };
            return p;
        }

        Panel cardLeft = Box(0, 0, 800, 204);
        Persona(cardLeft, '\uE70F', "회원가입 (CMS 자동이체 신청서)");

        // Unscaled layout constants: label x 24, label width 100, box width 250, row spacing 38.
        int rowLab = 24, labW = 100, xBox = 250, step = 38;
        Panel col2Top;
        int y = 44;
        col2Top = MakeCol2(cardLeft);
        Label(cardLeft, "아 이 디", rowLab, y);
        // The box is 88 narrower to make room for the duplicate-check button at x 24+100+162+12 =
        // 298.
        _suId = Box(cardLeft, rowLab + labW, y, xBox - 88);
        var btnDupId = Btn(cardLeft, "중복확인", rowLab + labW + (xBox - 88) + 12, y - 1, 78, 28, UiStyle.SoftFill, 8.5f);
        y += step;
        Label(cardLeft, "패스워드", rowLab, y);
        _suPw = Box(cardLeft, rowLab + labW, y, xBox);
        _suPw.UseSystemPasswordChar = true;
        y += step;
        Label(cardLeft, "가맹점이름", rowLab, y);
        _suBranch = Box(cardLeft, rowLab + labW, y, xBox - 88);
        var btnDupName = Btn(cardLeft, "중복확인", rowLab + labW + (xBox - 88) + 12, y - 1, 78, 28, UiStyle.SoftFill, 8.5f);
        y += step;
        Label(cardLeft, "대 표 자", rowLab, y);
        _suPresident = Box(cardLeft, rowLab + labW, y, xBox);

        // y restarts at 44 so the second column's rows line up with the card's first rows.
        y = 44;
        Label(col2Top, "휴 대 폰", 0, y);
        _suCell  = Box(col2Top, labW, y, xBox);
        y += step;

        // The SMS verify box is linked to the mobile field on the Mobile channel, and its row
        // spans the label and box widths.
        _suVerifySms = new VerifyBox(_formMailService, _dbService, FormMailService.CodePurpose.SignupVerify, null, true) { Parent = col2Top };
        _suVerifySms.LabelWidth = labW;
        _suVerifySms.LinkTarget(_suCell, FormMailService.CodeChannel.Mobile, "휴대폰 인증");
        _suVerifySms.PlaceRow(0, S(y), S(labW + xBox));

        // The contact and approval-code rows are collected and handed to SignupLayout.
        var smsRows = new List<Control>();
        y += step; smsRows.Add(Label(col2Top, "연 락 처", 0, y));
        _suPhone = Box(col2Top, labW, y, xBox); smsRows.Add(_suPhone);
        y += step; smsRows.Add(Label(col2Top, "승인코드", 0, y));
        _suAuth  = Box(col2Top, labW, y, xBox); smsRows.Add(_suAuth);
        _suAuth.PlaceholderText = "없으면 비워두고 신청하세요";

        // ── 오른쪽 칼럼 — 세금계산서 + 자동이체(CMS) ──
        Panel cardRight = Box(0, 214, 800, 204);
        Persona(cardRight, '\uE7C3', "세금계산서 · 자동이체 정보");

        // The right card's label width reuses VerifyBoxHeight.
        int rowLab2 = 24, labW2 = VerifyBoxHeight, xBox2 = 250;
        y = 44;
        Panel col2Mid = MakeCol2(cardRight);
        Label(cardRight, "주 소", rowLab2, y);
        _suAddr = new AddressInput(fontBox) { Parent = cardRight };
        _suAddr.PlaceRow(S(rowLab2 + labW2), S(y), S(xBox2));
        // The address input takes two rows, so the next row starts two steps lower.
        y += step * 2;
        Label(cardRight, "사업자번호", rowLab2, y);
        _suBizNo = Box(cardRight, rowLab2 + labW2, y, xBox2);
        y += step;
        Label(cardRight, "업태/종목", rowLab2, y);
        _suBizType = Box(cardRight, rowLab2 + labW2, y, xBox2);
        _suBizType.PlaceholderText = SignupDefaultBizType;

        y = 44;
        Label(col2Mid, "이 메 일", 0, y);
        _suEmail = new EmailInput(fontBox) { Parent = col2Mid };
        _suEmail.PlaceRow(S(labW2), S(y), S(xBox2));
        y += step;

        _suVerifyMail = new VerifyBox(_formMailService, _dbService, FormMailService.CodePurpose.SignupVerify, null, true) { Parent = col2Mid };
        _suVerifyMail.LabelWidth = labW2;
        _suVerifyMail.LinkTarget(_suEmail.ValueBox, FormMailService.CodeChannel.Email, "이메일 인증");
        _suVerifyMail.PlaceRow(0, S(y), S(labW2 + xBox2));

        // The birth-date row sits at 44 + 3×38 = 158, while the bank row below comes at y 120
        // after one more step from 82.
        int rowCMS = 44 + step * 3;                          // 예금주 생년월일 줄
        Label(col2Mid, "예금주 생년월일", 0, rowCMS);
        _suBirth = Box(col2Mid, labW2, rowCMS, 96);
        _suBirth.PlaceholderText = "예) 730208";
        // This hint label is not kept in a field; it lives only as a child of col2Mid.
        new Label
        {
            Text = "예금주는 대표자명",
            Location = new Point(S(labW2 + 106), S(rowCMS + 7)),
            AutoSize = true,
            Font = new Font("맑은 고딕", 8f),
            ForeColor = Color.FromArgb(140, 152, 170),
            BackColor = Color.White,
            Parent = col2Mid
        };
        y += step;
        Label(col2Mid, "은행/계좌번호", 0, y);
        _suBank = new ComboBox
        {
            Location       = new Point(S(labW2), S(y)),
            Font           = fontBox,
            DropDownStyle  = ComboBoxStyle.DropDownList,
            Parent         = col2Mid
        };
        _suBank.Width = S(104);
        _suBank.Items.AddRange(BankAccounts.Choices);
        // The account box starts right after the bank combo and is narrowed by the same
        // VerifyBoxHeight.
        _suAccount = Box(col2Mid, labW2 + VerifyBoxHeight, y, xBox2 - VerifyBoxHeight);

        // Row heights are synced now and again whenever the panel's visibility changes.
        SyncSignupRowsToMaxHeight();
        panel.VisibleChanged += (_, _) => SyncSignupRowsToMaxHeight();

        // 숫자 칸에는 숫자만
        UiStyle.DigitsOnly(_suCell, _suPhone, _suBirth, _suAccount, _suBizNo);
        // 입력칸 둥근 모서리
        UiStyle.RoundifyFields(cardLeft, UiStyle.FieldFill);
        UiStyle.RoundifyFields(col2Top, UiStyle.FieldFill);
        UiStyle.RoundifyFields(cardRight, UiStyle.FieldFill);
        UiStyle.RoundifyFields(col2Mid, UiStyle.FieldFill);
        UiStyle.AttachPasswordEyes(cardLeft);            // 비밀번호 칸에 눈 단추

        // 약관 동의 한 줄
        Panel cardBottom = Box(0, 428, 800, 52);
        // The three check boxes start at one shared location; the loop below spreads them out.
        _suAgreeTerms = new CheckBox
        {
            Text = "약관동의",
            Location = new Point(S(25), S(19)),
            AutoSize = true,
            Font = fontLabel,
            BackColor = Color.White,
            Parent = cardBottom
        };
        _suAgreePrivacy = new CheckBox
        {
            Text = "개인정보 수집 및 이용에 동의합니다",
            Location = new Point(S(25), S(19)),
            AutoSize = true,
            Font = fontLabel,
            BackColor = Color.White,
            Parent = cardBottom
        };
        _suAgreeCms = new CheckBox
        {
            Text = "자동이체 출금동의",
            Location = new Point(S(25), S(19)),
            AutoSize = true,
            Font = fontLabel,
            BackColor = Color.White,
            Parent = cardBottom
        };
        // Each box starts after the previous one's preferred width plus a scaled gap of 26.
        int checkboxX = S(25);
        foreach (CheckBox chk in new[] { _suAgreeTerms, _suAgreePrivacy, _suAgreeCms })
        {
            chk.Left = checkboxX;
            checkboxX += chk.PreferredSize.Width + S(26);
        }

        // Each terms button is given an embedded text resource name and a dialog title.
        var btnTermsFull = TermsButton("이용약관", "Dalvavel.UI.Resources.terms.txt", "ralderex 이용약관");
        var btnPrivacyFull = TermsButton("개인정보", "Dalvavel.UI.Resources.privacy.txt", "개인정보 수집 및 이용에 대한 안내");

        // Both buttons start at 0,0; SignupLayout positions them.
        var btnSubmit = Btn(cardBottom, "입  력", 0, 0, 136, 40, UiStyle.Accent, 10f);
        var btnCancel = Btn(cardBottom, "취  소", 0, 0, 136, 40, UiStyle.CancelGray, 10f);

        // 카드·둘째 칸·아래 줄 배치와 단추 처리는 SignupLayout 이 맡는다 — 창 크기가 바뀔 때마다 다시 놓는다.
        var cq = new SignupLayout
        {
            scale = f, host = host, form = this, fontLabel = fontLabel, fontBox = fontBox, col2Top = col2Top,
            smsRows = smsRows, step = step, panel = panel, cardBottom = cardBottom, btnSubmit = btnSubmit,
            cardLeft = cardLeft, cardRight = cardRight, col2Mid = col2Mid, btnDupId = btnDupId, btnDupName = btnDupName,
            btnTermsFull = btnTermsFull, btnPrivacyFull = btnPrivacyFull, btnCancel = btnCancel
        };
        // All click and resize handlers live on the SignupLayout instance, which these
        // subscriptions keep alive with the panel.
        btnDupId.Click += cq.OnDupIdClick;
        btnDupName.Click += cq.OnDupNameClick;
        btnSubmit.Click += cq.OnSubmitClick;
        btnCancel.Click += cq.OnCancelClick;
        panel.VisibleChanged += cq.OnPanelVisibleChanged;
        host.Resize += cq.OnHostResize;
        // The first layout pass runs now; later passes follow host resizes and visibility changes.
        cq.LayoutCards();
        return panel;
    }

    /// <summary>지점 회원가입 중복확인 — 아이디 또는 지점명</summary>
    private async Task CheckSignupDupAsync(bool checkId)
    {
        // Input is trimmed, so whitespace-only text counts as empty.
        string value = checkId ? _suId.Text.Trim()
                               : _suBranch.Text.Trim();
        // Empty input only shows a warning; no database query is made.
        if (value.Length == 0)
        {
            UiStyle.ShowNotice(this, "⚠️", "중복확인",
                checkId ? "중복 검사할 아이디를 입력하세요."
                        : "중복 검사할 지점명을 입력하세요.",
                Color.FromArgb(235, 150, 30));
            return;
        }
        try
        {
            // One query runs per call, picked by checkId.
            bool dup = checkId ? await _dbService.BranchIdExistsAsync(value)
                               : await _dbService.BranchNameExistsAsync(value);
            if (dup)
                UiStyle.ShowNotice(this, "⚠️", "중복확인",
                    checkId ? "이미 사용 중인 아이디입니다."
                            : "이미 사용 중인 지점명입니다.",
                    Color.FromArgb(235, 150, 30));
            else
                UiStyle.ShowNotice(this, "✅", "중복확인",
                    checkId ? "사용 가능한 아이디입니다."
                            : "사용 가능한 지점명입니다.",
                    UiStyle.Success);
        }
        catch (Exception ex)
        {
            // Any query failure is shown with its message and not rethrown, so the caller's task
            // completes normally.
            UiStyle.ShowNotice(this, "❗", "오류",
                "중복 확인 중 오류가 발생했습니다.\n" + ex.Message,
                Color.FromArgb(216, 67, 21));
        }
    }
}
