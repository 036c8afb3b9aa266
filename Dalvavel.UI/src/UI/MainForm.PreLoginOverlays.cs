using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

// 로그인 전 서비스 띠 · 회원가입 · PC/IP 초기화 · 아이디/비밀번호 찾기 · 원격 패널 · 상단 안내 · 화면 설정
public partial class MainForm
{
    // ---- 로그인 전 오버레이 ----
    private readonly List<Panel> _overlayPanels = new();
    private Image? _blankBgImg;
    private Panel? _pnlSignup;
    private Panel? _pnlReset;
    private Panel? _pnlFind;
    private Panel? _pnlRemote;
    private bool _noticeBgOn;
    private Form? _boardForm;
    private string _boardUrl = "";

    // ---- 상단 안내판 알약(가이드·마켓·게임) ----
    private Panel? _bannerPanel;
    private int _pillHover;
    private float _pillShine = -1f;   // 음수면 빛 쓸기 없음
    private Timer? _pillIdle;
    private Timer? _pillAnim;

    // ---- 인증 초기화 ----
    private TextBox _rsPresident = null!;
    private TextBox _rsPw = null!;
    private TextBox _rsBizNo = null!;
    private VerifyBox _rsVerify = null!;
    private Label _rsQuotaLabel = null!;
    private string? _rsLastQuotaId;

    // ---- 아이디/비밀번호 찾기 ----
    private TextBox _fiPresident = null!;
    private TextBox _fiPhone = null!;
    private EmailVerifyBlock _fiVerify = null!;
    private TextBox _fpId = null!;
    private EmailVerifyBlock _fpVerify = null!;

    // ---- 회원가입 ----
    private const string SignupDefaultBizType = "서비스/내비게이션 지도 업데이트";   // 업태/종목을 비우면 쓰는 값(원본 값은 추출본에 없음)
    private TextBox _suId = null!, _suPw = null!, _suBranch = null!, _suPresident = null!;
    private TextBox _suCell = null!, _suPhone = null!, _suAuth = null!;
    private TextBox _suBizNo = null!, _suBizType = null!, _suBirth = null!, _suAccount = null!;
    private AddressInput _suAddr = null!;
    private EmailInput _suEmail = null!;
    private ComboBox _suBank = null!;
    private CheckBox _suAgreeTerms = null!, _suAgreePrivacy = null!, _suAgreeCms = null!;
    private VerifyBox _suVerifyMail = null!, _suVerifySms = null!;
    private Panel? _suLastCard;   // Box(x, y, w, h) 로 마지막에 만든 가입 카드

    // ---- 진행 단계 · 최근 작업 · 모델 목록 ----
    private int _stepIndex = -1;
    private List<DatabaseService.RecentModel> _recent = new();
    private readonly List<(Rectangle, int)> _recentRects = new();
    private string _recentFor = "";
    private DateTime _recentAt;
    private DateTime _recentShownAt;
    private bool _recentLoading;
    private bool _recentOn = ReadRecentOn();
    private int _recentHover = -1;
    private int _searchGeneration;
    private List<NaviModelItem>? _allModels;
    private List<NaviModelItem>? _filteredModels;

    // ---- 아이나비 안전운행 ----
    private Button? _btnSafeRoad;
    private SafeRoadService.Release? _safeRoadRelease;
    private string _safeRoadTag = "";
    private RectangleF _safeRoadTagRect;
    private bool _safeRoadBusy;
    private bool _safeRoadHover;
    private bool _safeRoadNotify;
    private readonly HashSet<string> _safeRoadOffered = new();

    // ---- 검색칸 짚어 주기 · 화면 ----
    private const string SearchNudgeText = "기기에 적힌 모델명을 여기에 넣고 찾으세요";
    private string? _searchNudgeText;
    private long _searchNudgeEnd;
    private int _searchNudgeTicks;
    private Timer? _searchNudgeTimer;
    private ToolTip? _searchNudgeTip;
    private string _cardHintKeyword = "";
    private long _cardHintAt;
    private string _screenClampNote = "";

    // 하루 한 번 옛 셋업 정리 — HKCU\Software\Dalvavel 에 남기는 날짜 값 이름
    private const string OldSetupSweepValue = "OldSetupSweepDay";
    // 처리한 관리자 명령 표식 — 같은 곳의 값 이름
    private const string HandledCommandValue = "HandledCommand";

    // ════════════════════════════════ Windows API ═══

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern bool EnumDisplaySettingsA(string deviceName, int modeNum, ref DEVMODE_A devMode);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Point pt, int flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, int flags, IntPtr token, out IntPtr path);

    // ════════════════════════════════ 판 비교 ═══

    /// <summary>빠진 자리(-1)를 0으로 채운다 — 2026.4 와 2026.4.0.0 이 같은 판이 되도록.</summary>
    private static Version Normalize(Version ver)
        => new(Math.Max(0, ver.Major), Math.Max(0, ver.Minor), Math.Max(0, ver.Build), Math.Max(0, ver.Revision));

    // ════════════════════════════════ 관리자 재시작 요청 ═══

    private void ReportRestart(string branch, string step, bool ok) => ReportRestartStep(step, ok, branch);

    /// <summary>처리한 명령(명령@발행시각)을 남겨, 재시작 뒤 같은 명령을 다시 받지 않게 한다.</summary>
    private void WriteHandledCommandStamp(string stamp)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Dalvavel");
            k?.SetValue(HandledCommandValue, stamp);
        }
        catch { /* 기록 실패는 다음 하트비트에서 다시 처리될 뿐 */ }
    }

    /// <summary>처리한 명령 표식(WriteHandledCommandStamp 가 남긴 것). 없거나 못 읽으면 "".</summary>
    private static string ReadHandledCommandStamp()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Dalvavel");
            return k?.GetValue(HandledCommandValue) as string ?? "";
        }
        catch { return ""; }
    }

    // ════════════════════════════════ 로그인 전 화면 ═══

    private void ShowLogin()
    {
        ShowOverlay(null);
        if (txtLoginId.CanFocus) txtLoginId.Focus();
    }

    private void ShowCustomAlert(string title, string message)
        => UiStyle.ShowNotice(this, "🔔", title, message, UiStyle.Accent);

    // 카드 둥근 테두리
    private void RoundedCardPaint(object? sender, PaintEventArgs e)
    {
        if (sender is not Control c || c.Width < 2 || c.Height < 2) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, c.Width - 1, c.Height - 1), Sc(16));
        using var fill = new SolidBrush(NoticeCardFill);
        using var pen = new Pen(Color.FromArgb(221, 230, 242), 1.4f);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>카드 모양대로 둥글게 잘라 두고, 크기가 바뀌면 다시 자른다.</summary>
    private void SetRoundedCardRegion(Panel band)
    {
        void Apply()
        {
            if (band.Width <= 0 || band.Height <= 0) return;
            using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, band.Width, band.Height), Sc(16));
            Region? old = band.Region;
            band.Region = new Region(path);
            old?.Dispose();
        }
        band.Resize += (_, _) => Apply();
        Apply();
    }

    // ════════════════════════════════ 회원가입 양식 도우미 ═══

    private int S(int y) => (int)(y * this.CurrentDpi / 96f);

    // 가입 카드는 마지막으로 깐 오버레이 껍데기의 내용 영역(BuildOverlayShell 의 host)에 놓인다.
    private Panel SignupHost()
    {
        Panel art = _overlayArts[_overlayArts.Count - 1];
        return art.Parent!.Controls.OfType<Panel>().First(c => c != art);
    }

    /// <summary>가입 양식의 흰 카드</summary>
    private Panel Box(int x, int y, int w, int h)
    {
        var card = new Panel
        {
            Location = new Point(S(x), S(y)),
            Size = new Size(S(w), S(h)),
            BackColor = Color.White,
            Parent = SignupHost()
        };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), S(16));
            using var pen = new Pen(Color.FromArgb(221, 230, 242), 1.4f);
            e.Graphics.FillPath(Brushes.White, path);
            e.Graphics.DrawPath(pen, path);
        };
        SetRoundedCardRegion(card);
        _suLastCard = card;
        return card;
    }

    /// <summary>가입 양식의 입력칸</summary>
    private TextBox Box(Control parent, int x, int y, int w) => new()
    {
        Location = new Point(S(x), S(y)),
        Font = new Font("맑은 고딕", 9f),
        BorderStyle = BorderStyle.FixedSingle,
        Parent = parent,
        Width = S(w)
    };

    /// <summary>가입 양식의 줄 이름(입력칸과 가운데를 맞추려 y+6)</summary>
    private Label Label(Panel parent, string text, int x, int y) => new()
    {
        Text = text,
        Location = new Point(S(x), S(y + 6)),
        AutoSize = true,
        Font = new Font("맑은 고딕", 9f),
        ForeColor = Color.FromArgb(64, 78, 96),
        BackColor = Color.White,
        Parent = parent
    };

    // 가입 화면 배치 도우미(SignupLayout)의 단추·카드 제목을 이 화면 배율로 쓴다.
    private SignupLayout SignupParts() => new() { form = this, scale = this.CurrentDpi / 96f };

    private Button Btn(Panel parent, string text, int x, int y, int w, int h, Color back, float fontSize) =>
        SignupParts().MakeButton(parent, text, x, y, w, h, back, fontSize);

    /// <summary>카드 제목 — 아이콘 글꼴이 있으면 앞에 그림 글자</summary>
    private void Persona(Panel card, char glyph, string text) => SignupParts().AddCardTitle(card, glyph, text);

    /// <summary>약관 전문 보기 단추 — SignupLayout 의 것을 약관 카드(마지막 카드)에 단다. 자리는 LayoutCards 가 잡는다.</summary>
    private Button TermsButton(string caption, string resource, string title)
    {
        SignupLayout parts = SignupParts();
        parts.cardBottom = _suLastCard!;
        return parts.MakeFullTextButton(caption, resource, title);
    }

    /// <summary>가입 양식 입력 줄(둥근 칸으로 감쌌으면 그 겉 칸)의 높이를 가장 높은 줄(은행 목록)에 맞춘다.</summary>
    private void SyncSignupRowsToMaxHeight()
    {
        if (_suBank == null) return;
        Control[] rows = new Control[] { _suId, _suPw, _suBranch, _suPresident, _suCell, _suPhone, _suAuth,
                                         _suBizNo, _suBizType, _suBirth, _suAccount, _suBank }
            .Where(c => c != null).Select(LayoutOf).ToArray();
        int max = rows.Max(c => c.Height);
        foreach (Control row in rows)
        {
            if (row.Height == max) continue;
            if (row is TextBox t) t.AutoSize = false;   // 한 줄 글상자는 AutoSize 면 높이가 글꼴에 묶인다
            row.Height = max;
        }
    }

    // ════════════════════════════════ 이메일/휴대폰 인증 블록 ═══

    // TODO(lead): 19.cs:285-286 은 돌려받은 알약에 Parent 를 주지 않는다 — 부모(card)를 여기서 알 수 없다.
    private Button MakePill(string text, int x)
    {
        var b = new Button
        {
            Text = text,
            Location = new Point(Sc(x), Sc(8)),
            Size = new Size(Sc(58), Sc(22)),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("맑은 고딕", 8f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        b.FlatAppearance.BorderSize = 1;
        return b;
    }

    private void MakePillActive(Button pill, bool on, Color pillOff)
    {
        pill.BackColor = on ? UiStyle.Accent : pillOff;
        pill.ForeColor = on ? Color.White : UiStyle.TitleNavy;
        pill.FlatAppearance.BorderColor = on ? UiStyle.Accent : Color.FromArgb(205, 216, 232);
    }

    /// <summary>수단을 바꾸면 보낸 번호·입력한 번호는 무효 — 대상 칸은 그대로 둔다.</summary>
    private void ResetBlock(EmailVerifyBlock blk)
    {
        blk.Code?.Clear();
        if (blk.State != null) blk.State.Text = "";
        blk.SentCode = null;
        blk.SentEmail = null;
        blk.LoggedVerified = false;
    }

    // ════════════════════════════════ 최근 작업 ═══

    private void ApplyRecent(BranchAccount acc, List<DatabaseService.RecentModel> fresh)
    {
        if (IsDisposed) return;
        bool changed = _recentFor != acc.Id || _recent.Count != fresh.Count
            || !_recent.Select(r => r.Name).SequenceEqual(fresh.Select(r => r.Name));
        _recent = fresh;
        _recentFor = acc.Id;
        _recentAt = DateTime.Now;
        // 목록이 바뀐 때만 줄들이 다시 미끄러져 들어온다
        if (changed) { _recentShownAt = DateTime.Now; _recentHover = -1; }
        RefreshSideArt();
    }

    /// <summary>내 아이나비3D 기기 한 대 — 그 메모리 판으로 모델을 찾아 골라 두고 업데이트를 시작한다.</summary>
    private async Task ConfirmInstallFromMyInavi3dListAsync(Inavi3dOwned dev)
    {
        string ver = dev.MemoryVer ?? "";
        NaviModelItem? model = null;
        try { if (ver.Length > 0) model = await _dbService.FindModelByMemoryVerAsync(ver, AppendLog); }
        catch (Exception ex) { AppendLog("[아이나비3D] 모델을 찾지 못했습니다: " + ex.Message); }
        if (IsDisposed) return;
        if (model == null)
        {
            UiStyle.ShowNotice(this, "⚠️", "아이나비3D 설치",
                (dev.Model ?? "") + "\n기기 정보(" + ver + ")에 맞는 모델을 찾지 못했습니다.\n검색 칸에서 모델을 골라 주세요.",
                Color.FromArgb(235, 150, 30));
            return;
        }
        AppendLog("[아이나비3D] 내 기기 " + ver + " → '" + model.ModelName + "' 로 설치합니다.");
        _selectedModel = model;
        await StartUpdateAsync();
    }

    // ════════════════════════════════ 그림 ═══

    /// <summary>안전운행 자료 띠 — 아래끝이 bottom 에 닿게 그리고, 주 화면이면 누를 자리를 기억한다.</summary>
    private void DrawSafeRoadTag(Graphics g, int w, int bottom)
    {
        int h = Px(40);
        var r = new RectangleF(Px(10), bottom - h, w - Px(20), h);
        if (r.Width <= 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = UiStyle.RoundedRect(Rectangle.Round(r), Px(10)))
        using (var fill = new SolidBrush(Color.FromArgb(_safeRoadHover ? 80 : 50, 255, 255, 255)))
        using (var edge = new Pen(_safeRoadNotify ? Color.FromArgb(255, 120, 110) : Color.FromArgb(150, 255, 255, 255), 1.2f))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }
        using (var f1 = new Font("맑은 고딕", 9f, FontStyle.Bold))
        using (var f2 = new Font("맑은 고딕", 7.5f))
        {
            TextRenderer.DrawText(g, "🛣 안전운행 자료 " + _safeRoadTag + (_safeRoadNotify ? "  · 새 자료" : ""), f1,
                new Rectangle((int)r.X + Px(10), (int)r.Y + Px(3), (int)r.Width - Px(14), Px(18)), Color.White,
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "누르면 꽂힌 메모리에 넣습니다", f2,
                new Rectangle((int)r.X + Px(10), (int)r.Y + Px(21), (int)r.Width - Px(14), Px(16)), Color.FromArgb(200, 222, 248),
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
        if (_drawingMainArt) _safeRoadTagRect = r;
    }

    /// <summary>원격지원 화면 배경 — 두 화면을 잇는 선</summary>
    private void DrawRemoteArt(Graphics g, Size sz)
    {
        int w = sz.Width, h = sz.Height;
        if (w <= 0 || h <= 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bg = new Rectangle(0, 0, w, h);
        using (var brush = new LinearGradientBrush(bg, Color.FromArgb(243, 247, 253), Color.FromArgb(222, 234, 250), 90f))
            g.FillRectangle(brush, bg);
        int mw = Math.Max(Px(40), w / 8), mh = mw * 2 / 3;
        var left = new Rectangle(w / 12, h - mh - Px(60), mw, mh);
        var right = new Rectangle(w - w / 12 - mw, h - mh - Px(60), mw, mh);
        using (var pen = new Pen(Color.FromArgb(120, 30, 86, 160), Px(2)))
        using (var screen = new SolidBrush(Color.FromArgb(40, 30, 86, 160)))
        {
            foreach (var m in new[] { left, right })
            {
                using GraphicsPath p = UiStyle.RoundedRect(m, Px(6));
                g.FillPath(screen, p);
                g.DrawPath(pen, p);
                g.DrawLine(pen, m.X + m.Width / 2, m.Bottom, m.X + m.Width / 2, m.Bottom + Px(10));
                g.DrawLine(pen, m.X + m.Width / 4, m.Bottom + Px(10), m.Right - m.Width / 4, m.Bottom + Px(10));
            }
        }
        using (var link = new Pen(Color.FromArgb(150, 21, 101, 192), Px(2)) { DashStyle = DashStyle.Dash })
            g.DrawBezier(link, left.Right, left.Top + mh / 2, w / 3, left.Top - mh, w * 2 / 3, right.Top - mh, right.Left, right.Top + mh / 2);
    }

    // ════════════════════════════════ 글상자 ═══

    /// <summary>둥근 칸으로 감싼 입력칸이면 그 겉 칸, 아니면 그 자신</summary>
    private Control LayoutOf(Control field) => _inputWrappers.TryGetValue(field, out var w) ? w : UiStyle.LayoutOf(field);
}
