/*
 * Lets the user ask a remote agent for a support session, shows the six-digit connection code,
 * switches an always-on (unattended) mode, and lets the user enter the host and port when settings
 * have none. The constructor builds a white card of controls. It subscribes to the static
 * RemoteSupportAgent events and hands each callback to the UI thread through BeginInvokeSafe, then
 * unsubscribes on Disposed. LayoutContents runs on construction, Resize and Shown, and has two
 * modes. Inline or pinned stretches the card over the body beside an optional art panel. The other
 * mode centres the card and places the watermark and endpoint row below it.
 */
using System;       
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.RemoteSupport;

namespace Dalvavel.UI.Forms;

public class RemoteRequestForm : Form
{
    private readonly Label _lblCode;
    private readonly Label _lblStatus;
    private readonly Button _btnStart;
    private readonly Button _btnSendFile;
    private readonly string _branchName;
    private readonly TextBox _txtHost;
    private readonly TextBox _txtPort;
    /// <summary>
    /// Holds label, host box, port box and save button in that order; PlaceEndpointRow indexes them
    /// by position and only moves them when exactly four are present.
    /// </summary>
    private Control[] _endpointRow = Array.Empty<Control>();
    private readonly Panel _card;
    private PictureBox? _watermark;

    private static readonly Color BodyBack = Color.FromArgb(243, 247, 253);
    private static readonly Color CardBorder = Color.FromArgb(205, 214, 228);
    private static readonly Color AlwaysOnBack = Color.FromArgb(38, 160, 96);
    private static readonly Color AlwaysOffBack = Color.FromArgb(236, 241, 248);

    private readonly Button _btnAlways;
    /// <summary>
    /// Set while ToggleAlwaysOnAsync is awaiting, so a second click during registration or removal
    /// returns at once instead of starting another call.
    /// </summary>
    private bool _alwaysBusy;
    /// <summary>
    /// Empty means no branch identity was passed in; ToggleAlwaysOnAsync then refuses to enable
    /// unattended mode and asks the user to log in.
    /// </summary>
    private readonly string _branchId = string.Empty;

    /// <summary>
    /// Kept in fields so the same delegate instances can be removed in the Disposed handler; a
    /// fresh lambda there would not match and would leave the subscription in place.
    /// </summary>
    private readonly Action<string> _onAgentStatus;
    private readonly Action<string> _onAgentStarted;
    private readonly Action _onAgentEnded;

    private readonly bool _inline;
    private readonly bool _pinned;
    /// <summary>
    /// Snapshot of each card child with its original left and top, taken once on the first inline
    /// or pinned layout; later layouts offset from these values, so repeated resizes never
    /// accumulate shifts.
    /// </summary>
    private (Control, int, int)[] _cardKidLefts = Array.Empty<(Control, int, int)>();
    // 카테고리 화면(인라인) 상단 히어로 띠 높이 — 원격 재배치는 '상단 본문'을 기준으로 해요.
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
    /// <summary>
    /// Height returned by ApplyCardChrome; pinned layout uses it as the card's top offset, and it
    /// stays 0 when inline because no chrome is applied.
    /// </summary>
    private int _bandH;
    /// <summary>
    /// Created only when pinToBody is true; it stays null otherwise, and LayoutContents skips the
    /// art column in that case.
    /// </summary>
    private Panel? _art;
    /// <summary>
    /// Called on every paint of the art panel with its graphics and client size; when null the
    /// panel paints only its white background.
    /// </summary>
    public Action<Graphics, Size>? ArtPainter { get; set; }
    public Control? ArtSurface => _art;
    /// <param name="pinToBody">카테고리(KnowledgeForm) 화면에서는 true 로 호출해요.
    /// 섹션 제목을 떼고, 카드를 창 가운데에 두지 않고 첫 화면 '위쪽'(번호가 보이게)에 올려요.</param>
    public RemoteRequestForm(string branchName, bool pinToBody = true, string branchId = "", bool inline = false)
    {
        _branchName = branchName;
        _branchId = branchId;
        _inline = inline;
        _pinned = pinToBody;
        Text = "ralderex 원격지원";
        FormBorderStyle = FormBorderStyle.None;        // 파란 제목 표시줄 제거(프로그램 자체 화면)
        StartPosition = FormStartPosition.Manual;
        BackColor = BodyBack;                           // 본문 배경(바깥 라운드 사각형과 색으로 구분)
        // Base size 640x500 scaled by S, which multiplies by CurrentDpi/96; at 144 DPI this
        // becomes 960x750.
        ClientSize = new Size(S(640), S(500));

        // 본체 흰 카드 — 카드 자신의 라운드 테두리로 그려서 그림자와 얽히지 않게 해요.
        _card = new Panel { Location = new Point(S(24), S(62)), Size = new Size(S(592), S(392)),
            BackColor = Color.White };
        // Draws only the rounded border; the white fill comes from the panel's BackColor. Inline
        // uses a scaled radius S(16) and a 1.5px blue-grey pen, otherwise a fixed radius 12 with
        // CardBorder.
        _card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int r = _inline ? S(16) : 12;
            using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, _card.Width - 1, _card.Height - 1), r);
            using var pen = new Pen(_inline ? Color.FromArgb(198, 214, 238) : CardBorder, _inline ? 1.5f : 1f);
            e.Graphics.DrawPath(pen, path);
        };
        Controls.Add(_card);

        var lblTitle = new Label
        {
            Text = "상담원에게 화면을 보여드립니다",
            Location = new Point(S(24), S(20)), AutoSize = true,
            Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy, BackColor = Color.White
        };
        _card.Controls.Add(lblTitle);

        var lblDesc = new Label
        {
            Text = "① [원격지원 요청]을 누르세요.  ② 화면에 나오는 6자리 번호를 상담원에게 불러 주세요.\n" +
                   "③ 상담원이 연결하면 공유가 시작됩니다.  ④ 끝낼 때는 오른쪽 아래 알림의 [원격 종료].",
            Location = new Point(S(24), S(54)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(100, 110, 125),
            BackColor = Color.White
        };
        _card.Controls.Add(lblDesc);

        // 연결번호 박스(전체 너비)
        var codeBox = new Panel { Location = new Point(S(24), S(110)), Size = new Size(S(544), S(96)), BackColor = Color.White };
        codeBox.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, codeBox.Width - 1, codeBox.Height - 1), 12);
            using var fill = new SolidBrush(Color.FromArgb(233, 241, 252));
            using var pen = new Pen(Color.FromArgb(196, 214, 240));
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(pen, path);
        };
        // Shows dashes until a code arrives from ToggleAsync or ShowConnected; docking fills the
        // painted box so the text centres in it.
        _lblCode = new Label
        {
            Text = "- - - - - -", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("맑은 고딕", 30f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 90, 190),
            BackColor = Color.Transparent // 박스 위 투명 공간이 갈색으로 칠해지지 않게
        };
        codeBox.Controls.Add(_lblCode);
        _card.Controls.Add(codeBox);

        _lblStatus = new Label
        {
            Text = "대기 중입니다.", Location = new Point(S(24), S(214)), Size = new Size(S(544), S(24)),
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(110, 120, 135),
            BackColor = Color.White
        };
        _card.Controls.Add(_lblStatus);

        // The two buttons sit side by side with an S(12) gap: at 96 DPI the second starts at
        // 24+266+12=302 and ends at 568, the same right edge as the code box (24+544).
        int btnW = S(266);
        _btnStart = UiStyle.MakeCardButton("🖥  원격지원 요청", new Point(S(24), S(250)), new Size(btnW, S(56)), UiStyle.Accent);
        _btnStart.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        // ToggleAsync runs synchronously and returns a completed task, so this await finishes
        // immediately.
        _btnStart.Click += async (_, _) => await ToggleAsync();
        _card.Controls.Add(_btnStart);

        _btnAlways = UiStyle.MakeCardButton("🔒  상시 접속 대기",
            new Point(S(24) + btnW + S(12), S(250)), new Size(btnW, S(56)), AlwaysOffBack);
        _btnAlways.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnAlways.Click += async (_, _) => await ToggleAlwaysOnAsync();
        _card.Controls.Add(_btnAlways);

        var lblAlwaysHint = new Label
        {
            Text = "‘상시 접속 대기’를 켜면 상담원이 번호 없이 언제든 연결됩니다.",
            Location = new Point(S(26), S(312)), Size = new Size(S(544), S(20)),
            Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(140, 150, 165),
            BackColor = Color.White
        };
        _card.Controls.Add(lblAlwaysHint);

        _btnSendFile = UiStyle.MakeSoftButton("📁  상담원에게 파일 보내기",
            new Point(S(24), S(338)), new Size(S(544), S(40)));
        _btnSendFile.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        // Only ShowConnected makes this visible, and ShowIdle hides it again.
        _btnSendFile.Visible = false; // 원격 중에만
        _btnSendFile.Click += async (_, _) => await RemoteSupportAgent.SendFileAsync();
        _card.Controls.Add(_btnSendFile);

        // ralderex 배경 워터마크(지도+조약돌) — 본문 가운데에 흐릿하게
        var wm = LoadWatermark();
        // LoadWatermark returns null on any failure, in which case no watermark control exists and
        // layout skips it.
        if (wm != null)
        {
            _watermark = new PictureBox
            {
                Image = wm, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(S(300), S(80)), BackColor = Color.Transparent
            };
            Controls.Add(_watermark);
            _watermark.SendToBack();
        }

        // 본사 접속 주소(부모 설정으로 배포) — 비어 있으면 이 화면에서 입력할 수 있어요.
        var saved = new AppSettingsService().Load();
        // The endpoint row is shown only when the saved host is null, empty or whitespace;
        // otherwise it stays hidden unless ToggleAsync later finds no host.
        bool needHost = string.IsNullOrWhiteSpace(saved.RemoteSupportHost);
        // Background is white in inline or pinned mode because the row is then placed over the
        // card; otherwise it sits on the grey body.
        var lblHost = new Label
        {
            Text = "본사 접속 주소", Location = new Point(S(28), S(468)), AutoSize = true,
            Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(150, 158, 172),
            BackColor = inline || pinToBody ? Color.White : BodyBack, Visible = needHost   // 인라인·카테고리 화면에서는 카드 위
        };
        Controls.Add(lblHost);
        _txtHost = new TextBox
        {
            Location = new Point(S(128), S(464)), Size = new Size(S(230), S(22)),
            Font = new Font("맑은 고딕", 8.5f), BorderStyle = BorderStyle.FixedSingle,
            Text = saved.RemoteSupportHost ?? string.Empty, PlaceholderText = "예: remote.support.example",
            Visible = needHost
        };
        Controls.Add(_txtHost);

        _txtPort = new TextBox
        {
            Location = new Point(S(364), S(464)), Size = new Size(S(60), S(22)),
            Font = new Font("맑은 고딕", 8.5f), BorderStyle = BorderStyle.FixedSingle,
            Text = saved.RemoteSupportPort.ToString(), Visible = needHost
        };
        Controls.Add(_txtPort);

        var btnSaveHost = UiStyle.MakeSoftButton("저장", new Point(S(430), S(462)), new Size(S(78), S(26)));
        btnSaveHost.Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        btnSaveHost.Visible = needHost;
        // Hides the row after the save attempt, whatever SaveEndpoint reported.
        btnSaveHost.Click += (_, _) => { SaveEndpoint(); ShowEndpointRow(false); };
        Controls.Add(btnSaveHost);

        _endpointRow = new Control[] { lblHost, _txtHost, _txtPort, btnSaveHost };
        // 카드 위로 올려요 — 인라인·카테고리 화면에서는 이 줄을 카드 안쪽에 놓아요.
        foreach (var c in _endpointRow) c.BringToFront();

        // 화면(본문) 크기가 바뀔 때(최대화 등) 안내 문구·카드·워터마크를 다시 배치해요.
        Resize += (_, _) => LayoutContents();
        Shown += (_, _) => LayoutContents();
        // Lays out once with the initial size; the Resize and Shown handlers repeat it once the
        // real size and chrome are known.
        LayoutContents();

        // Agent callbacks may come from a background thread, so each one only posts its UI update
        // through BeginInvokeSafe.
        _onAgentStatus = m => BeginInvokeSafe(() => SetStatus(m));
        _onAgentStarted = code => BeginInvokeSafe(() => ShowConnected(code));
        _onAgentEnded = () => BeginInvokeSafe(ShowIdle);
        RemoteSupportAgent.Status += _onAgentStatus;
        RemoteSupportAgent.Started += _onAgentStarted;
        RemoteSupportAgent.Ended += _onAgentEnded;
        // Syncs with agent state that existed before this form opened: an active share switches
        // straight to the connected view and skips the unattended message.
        Shown += (_, _) =>
        {
            UpdateAlwaysButton();
            if (RemoteSupportAgent.IsSharing) { ShowConnected(RemoteSupportAgent.CurrentCode); return; }
            if (RemoteSupportAgent.UnattendedOn) SetStatus("상시 접속 켜짐 — 상담원이 언제든 연결할 수 있습니다.");
        };

        if (!_inline)
        {
            // The returned band height becomes _bandH and pushes the pinned card below the band.
            _bandH = UiStyle.ApplyCardChrome(this, "🖥", "ralderex 원격지원", false, !pinToBody, false, false);
            var rrBand = UiStyle.FindCardBand(this);
            if (rrBand != null) UiStyle.MakeHeroBand(rrBand, "🖥", "본사가 이 PC 화면을 보며 함께 해결해 드립니다",
                UiStyle.HeroRemote.Item1, UiStyle.HeroRemote.Item2, null);
        }

        // 카테고리(KnowledgeForm) 화면에 박힌 경우(pinToBody) — 본문 가운데 정렬을 풀고
        // 회색 피부(BodyBack) 위 '둥근' 카드를 첫 화면 위쪽으로 올려요.
        if (pinToBody)
        {
            // Pinned layout moves the card to the top of the body, so the watermark is hidden and
            // a white art panel is layered above the other controls.
            HideWatermark();
            _art = new Panel { BackColor = Color.White };
            _art.Paint += (_, e) => ArtPainter?.Invoke(e.Graphics, _art.ClientSize);
            Controls.Add(_art);
            _art.BringToFront();
        }

        // The agent events are static and hold references to these handlers, so removing them
        // keeps the agent from calling into a disposed form.
        Disposed += (_, _) =>
        {
            RemoteSupportAgent.Status -= _onAgentStatus;
            RemoteSupportAgent.Started -= _onAgentStarted;
            RemoteSupportAgent.Ended -= _onAgentEnded;
        };
    }

    private void ShowConnected(string code)
    {
        // Formats a six-character code as "123 456"; any other length leaves the label as it was.
        if (code.Length == 6) _lblCode.Text = code.Insert(3, " ");
        _lblStatus.ForeColor = Color.FromArgb(210, 40, 40);
        _btnSendFile.Visible = true; // 원격 중일 때만 파일 보내기 보이기
        // Disabled while sharing so a second session cannot be requested; ShowIdle enables it
        // again.
        _btnStart.Enabled = false;
        _btnStart.Text = "🖥  원격지원 중";
        SetStatus("상담원이 화면을 보고 있습니다. 끝내려면 오른쪽 아래 알림의 [원격 종료]를 누르세요.");
    }

    /// <summary>
    /// Resets the code, colour and buttons but leaves the last status text in place.
    /// </summary>
    private void ShowIdle()
    {
        _lblCode.Text = "- - - - - -";
        _lblStatus.ForeColor = Color.FromArgb(110, 120, 135);
        _btnSendFile.Visible = false;
        _btnStart.Enabled = true;
        _btnStart.Text = "🖥  원격지원 요청";
    }

    private void UpdateAlwaysButton()
    {
        bool on = RemoteSupportAgent.UnattendedOn;
        _btnAlways.Text = on ? "🔓  상시 접속 끄기" : "🔒  상시 접속 대기";
        // Green when unattended mode is on, light grey when off.
        UiStyle.SetCardButtonColor(_btnAlways, on ? AlwaysOnBack : AlwaysOffBack);
    }

    private Task ToggleAsync()
    {
        // An active share is ended only from the tray notice, so this shows a hint and does
        // nothing else.
        if (RemoteSupportAgent.IsSharing)
        {
            UiStyle.ShowNotice(this, "🖥", "원격지원",
                "이미 원격지원이 진행 중입니다.\n\n끝내시려면 화면 오른쪽 아래 알림의 [원격 종료]를 누르세요.",
                UiStyle.Accent);
            return Task.CompletedTask;
        }

        // 본사 접속 주소 확인 — 비어 있으면 화면에 입력 칸을 보여 주고 끊지 않아요.
        var settings = new AppSettingsService().Load();
        // Settings are reloaded from disk here, so a host just saved through the endpoint row is
        // picked up without reopening the form.
        string host = settings.RemoteSupportHost?.Trim() ?? string.Empty;
        if (host.Length == 0)
        {
            UiStyle.ShowNotice(this, "⚠\uFE0F", "원격지원 설정 필요",
                $"본사 상담원 주소가 아직 설정되지 않았습니다.\n\n" +
                $"이 화면 아래쪽 [본사 접속 주소] 칸에 주소를 입력하고 [저장]을 누른 뒤\n" +
                $"다시 [원격지원 요청]을 눌러 주세요.\n\n" +
                $"주소를 모르시면 문의하세요. ({ContactInfo.Tel})",
                UiStyle.Warning);
            // Reveals the hidden entry row and focuses the host box, so the user can fill it in
            // and click the button again.
            ShowEndpointRow(true);
            _txtHost.Focus();
            return Task.CompletedTask;
        }

        // Returns the code at once for display; the Started event later switches the view through
        // ShowConnected.
        string code = RemoteSupportAgent.RequestSession(host, settings.RemoteSupportPort, _branchName);
        _lblCode.Text = code.Insert(3, " ");
        return Task.CompletedTask;
    }

    /// <summary>본문 폭이 바뀔 때 카드·안내 문구·워터마크를 가운데 정렬로 다시 배치해요.</summary>
    private void LayoutContents()
    {
        int cw = ClientSize.Width;
        int ch = ClientSize.Height;
        // A minimised or not-yet-sized window reports zero size; layout is skipped so negative
        // sizes are never computed.
        if (cw <= 0 || ch <= 0) return;

        // 인라인(홈) 또는 카테고리 화면(pinToBody) — 카드를 화면 가운데가 아니라 '회색 피부 위쪽'에 둬요.
        if (_inline || _pinned)
        {
            // Captured only once, on the first call that reaches this branch.
            if (_cardKidLefts.Length == 0)
            {
                _cardKidLefts = new (Control, int, int)[_card.Controls.Count];
                for (int c = 0; c < _card.Controls.Count; c++)
                    _cardKidLefts[c] = (_card.Controls[c], _card.Controls[c].Left, _card.Controls[c].Top);
            }

            // Inline fills the whole form with no padding; pinned leaves S(14) and starts below
            // the hero band. At 96 DPI with a 120px band, x0 is 134.
            int pad = _inline ? 0 : S(14);
            int x0 = _inline ? 0 : _bandH + pad;

            int regL = pad;
            int regR = cw - pad;
            if (_art != null)
            {
                // Example at 1280 wide, 96 DPI: artX 34, artW 470, gap 24, right limit 1248;
                // 1248-528=720 is at least 430, so the art shows and the card region runs from 528
                // to 1248.
                int artX = (int)(cw * 0.0273f);
                int artW = (int)(cw * 0.3672f);
                int artGap = S(24);
                int artH = Math.Max(1, ch - x0 - pad);
                bool artFits = (int)(cw * 0.975f) - (artX + artW + artGap) >= S(430);
                _art.Visible = artFits;
                if (artFits)
                {
                    _art.SetBounds(artX, x0, artW, artH);
                    using GraphicsPath artPath = UiStyle.RoundedRect(new Rectangle(0, 0, artW, artH), S(20));
                    // Clips the art panel to rounded corners; the region is rebuilt on each layout
                    // to match the new size.
                    _art.Region = new Region(artPath);
                    regL = artX + artW + artGap;
                    regR = (int)(cw * 0.975f);
                }
            }

            // Minimum sizes keep the original 592x392 content intact, so on a narrow window the
            // card can extend past the free space.
            int regW = Math.Max(S(560), regR - regL);
            int regH = Math.Max(S(392), ch - x0 - pad);

            // Centres the original 592-wide content horizontally: regW 720 gives kidX 64, and the
            // minimum regW S(560) gives -16.
            int kidX = (regW - S(592)) / 2;

            // Uses snapshot tops with current heights of visible children only, so hiding the file
            // button shortens the content block.
            int kidsBottom = 0;
            foreach (var (k, _, cty) in _cardKidLefts)
            {
                if (!k.Visible) continue;
                kidsBottom = Math.Max(kidsBottom, cty + k.Height);
            }
            if (kidsBottom <= 0) kidsBottom = S(392);
            // Centres vertically with S(16) spare, clamped at 0: with the send button hidden, the
            // hint label ends at 332, and regH 600 gives (600-332-16)/2 = 126.
            int kidY = Math.Max(0, (regH - kidsBottom - S(16)) / 2);

            _card.Size = new Size(regW, regH);
            // Positions come from the snapshot plus offsets, never from current locations.
            foreach (var (k, kx, ky) in _cardKidLefts) k.Location = new Point(kx + kidX, ky + kidY);
            _card.Location = new Point(regL, x0);
            // 카드가 본문 끝까지 차니, 본사 접속 주소 줄은 카드 안 내용 바로 아래에 둬요.
            PlaceEndpointRow(regL + kidX + S(20), x0 + kidY + kidsBottom + S(12));

            // Clipping the card region gives it rounded corners on the grey body; the painted
            // border alone would leave square white corners.
            using (GraphicsPath cardPath = UiStyle.RoundedRect(new Rectangle(0, 0, _card.Width, _card.Height), S(16)))
                _card.Region = new Region(cardPath);

            if (_inline)
            {
                using GraphicsPath formPath = UiStyle.RoundedRect(new Rectangle(0, 0, cw, ch), S(16));
                // Inline forms are embedded, so the whole form is clipped to a rounded shape as
                // well.
                Region = new Region(formPath);
            }
            return;
        }

        // Non-pinned mode centres the fixed-size card but keeps at least S(12) from the left edge.
        _card.Left = Math.Max(S(12), (cw - _card.Width) / 2);

        if (_watermark != null)
        {
            _watermark.Left = Math.Max(0, (cw - _watermark.Width) / 2);
            // The watermark aims for the bottom of the window but never rises above S(12) below
            // the card.
            _watermark.Top = Math.Max(_card.Bottom + S(12), ch - _watermark.Height - S(16));
        }

        PlaceEndpointRow(_card.Left, _card.Bottom + S(14));
    }

    private void PlaceEndpointRow(int left, int ey)
    {
        // Offsets inside the row at 96 DPI: the host box spans 104 to 334, the port box 340 to
        // 400, and the save button starts at 406, raised 2px to line up with the boxes.
        if (_endpointRow.Length == 4)
        {
            _endpointRow[0].Location = new Point(left + S(4), ey + S(4));
            _endpointRow[1].Location = new Point(left + S(104), ey);
            _endpointRow[2].Location = new Point(left + S(340), ey);
            _endpointRow[3].Location = new Point(left + S(406), ey - S(2));
        }
    }

    /// <summary>카테고리 화면에 박히면(카드를 위로 올리면) 워터마크는 카드와 겹치니 숨겨요.</summary>
    public void HideWatermark()
    {
        if (_watermark != null) _watermark.Visible = false;
    }

    /// <summary>
    /// Reads an embedded resource; a missing resource or a failure while loading yields null rather
    /// than an exception.
    /// </summary>
    private static Image? LoadWatermark()
    {
        try
        {
            using Stream? s = typeof(RemoteRequestForm).Assembly
                .GetManifestResourceStream("Dalvavel.UI.Resources.dalvavel_watermark.png");
            return UiImage.Load(s);
        }
        catch { return null; }
    }

    private async Task ToggleAlwaysOnAsync()
    {
        // Checking and setting the flag both run on the UI thread, which is what makes this guard
        // effective.
        if (_alwaysBusy) return;
        _alwaysBusy = true;
        try
        {
            if (!RemoteSupportAgent.UnattendedOn)
            {
                // The early returns skip UpdateAlwaysButton, but the finally block still clears
                // the busy flag.
                if (_branchId.Length == 0)
                {
                    UiStyle.ShowNotice(this, "⚠\uFE0F", "상시 접속", "로그인 후에 사용할 수 있습니다.",
                        UiStyle.Warning);
                    return;
                }
                // A false result means registration failed; the button keeps its off look.
                bool ok = await RemoteSupportAgent.EnableUnattendedAsync(_branchId, _branchName);
                if (!ok)
                {
                    UiStyle.ShowNotice(this, "❗", "상시 접속",
                        "등록에 실패했습니다. 인터넷 연결을 확인하세요.", Color.FromArgb(216, 67, 21));
                    return;
                }
                SetStatus("상시 접속 켜짐 — 로그아웃하거나 재부팅해도 유지됩니다.");
                UiStyle.ShowNotice(this, "🖥", "상시 접속 켜짐",
                    "이제 상담원이 번호 없이 연결할 수 있습니다.\n\n" +
                    "로그아웃하거나 컴퓨터를 다시 시작해도 계속 유지됩니다.\n" +
                    "그만두시려면 [상시 접속 끄기]를 다시 누르세요.",
                    UiStyle.Accent);
            }
            else
            {
                await RemoteSupportAgent.DisableUnattendedAsync();
                SetStatus("상시 접속이 꺼졌습니다.");
            }
            UpdateAlwaysButton();
        }
        catch (Exception) { }
        finally { _alwaysBusy = false; }
    }

    private void ShowEndpointRow(bool visible)
    {
        // Skips null entries, though the array built in the constructor holds four controls.
        foreach (var c in _endpointRow) if (c != null) c.Visible = visible;
    }

    /// <summary>
    /// Loads the settings, changes only host and port, and saves them, so other settings keep their
    /// values.
    /// </summary>
    private void SaveEndpoint()
    {
        // 읽기 적용하는 키만 바꾼다(다른 설정 무손실)
        var svc = new AppSettingsService();
        var s = svc.Load();
        s.RemoteSupportHost = _txtHost.Text.Trim();
        // The port is updated only for an integer from 1 to 65535; other input keeps the previous
        // port, while the host is stored even if it is empty.
        if (int.TryParse(_txtPort.Text.Trim(), out int p) && p > 0 && p <= 65535) s.RemoteSupportPort = p;
        bool ok = svc.Save(s);
        UiStyle.ShowNotice(this, ok ? "✅" : "❗", ok ? "저장 완료" : "저장 실패",
            ok ? "본사 접속 주소를 저장했습니다." : "설정을 저장하지 못했습니다.",
            ok ? UiStyle.Success : Color.FromArgb(216, 67, 21));
    }

    /// <summary>
    /// Touches a control, so it must run on the UI thread; agent callbacks reach it through
    /// BeginInvokeSafe.
    /// </summary>
    private void SetStatus(string text)
    {
        _lblStatus.Text = text;
    }

    /// <summary>에이전트 상태 알림은 다른(백그라운드) 스레드에서 올라올 수 있어요 — 화면이 사라진 뒤엔 보내지 않음.</summary>
    private void BeginInvokeSafe(Action action)
    {
        // BeginInvoke needs a live window handle, so posts are dropped after disposal or before
        // the handle exists; an exception thrown while the window closes is swallowed.
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); }
        catch { /* 창이 곧 닫히는 중 */ }
    }
}
