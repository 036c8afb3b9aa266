using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 전체공지 새로 쓰기 — 제목, 글 또는 그림(+눌렀을 때 열 링크), 받을 지점, 기간, 얼마나 자주 띄울지.
/// [내보내기]를 눌러야 Result 가 차고, 그냥 닫으면 null.
/// 대리점 계정(scopeAd)은 받을 곳이 자기 대리점으로 고정된다.
/// </summary>
public sealed class BroadcastEditDialog : Form
{
    int Dpi => UiStyle.DpiOr96(this);

    private static readonly Color Accent = Color.FromArgb(0, 112, 192);
    private static readonly Color Navy = Color.FromArgb(26, 43, 76);
    private static readonly Color Sub = Color.FromArgb(110, 120, 135);
    private static readonly Color Danger = Color.FromArgb(214, 60, 50);

    /// <summary>(제목, 본문, 그림, 그림 이름, 링크, 받을 대리점, 시작, 끝, 하루 한 번, 한 번만).</summary>
    public (string Title, string? Body, byte[]? Image, string? ImageName, string? Link, string TargetAd,
        DateTime StartAt, DateTime EndAt, bool OncePerDay, bool OnceOnly)? Result { get; private set; }

    private readonly TextBox _title = new();
    private readonly TextBox _body = new();
    private readonly TextBox _link = new();
    private readonly Label _imgName = new();
    private readonly ComboBox _target = new();
    private readonly DateTimePicker _start = new();
    private readonly DateTimePicker _end = new();
    private readonly ComboBox _often = new();
    private readonly Label _err = new();
    private byte[]? _image;
    private string? _imageFile;

    private int S(int v) => (int)(v * Dpi / 96f);

    public BroadcastEditDialog(string scopeAd)
    {
        string scope = (scopeAd ?? "").Trim();
        Text = "전체공지 쓰기";
        UiStyle.ApplyEditDialog(this, "📣  전체공지 쓰기" + (scope.Length > 0 ? $"  ({scope} 대리점)" : ""), new Size(S(620), S(600)), S);

        int lx = S(24), fx = S(120), fw = ClientSize.Width - fx - S(24), y = S(70), rowH = S(40);
        void Lab(string t, int yy) => Controls.Add(new Label
        {
            Text = t, Location = new Point(lx, yy + S(4)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Navy,
        });

        Lab("제목", y);
        _title.SetBounds(fx, y, fw, S(28)); _title.MaxLength = 100;
        Controls.Add(_title);
        y += rowH;

        Lab("본문", y);
        _body.Multiline = true; _body.AcceptsReturn = true; _body.ScrollBars = ScrollBars.Vertical;
        _body.SetBounds(fx, y, fw, S(150));
        Controls.Add(_body);
        y += S(160);

        Lab("그림", y);
        var pick = new Button { Text = "그림 고르기…", Location = new Point(fx, y), Size = new Size(S(120), S(30)), FlatStyle = FlatStyle.Flat };
        var drop = new Button { Text = "빼기", Location = new Point(fx + S(126), y), Size = new Size(S(60), S(30)), FlatStyle = FlatStyle.Flat, Enabled = false };
        _imgName.SetBounds(fx + S(194), y + S(6), fw - S(194), S(20));
        _imgName.AutoEllipsis = true; _imgName.ForeColor = Sub; _imgName.Text = "없음 — 글만 띄웁니다";
        pick.Click += (_, _) =>
        {
            using var ofd = new OpenFileDialog { Filter = "그림 (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp" };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var bytes = File.ReadAllBytes(ofd.FileName);
                using (var ms = new MemoryStream(bytes)) using (Image.FromStream(ms)) { }   // 그림인지 확인
                _image = bytes;
                _imageFile = Path.GetFileName(ofd.FileName);
                _imgName.Text = $"{_imageFile}  ({bytes.Length / 1024:N0}KB)";
                drop.Enabled = true;
            }
            catch (Exception ex) { _err.Text = "그림을 읽지 못했습니다: " + ex.Message; }
        };
        drop.Click += (_, _) => { _image = null; _imageFile = null; _imgName.Text = "없음 — 글만 띄웁니다"; drop.Enabled = false; };
        Controls.AddRange(new Control[] { pick, drop, _imgName });
        y += rowH;

        Lab("링크", y);
        _link.SetBounds(fx, y, fw, S(28)); _link.MaxLength = 500;
        Controls.Add(_link);
        Controls.Add(new Label { Text = "누르면 열 주소 (없으면 비워 두세요)", Location = new Point(fx, y + S(30)), AutoSize = true, Font = new Font("맑은 고딕", 8.5f), ForeColor = Sub });
        y += rowH + S(18);

        Lab("받는 곳", y);
        _target.DropDownStyle = ComboBoxStyle.DropDownList;
        _target.SetBounds(fx, y, S(220), S(28));
        if (scope.Length > 0)
        {
            _target.Items.Add(BroadcastNoticeService.TargetTitle(scope));
            _target.Enabled = false;
        }
        else foreach (var t in BroadcastNoticeService.Targets) _target.Items.Add(t.Title);
        _target.SelectedIndex = 0;
        Controls.Add(_target);
        y += rowH;

        Lab("기간", y);
        _start.Format = _end.Format = DateTimePickerFormat.Custom;
        _start.CustomFormat = _end.CustomFormat = "yyyy-MM-dd HH:mm";
        _start.Value = DateTime.Now;
        _end.Value = DateTime.Today.AddDays(7).AddHours(23).AddMinutes(59);
        _start.SetBounds(fx, y, S(170), S(28));
        Controls.Add(new Label { Text = "~", Location = new Point(fx + S(176), y + S(4)), AutoSize = true });
        _end.SetBounds(fx + S(196), y, S(170), S(28));
        Controls.Add(_start); Controls.Add(_end);
        y += rowH;

        Lab("띄우기", y);
        _often.DropDownStyle = ComboBoxStyle.DropDownList;
        _often.Items.AddRange(new object[] { "켤 때마다", "하루 한 번", "한 번만" });
        _often.SelectedIndex = 1;
        _often.SetBounds(fx, y, S(160), S(28));
        Controls.Add(_often);
        y += rowH;

        _err.SetBounds(lx, y, ClientSize.Width - lx * 2, S(20));
        _err.ForeColor = Danger;
        Controls.Add(_err);

        int by = ClientSize.Height - S(58);
        var ok = UiStyle.MakeFlatButton("내보내기", new Point(ClientSize.Width - S(24) - S(260), by), new Size(S(126), S(40)), Accent, Color.White);
        ok.Click += (_, _) =>
        {
            string title = _title.Text.Trim();
            if (title.Length == 0) { _err.Text = "제목을 넣어 주세요."; return; }
            if (_image == null && _body.Text.Trim().Length == 0) { _err.Text = "본문을 쓰거나 그림을 골라 주세요."; return; }
            if (_end.Value <= _start.Value) { _err.Text = "끝나는 때가 시작보다 뒤여야 합니다."; return; }
            string target = scope.Length > 0 ? scope : BroadcastNoticeService.Targets[Math.Max(0, _target.SelectedIndex)].Code;
            string? link = _link.Text.Trim().Length > 0 ? _link.Text.Trim() : null;
            Result = (title, _body.Text, _image, _imageFile, link, target, _start.Value, _end.Value,
                _often.SelectedIndex == 1, _often.SelectedIndex == 2);
            DialogResult = DialogResult.OK;
            Close();
        };
        var cancel = UiStyle.MakeFlatButton("취  소", new Point(ClientSize.Width - S(24) - S(126), by), new Size(S(126), S(40)), Color.FromArgb(236, 239, 245), Navy);
        cancel.Click += (_, _) => { Result = null; Close(); };
        Controls.Add(ok); Controls.Add(cancel);
        CancelButton = cancel;
    }
}
