/*
 * Shows the remote PC's folders in a list view and downloads one chosen file, relying on three
 * callbacks from the caller: one lists a folder, one fetches a file by full path, and one falls
 * back to letting staff on the remote PC pick the file. OpenAsync is the single path for
 * navigation. It calls the listing callback, parses the reply with RemoteFileBrowser.Parse and
 * stores the returned folder in _path, which Join and GoUpAsync then build on. The _busy flag
 * allows only one listing request at a time, and UpdateButtons derives the buttons' enabled state
 * from that flag and the current selection.
 */
using System.Drawing;
using Dalvavel.UI.RemoteSupport;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 원격지원 뷰어의 파일 가져오기 창 — 원격 PC 의 폴더를 탐색기처럼 보여 준다.
///
/// 읽기뿐이고, [가져오기]를 눌러야 받는다 — 실수로 받아지는 일은 없다.
/// (<see cref="RemoteFileBrowser"/> 참고)
/// </summary>
internal sealed class RemoteFileBrowserForm : Form
{
    private readonly Func<string, Task<byte[]>> _list;          // 폴더명 → 응답(이름+목록), null=응답 없음
    private readonly Func<string, Task> _fetch;                 // 전체 경로 → 파일 가져오기
    private readonly Func<Task> _askStaff;                      // 직원이 직접 고르기 (예전 방식)
    private readonly TextBox _txtPath;
    private readonly ListView _lv;
    private readonly Label _lblInfo;
    private readonly Button _btnUp, _btnGet, _btnRefresh, _btnStaff;

    /// <summary>
    /// _path is set from the directory that Parse returns, not from the requested text, and only
    /// after a reply arrives; a failed or unanswered request leaves it unchanged.
    /// </summary>
    private string _path = "";                    // 지금 보고 있는 폴더 — "" 이면 드라이브 목록
    /// <summary>
    /// _busy is true while a listing is outstanding. During that time OpenAsync ignores new
    /// requests and the up and fetch buttons are disabled.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Scales a 96-DPI layout value to the current DPI, so S(760) becomes 1140 at 144 DPI.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public RemoteFileBrowserForm(string title, Func<string, Task<byte[]>> list,
                                 Func<string, Task> fetch, Func<Task> askStaff)
    {
        _list = list;
        _fetch = fetch;
        _askStaff = askStaff;
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(S(760), S(520));
        MinimumSize = new Size(S(520), S(360));
        Font = new Font("맑은 고딕", 9.5f);
        BackColor = Color.White;

        _btnUp = UiStyle.MakeCardButton("↑ 위로", new Point(S(12), S(12)), new Size(S(76), S(32)), Color.FromArgb(236, 241, 248));
        _btnUp.ForeColor = UiStyle.TitleNavy;
        _btnUp.Click += async (_, _) => await GoUpAsync();
        Controls.Add(_btnUp);

        _txtPath = new TextBox
        {
            Location = new Point(S(96), S(14)),
            Size = new Size(S(560), S(28)),
            Font = new Font("맑은 고딕", 10f),
            BorderStyle = BorderStyle.FixedSingle,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        // Enter opens whatever path was typed, and the remote reply decides which folder is
        // actually shown.
        _txtPath.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await OpenAsync(_txtPath.Text.Trim()); }
        };
        Controls.Add(_txtPath);

        _btnRefresh = UiStyle.MakeCardButton("열기", new Point(S(664), S(12)), new Size(S(84), S(32)), Color.FromArgb(236, 241, 248));
        _btnRefresh.ForeColor = UiStyle.TitleNavy;
        // 창 폭에 맞춰 주소표시줄만 늘린다 — 열기 버튼은 오른쪽 끝에 붙인다.
        _btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnRefresh.Click += async (_, _) => await OpenAsync(_txtPath.Text.Trim());
        Controls.Add(_btnRefresh);

        _lv = new ListView
        {
            Location = new Point(S(12), S(54)),
            Size = new Size(S(736), S(400)),
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            BorderStyle = BorderStyle.FixedSingle,
        };
        _lv.Columns.Add("이름", S(400));
        _lv.Columns.Add("크기", S(110), HorizontalAlignment.Right);
        _lv.Columns.Add("수정한 날짜 / 설명", S(200));
        _lv.DoubleClick += async (_, _) => await EnterSelectedAsync();
        _lv.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await EnterSelectedAsync(); }
            else if (e.KeyCode == Keys.Back) { e.SuppressKeyPress = true; await GoUpAsync(); }
        };
        _lv.SelectedIndexChanged += (_, _) => UpdateButtons();
        Controls.Add(_lv);

        _lblInfo = new Label
        {
            Location = new Point(S(12), S(466)), Size = new Size(S(420), S(44)),
            ForeColor = Color.FromArgb(110, 120, 135),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Text = "폴더는 두 번 눌러 엽니다. 파일을 고르고 [가져오기]를 누르면 상담원 PC 로 옵니다.",
        };
        Controls.Add(_lblInfo);

        // 안전장치 — 이 창이 뜨기 전에는 파일 선택 창이 원격 PC에 떴다.
        // 그 방식이 필요한 PC(옛 판인데 폴더 열람을 모르는 경우)를 위한 길.
        _btnStaff = UiStyle.MakeCardButton("직원이 고르게", new Point(S(444), S(466)), new Size(S(130), S(40)), Color.FromArgb(236, 241, 248));
        _btnStaff.ForeColor = UiStyle.TitleNavy;
        _btnStaff.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // Closes this window once the fallback callback's task has completed.
        _btnStaff.Click += async (_, _) => { await _askStaff(); Close(); };
        Controls.Add(_btnStaff);

        _btnGet = UiStyle.MakeCardButton("📥 가져오기", new Point(S(586), S(466)), new Size(S(162), S(40)), UiStyle.Accent);
        _btnGet.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // Starts disabled; UpdateButtons enables it only for a plain file row while no listing is
        // in progress.
        _btnGet.Enabled = false;
        _btnGet.Click += async (_, _) => await FetchSelectedAsync();
        Controls.Add(_btnGet);

        ButtonTelemetry.HookAll(this, "원격파일");
        // The first listing uses an empty path, which requests the drive list, and it waits until
        // the window is shown.
        Shown += async (_, _) => await OpenAsync("");
    }

    /// <summary>
    /// Returns the entry stored in the selected row's Tag, or null when nothing is selected; Fill
    /// tags every row, notice rows included.
    /// </summary>
    private RemoteFileBrowser.Entry? Selected =>
        _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as RemoteFileBrowser.Entry : null;

    private void UpdateButtons()
    {
        var e = Selected;
        // Folders and notice rows can never be fetched, and the up button is off at the drive list
        // because it has no parent.
        _btnGet.Enabled = !_busy && e != null && !e.IsDir && e.Notice == null;
        _btnUp.Enabled = !_busy && _path.Length > 0;
    }

    /// <summary>폴더 하나를 열어 그린다. path="" 는 드라이브 목록.</summary>
    private async Task OpenAsync(string path)
    {
        // This check is the only guard against overlapping listings when double-clicks, Enter and
        // button clicks arrive together.
        if (_busy) return;
        _busy = true;
        UpdateButtons();
        _lblInfo.Text = path.Length == 0 ? "드라이브 목록을 불러오는 중..." : "불러오는 중: " + path;
        UseWaitCursor = true;
        try
        {
            var bytes = await _list(path);
            // The window may close while the reply is awaited, and in that case the reply is
            // dropped.
            if (IsDisposed) return;
            if (bytes == null)
            {
                _lblInfo.Text = "원격 PC 가 답하지 않습니다.";
                UiStyle.ShowNotice(this, "⚠️", "폴더 열기",
                    "원격 PC 가 폴더 목록에 답하지 않습니다.\n\n" +
                    "그 PC 의 ralderex(또는 원격지원 프로그램)가 옛 판이면 이 기능이 없습니다.\n" +
                    "[직원이 고르게]를 누르면 예전처럼 원격 PC 에 파일 선택 창이 뜹니다.",
                    UiStyle.Warning);
                return;
            }
            // Parse yields the actual folder and its entries. The count shown leaves out notice
            // rows, so 12 entries with 2 notices read as 10 items.
            var (dir, entries) = RemoteFileBrowser.Parse(bytes);
            _path = dir;
            _txtPath.Text = dir;
            Fill(entries);
            _lblInfo.Text = dir.Length == 0
                ? "드라이브를 두 번 눌러 엽니다."
                : $"{entries.FindAll(x => x.Notice == null).Count}개 항목 · 폴더는 두 번 눌러 열고, 파일을 고르고 [가져오기]";
        }
        catch (Exception ex)
        {
            _lblInfo.Text = "실패: " + ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
            _busy = false;
            UpdateButtons();
        }
    }

    private void Fill(List<RemoteFileBrowser.Entry> entries)
    {
        _lv.BeginUpdate();
        _lv.Items.Clear();
        foreach (var en in entries)
        {
            ListViewItem it;
            if (en.Notice != null)
            {
                // Notice rows carry only the message, with no size or info columns.
                it = new ListViewItem("⚠ " + en.Notice) { ForeColor = Color.FromArgb(200, 120, 20) };
            }
            else if (en.IsDir)
            {
                // A name ending in a backslash, as a drive root does, gets the disk icon, and any
                // other folder gets the folder icon.
                it = new ListViewItem((en.Name.EndsWith("\\") ? "💽 " : "📁 ") + en.Name) { ForeColor = UiStyle.TitleNavy };
                it.SubItems.Add("");
                it.SubItems.Add(en.Info);
            }
            else
            {
                it = new ListViewItem("📄 " + en.Name);
                it.SubItems.Add(RemoteFileBrowser.Human(en.Size));
                it.SubItems.Add(en.Info);
            }
            it.Tag = en;
            _lv.Items.Add(it);
        }
        _lv.EndUpdate();
    }

    private async Task EnterSelectedAsync()
    {
        var e = Selected;
        if (e == null || e.Notice != null) return;
        // Folders are entered by joining their name onto the current path, and files are fetched
        // just as the fetch button would fetch them.
        if (e.IsDir) await OpenAsync(Join(_path, e.Name));
        else await FetchSelectedAsync();
    }

    private async Task GoUpAsync()
    {
        if (_path.Length == 0) return;
        string? up = null;
        // The trailing backslash is trimmed so GetDirectoryName goes up one level: C:\A\B\ becomes
        // C:\A. A root such as C:\ trims to C:, which gives no parent, and any exception is
        // ignored; both cases return to the drive list.
        try { up = Path.GetDirectoryName(_path.TrimEnd('\\')); } catch { }
        await OpenAsync(string.IsNullOrEmpty(up) ? "" : up!);
    }

    /// <summary>파일 한 개를 가져온다 — 받으면 창을 닫는다.</summary>
    private async Task FetchSelectedAsync()
    {
        var e = Selected;
        if (e == null || e.IsDir || e.Notice != null) return;
        // The full path is built from _path, the folder last listed, not from the address bar, so
        // a typed but unopened path does not affect the fetch.
        string full = Join(_path, e.Name);
        try
        {
            // The window closes only after the fetch succeeds; on failure the error is shown and
            // the window stays open for another try.
            await _fetch(full);
            Close();
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(this, "❗", "파일 가져오기 실패", ex.Message,
                System.Drawing.Color.FromArgb(216, 67, 21));
        }
    }

    /// <summary>부모 폴더와 이름을 잇는다 — 폴더·드라이브 끝의 \ 가 겹치지 않게.</summary>
    private static string Join(string dir, string name)
    {
        // At the drive list the entry name is used on its own; otherwise exactly one backslash
        // separates the parts, so C:\ plus Temp gives C:\Temp and C:\Temp plus a.txt gives
        // C:\Temp\a.txt.
        if (dir.Length == 0) return name;
        return dir.EndsWith("\\") ? dir + name : dir + "\\" + name;
    }
}
