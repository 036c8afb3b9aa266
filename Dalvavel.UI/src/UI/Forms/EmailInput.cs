namespace Dalvavel.UI.Forms;

/// <summary>
/// 이메일 주소를 **아이디 / @ 도메인** 두 칸으로 받는 입력칸.
/// 도메인은 자주 쓰는 목록에서 고르거나 직접 입력할 수 있고,
/// 완성된 주소는 <see cref="ValueBox"/>에 담깁니다.
/// </summary>
public sealed class EmailInput : Panel
{
    const int AtGap = 26;
    public int PreferredHeight => S(30);
    /// <summary>
    /// Converts 96-DPI design pixels to device pixels, truncating. At 120 DPI, S(30) = 37.
    /// </summary>
    int S(int v) => (int)(v * this.CurrentDpi / 96f);   // 원고를 장치 px로
    const int LocalPercent = 52;                          // 아이디 폭 비율

    readonly TextBox _local;
    readonly ComboBox _domain;
    readonly Label _at;
    /// <summary>
    /// The hosts are assigned in the constructor. OnResize checks them for null in case layout runs
    /// earlier.
    /// </summary>
    Panel _localHost = null!, _domainHost = null!;

    /// <summary>완성된 이메일 주소 (아이디와 도메인이 둘 다 찬 경우만, 아니면 빈 문자열). 어느 칸이든 바뀌면 갱신됨.</summary>
    public TextBox ValueBox { get; } = new() { Visible = false };

    public string Address
    {
        get => ValueBox.Text;
        set
        {
            string v = (value ?? "").Trim();
            int at = v.IndexOf('@');
            // Splits at the first '@', so any later '@' stays in the domain. A value with no '@',
            // or one that starts with '@', goes entirely into the ID field.
            if (at > 0) { _local.Text = v[..at]; _domain.Text = v[(at + 1)..]; }
            else { _local.Text = v; _domain.Text = ""; }
            // Keeps ValueBox current even when neither text actually changed.
            Sync();
        }
    }

    public EmailInput(Font? font = null, Color? fill = null)
    {
        var f = font ?? new Font("맑은 고딕", 9f);
        BackColor = Color.Transparent;

        _local = new TextBox { Font = f, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "아이디" };
        _at = new Label
        {
            Text = "@", AutoSize = true, BackColor = Color.Transparent,
            Font = f, ForeColor = Color.FromArgb(120, 132, 150), Parent = this,
        };
        _domain = new ComboBox
        {
            Font = f, DropDownStyle = ComboBoxStyle.DropDown,
        };
        _domain.Items.AddRange(CommonDomains);
        // 비어 있을 때 보이는 안내 문구
        // (Windows 밖 WinForms 에는 user32 SendMessage 가 없어 안내 문구 없이 둔다)
        _domain.HandleCreated += (_, _) =>
        {
            try { EmailInput.SendMessage(_domain.Handle, CB_SETCUEBANNER, IntPtr.Zero, "선택·입력"); }
            catch (EntryPointNotFoundException) { }
        };
        // 두 칸 모두 둥근 칸으로 감쌈
        _localHost = UiStyle.RoundField(_local, Point.Empty, new Size(10, 10), null, fill ?? UiStyle.FieldFill, 9);
        _domainHost = UiStyle.RoundField(_domain, Point.Empty, new Size(10, 10), null, fill ?? UiStyle.FieldFill, 9);
        Controls.Add(_localHost);
        Controls.Add(_domainHost);

        _local.TextChanged += (_, _) => Sync();
        _domain.TextChanged += (_, _) => Sync();
        Controls.Add(ValueBox);
    }

    public static readonly string[] CommonDomains =
        { "naver.com", "gmail.com", "daum.net", "hanmail.net", "nate.com", "kakao.com", "outlook.com" };

    const int CB_SETCUEBANNER = 0x1703;
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    /// <summary>행 위치에 맞춰 놓고 높이는 <see cref="PreferredHeight"/>로 맞춤.</summary>
    public void PlaceRow(int x, int y, int w) => SetBounds(x, y - S(2), w, PreferredHeight);

    void Sync()
    {
        string l = _local.Text.Trim();
        string d = _domain.Text.Trim().TrimStart('@');   // 도메인 칸 앞에 붙은 @ 제거
        // The value is empty unless both parts are non-blank after trimming. No other format check
        // is made.
        ValueBox.Text = l.Length > 0 && d.Length > 0 ? $"{l}@{d}" : "";
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_localHost is null || _domainHost is null) return;
        int w = ClientSize.Width, h = ClientSize.Height;
        // Layout is skipped while the panel is narrower than 120 design units.
        if (w < S(120) || h <= 0) return;
        int atGap = S(AtGap);
        // The ID field gets 52% of what is left after the '@' gap. At 96 DPI with w=424, it gets
        // 206 and the domain gets 192, with a floor of 70.
        int localW = (w - atGap) * LocalPercent / 100;
        Fit(_localHost, _local, 0, 0, localW, h);
        _at.Location = new(localW + (atGap - _at.Width) / 2, (h - _at.Height) / 2);
        Fit(_domainHost, _domain, localW + atGap, 0, Math.Max(S(70), w - localW - atGap), h);
    }

    /// <summary>둥근 칸(host)과 속 컨트롤(inner) 배치.</summary>
    static void Fit(Panel host, Control inner, int x, int y, int w, int h)
    {
        host.SetBounds(x, y, w, h);
        int padX = Math.Max(6, inner.Font.Height / 2);   // 글꼴 크기에 비례한 여백
        inner.Location = new(padX, Math.Max(2, (h - inner.Height) / 2));
        inner.Width = Math.Max(20, w - padX * 2);
        foreach (Control c in host.Controls)   // 화살표 버튼은 속 컨트롤 오른쪽 끝에 맞춤
            if (c is Panel arrow) arrow.Location = new(inner.Right - arrow.Width, inner.Top + 1);
        host.Invalidate();                     // 테두리 다시 그림
    }

    public void Clear()
    {
        _local.Clear();
        // Setting the texts already runs Sync. ValueBox is cleared here explicitly as well.
        _domain.Text = "";
        ValueBox.Text = "";
    }
}
