namespace Dalvavel.UI;

public partial class MainForm
{
    /// <summary>로그인 카드 배치에 쓰는 치수 묶음(df 가 줄마다 넘겨 받는다).</summary>
    internal struct di
    {
        public int fx0, th, chkW, chkTop, chkStep, btnW;
    }

    public MainForm()
    {
        InitializeComponent();
        // 순서: 스타일이 pnlTopNav 의 버튼을 직접 칠한 뒤에 BuildTopNav 가 버튼을 표로 옮긴다.
        ApplyModernStyle();     // 안에서 ApplyMenuIcons·로그인 카드·소리 단추도 만든다
        BuildTopNav();
        ApplyAppIcon();         // 안에서 BuildBrandMark(헤더 로고)
        HookCapsLockHint();
        HookDisplayChanges();
        StartDriveWatcher();
        // 드라이브 줄 오른쪽의 [아이나비 안전운전]·[블랙박스 영상] — 자리는 AlignDriveRow 가 잡는다.
        BuildSafeRoadButton();
        _btnBlackbox = Forms.UiStyle.MakeCardButton("🎬 블랙박스 영상", Point.Empty, new Size(Px(160), Px(36)), Color.FromArgb(228, 238, 250));
        _btnBlackbox.Click += (_, _) => OpenBlackboxViewerFromMenu();
        grpDriveInfo.Parent.Controls.Add(_btnBlackbox);
        BarSkin.ApplyTo(_btnBlackbox);

        // 디자이너가 만든 컨트롤 ↔ 처리기
        btnStartUpdate.Click += btnStartUpdate_Click;
        btnFormatDrive.Click += btnFormatDrive_Click;
        btnNavQna.Click += async (_, _) => await ShowQnaWindowAsync();
        btnNavInavi3D.Click += (_, _) =>
        {
            var acc = _loginAccount!;   // 메뉴 줄은 로그인 뒤에만 눌린다
            new Forms.SettingsForm(acc.Id, acc.BranchName, _formMailService, _dbService, () => ShowBranchInfoWindow(false, acc.Id)).Show(this);
        };
        btnRefreshDrives2.Click += (_, _) => RefreshDrives();
        btnRefreshDrives.Click += (_, _) => RedetectCurrentDrive();
        btnHdkia.Click += async (_, _) => await OpenHdkiaAsync();
        btnMyInavi3d.Click += (_, _) => Forms.MyInavi3dListForm.ShowFor(this, _loginAccount?.BranchName ?? "", AppendLog,
            async d => { await ConfirmInstallFromMyInavi3dListAsync(d); return true; }, branchId: _loginAccount?.Id ?? "");
        btnNavInavi2D.Click += (_, _) => ShowRemoteWindow();
        btnNavHdkia.Click += async (_, _) => await ShowLibraryAsync();
        btnNavAtlan.Click += (_, _) => ShowWebhardWindow();
        btnNavTmap.Click += async (_, _) => await ShowNativeBoardAsync("navistory", "게시판", "📝");
        btnNavCustomer.Click += async (_, _) => await ShowCustomerWindowAsync();
        btnNavNotice.Click += async (_, _) => await ShowNativeBoardAsync("notice", "공지사항", "📢");
        btnNavReport.Click += (_, _) => ShowReportWindow();
        dgvModels.SelectionChanged += dgvModels_SelectionChanged;
        dgvModels.CellClick += dgvModels_CellClick;
        btnSearchModel.Click += btnSearchModel_Click;
        btnLogin.Click += async (_, _) => await TryLoginAsync();
        // 로그아웃 = 접속 중 사용 정지와 같이 로그인을 풀어 로그인 관문으로 돌려보낸다. 다음 지점이 앞 지점의
        // 공지 표시·메뉴 칸을 물려받지 않고, 로그인 칸은 새로 켠 때처럼 저장을 고른 것만 남긴다.
        btnLogout.Click += (_, _) =>
        {
            AppendLog("[로그아웃] " + _loginAccount?.DisplayName + " 로그아웃했습니다.");
            _loginAccount = null;
            _broadcastShown.Clear();
            CloseAllMenuWindows(null);
            if (!chkSaveId.Checked) txtLoginId.Text = "";
            if (!chkSavePw.Checked) txtLoginPw.Text = "";
            ApplyLoginState();
        };
        btnNavGini.Click += (_, _) => CloseMenuTab();   // 메인메뉴 = 열린 칸을 접고 본 화면으로
        // 로그인 전 서비스 줄: 신규신청서, PC 원격지원, 인증IP초기화, ID/PW 찾기, 1:1문의
        btnSvcApply.Click += (_, _) => ShowSignupPanel();
        btnSvcRemote.Click += (_, _) => ShowRemotePanel();
        btnSvcIpReset.Click += (_, _) => ShowResetPanel();
        btnSvcFindIdPw.Click += (_, _) => ShowFindPanel();
        btnSvcAsk.Click += (_, _) => ShowQnaPanel();
        txtLoginId.KeyDown += LoginField_KeyDown;
        txtLoginPw.KeyDown += LoginField_KeyDown;

        // 처음에는 로그인 전 화면(신청·원격지원·인증 초기화 줄)으로 시작한다.
        Load += (_, _) => ApplyLoginState();
        Load += async (_, _) => await OnFormLoadAsync();
        FormClosing += OnFormClosingCleanup;
        // WebView2 창(우편번호·게임방·WebView2Form)이 못 열리면 엔진이 없는 탓인지 보고 깐다
        Forms.WebView2Form.OpenFailed = why => UiPost(async () => await TryWebView2AfterOpenFailAsync(why));

        // 원격지원: 상담원이 붙으면 [원격지원 연결됨] 창, 입력 막기에는 60초 안전장치.
        RemoteSupport.RemoteSupportAgent.Started += _ => UiPost(ShowRemoteConnectedWindow);
        RemoteSupport.RemoteSupportAgent.Ended += () => UiPost(() => _remoteConnectedWin?.Close());
        _inputBlockGuard = new Timer { Interval = 60_000 };
        _inputBlockGuard.Tick += InputBlockGuardTick;
        RemoteSupport.InputBlocker.Changed += on => UiPost(() => { _inputBlockGuard.Stop(); if (on) _inputBlockGuard.Start(); });

        // 이 앱 창에 들어온 사람의 입력을 적는다(NoteOwnInput).
        Application.AddMessageFilter(this);
        FormClosed += (_, _) => Application.RemoveMessageFilter(this);
    }

    public bool PreFilterMessage(ref Message m)
    {
        NoteOwnInput(m.Msg, m.WParam);
        return false;   // 메시지는 그대로 흘려보낸다
    }
}
