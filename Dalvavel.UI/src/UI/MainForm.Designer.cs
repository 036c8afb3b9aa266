using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Management;
using Dalvavel.Core;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, System.Windows.Forms.IMessageFilter
    {
        /// <summary>
        /// Declared null! because InitializeComponent assigns every field, and it must run before
        /// any of them is read.
        /// </summary>
        private TextBox txtLog = null!;
        private Panel pnlTopNav = null!;
        private Button btnNavGini = null!;
        private Button btnNavInavi3D = null!;
        private Button btnNavInavi2D = null!;
        private Button btnNavHdkia = null!;
        private Button btnNavAtlan = null!;
        private Button btnNavTmap = null!;
        private Button btnNavCustomer = null!;
        private Button btnNavQna = null!;
        private Button btnNavNotice = null!;
        private Button btnNavReport = null!;

        private Panel pnlHeader = null!;
        private Label lblTitle = null!;
        private Label lblSubtitle = null!;
        
        // New Login & Auth Fields
        private Label lblLoginId = null!;
        private TextBox txtLoginId = null!;
        private Label lblLoginPw = null!;
        private TextBox txtLoginPw = null!;
        private CheckBox chkSaveId = null!;
        private CheckBox chkSavePw = null!;
        private CheckBox chkAutoLogin = null!;
        private Button btnLogin = null!;
        /// <summary>
        /// Starts hidden and overlaps the area of the login inputs and button, as does btnLogout.
        /// </summary>
        private Label lblBranchInfo = null!;
        private Button btnLogout = null!;
        private Label lblLoginNotice = null!;

        // Pre-login Home Screen
        private Panel pnlPreLogin = null!;
        private Panel pnlNoticeArea = null!;
        private Panel pnlNoticeCard1 = null!;
        private Panel pnlNoticeCard2 = null!;
        private Label lblNotice1 = null!;
        private Label lblNotice2 = null!;
        private Label lblNotice3 = null!;
        private Label lblNotice4 = null!;
        private Label lblIpTitle = null!;
        private Label lblIpValue = null!;
        private Label lblIpSuffix = null!;
        private PictureBox picLogo = null!;
        private Panel pnlServiceStrip = null!;
        private Label lblServiceTitle = null!;
        private Label lblServiceSub = null!;
        private Label lblRouterStatus = null!;
        private Button btnSvcApply = null!;
        private Button btnSvcRemote = null!;
        private Button btnSvcIpReset = null!;
        private Button btnSvcFindIdPw = null!;
        private Button btnSvcAsk = null!;

        private Panel pnlContent = null!;
        private Panel pnlSearchArea = null!;
        private Label lblSearchTitle = null!;
        private ComboBox cmbSearchGubun = null!;
        private TextBox txtSearchModel = null!;
        private Button btnSearchModel = null!;

        /// <summary>
        /// Kept in the layout but hidden with zero width, so it takes no space beside the main
        /// body.
        /// </summary>
        private Panel pnlLeftSidebar = null!;
        private Label lblVendorHeader = null!;
        private ListBox lstVendors = null!;

        private Panel pnlMainBody = null!;
        private GroupBox grpSearchResults = null!;
        private Label lblSelectedModelInfo = null!;
        private DataGridView dgvModels = null!;

        private GroupBox grpDriveInfo = null!;
        private ComboBox cmbDrives = null!;
        /// <summary>
        /// Placed in the bottom bar, not the drive group. btnRefreshDrives2 is the one inside the
        /// group.
        /// </summary>
        private Button btnRefreshDrives = null!;
        private Button btnRefreshDrives2 = null!;
        private Label lblDriveDetails = null!;

        private GroupBox grpProgress = null!;
        private ProgressBar prgBar = null!;
        private Label lblStatus = null!;
        private Panel pnlBottomBar = null!;
        private Button btnFormatDrive = null!;
        private Button btnHdkia = null!;
        private Button btnMyInavi3d = null!;
        private Button btnStartUpdate = null!;

        /// <summary>
        /// Docking runs in reverse add order. pnlHeader, added last, takes the top edge, pnlTopNav
        /// docks under it, and pnlContent fills the rest. pnlPreLogin is undocked at a fixed
        /// position and, being added first, lies over pnlContent. Each nav button advances by its
        /// own width plus 8, so the narrower last button ends the row.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlTopNav = new Panel();
            this.btnNavGini = new Button();
            this.btnNavInavi3D = new Button();
            this.btnNavInavi2D = new Button();
            this.btnNavHdkia = new Button();
            this.btnNavAtlan = new Button();
            this.btnNavTmap = new Button();
            this.btnNavCustomer = new Button();
            this.btnNavQna = new Button();
            this.btnNavNotice = new Button();
            this.btnNavReport = new Button();

            this.pnlHeader = new Panel();
            this.lblTitle = new Label();
            this.lblSubtitle = new Label();
            this.lblLoginId = new Label();
            this.txtLoginId = new TextBox();
            this.lblLoginPw = new Label();
            this.txtLoginPw = new TextBox();
            this.chkSaveId = new CheckBox();
            this.chkSavePw = new CheckBox();
            this.chkAutoLogin = new CheckBox();
            this.btnLogin = new Button();
            this.lblBranchInfo = new Label();
            this.btnLogout = new Button();
            this.lblLoginNotice = new Label();
            this.pnlPreLogin = new Panel();
            this.pnlNoticeArea = new Panel();
            this.pnlNoticeCard1 = new Panel();
            this.pnlNoticeCard2 = new Panel();
            this.lblNotice1 = new Label();
            this.lblNotice2 = new Label();
            this.lblNotice3 = new Label();
            this.lblNotice4 = new Label();
            this.lblIpTitle = new Label();
            this.lblIpValue = new Label();
            this.lblIpSuffix = new Label();
            this.picLogo = new PictureBox();
            this.pnlServiceStrip = new Panel();
            this.lblServiceTitle = new Label();
            this.lblServiceSub = new Label();
            this.lblRouterStatus = new Label();
            this.btnSvcApply = new Button();
            this.btnSvcRemote = new Button();
            this.btnSvcIpReset = new Button();
            this.btnSvcFindIdPw = new Button();
            this.btnSvcAsk = new Button();

            this.pnlContent = new Panel();
            this.pnlSearchArea = new Panel();
            this.lblSearchTitle = new Label();
            this.cmbSearchGubun = new ComboBox();
            this.txtSearchModel = new TextBox();
            this.btnSearchModel = new Button();

            this.pnlLeftSidebar = new Panel();
            this.lblVendorHeader = new Label();
            this.lstVendors = new ListBox();

            this.pnlMainBody = new Panel();
            this.grpSearchResults = new GroupBox();
            this.lblSelectedModelInfo = new Label();
            this.dgvModels = new DataGridView();

            this.grpDriveInfo = new GroupBox();
            this.cmbDrives = new ComboBox();
            this.btnRefreshDrives = new Button();
            this.btnRefreshDrives2 = new Button();
            this.lblDriveDetails = new Label();

            this.grpProgress = new GroupBox();
            this.prgBar = new ProgressBar();
            this.lblStatus = new Label();
            this.txtLog = new TextBox();
            this.pnlBottomBar = new Panel();
            this.btnFormatDrive = new Button();
            this.btnHdkia = new Button();
            this.btnMyInavi3d = new Button();
            this.btnStartUpdate = new Button();

            this.pnlTopNav.SuspendLayout();
            this.pnlHeader.SuspendLayout();
            this.pnlPreLogin.SuspendLayout();
            this.pnlServiceStrip.SuspendLayout();
            this.pnlNoticeArea.SuspendLayout();
            this.pnlNoticeCard1.SuspendLayout();
            this.pnlNoticeCard2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.pnlContent.SuspendLayout();
            this.pnlSearchArea.SuspendLayout();
            this.pnlLeftSidebar.SuspendLayout();
            this.pnlMainBody.SuspendLayout();
            this.grpSearchResults.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvModels)).BeginInit();
            this.grpDriveInfo.SuspendLayout();
            this.grpProgress.SuspendLayout();
            this.pnlBottomBar.SuspendLayout();
            this.SuspendLayout();

            // ---------- Header Panel ----------
            this.pnlHeader.BackColor = Color.FromArgb(20, 25, 80);
            this.pnlHeader.Controls.Add(this.btnLogout);
            this.pnlHeader.Controls.Add(this.lblBranchInfo);
            this.pnlHeader.Controls.Add(this.btnLogin);
            this.pnlHeader.Controls.Add(this.chkSaveId);
            this.pnlHeader.Controls.Add(this.chkSavePw);
            this.pnlHeader.Controls.Add(this.chkAutoLogin);
            this.pnlHeader.Controls.Add(this.txtLoginPw);
            this.pnlHeader.Controls.Add(this.lblLoginPw);
            this.pnlHeader.Controls.Add(this.txtLoginId);
            this.pnlHeader.Controls.Add(this.lblLoginId);
            this.pnlHeader.Controls.Add(this.lblSubtitle);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = DockStyle.Top;
            this.pnlHeader.Location = new Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new Size(1020, 92);
            this.pnlHeader.TabIndex = 0;

            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("맑은 고딕", 16F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblTitle.ForeColor = Color.White;
            this.lblTitle.Location = new Point(15, 10);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(370, 30);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "DalvaVel SmartManager";

            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblSubtitle.ForeColor = Color.FromArgb(180, 200, 240);
            this.lblSubtitle.Location = new Point(18, 38);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new Size(320, 15);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Text = "차량용 네비게이션 SD 카드 맵 통합 업데이터";

            this.lblLoginId.AutoSize = true;
            this.lblLoginId.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblLoginId.ForeColor = Color.FromArgb(180, 200, 240);
            this.lblLoginId.Location = new Point(571, 44);
            this.lblLoginId.Name = "lblLoginId";
            this.lblLoginId.Size = new Size(45, 15);
            this.lblLoginId.TabIndex = 2;
            this.lblLoginId.Text = "아이디";

            this.txtLoginId.BorderStyle = BorderStyle.FixedSingle;
            this.txtLoginId.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.txtLoginId.Location = new Point(619, 40);
            this.txtLoginId.MaxLength = 50;
            this.txtLoginId.Name = "txtLoginId";
            this.txtLoginId.Size = new Size(95, 23);
            this.txtLoginId.TabIndex = 3;

            this.lblLoginPw.AutoSize = true;
            this.lblLoginPw.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblLoginPw.ForeColor = Color.FromArgb(180, 200, 240);
            this.lblLoginPw.Location = new Point(727, 44);
            this.lblLoginPw.Name = "lblLoginPw";
            this.lblLoginPw.Size = new Size(58, 15);
            this.lblLoginPw.TabIndex = 4;
            this.lblLoginPw.Text = "비밀번호";

            this.txtLoginPw.BorderStyle = BorderStyle.FixedSingle;
            this.txtLoginPw.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.txtLoginPw.Location = new Point(788, 40);
            this.txtLoginPw.MaxLength = 50;
            this.txtLoginPw.Name = "txtLoginPw";
            this.txtLoginPw.Size = new Size(95, 23);
            this.txtLoginPw.TabIndex = 5;
            this.txtLoginPw.UseSystemPasswordChar = true;

            this.chkSaveId.AutoSize = true;
            this.chkSaveId.Font = new Font("맑은 고딕", 8F, FontStyle.Regular, GraphicsUnit.Point);
            this.chkSaveId.ForeColor = Color.FromArgb(180, 200, 240);
            this.chkSaveId.Location = new Point(610, 70);
            this.chkSaveId.Name = "chkSaveId";
            this.chkSaveId.Size = new Size(85, 19);
            this.chkSaveId.TabIndex = 10;
            this.chkSaveId.Text = "아이디 저장";
            this.chkSaveId.UseVisualStyleBackColor = true;

            this.chkSavePw.AutoSize = true;
            this.chkSavePw.Font = new Font("맑은 고딕", 8F, FontStyle.Regular, GraphicsUnit.Point);
            this.chkSavePw.ForeColor = Color.FromArgb(180, 200, 240);
            this.chkSavePw.Location = new Point(704, 70);
            this.chkSavePw.Name = "chkSavePw";
            this.chkSavePw.Size = new Size(100, 19);
            this.chkSavePw.TabIndex = 11;
            this.chkSavePw.Text = "패스워드 저장";
            this.chkSavePw.UseVisualStyleBackColor = true;

            this.chkAutoLogin.AutoSize = true;
            this.chkAutoLogin.Font = new Font("맑은 고딕", 8F, FontStyle.Regular, GraphicsUnit.Point);
            this.chkAutoLogin.ForeColor = Color.FromArgb(180, 200, 240);
            this.chkAutoLogin.Location = new Point(808, 70);
            this.chkAutoLogin.Name = "chkAutoLogin";
            this.chkAutoLogin.Size = new Size(80, 19);
            this.chkAutoLogin.TabIndex = 12;
            this.chkAutoLogin.Text = "자동로그인";
            this.chkAutoLogin.UseVisualStyleBackColor = true;

            this.btnLogin.BackColor = Color.FromArgb(0, 120, 215);
            this.btnLogin.FlatAppearance.BorderSize = 0;
            this.btnLogin.FlatStyle = FlatStyle.Flat;
            this.btnLogin.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnLogin.ForeColor = Color.White;
            this.btnLogin.Location = new Point(895, 34);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new Size(108, 54);
            this.btnLogin.TabIndex = 7;
            this.btnLogin.Text = "로그인";
            this.btnLogin.UseVisualStyleBackColor = false;

            this.lblBranchInfo.Font = new Font("맑은 고딕", 10F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblBranchInfo.ForeColor = Color.White;
            this.lblBranchInfo.Location = new Point(575, 34);
            this.lblBranchInfo.Name = "lblBranchInfo";
            this.lblBranchInfo.Size = new Size(305, 22);
            this.lblBranchInfo.TabIndex = 8;
            this.lblBranchInfo.TextAlign = ContentAlignment.MiddleRight;
            this.lblBranchInfo.Visible = false;

            this.btnLogout.BackColor = Color.FromArgb(70, 80, 150);
            this.btnLogout.FlatAppearance.BorderSize = 0;
            this.btnLogout.FlatStyle = FlatStyle.Flat;
            this.btnLogout.Font = new Font("맑은 고딕", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.btnLogout.ForeColor = Color.White;
            this.btnLogout.Location = new Point(888, 29);
            this.btnLogout.Name = "btnLogout";
            this.btnLogout.Size = new Size(115, 30);
            this.btnLogout.TabIndex = 9;
            this.btnLogout.Text = "로그아웃";
            this.btnLogout.UseVisualStyleBackColor = false;
            this.btnLogout.Visible = false;

            // ---------- Top Nav Panel ----------
            this.pnlTopNav.BackColor = Color.FromArgb(40, 50, 120);
            this.pnlTopNav.Controls.Add(this.btnNavGini);
            this.pnlTopNav.Controls.Add(this.btnNavInavi3D);
            this.pnlTopNav.Controls.Add(this.btnNavInavi2D);
            this.pnlTopNav.Controls.Add(this.btnNavHdkia);
            this.pnlTopNav.Controls.Add(this.btnNavAtlan);
            this.pnlTopNav.Controls.Add(this.btnNavTmap);
            this.pnlTopNav.Controls.Add(this.btnNavCustomer);
            this.pnlTopNav.Controls.Add(this.btnNavQna);
            this.pnlTopNav.Controls.Add(this.btnNavNotice);
            this.pnlTopNav.Controls.Add(this.btnNavReport);
            this.pnlTopNav.Dock = DockStyle.Top;
            this.pnlTopNav.Location = new Point(0, 92);
            this.pnlTopNav.Name = "pnlTopNav";
            this.pnlTopNav.Size = new Size(1020, 38);
            this.pnlTopNav.TabIndex = 1;

            // Nav Buttons styling
            int navX = 6;
            int navY = 4;
            int navW = 100;
            int navH = 30;
            int navPad = 8;

            Button[] navButtons = { btnNavGini, btnNavInavi3D, btnNavInavi2D, btnNavHdkia, btnNavAtlan, btnNavTmap, btnNavCustomer, btnNavQna, btnNavNotice, btnNavReport };
            string[] navNames = { "btnNavGini", "btnNavInavi3D", "btnNavInavi2D", "btnNavHdkia", "btnNavAtlan", "btnNavTmap", "btnNavCustomer", "btnNavQna", "btnNavNotice", "btnNavReport" };
            string[] navTitles = { "📋 메인메뉴", "⚙\uFE0F 환경설정", "🖥\uFE0F 원격지원", "📂 자료실", "☁\uFE0F 웹하드", "📝 게시판", "👤 고객관리", "💬 1:1문의", "📢 공지사항", "📊" };

            for (int i = 0; i < navButtons.Length; i++)
            {
                Button b = navButtons[i];
                b.BackColor = Color.FromArgb(50, 65, 140);
                b.FlatAppearance.BorderSize = 0;
                b.FlatStyle = FlatStyle.Flat;
                b.Font = new Font("맑은 고딕", 9F, FontStyle.Bold, GraphicsUnit.Point);
                b.ForeColor = Color.White;
                b.Location = new Point(navX, navY);
                b.Name = navNames[i];
                b.Size = new Size(navW, navH);
                b.TabIndex = i;
                b.Text = navTitles[i];
                b.UseVisualStyleBackColor = false;
                
                if (i == navButtons.Length - 1)
                {
                    b.Font = new Font("맑은 고딕", 10F, FontStyle.Bold, GraphicsUnit.Point);
                    b.Width = 36;
                }
                navX += b.Width + navPad;
            }

            // ---------- Pre-Login Landing Screen ----------
            this.pnlPreLogin.BackColor = Color.White;
            this.pnlPreLogin.Controls.Add(this.pnlNoticeArea);
            this.pnlPreLogin.Controls.Add(this.pnlServiceStrip);
            this.pnlPreLogin.Controls.Add(this.lblLoginNotice);
            this.pnlPreLogin.Location = new Point(0, 130);
            this.pnlPreLogin.Name = "pnlPreLogin";
            this.pnlPreLogin.Size = new Size(1020, 570);
            this.pnlPreLogin.TabIndex = 10;
            this.pnlPreLogin.Visible = false;

            this.lblLoginNotice.Dock = DockStyle.Top;
            this.lblLoginNotice.Font = new Font("맑은 고딕", 11F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblLoginNotice.ForeColor = Color.FromArgb(120, 130, 160);
            this.lblLoginNotice.Location = new Point(0, 0);
            this.lblLoginNotice.Name = "lblLoginNotice";
            this.lblLoginNotice.Size = new Size(1020, 80);
            this.lblLoginNotice.TabIndex = 0;
            this.lblLoginNotice.Text = "로그인 후 이용할 수 있습니다. 우측 상단에 아이디와 비밀번호를 입력해 주세요.";
            this.lblLoginNotice.TextAlign = ContentAlignment.MiddleCenter;

            this.pnlServiceStrip.BackColor = Color.FromArgb(234, 242, 251);
            this.pnlServiceStrip.Controls.Add(this.lblServiceTitle);
            this.pnlServiceStrip.Controls.Add(this.lblServiceSub);
            this.pnlServiceStrip.Controls.Add(this.lblRouterStatus);
            this.pnlServiceStrip.Controls.Add(this.btnSvcApply);
            this.pnlServiceStrip.Controls.Add(this.btnSvcRemote);
            this.pnlServiceStrip.Controls.Add(this.btnSvcIpReset);
            this.pnlServiceStrip.Controls.Add(this.btnSvcFindIdPw);
            this.pnlServiceStrip.Controls.Add(this.btnSvcAsk);
            this.pnlServiceStrip.Dock = DockStyle.Top;
            this.pnlServiceStrip.Location = new Point(0, 38);
            this.pnlServiceStrip.Name = "pnlServiceStrip";
            this.pnlServiceStrip.Size = new Size(1020, FirstRowTop);
            this.pnlServiceStrip.TabIndex = 2;

            this.lblServiceTitle.AutoSize = true;
            this.lblServiceTitle.Font = new Font("맑은 고딕", 10F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblServiceTitle.ForeColor = Color.FromArgb(30, 30, 30);
            this.lblServiceTitle.Location = new Point(12, 6);
            this.lblServiceTitle.Name = "lblServiceTitle";
            this.lblServiceTitle.Size = new Size(200, 19);
            this.lblServiceTitle.TabIndex = 0;
            this.lblServiceTitle.Text = "서비스를 사용하고 싶으신가요?";

            this.lblServiceSub.AutoSize = true;
            this.lblServiceSub.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblServiceSub.ForeColor = Color.FromArgb(0, 70, 190);
            this.lblServiceSub.Location = new Point(232, 8);
            this.lblServiceSub.Name = "lblServiceSub";
            this.lblServiceSub.Size = new Size(330, 15);
            this.lblServiceSub.TabIndex = 1;
            this.lblServiceSub.Text = "신규신청서를 작성 하시고 인증을 받으시면 사용가능합니다";

            this.lblRouterStatus.AutoSize = true;
            this.lblRouterStatus.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblRouterStatus.ForeColor = Color.FromArgb(230, 92, 92);
            this.lblRouterStatus.Location = new Point(910, 7);
            this.lblRouterStatus.Name = "lblRouterStatus";
            this.lblRouterStatus.Size = new Size(90, 17);
            this.lblRouterStatus.TabIndex = 2;
            this.lblRouterStatus.Text = "공유기사용중";
            this.lblRouterStatus.Visible = false;

            string[] svcTexts = { "📝 신규신청서", "🖥\uFE0F PC 원격지원", "🔄 인증IP초기화", "🔑 ID/PW 찾기", "💬 1:1문의(요청사항)" };
            string[] svcNames = { "btnSvcApply", "btnSvcRemote", "btnSvcIpReset", "btnSvcFindIdPw", "btnSvcAsk" };
            int[] svcXs = { 12, 444, 587, 730, 863 };
            int[] svcWidths = { 130, 135, 135, 125, 145 };
            Button[] svcBtns = { btnSvcApply, btnSvcRemote, btnSvcIpReset, btnSvcFindIdPw, btnSvcAsk };
            for (int i = 0; i < 5; i++)
            {
                Button sb = svcBtns[i];
                sb.BackColor = Color.FromArgb(30, 86, 160);
                sb.FlatAppearance.BorderSize = 0;
                sb.FlatStyle = FlatStyle.Flat;
                sb.Font = new Font("맑은 고딕", 9F, FontStyle.Bold, GraphicsUnit.Point);
                sb.ForeColor = Color.White;
                sb.Location = new Point(svcXs[i], 40);
                sb.Name = svcNames[i];
                sb.Size = new Size(svcWidths[i], 34);
                sb.TabIndex = 3 + i;
                sb.Text = svcTexts[i];
                sb.UseVisualStyleBackColor = false;
            }

            // Notice Area White Panel
            this.pnlNoticeArea.BackColor = Color.White;
            this.pnlNoticeArea.Controls.Add(this.pnlNoticeCard1);
            this.pnlNoticeArea.Controls.Add(this.pnlNoticeCard2);
            this.pnlNoticeArea.Controls.Add(this.picLogo);
            this.pnlNoticeArea.Dock = DockStyle.Fill;
            this.pnlNoticeArea.Location = new Point(0, 122);
            this.pnlNoticeArea.Name = "pnlNoticeArea";
            this.pnlNoticeArea.Size = new Size(1020, 448);
            this.pnlNoticeArea.TabIndex = 1;

            this.pnlNoticeCard1.BackColor = Color.White;
            this.pnlNoticeCard1.Controls.Add(this.lblNotice1);
            this.pnlNoticeCard1.Controls.Add(this.lblNotice2);
            this.pnlNoticeCard1.Controls.Add(this.lblNotice3);
            this.pnlNoticeCard1.Location = new Point(130, 26);
            this.pnlNoticeCard1.Name = "pnlNoticeCard1";
            this.pnlNoticeCard1.Size = new Size(760, 124);
            this.pnlNoticeCard1.TabIndex = 0;

            this.lblNotice1.AutoSize = true;
            this.lblNotice1.BackColor = Color.FromArgb(243, 247, 253);
            this.lblNotice1.Font = new Font("맑은 고딕", 9.75F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblNotice1.ForeColor = Color.FromArgb(0, 92, 190);
            this.lblNotice1.Location = new Point(32, 24);
            this.lblNotice1.Name = "lblNotice1";
            this.lblNotice1.Size = new Size(430, 17);
            this.lblNotice1.TabIndex = 0;
            this.lblNotice1.Text = "1. 로그인 아이디 비번을 잊어버렸을때는 비밀번호 찾기를 이용하세요";

            this.lblNotice2.AutoSize = true;
            this.lblNotice2.BackColor = Color.FromArgb(243, 247, 253);
            this.lblNotice2.Font = new Font("맑은 고딕", 9.75F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblNotice2.ForeColor = Color.FromArgb(0, 92, 190);
            this.lblNotice2.Location = new Point(32, 52);
            this.lblNotice2.Name = "lblNotice2";
            this.lblNotice2.Size = new Size(450, 17);
            this.lblNotice2.TabIndex = 1;
            this.lblNotice2.Text = "2. 1:1문의사항시 휴대폰번호를 꼭 적어주세요 처리결과를 문자로 알려드립니다";

            this.lblNotice3.AutoSize = true;
            this.lblNotice3.BackColor = Color.FromArgb(243, 247, 253);
            this.lblNotice3.Font = new Font("맑은 고딕", 9.75F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblNotice3.ForeColor = Color.FromArgb(0, 92, 190);
            this.lblNotice3.Location = new Point(32, 80);
            this.lblNotice3.Name = "lblNotice3";
            this.lblNotice3.Size = new Size(500, 17);
            this.lblNotice3.TabIndex = 2;
            this.lblNotice3.Text = "3. 매장내 PC아이피가 다를경우에는 공유기를 사용하시면 모든피시에서 사용가능합니다";

            this.pnlNoticeCard2.BackColor = Color.White;
            this.pnlNoticeCard2.Controls.Add(this.lblIpTitle);
            this.pnlNoticeCard2.Controls.Add(this.lblIpValue);
            this.pnlNoticeCard2.Controls.Add(this.lblIpSuffix);
            this.pnlNoticeCard2.Controls.Add(this.lblNotice4);
            this.pnlNoticeCard2.Location = new Point(250, 186);
            this.pnlNoticeCard2.Name = "pnlNoticeCard2";
            this.pnlNoticeCard2.Size = new Size(520, 104);
            this.pnlNoticeCard2.TabIndex = 1;

            this.lblNotice4.AutoSize = true;
            this.lblNotice4.BackColor = Color.FromArgb(243, 247, 253);
            this.lblNotice4.Font = new Font("맑은 고딕", 9.75F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblNotice4.ForeColor = Color.FromArgb(0, 92, 190);
            this.lblNotice4.Location = new Point(92, 62);
            this.lblNotice4.Name = "lblNotice4";
            this.lblNotice4.Size = new Size(400, 17);
            this.lblNotice4.TabIndex = 3;
            this.lblNotice4.Text = "접속아이피 확인하시고 같은아이피(매장)에서 사용하시기 바랍니다";

            this.lblIpTitle.AutoSize = true;
            this.lblIpTitle.BackColor = Color.FromArgb(243, 247, 253);
            this.lblIpTitle.Font = new Font("맑은 고딕", 14F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblIpTitle.ForeColor = Color.FromArgb(0, 92, 190);
            this.lblIpTitle.Location = new Point(85, 18);
            this.lblIpTitle.Name = "lblIpTitle";
            this.lblIpTitle.Size = new Size(120, 25);
            this.lblIpTitle.TabIndex = 4;
            this.lblIpTitle.Text = "접속아이피 :";

            this.lblIpValue.AutoSize = true;
            this.lblIpValue.BackColor = Color.FromArgb(243, 247, 253);
            this.lblIpValue.Font = new Font("맑은 고딕", 14F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblIpValue.ForeColor = Color.FromArgb(230, 40, 40);
            this.lblIpValue.Location = new Point(210, 18);
            this.lblIpValue.Name = "lblIpValue";
            this.lblIpValue.Size = new Size(100, 25);
            this.lblIpValue.TabIndex = 5;
            this.lblIpValue.Text = "확인중...";

            this.lblIpSuffix.AutoSize = true;
            this.lblIpSuffix.BackColor = Color.FromArgb(243, 247, 253);
            this.lblIpSuffix.Font = new Font("맑은 고딕", 14F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblIpSuffix.ForeColor = Color.FromArgb(0, 92, 190);
            this.lblIpSuffix.Location = new Point(330, 18);
            this.lblIpSuffix.Name = "lblIpSuffix";
            this.lblIpSuffix.Size = new Size(65, 25);
            this.lblIpSuffix.TabIndex = 6;
            this.lblIpSuffix.Text = "입니다";

            this.picLogo.Location = new Point(330, 330);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new Size(360, 90);
            this.picLogo.SizeMode = PictureBoxSizeMode.AutoSize;
            this.picLogo.TabIndex = 7;
            this.picLogo.TabStop = false;

            // ---------- Content Panel ----------
            this.pnlContent.Controls.Add(this.pnlMainBody);
            this.pnlContent.Controls.Add(this.pnlLeftSidebar);
            this.pnlContent.Controls.Add(this.pnlSearchArea);
            this.pnlContent.Dock = DockStyle.Fill;
            this.pnlContent.Location = new Point(0, 98);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.Size = new Size(1020, 602);
            this.pnlContent.TabIndex = 2;

            // ---------- Search Area ----------
            this.pnlSearchArea.BackColor = Color.FromArgb(235, 240, 250);
            this.pnlSearchArea.Controls.Add(this.btnSearchModel);
            this.pnlSearchArea.Controls.Add(this.txtSearchModel);
            this.pnlSearchArea.Controls.Add(this.cmbSearchGubun);
            this.pnlSearchArea.Controls.Add(this.lblSearchTitle);
            this.pnlSearchArea.Dock = DockStyle.Top;
            this.pnlSearchArea.Location = new Point(0, 98);
            this.pnlSearchArea.Name = "pnlSearchArea";
            this.pnlSearchArea.Size = new Size(1020, 62);
            this.pnlSearchArea.TabIndex = 2;

            this.lblSearchTitle.AutoSize = true;
            this.lblSearchTitle.Font = new Font("맑은 고딕", 10F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblSearchTitle.ForeColor = Color.FromArgb(30, 30, 30);
            this.lblSearchTitle.Location = new Point(12, 13);
            this.lblSearchTitle.Name = "lblSearchTitle";
            this.lblSearchTitle.Size = new Size(160, 19);
            this.lblSearchTitle.TabIndex = 0;
            this.lblSearchTitle.Text = "🔍 모델구분:";

            this.cmbSearchGubun.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbSearchGubun.Font = new Font("맑은 고딕", 10.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.cmbSearchGubun.FormattingEnabled = true;
            this.cmbSearchGubun.Location = new Point(175, 10);
            this.cmbSearchGubun.Name = "cmbSearchGubun";
            this.cmbSearchGubun.Size = new Size(150, 25);
            this.cmbSearchGubun.TabIndex = 1;

            this.txtSearchModel.Font = new Font("맑은 고딕", 10.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.txtSearchModel.Location = new Point(335, 10);
            this.txtSearchModel.Name = "txtSearchModel";
            this.txtSearchModel.PlaceholderText = "차 이름·SW정보·모델명 (예: 그랜저, X1)";
            this.txtSearchModel.Size = new Size(540, 24);
            this.txtSearchModel.TabIndex = 2;

            this.btnSearchModel.BackColor = Color.FromArgb(21, 101, 192);
            this.btnSearchModel.FlatStyle = FlatStyle.Flat;
            this.btnSearchModel.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnSearchModel.ForeColor = Color.White;
            this.btnSearchModel.Location = new Point(882, 9);
            this.btnSearchModel.Name = "btnSearchModel";
            this.btnSearchModel.Size = new Size(130, 34);
            this.btnSearchModel.TabIndex = 3;
            this.btnSearchModel.Text = "🔍 모델 검색";
            this.btnSearchModel.UseVisualStyleBackColor = false;

            // ---------- Left Sidebar (hidden) ----------
            this.pnlLeftSidebar.BackColor = Color.FromArgb(245, 247, 250);
            this.pnlLeftSidebar.Controls.Add(this.lstVendors);
            this.pnlLeftSidebar.Controls.Add(this.lblVendorHeader);
            this.pnlLeftSidebar.Dock = DockStyle.Left;
            this.pnlLeftSidebar.Location = new Point(0, 143);
            this.pnlLeftSidebar.Name = "pnlLeftSidebar";
            this.pnlLeftSidebar.Padding = new Padding(10);
            this.pnlLeftSidebar.Size = new Size(0, 557);
            this.pnlLeftSidebar.TabIndex = 3;
            this.pnlLeftSidebar.Visible = false;

            this.lblVendorHeader.AutoSize = true;
            this.lblVendorHeader.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblVendorHeader.ForeColor = Color.FromArgb(30, 30, 30);
            this.lblVendorHeader.Location = new Point(10, 10);
            this.lblVendorHeader.Name = "lblVendorHeader";
            this.lblVendorHeader.Size = new Size(127, 17);
            this.lblVendorHeader.TabIndex = 0;
            this.lblVendorHeader.Text = "제조사 카테고리 필터";

            this.lstVendors.Font = new Font("맑은 고딕", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.lstVendors.FormattingEnabled = true;
            this.lstVendors.ItemHeight = 17;
            this.lstVendors.Location = new Point(10, 32);
            this.lstVendors.Name = "lstVendors";
            this.lstVendors.Size = new Size(200, 514);
            this.lstVendors.TabIndex = 1;

            // ---------- Main Body Panel ----------
            this.pnlMainBody.Controls.Add(this.grpProgress);
            this.pnlMainBody.Controls.Add(this.grpSearchResults);
            this.pnlMainBody.Controls.Add(this.grpDriveInfo);
            this.pnlMainBody.Controls.Add(this.pnlBottomBar);
            this.pnlMainBody.Dock = DockStyle.Fill;
            this.pnlMainBody.Location = new Point(0, 143);
            this.pnlMainBody.Name = "pnlMainBody";
            this.pnlMainBody.Padding = new Padding(10);
            this.pnlMainBody.Size = new Size(1020, 557);
            this.pnlMainBody.TabIndex = 4;

            // Search Results GroupBox
            this.grpSearchResults.Controls.Add(this.dgvModels);
            this.grpSearchResults.Controls.Add(this.lblSelectedModelInfo);
            this.grpSearchResults.Dock = DockStyle.Top;
            this.grpSearchResults.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.grpSearchResults.Location = new Point(10, 10);
            this.grpSearchResults.Name = "grpSearchResults";
            this.grpSearchResults.Size = new Size(1000, 265);
            this.grpSearchResults.TabIndex = 0;
            this.grpSearchResults.TabStop = false;
            this.grpSearchResults.Text = "📋 검색결과목록";

            this.lblSelectedModelInfo.AutoSize = true;
            this.lblSelectedModelInfo.Font = new Font("맑은 고딕", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblSelectedModelInfo.ForeColor = Color.FromArgb(21, 101, 192);
            this.lblSelectedModelInfo.Location = new Point(12, 177);
            this.lblSelectedModelInfo.Name = "lblSelectedModelInfo";
            this.lblSelectedModelInfo.Size = new Size(301, 15);
            this.lblSelectedModelInfo.TabIndex = 1;
            this.lblSelectedModelInfo.Text = "선택된 모델: 검색 결과 목록에서 모델을 선택하세요.";
            this.lblSelectedModelInfo.Visible = false;

            this.dgvModels.AllowUserToAddRows = false;
            this.dgvModels.AllowUserToDeleteRows = false;
            this.dgvModels.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.dgvModels.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvModels.BackgroundColor = Color.White;
            this.dgvModels.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvModels.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.dgvModels.DefaultCellStyle.Font = new Font("맑은 고딕", 10.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.dgvModels.Location = new Point(12, 24);
            this.dgvModels.MultiSelect = false;
            this.dgvModels.Name = "dgvModels";
            this.dgvModels.ReadOnly = true;
            this.dgvModels.RowHeadersVisible = false;
            this.dgvModels.RowTemplate.Height = 30;
            this.dgvModels.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvModels.Size = new Size(976, 230);
            this.dgvModels.TabIndex = 0;

            // Drive Info GroupBox
            this.grpDriveInfo.Controls.Add(this.lblDriveDetails);
            this.grpDriveInfo.Controls.Add(this.btnRefreshDrives2);
            this.grpDriveInfo.Controls.Add(this.cmbDrives);
            this.grpDriveInfo.Dock = DockStyle.Top;
            this.grpDriveInfo.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.grpDriveInfo.Location = new Point(10, 275);
            this.grpDriveInfo.Name = "grpDriveInfo";
            this.grpDriveInfo.Size = new Size(1000, 85);
            this.grpDriveInfo.TabIndex = 1;
            this.grpDriveInfo.TabStop = false;
            this.grpDriveInfo.Text = "💾 Target SD 카드 드라이브 설정";

            this.cmbDrives.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbDrives.Font = new Font("맑은 고딕", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.cmbDrives.FormattingEnabled = true;
            this.cmbDrives.Location = new Point(12, 22);
            this.cmbDrives.Name = "cmbDrives";
            this.cmbDrives.Size = new Size(810, 25);
            this.cmbDrives.TabIndex = 0;

            this.btnRefreshDrives.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRefreshDrives.BackColor = Color.FromArgb(0, 150, 110);
            this.btnRefreshDrives.FlatStyle = FlatStyle.Flat;
            this.btnRefreshDrives.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnRefreshDrives.ForeColor = Color.White;
            this.btnRefreshDrives.Location = new Point(608, 6);
            this.btnRefreshDrives.Name = "btnRefreshDrives";
            this.btnRefreshDrives.Size = new Size(160, 38);
            this.btnRefreshDrives.TabIndex = 2;
            this.btnRefreshDrives.Text = "🔄 메모리 다시 읽기";
            this.btnRefreshDrives.UseVisualStyleBackColor = false;

            this.btnRefreshDrives2.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.btnRefreshDrives2.Location = new Point(832, 21);
            this.btnRefreshDrives2.Name = "btnRefreshDrives2";
            this.btnRefreshDrives2.Size = new Size(156, 27);
            this.btnRefreshDrives2.TabIndex = 4;
            this.btnRefreshDrives2.Text = "🔄 드라이브 새로고침";
            this.btnRefreshDrives2.UseVisualStyleBackColor = true;

            this.lblDriveDetails.AutoSize = true;
            this.lblDriveDetails.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblDriveDetails.ForeColor = Color.DimGray;
            this.lblDriveDetails.Location = new Point(12, 54);
            this.lblDriveDetails.Name = "lblDriveDetails";
            this.lblDriveDetails.Size = new Size(306, 15);
            this.lblDriveDetails.TabIndex = 2;
            this.lblDriveDetails.Text = "";
            this.lblDriveDetails.Visible = false;

            // Progress GroupBox
            this.grpProgress.Controls.Add(this.txtLog);
            this.grpProgress.Controls.Add(this.lblStatus);
            this.grpProgress.Controls.Add(this.prgBar);
            this.grpProgress.Dock = DockStyle.Fill;
            this.grpProgress.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.grpProgress.Location = new Point(10, 360);
            this.grpProgress.Name = "grpProgress";
            this.grpProgress.Size = new Size(1000, 137);
            this.grpProgress.TabIndex = 2;
            this.grpProgress.TabStop = false;
            this.grpProgress.Text = "⏳ 맵 패키지 다운로드 및 설치 진행 상태";

            this.prgBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.prgBar.Location = new Point(12, 22);
            this.prgBar.Name = "prgBar";
            this.prgBar.Size = new Size(976, 22);
            this.prgBar.TabIndex = 0;

            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("맑은 고딕", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblStatus.ForeColor = Color.FromArgb(21, 101, 192);
            this.lblStatus.Location = new Point(12, 50);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(288, 15);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "대기 중: 모델을 검색하거나 목록에서 선택해 주세요.";

            this.txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtLog.BackColor = Color.FromArgb(244, 247, 251);
            this.txtLog.BorderStyle = BorderStyle.None;
            this.txtLog.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.txtLog.ForeColor = Color.FromArgb(70, 80, 95);
            this.txtLog.Location = new Point(12, 72);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Vertical;
            this.txtLog.Size = new Size(976, 55);
            this.txtLog.TabIndex = 2;
            this.txtLog.Visible = true;

            // Bottom Action Bar
            this.pnlBottomBar.Controls.Add(this.btnHdkia);
            this.pnlBottomBar.Controls.Add(this.btnMyInavi3d);
            this.pnlBottomBar.Controls.Add(this.btnRefreshDrives);
            this.pnlBottomBar.Controls.Add(this.btnFormatDrive);
            this.pnlBottomBar.Controls.Add(this.btnStartUpdate);
            this.pnlBottomBar.Dock = DockStyle.Bottom;
            this.pnlBottomBar.Location = new Point(10, 497);
            this.pnlBottomBar.Name = "pnlBottomBar";
            this.pnlBottomBar.Size = new Size(1000, 50);
            this.pnlBottomBar.TabIndex = 3;

            this.btnHdkia.BackColor = Color.FromArgb(0, 44, 95);
            this.btnHdkia.FlatStyle = FlatStyle.Flat;
            this.btnHdkia.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnHdkia.ForeColor = Color.White;
            this.btnHdkia.Location = new Point(6, 6);
            this.btnHdkia.Name = "btnHdkia";
            this.btnHdkia.Size = new Size(180, 38);
            this.btnHdkia.TabIndex = 3;
            this.btnHdkia.Text = "🚗 순정차량 바로실행";
            this.btnHdkia.UseVisualStyleBackColor = false;

            this.btnMyInavi3d.BackColor = Color.FromArgb(0, 44, 95);
            this.btnMyInavi3d.FlatStyle = FlatStyle.Flat;
            this.btnMyInavi3d.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnMyInavi3d.ForeColor = Color.White;
            this.btnMyInavi3d.Location = new Point(194, 6);
            this.btnMyInavi3d.Name = "btnMyInavi3d";
            this.btnMyInavi3d.Size = new Size(190, 38);
            this.btnMyInavi3d.TabIndex = 4;
            this.btnMyInavi3d.Text = "🔑 내 아이나비3D 목록";
            this.btnMyInavi3d.UseVisualStyleBackColor = false;

            this.btnFormatDrive.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnFormatDrive.BackColor = Color.FromArgb(216, 67, 21);
            this.btnFormatDrive.FlatStyle = FlatStyle.Flat;
            this.btnFormatDrive.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnFormatDrive.ForeColor = Color.White;
            this.btnFormatDrive.Location = new Point(438, 6);
            this.btnFormatDrive.Name = "btnFormatDrive";
            this.btnFormatDrive.Size = new Size(160, 38);
            this.btnFormatDrive.TabIndex = 1;
            this.btnFormatDrive.Text = "💾 SD카드 수동 포맷";
            this.btnFormatDrive.UseVisualStyleBackColor = false;

            this.btnStartUpdate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnStartUpdate.BackColor = Color.FromArgb(21, 101, 192);
            this.btnStartUpdate.FlatStyle = FlatStyle.Flat;
            this.btnStartUpdate.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnStartUpdate.ForeColor = Color.White;
            this.btnStartUpdate.Location = new Point(778, 6);
            this.btnStartUpdate.Name = "btnStartUpdate";
            this.btnStartUpdate.Size = new Size(210, 38);
            this.btnStartUpdate.TabIndex = 0;
            this.btnStartUpdate.Text = "🚀 선택된 모델 맵 설치 시작";
            this.btnStartUpdate.UseVisualStyleBackColor = false;

            // ---------- Main Window ----------
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(1024, 900);
            this.Controls.Add(this.pnlPreLogin);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.pnlTopNav);
            this.Controls.Add(this.pnlHeader);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DalvaVel SmartManager";

            this.pnlTopNav.ResumeLayout(false);
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.pnlPreLogin.ResumeLayout(false);
            this.pnlServiceStrip.ResumeLayout(false);
            this.pnlServiceStrip.PerformLayout();
            this.pnlNoticeArea.ResumeLayout(false);
            this.pnlNoticeCard1.ResumeLayout(false);
            this.pnlNoticeCard1.PerformLayout();
            this.pnlNoticeCard2.ResumeLayout(false);
            this.pnlNoticeCard2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.pnlContent.ResumeLayout(false);
            this.pnlSearchArea.ResumeLayout(false);
            this.pnlSearchArea.PerformLayout();
            this.pnlLeftSidebar.ResumeLayout(false);
            this.pnlLeftSidebar.PerformLayout();
            this.pnlMainBody.ResumeLayout(false);
            this.grpSearchResults.ResumeLayout(false);
            this.grpSearchResults.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvModels)).EndInit();
            this.grpDriveInfo.ResumeLayout(false);
            this.grpDriveInfo.PerformLayout();
            this.grpProgress.ResumeLayout(false);
            this.grpProgress.PerformLayout();
            this.pnlBottomBar.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
