namespace Dalvavel.UI.Forms;

/// <summary>
/// 주소 입력 두 줄 — 윗줄 [우편번호][주소 검색][도로명 주소], 아랫줄 [상세 주소].
/// [주소 검색]은 우편번호 찾기 창(PostcodeDialog)을 띄우고, 검색이 안 되면 윗줄에 직접 써도 된다.
/// Address 는 두 줄을 이은 주소 전체다.
/// </summary>
public sealed class AddressInput : Panel
{
    int Dpi => UiStyle.DpiOr96(this);

    readonly TextBox _zip = new() { ReadOnly = true, TabStop = false, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };
    readonly Button _find = new() { Text = "🔍 주소 검색", FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
    readonly TextBox _road = new() { BorderStyle = BorderStyle.FixedSingle, MaxLength = 200 };
    readonly Label _detailLab = new() { Text = "상세", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    readonly TextBox _detail = new() { BorderStyle = BorderStyle.FixedSingle, MaxLength = 100 };

    int S(int v) => (int)(v * Dpi / 96f);

    /// <summary>두 줄 높이.</summary>
    public int PreferredHeight => S(74);

    /// <summary>주소 전체(도로명 + 상세). 넣으면 윗줄에 그대로 들어가고 상세·우편번호는 비운다.</summary>
    public string Address
    {
        get => (_road.Text.Trim() + " " + _detail.Text.Trim()).Trim();
        set { _road.Text = (value ?? "").Trim(); _detail.Text = ""; _zip.Text = ""; }
    }

    /// <summary>아랫줄(상세 주소)만.</summary>
    public string DetailAddress => _detail.Text;

    /// <summary>검색으로 고른 우편번호(직접 썼으면 빈 값).</summary>
    public string Postcode => _zip.Text;

    /// <summary>주소 목록이 펼쳐질 때 칸 아래로 더 쓸 수 있는 높이(화면이 정해 준다). 우편번호 찾기는 따로 뜨는 창이라 넘겨 두기만 한다.</summary>
    public int DropdownExtraHeight { get; set; }

    public AddressInput(Font? font = null)
    {
        var f = font ?? new Font("맑은 고딕", 9f);
        BackColor = Color.Transparent;
        _zip.Font = _road.Font = _detail.Font = f;
        _detailLab.Font = f;
        _detailLab.ForeColor = Color.FromArgb(120, 132, 150);
        _find.Font = new Font(f.FontFamily, Math.Max(8f, f.Size - 0.5f), FontStyle.Bold);
        _find.BackColor = Color.FromArgb(238, 243, 250);
        _find.ForeColor = Color.FromArgb(0, 112, 192);
        _find.FlatAppearance.BorderColor = Color.FromArgb(205, 214, 228);
        _find.Click += async (_, _) => await FindAsync();
        Controls.AddRange(new Control[] { _zip, _find, _road, _detailLab, _detail });
        _road.TextChanged += (_, _) => { if (_road.Focused) _zip.Text = ""; };   // 손으로 고치면 우편번호는 맞지 않을 수 있다
    }

    /// <summary>행 위치에 맞춰 놓고 높이는 <see cref="PreferredHeight"/>로.</summary>
    public void PlaceRow(int x, int y, int w) => SetBounds(x, y - S(2), w, PreferredHeight);

    public void Clear()
    {
        _zip.Clear();
        _road.Clear();
        _detail.Clear();
    }

    async Task FindAsync()
    {
        PostcodeDialog.Result? r;
        try { r = await PostcodeDialog.PickAsync(FindForm() ?? (IWin32Window)this); }
        catch { r = null; }
        if (r is null || IsDisposed) { _road.Focus(); return; }
        _zip.Text = r.Postcode;
        _road.Text = r.Address;
        _detail.Focus();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        int w = ClientSize.Width;
        if (w < S(120)) return;
        int rowH = S(30), step = S(44), gap = S(6);
        int zipW = S(70), findW = S(104);
        _zip.SetBounds(0, (rowH - _zip.Height) / 2, zipW, _zip.Height);
        _find.SetBounds(zipW + gap, (rowH - S(28)) / 2, findW, S(28));
        int rx = zipW + gap + findW + gap;
        _road.SetBounds(rx, (rowH - _road.Height) / 2, Math.Max(S(40), w - rx), _road.Height);
        _detailLab.SetBounds(0, step, zipW, rowH);
        _detail.SetBounds(zipW + gap, step + (rowH - _detail.Height) / 2, Math.Max(S(40), w - zipW - gap), _detail.Height);
    }
}
