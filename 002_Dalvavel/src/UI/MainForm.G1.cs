using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm
{
    // ── 공용 치수·상수 ──
    private const int ResumeWaitSeconds = 30;                 // 업데이터 종료 뒤 카드 쓰기 멎음 대기(초). 30 px 줄 높이로도 쓴다
    private const int QuietBlockReportGapMinutes = 92;
    private const int IdleSecondsBeforeUpdate = 600;          // 마지막 입력 뒤 조용한 업데이트까지(초, 기본값)
    private const int VerifyBoxHeight = 86;
    private const int VerifyBoxTop = 160;
    private const int FirstRowTop = 76;
    private const float PreLoginLeftRatio = 0.5938f;          // 본문 왼쪽 끝(창 폭 비율)
    private const float PreLoginRightRatio = 0.961f;          // 본문 오른쪽 끝(창 폭 비율)
    private const string IconFontName = "Segoe MDL2 Assets";  // OS 아이콘 글꼴
    private int BannerPadTop => Px(4);
    private int BannerPadBottom => Px(8);
    private readonly string WeatherRegistryPath = @"Software\Dalvavel\Weather";

    // ── 상태 필드 ──
    private bool _loggedIn;
    private string _lastInavi3dUidLine = "";
    private int _stripH;
    private Panel pnlTitleStrip = null!;
    private Control btnWinClose = null!;
    private Control btnWinMin = null!;
    private Image? _noticeBgImg;
    private Panel _brandPanel = null!;
    private int _brandInkLimit;
    private double _shineT;
    private Timer _shineTimer = null!;
    private bool _verPillHover;
    private Rectangle _verPillRect;
    private bool _searchHot;
    private bool _targetDriveHot;

    private Panel _sideArt = null!;
    private int _sideArtWidth;
    private Panel _preLoginArt = null!;
    private Timer _artPulseTimer = null!;
    private float _artPulse;
    private int _artPulseStep;
    private int _artTick;
    private float _carT;
    private bool _carForward = true;
    private float _waveT;
    private bool _drawingMainArt;
    private readonly List<Panel> _overlayArts = new();
    private readonly List<Control> _externalArts = new();

    private Image? _bannerImage;
    private string _bannerLink = "";
    private Panel? _bottomBanner;
    private Rectangle _guideRect, _marketRect, _gameRect;
    private bool _bottomBarAutoFitHooked;

    private Panel _soundBtn = null!;
    private ToolTip _soundTip = null!;
    private Timer _soundTick = null!;
    private readonly Stopwatch _soundClock = Stopwatch.StartNew();
    private double _soundBurstUntil;
    private bool _soundHover;
    private float _soundLife;
    private bool _soundOn;
    private float _soundSlash;

    private Panel? _pnlQna;
    private ComboBox _qaKind = null!;
    private TextBox _qaId = null!, _qaBranch = null!, _qaCell = null!, _qaPhone = null!, _qaBody = null!;
    private Label _qaIdCheck = null!;
    private EmailInput _qaEmail = null!;

    // 인증 그림 창과 메뉴 결과 줄의 급한 확인 상태. 이 추출본에는 이것들을 만드는 곳이 없어 늘 비어 있다.
    private frmVerifyArt? VerifyForm;
    private MenuResultRowState? MenuResultRow;

    private sealed class frmVerifyArt : Form
    {
        public static frmVerifyArt? Instance;
        public bool ValueArtPaused;
        public bool Value01Urgent;
        public void RequestArtRender() => Invalidate();
    }

    private sealed class MenuResultRowState
    {
        public bool UrgentCheckOn;
        public int UrgentCheckRemaining;
    }

    private sealed partial class cq
    {
        public MainForm dkk = null!;
        public Form child = null!;
        public bool matchWidth, matchHeight, closeOnMinimize, driving, hiddenWithMain;
        public Func<int>? topScreenY;
        public Point offset;
    }

    private sealed partial class df
    {
        public MainForm dma => owner;
    }

    // ── 메서드 ──
    private int Px(int v) => (int)(v * CurrentDpi / 96f);

    private void UiPost(Action a) => throw new NotImplementedException();
    private void AppendLog(string msg) => throw new NotImplementedException();
    private void ApplyCardFieldGlow(Panel card) => throw new NotImplementedException();
    private void BannerBoxEdges(int width, out int left, out int right) => throw new NotImplementedException();
    private Color BannerEdgeColor() => throw new NotImplementedException();
    private void BuildBottomBanner() => throw new NotImplementedException();
    private void DrawGamePill(Graphics g, Rectangle r) => throw new NotImplementedException();
    private void DrawGuidePill(Graphics g, Rectangle r) => throw new NotImplementedException();
    private void DrawMarketPill(Graphics g, Rectangle r) => throw new NotImplementedException();
    private void DrawHeaderHairline(object sender, PaintEventArgs e) => throw new NotImplementedException();
    private void DrawQnaArt(Graphics g, Size size) => throw new NotImplementedException();
    private void DrawResultBodyPanel(object sender, PaintEventArgs e) => throw new NotImplementedException();
    private void DrawRouteCar(Graphics g, PointF[] pts, int size) => throw new NotImplementedException();
    private void DrawTitleStripSeam(object sender, PaintEventArgs e) => throw new NotImplementedException();
    private void DrawWeather(Graphics g, int w) => throw new NotImplementedException();
    private void FitBannerHeight() => throw new NotImplementedException();
    private void LayoutTitleButtons() => throw new NotImplementedException();
    private void OuterFormResize(object sender, EventArgs e) => throw new NotImplementedException();
    private void PaintModelCell(object sender, DataGridViewCellPaintingEventArgs e) => throw new NotImplementedException();
    private void Place(Control c, int x, int y) => throw new NotImplementedException();
    private async void ReinstallByUserAsync() => throw new NotImplementedException();
    private void ReinstallDockIfNeeded() => throw new NotImplementedException();
    private void RoundButton(Button b, int radius) => throw new NotImplementedException();
    private Panel RoundInput(Control input, int radius, int padX, int padY, Color? fill) => throw new NotImplementedException();
    private void SetBottomBanner(Image img, string link) => throw new NotImplementedException();
    private void SetButtonIcon(Button b, char glyph, string text, Color color, int box) => throw new NotImplementedException();
    private void SetupModelListPainting() => throw new NotImplementedException();
    private void ShowGames() => throw new NotImplementedException();
    private void ShowMarket() => throw new NotImplementedException();
    private void ShowUsageGuide() => throw new NotImplementedException();
    private void SmoothRoundButton(Button b, Color fill, int radius, Color fore = default) => throw new NotImplementedException();
    private void StartNavBlink(params Button[] buttons) => throw new NotImplementedException();
    private void StyleCombo(ComboBox c, Color fill = default) => throw new NotImplementedException();
    private void SyncPreLoginVisuals() => throw new NotImplementedException();
    private void UpdateAttentionMotion() => throw new NotImplementedException();
}
