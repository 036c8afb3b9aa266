/*
 * Lets a head-office operator open a remote viewer on a store PC in one of two ways: by typing the
 * code the store reads out, or by picking a branch with standing access from a list. The
 * constructor lays out both paths with DPI-scaled coordinates. Once the window is shown, it loads
 * the branch list into _all through LoadAsync. Fill rebuilds the list box from _all whenever the
 * filter text changes. ConnectSelected and ConnectByCode both end in Open, which brings forward a
 * viewer already showing the same access code rather than opening a second one, and all feedback
 * goes to the status label at the bottom.
 */
using System.Drawing;
using Dalvavel.Core.Services;
using Dalvavel.UI.RemoteSupport;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 원격지원 — 본사 쪽에서 매장 PC 로 접속하는 창.
/// 매장이 건 전화에 답하는 게 아니라, 이쪽에서 골라 접속하는 길이다.
/// 두 가지로만 들어간다: 매장이 부르는 <b>접속코드</b>, 아니면 상시 접속을 켜 둔
/// <b>상시 접속 지점</b> 목록에서 고르기.
/// </summary>
public sealed class RemoteConnectWindow : Form
{
    /// <summary>
    /// _grant is handed unchanged to every viewer this window opens, and _scopeAd is the value
    /// derived from it that is passed to ListAsync.
    /// </summary>
    private readonly string _grant;
    private readonly string _scopeAd;
    private readonly RemoteAccessService _access = new(null);
    private readonly TextBox _txtCode = new();
    private readonly ListBox _list = new();
    private readonly TextBox _txtFilter = new();
    private readonly Label _status = new();
    /// <summary>
    /// _all holds the last loaded list unfiltered, so Fill only narrows what is displayed and
    /// clearing the filter shows every branch again without a reload.
    /// </summary>
    private List<UnattendedBranch> _all = new();

    /// <summary>
    /// Scales a layout value designed at 96 DPI to the window's current DPI, truncating: at 144
    /// DPI, S(460) gives 690, and at 120 DPI, S(5) gives 6 (6.25 cut down).
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public RemoteConnectWindow(string grant = "")
    {
        _grant = grant ?? "";
        _scopeAd = Dalvavel.Admin.AgencyAdminForm.AgencyOf(grant);
        Text = "원격지원 연결";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(244, 247, 251);
        ShowInTaskbar = true;
        KeyPreview = true;
        // KeyPreview lets the form see keys before the focused control, so Escape closes the
        // window from any field.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // 테두리 없는 창이라 캡션이 없다 — 카드식으로 드래그 핸들·닫기를 준다.
        int chromeH = UiStyle.ApplyCardChrome(this, "🖥", "원격지원 연결",
            true, true, false, true);
        // Every later position is computed from this client size, so changing it also moves the
        // bottom button and the status label.
        ClientSize = new Size(S(460), S(560));
        MinimumSize = new Size(S(420), S(420));

        int pad = S(16);
        int w = ClientSize.Width - pad * 2;
        // Layout runs top-down with y as a cursor that starts below the chrome height, and each
        // section adds its own height to it.
        int y = chromeH + S(14);

        // ── ① 접속코드 — 매장이 불러 준 것
        Controls.Add(new Label
        {
            Text = "매장이 부르는 접속코드",
            Location = new Point(pad, y), AutoSize = true,
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy,
        });
        y += S(26);

        _txtCode.Font = new Font("맑은 고딕", 14f, FontStyle.Bold);
        _txtCode.CharacterCasing = CharacterCasing.Upper;
        _txtCode.ImeMode = ImeMode.Disable;
        // Input is forced to upper case with the IME turned off, but ConnectByCode still validates
        // the characters itself.
        _txtCode.MaxLength = 6;
        _txtCode.TextAlign = HorizontalAlignment.Center;
        _txtCode.PlaceholderText = "접속코드 6자리";
        // The code field leaves 120 scaled pixels on the right: 110 for the connect button and a
        // 10-pixel gap.
        var fCode = UiStyle.RoundField(_txtCode, new Point(pad, y), new Size(w - S(120), S(44)));
        Controls.Add(fCode);
        _txtCode.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            ConnectByCode();
        };
        var btnCode = UiStyle.MakeCardButton("연결", new Point(pad + w - S(110), y), new Size(S(110), S(44)),
            UiStyle.Accent);
        btnCode.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        btnCode.Click += (_, _) => ConnectByCode();
        Controls.Add(btnCode);
        y += S(60);

        // ── ② 상시 접속 지점
        Controls.Add(new Label
        {
            Text = "상시 접속 지점",
            Location = new Point(pad, y), AutoSize = true,
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy,
        });
        // The refresh button sits 4 pixels above the section title to line up with it, and it
        // reloads from the service rather than just refiltering.
        var btnRefresh = UiStyle.MakeSoftButton("↻", new Point(pad + w - S(40), y - S(4)), new Size(S(40), S(26)));
        btnRefresh.Click += async (_, _) => await LoadAsync();
        Controls.Add(btnRefresh);
        y += S(26);

        _txtFilter.Font = new Font("맑은 고딕", 10f);
        _txtFilter.PlaceholderText = "지점명 / 아이디 검색";
        var fFilter = UiStyle.RoundField(_txtFilter, new Point(pad, y), new Size(w, S(34)));
        Controls.Add(fFilter);
        // Filtering is local to _all and runs on every keystroke.
        _txtFilter.TextChanged += (_, _) => Fill();
        y += S(44);

        _list.Font = new Font("맑은 고딕", 10f);
        _list.IntegralHeight = false;
        _list.BorderStyle = BorderStyle.None;
        // The list height leaves 112 scaled pixels at the bottom, so the list ends above the
        // connect button (at height minus 96) and the status label (at height minus 42).
        _list.SetBounds(pad + S(4), y + S(4), w - S(8), ClientSize.Height - y - S(112));
        _list.DoubleClick += (_, _) => ConnectSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            ConnectSelected();
        };
        // RoundCard puts the list inside a parent panel, and the Resize handler depends on this by
        // resizing _list.Parent.
        Controls.Add(UiStyle.RoundCard(_list, 10, 4));

        var btnGo = UiStyle.MakeCardButton("선택한 지점 연결", new Point(pad, ClientSize.Height - S(96)),
            new Size(w, S(46)), UiStyle.Accent);
        btnGo.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        btnGo.Click += (_, _) => ConnectSelected();
        Controls.Add(btnGo);

        _status.SetBounds(pad, ClientSize.Height - S(42), w, S(34));
        _status.Font = new Font("맑은 고딕", 9f);
        _status.ForeColor = Color.FromArgb(120, 130, 145);
        Controls.Add(_status);

        // Controls are placed absolutely, not anchored, so this handler recomputes every width
        // from the new client width with the constructor's offsets; a zero width, as when
        // minimised, is skipped.
        Resize += (_, _) =>
        {
            if (ClientSize.Width <= 0) return;
            int nw = ClientSize.Width - pad * 2;
            fCode.Width = nw - S(120);
            btnCode.Left = pad + nw - S(110);
            btnRefresh.Left = pad + nw - S(40);
            if (fFilter.Parent is Panel fp) fp.Width = nw;
            if (_list.Parent is Panel lp)
            {
                lp.Width = nw;
                // The list card never shrinks below 80 scaled pixels, and the list inside it never
                // below 60, even when the window is shorter than the layout needs.
                lp.Height = Math.Max(S(80), ClientSize.Height - lp.Top - S(112));
            }
            _list.Width = Math.Max(S(60), nw - S(8));
            _list.Height = Math.Max(S(60), (_list.Parent?.Height ?? S(100)) - S(8));
            btnGo.SetBounds(pad, ClientSize.Height - S(96), nw, S(46));
            _status.SetBounds(pad, ClientSize.Height - S(42), nw, S(34));
        };

        // The window opens near the top-left of the working area of the screen under the mouse,
        // offset 40 by 60 scaled pixels.
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(wa.Left + S(40), wa.Top + S(60));

        // Loading waits for Shown so the window is already visible during the network call, and
        // focus goes to the code field first so typing can start at once.
        Shown += async (_, _) =>
        {
            _txtCode.Focus();
            await LoadAsync();
        };
    }

    /// <summary>
    /// Any failure in ListAsync is reported in the status label, and the previous _all and list
    /// contents stay in place.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _status.Text = "지점 목록을 불러오는 중...";
            _all = await _access.ListAsync(_scopeAd);
            Fill();
            // With 5 branches of which 2 are online, the label reads 5곳 등록 · 지금 대기 중 2곳.
            int online = _all.Count(b => b.Online);
            _status.Text = _all.Count == 0
                ? "상시 접속을 켠 지점이 없습니다. 매장이 부르는 접속코드로 연결하세요."
                : $"{_all.Count}곳 등록 · 지금 대기 중 {online}곳" +
                  $"   (● 대기 중 / ○ 꺼져 있음)";
        }
        catch (Exception ex)
        {
            _status.Text = "목록을 불러오지 못했습니다: " + ex.Message;
        }
    }

    private void Fill()
    {
        // The trimmed filter is matched as a case-insensitive substring of either the branch name
        // or the branch id, and an empty filter shows all branches.
        string f = _txtFilter.Text.Trim();
        _list.BeginUpdate();
        // Clearing the items also drops the current selection, so a branch chosen before the
        // filter changed must be chosen again.
        _list.Items.Clear();
        foreach (var b in _all)
        {
            if (f.Length > 0 &&
                b.BranchName.IndexOf(f, StringComparison.OrdinalIgnoreCase) < 0 &&
                b.BranchId.IndexOf(f, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Each row wraps its branch, so the list box shows Item.ToString while the selected
            // entry still gives back the branch object.
            _list.Items.Add(new Item { Branch = b });
        }
        _list.EndUpdate();
    }

    private void ConnectSelected()
    {
        // Reached by double-click, by Enter in the list and by the connect button; without a
        // selection it only asks the user to pick a branch.
        if (_list.SelectedItem is not Item it)
        {
            _status.Text = "먼저 목록에서 지점을 고르세요.";
            return;
        }
        Open(it.Branch);
    }

    private void ConnectByCode()
    {
        // A length under 4 counts as no code, and the text box caps input at 6, so accepted codes
        // are 4 to 6 characters.
        string code = _txtCode.Text.Trim().ToUpperInvariant();
        if (code.Length < 4) { _status.Text = "접속코드를 넣으세요 (매장 화면에 뜬 6자리)."; return; }
        // 한/영 키를 잘못 두면 접속코드 칸이 한글이 된다.
        if (!IsPlainCode(code))
        {
            _status.Text = "접속코드는 숫자·영문 대문자만 됩니다. 한/영 키를 확인하세요.";
            _txtCode.Focus(); _txtCode.SelectAll();
            return;
        }
        // A code-only target carries an empty branch name, which makes Open word its status
        // message with the code instead.
        Open(new UnattendedBranch { AccessCode = code, BranchName = "" });
        // The field is cleared even when opening fails, because Open catches its own exceptions.
        _txtCode.Clear();
    }

    /// <summary>접속코드는 숫자와 영문 대문자만 된다 — 이 밖의 글자가 들어 있으면
    /// 한/영 키를 잘못 둔 것이다.</summary>
    private static bool IsPlainCode(string s)
    {
        // Checks only ASCII ranges, so Hangul or full-width characters fail. An empty string would
        // pass, but ConnectByCode rejects short codes before calling this.
        foreach (char ch in s)
        {
            if (!(ch >= '0' && ch <= '9') && !(ch >= 'A' && ch <= 'Z')) return false;
        }
        return true;
    }

    private void Open(UnattendedBranch target)
    {
        try
        {
            // Open viewers are matched by access code ignoring case, skipping disposed forms, so a
            // second request for a code already on screen brings that viewer forward instead.
            var live = Application.OpenForms.OfType<RemoteViewerForm>()
                .FirstOrDefault(f => !f.IsDisposed && string.Equals(f.ActiveCode, target.AccessCode,
                    StringComparison.OrdinalIgnoreCase));
            if (live != null)
            {
                live.WindowState = FormWindowState.Normal;
                live.Activate();
                _status.Text = "이미 보고 있는 지점입니다 — 그 창을 앞으로 꺼냈습니다.";
                return;
            }
            // The viewer is shown modeless and without this window as its owner.
            var viewer = new RemoteViewerForm(target, _grant, false);
            viewer.Show();
            _status.Text = (target.BranchName.Length > 0
                ? target.BranchName + " 화면 창을 열었습니다."
                : target.AccessCode + " 로 연결 중입니다.");
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(this, "❗", "원격지원", "화면 창을 열지 못했습니다.\n" + ex.Message, UiStyle.Danger);
        }
    }

    private sealed class Item
    {
        public required UnattendedBranch Branch { get; init; }
        /// <summary>
        /// Online branches get ● and offline ones ○, followed by the name and the id in
        /// parentheses, matching the legend in the status label.
        /// </summary>
        public override string ToString()
            => (Branch.Online ? "● " : "○ ") + Branch.BranchName + "  (" + Branch.BranchId + ")";
    }
}
