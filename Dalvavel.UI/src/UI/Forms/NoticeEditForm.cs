namespace Dalvavel.UI.Forms;

/// <summary>
/// 게시판 글 쓰기·고치기 창 — 제목, 본문, 중요(맨 위 고정). [저장]을 눌러야 OK 로 닫힌다.
/// </summary>
public sealed class NoticeEditForm : Form
{
    int Dpi => UiStyle.DpiOr96(this);

    private static readonly Color Accent = Color.FromArgb(0, 112, 192);
    private static readonly Color TitleInk = Color.FromArgb(24, 34, 52);
    private static readonly Color MetaGray = Color.FromArgb(128, 138, 154);
    private static readonly Color PinRed = Color.FromArgb(214, 52, 52);

    private readonly TextBox _title = new();
    private readonly TextBox _content = new();
    private readonly CheckBox _pin = new();
    private readonly Label _err = new();

    public string NoticeTitle => _title.Text.Trim();
    public string? NoticeContent => _content.Text;
    public bool Pinned => _pin.Checked;

    private int S(int v) => (int)(v * Dpi / 96f);

    /// <summary>inx 가 null 이면 새 글, 아니면 그 글을 고친다.</summary>
    public NoticeEditForm(int? inx, string? title, string? content, bool pinned)
    {
        Text = inx is null ? "새 글 쓰기" : "글 고치기";
        UiStyle.ApplyEditDialog(this, inx is null ? "📝  새 글 쓰기" : $"✏  글 고치기  #{inx}", new Size(S(640), S(560)), S);

        int x = S(24), w = ClientSize.Width - S(48), y = S(70);
        Controls.Add(new Label { Text = "제목", Location = new Point(x, y), AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = TitleInk });
        y += S(24);
        _title.SetBounds(x, y, w, S(28));
        _title.Font = new Font("맑은 고딕", 11f);
        _title.MaxLength = 200;
        _title.Text = title ?? "";
        Controls.Add(_title);
        y += S(42);

        Controls.Add(new Label { Text = "본문", Location = new Point(x, y), AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = TitleInk });
        y += S(24);
        _content.Multiline = true;
        _content.AcceptsReturn = true;
        _content.ScrollBars = ScrollBars.Vertical;
        _content.Font = new Font("맑은 고딕", 10f);
        _content.SetBounds(x, y, w, S(300));
        _content.Text = (content ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        Controls.Add(_content);
        y += S(310);

        _pin.Text = "📌 중요 — 목록 맨 위에 고정";
        _pin.Checked = pinned;
        _pin.AutoSize = true;
        _pin.ForeColor = PinRed;
        _pin.Location = new Point(x, y);
        Controls.Add(_pin);

        _err.AutoSize = true;
        _err.ForeColor = PinRed;
        _err.Location = new Point(x + S(260), y + S(2));
        Controls.Add(_err);

        int by = ClientSize.Height - S(58);
        var save = UiStyle.MakeFlatButton("저  장", new Point(ClientSize.Width - S(24) - S(260), by), new Size(S(126), S(40)), Accent, Color.White);
        save.Click += (_, _) =>
        {
            if (NoticeTitle.Length == 0) { _err.Text = "제목을 넣어 주세요."; _title.Focus(); return; }
            DialogResult = DialogResult.OK;
            Close();
        };
        var cancel = UiStyle.MakeFlatButton("취  소", new Point(ClientSize.Width - S(24) - S(126), by), new Size(S(126), S(40)), Color.FromArgb(236, 239, 245), MetaGray);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(save);
        Controls.Add(cancel);
        CancelButton = cancel;
    }
}
