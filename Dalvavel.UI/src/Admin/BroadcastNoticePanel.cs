/*
 * A WinForms panel that lists login-time broadcast notices for either every store or one dealer
 * area. It lets the user create, take down, delete and inspect them. The scope string given to the
 * constructor goes straight into BroadcastNoticeService, so every list, create, cancel, delete and
 * reader query runs in that scope. LoadAsync fills the grid from the service, storing each Row in
 * its grid row's Tag. Grid selection then drives ShowPreviewAsync, which enables the buttons and
 * draws the preview card. _shownImageIdx is shared between those calls so an image notice is not
 * fetched twice, and a late fetch does not overwrite a newer selection.
 */
using System.Drawing.Drawing2D;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>대리점 전체공지.
/// <para>대리점 범위는 <see cref="BroadcastNoticeService"/> 에 그대로 넘긴다 — 대리점담당자가 열면
/// 그 대리점 지점에 띄우는 공지만 다룬다.</para>
/// <para>지점 하나에만 띄우는 건 [지점 관리] 탭의 [📢 개별 공지] 가 하는 일이고,
/// 이 탭은 로그인할 때 뜨는 전체공지를 만든다.</para></summary>
public sealed class BroadcastNoticePanel : Panel
{
    private readonly BroadcastNoticeService _svc;
    private readonly string _who;
    private readonly string _scopeAd;

    /// <summary>
    /// Scales a 96-DPI layout value to the panel's current DPI; for example, at 144 DPI S(40) gives
    /// 60 and S(126) gives 189.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    private readonly Button _btnNew, _btnRefresh, _btnStop, _btnReaders, _btnDelete;
    private readonly DataGridView _grid = new();
    private readonly Label _hint = new();
    // 미리보기 = 매장 안내창 흉내. 글은 그대로, 그림은 지금 올라 있는 그대로 띄운다.
    private readonly Panel _previewCard = new();
    private readonly Label _previewText = new();
    private readonly PictureBox _previewImage = new();
    private int _shownImageIdx;

    public BroadcastNoticePanel(string createdBy, string scopeAd = "")
    {
        // A blank or whitespace creator name falls back to a fixed label, so created notices
        // always carry a non-empty author.
        _who = string.IsNullOrWhiteSpace(createdBy) ? "관리자" : createdBy;
        // A null scope is treated as empty, and empty means the panel works on all stores rather
        // than one dealer area; that choice also switches the header and help text below.
        _scopeAd = (scopeAd ?? "").Trim();
        _svc = new BroadcastNoticeService(_scopeAd);
        BackColor = Color.White;

        bool zone = _scopeAd.Length > 0;
        Controls.Add(new Label
        {
            Text = zone ? $"📣  전체공지  ({_scopeAd} 대리점)" : "📣  전체공지",
            Location = new Point(S(4), S(6)), AutoSize = true,
            Font = new Font("맑은 고딕", 12F, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy, BackColor = Color.White,
        });
        Controls.Add(new Label
        {
            Text = zone
                ? "우리 대리점 지점이 로그인할 때 뜨는 안내입니다. 글로 쓰거나 그림을 올릴 수 있습니다.\n다른 대리점 지점에는 뜨지 않고, 본사가 보낸 공지도 여기에는 보이지 않습니다."
                : "모든 매장이 로그인할 때 뜨는 안내입니다. 글로 쓰거나 그림을 올릴 수 있습니다.\n지점 하나에만 띄우는 것은 [지점 관리] 탭의 [📢 개별 공지] 입니다 — 그쪽은 지점 표를 고칩니다.",
            Location = new Point(S(6), S(34)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5F), ForeColor = Color.FromArgb(90, 100, 115), BackColor = Color.White,
        });

        _btnNew = UiStyle.MakeCardButton("＋  새 전체공지", new Point(S(6), S(78)), new Size(S(170), S(40)), UiStyle.Accent);
        _btnNew.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
        _btnNew.Click += async (_, _) => await CreateAsync();
        Controls.Add(_btnNew);
        _btnStop = UiStyle.MakeSoftButton("⛔  지금 내리기", new Point(S(184), S(78)), new Size(S(150), S(40)));
        _btnStop.Click += async (_, _) => await StopAsync();
        Controls.Add(_btnStop);
        _btnReaders = UiStyle.MakeSoftButton("👁  누가 봤나", new Point(S(342), S(78)), new Size(S(140), S(40)));
        _btnReaders.Click += async (_, _) => await ShowReadersAsync();
        Controls.Add(_btnReaders);
        _btnDelete = UiStyle.MakeSoftButton("🗑  지우기", new Point(S(490), S(78)), new Size(S(120), S(40)));
        _btnDelete.Click += async (_, _) => await DeleteAsync();
        Controls.Add(_btnDelete);
        _btnRefresh = UiStyle.MakeSoftButton("↻  새로고침", new Point(S(618), S(78)), new Size(S(130), S(40)));
        _btnRefresh.Click += async (_, _) => await LoadAsync();
        Controls.Add(_btnRefresh);
        foreach (var b in new[] { _btnStop, _btnReaders, _btnDelete, _btnRefresh })
            b.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);

        // The hint sits at the same spot as the grid; LoadAsync shows exactly one of the two
        // depending on whether the notice table exists.
        _hint.Location = new Point(S(6), S(126));
        _hint.AutoSize = true;
        _hint.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
        _hint.ForeColor = UiStyle.Warning;
        _hint.BackColor = Color.White;
        _hint.Visible = false;
        Controls.Add(_hint);

        _grid.Location = new Point(S(6), S(126));
        _grid.Font = new Font("맑은 고딕", 9.5F);
        _grid.AllowUserToAddRows = false;
        _grid.ReadOnly = true;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        UiStyle.StyleGrid(_grid, S(28));
        _grid.Columns.Add("state", "상태");
        _grid.Columns.Add("title", "제목");
        _grid.Columns.Add("kind", "종류");
        _grid.Columns.Add("target", "대상");
        _grid.Columns.Add("period", "기간");
        _grid.Columns.Add("read", "읽음");
        _grid.Columns.Add("who", "만든이");
        _grid.Columns.Add("at", "만든 때");
        _grid.Columns["state"].Width = S(80);
        _grid.Columns["title"].Width = S(300);
        _grid.Columns["kind"].Width = S(60);
        _grid.Columns["target"].Width = S(100);
        _grid.Columns["period"].Width = S(210);
        _grid.Columns["read"].Width = S(70);
        _grid.Columns["who"].Width = S(100);
        _grid.Columns["at"].Width = S(130);
        // Every selection change, including the ones caused by clearing and refilling rows,
        // re-runs the preview and button-state logic.
        _grid.SelectionChanged += async (_, _) => await ShowPreviewAsync();
        Controls.Add(_grid);

        _previewCard.BackColor = Color.FromArgb(248, 250, 253);
        _previewCard.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var p = UiStyle.RoundedRect(new Rectangle(0, 0, _previewCard.Width - 1, _previewCard.Height - 1), S(10));
            using var pen = new Pen(Color.FromArgb(219, 227, 239));
            e.Graphics.DrawPath(pen, p);
        };
        Controls.Add(_previewCard);
        _previewText.Location = new Point(S(16), S(14));
        _previewText.AutoSize = false;
        _previewText.Font = new Font("맑은 고딕", 10F);
        _previewText.ForeColor = Color.FromArgb(60, 70, 85);
        _previewText.BackColor = Color.Transparent;
        _previewCard.Controls.Add(_previewText);
        _previewImage.SizeMode = PictureBoxSizeMode.Zoom;
        _previewImage.BackColor = Color.Transparent;
        _previewImage.Visible = false;
        _previewCard.Controls.Add(_previewImage);

        Resize += (_, _) => Layout2();
        Layout2();
        // The first load waits for the window handle, so the service is not queried before the
        // panel is actually shown.
        HandleCreated += async (_, _) => await LoadAsync();
    }

    private void Layout2()
    {
        // Width never drops below 600 scaled pixels, and the usable height spans at least 200
        // scaled pixels below the button row, even in a tiny window.
        int w = Math.Max(S(600), ClientSize.Width - S(12));
        int top = S(126);
        int bottom = Math.Max(top + S(200), ClientSize.Height - S(8));
        // 표 아래에 미리보기 창 — 높이의 1/3 (120 ~ 260), 나머지는 표.
        int previewH = Math.Min(S(260), Math.Max(S(120), (bottom - top) / 3));
        // Worked example at 96 DPI with a client height of 700: bottom=692, span=566, span/3=188,
        // which lies within 120..260, so previewH=188 and gridH=566-188-10=368.
        int gridH = bottom - top - previewH - S(10);
        _grid.Size = new Size(w, Math.Max(S(120), gridH));
        _previewCard.SetBounds(S(6), _grid.Bottom + S(10), w, previewH);
        _previewText.Size = new Size(_previewCard.Width - S(32), _previewCard.Height - S(28));
        _previewImage.SetBounds(S(12), S(10), _previewCard.Width - S(24), _previewCard.Height - S(20));
    }

    private async Task LoadAsync()
    {
        _btnRefresh.Enabled = false;
        try
        {
            // Asks for at most 300 notices; _rows keeps the returned list, while the grid rows
            // each reference their own Row through Tag.
            _rows = await _svc.ListAsync(300);
            _grid.Rows.Clear();
            foreach (var x in _rows)
            {
                // An unread notice shows "-" instead of 0; other counts use thousands separators,
                // so 1234 shows as "1,234곳".
                int i = _grid.Rows.Add(x.State, x.Title, x.IsImage ? "그림" : "글",
                    BroadcastNoticeService.TargetTitle(x.TargetAd),
                    $"{x.StartAt:yyyy-MM-dd} ~ {x.EndAt:yyyy-MM-dd}",
                    x.ReadCount == 0 ? "-" : $"{x.ReadCount:N0}곳", x.CreatedBy, x.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                _grid.Rows[i].Tag = x;
                var cell = _grid.Rows[i].Cells["state"];
                cell.Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
                // The four known state strings get their own colours; any other state text falls
                // through to grey.
                cell.Style.ForeColor = x.State == "보내는 중" ? UiStyle.Success
                    : x.State == "예정" ? UiStyle.Accent
                    : x.State == "내림" ? UiStyle.Danger : Color.FromArgb(140, 150, 165);
            }
            // The existence check runs after listing. If the table is missing, the grid, preview
            // and New button are hidden or disabled, and the hint names the SQL script to apply.
            bool exists = await _svc.TableExistsAsync();
            _hint.Text = exists ? "" : "표가 아직 없습니다. deploy\\sql\\08_broadcast_notice.sql 을 DB 에 한 번 적용해 주세요.";
            _hint.Visible = !exists;
            _grid.Visible = exists;
            _previewCard.Visible = exists;
            _btnNew.Enabled = exists;
            // Called last so the buttons and preview reflect whatever row is current after the
            // rebuild, or the empty prompt if none.
            await ShowPreviewAsync();
        }
        finally { _btnRefresh.Enabled = true; }
    }

    private List<BroadcastNoticeService.Row> _rows = [];

    /// <summary>
    /// The selected notice is read back from the current row's Tag, so it is null when there is no
    /// current row.
    /// </summary>
    private BroadcastNoticeService.Row? Selected =>
        _grid.CurrentRow?.Tag as BroadcastNoticeService.Row;

    // 미리보기 — 매장 안내창이 뜨는 그대로. 글은 글자로, 그림은 지금 저장돼 있는 그림으로.
    private async Task ShowPreviewAsync()
    {
        var n = Selected;
        bool on = n != null;
        // Stop is offered only for a notice not already taken down, and Readers only when someone
        // has read it; the null-forgiving operators are safe because `on` is checked first.
        _btnStop.Enabled = on && !n!.CanceledAt.HasValue;
        _btnReaders.Enabled = on && n!.ReadCount > 0;
        _btnDelete.Enabled = on;
        if (n == null)
        {
            _previewText.Text = "위에서 공지를 고르면 매장에 어떻게 보이는지 여기에 나옵니다.";
            _previewText.Visible = true;
            _previewImage.Visible = false;
            return;
        }

        if (!n.IsImage)
        {
            _previewImage.Visible = false;
            _previewText.Visible = true;
            _previewText.Text = n.Title + "\n\n" + n.Body + (n.Link.Length > 0 ? "\n\n[버튼] " + n.Link : "");
            // Clearing the shown image index means that switching back to an image notice later
            // fetches its image again.
            _shownImageIdx = 0;
            return;
        }

        _previewText.Visible = false;
        _previewImage.Visible = true;
        // If the same image notice is reselected (for example after a refresh keeps the row), the
        // image already in the box is kept and no fetch is made.
        if (_shownImageIdx == n.Idx) return;
        _shownImageIdx = n.Idx;
        var bytes = await _svc.GetImageAsync(n.Idx);
        // Another notice was picked while this image loaded, so its preview stays as it is.
        if (_shownImageIdx != n.Idx) return;
        // The old image is released only after the new one (or null) is in place, so the
        // PictureBox never paints a disposed image; a bad or missing image leaves the box empty.
        var old = _previewImage.Image;
        try { _previewImage.Image = bytes == null ? null : UiImage.Load(bytes); }
        catch { _previewImage.Image = null; }
        old?.Dispose();
    }

    private async Task CreateAsync()
    {
        // The dialog receives the same scope, so new notices are targeted within this panel's
        // dealer area.
        var dlg = new BroadcastEditDialog(_scopeAd);
        var r = await UiStyle.ShowAsync(dlg, () => dlg.Result, FindForm());
        // A null result means the dialog was closed without saving.
        if (r == null) return;
        var (title, body, bytes, link, label, target, start, end, tag, replay) = r.Value;
        // The service returns a positive value on success; zero or less is reported as a save
        // failure and the list is left as it was.
        if (await _svc.CreateAsync(title, body, bytes, link, label, target, start, end, tag, replay, _who) > 0)
        {
            UiStyle.ShowNotice(FindForm(), "✅", "전체공지 내보냄",
                $"[{title}] 을(를) {BroadcastNoticeService.TargetTitle(target)} 에 내보냈습니다.\n" +
                $"{start:M월 d일} ~ {end:M월 d일} 동안 매장이 로그인하면 뜹니다.\n\n" +
                "새 프로그램을 쓰는 지점에만 보입니다 — 구버전은 이 안내창이 없습니다.",
                UiStyle.Success);
            await LoadAsync();
        }
        else UiStyle.ShowNotice(FindForm(), "❗", "전체공지", "저장하지 못했습니다.", UiStyle.Danger);
    }

    private async Task StopAsync()
    {
        var n = Selected;
        if (n == null) return;
        var owner = FindForm();
        // Without a host form there is nothing to anchor the confirmation to, so the action
        // silently does nothing; the same guard appears in delete and readers.
        if (owner == null) return;
        if (!UiStyle.ShowConfirm(owner, "전체공지 내리기", UiStyle.Warning,
                $"[{n.Title}] 을(를) 지금 내립니다.\n이미 본 지점은 그대로이고, 다음부터 안 뜹니다.",
                "내리기", UiStyle.Warning, "취  소")) return;
        // Taking a notice down only marks it cancelled; the grid is reloaded so its state and the
        // Stop button update.
        if (await _svc.CancelAsync(n.Idx)) await LoadAsync();
        else UiStyle.ShowNotice(owner, "❗", "전체공지", "내리지 못했습니다.", UiStyle.Danger);
    }

    private async Task DeleteAsync()
    {
        var n = Selected;
        if (n == null) return;
        var owner = FindForm();
        if (owner == null) return;
        if (!UiStyle.ShowConfirm(owner, "전체공지 지우기", UiStyle.Danger,
                $"[{n.Title}] 을(를) 기록째 지웁니다.\n누가 봤는지도 함께 사라집니다 — 되돌릴 수 없습니다.\n\n" +
                "그냥 멈추려면 [지금 내리기] 를 쓰세요.",
                "지우기", UiStyle.Danger, "취  소")) return;
        // Deleting removes the notice together with its read records, as the confirmation text
        // warns; the list is reloaded on success.
        if (await _svc.DeleteAsync(n.Idx)) await LoadAsync();
        else UiStyle.ShowNotice(owner, "❗", "전체공지", "지우지 못했습니다.", UiStyle.Danger);
    }

    private async Task ShowReadersAsync()
    {
        var n = Selected;
        if (n == null) return;
        var owner = FindForm();
        if (owner == null) return;
        // Scales by the owner form's DPI, because the dialog is placed over that form rather than
        // over this panel.
        int D(int v) => (int)(v * owner.CurrentDpi / 96f);
        // 표로 본다 — 다이얼로그의 안내 표시 방식을 그대로 쓰지 않고 지점별 표로 나타낸다.
        var map = await _svc.ReadersAsync(n.Idx, 3000);
        var dlg = UiStyle.MakeCardDialog(new Size(D(560), D(560)));
        int bodyTop = UiStyle.AddCardBand(dlg, "👁", $"본 지점  {map.Count:N0}곳", UiStyle.Accent);
        var grid = new DataGridView
        {
            Location = new Point(D(18), bodyTop + D(14)),
            Size = new Size(D(524), D(430)),
            Font = new Font("맑은 고딕", 9.5F),
            AllowUserToAddRows = false,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
        };
        UiStyle.StyleGrid(grid, D(26));
        grid.Columns.Add("name", "지점명");
        grid.Columns.Add("id", "아이디");
        grid.Columns.Add("at", "본 때");
        grid.Columns["name"].Width = D(210);
        grid.Columns["id"].Width = D(130);
        grid.Columns["at"].Width = D(160);
        foreach (var (bun, name, at) in map)
            grid.Rows.Add(name.Length > 0 ? name : "(이름 없음)", bun, at.ToString("yyyy-MM-dd HH:mm"));
        dlg.Controls.Add(grid);

        var ok = UiStyle.MakeCardButton("닫기", new Point(D(410), bodyTop + D(456)), new Size(D(132), D(44)), UiStyle.Accent);
        ok.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(ok);
        var save = UiStyle.MakeSoftButton("📄  엑셀로 저장", new Point(D(18), bodyTop + D(456)), new Size(D(150), D(44)));
        // Saves the reader grid under a name that includes the notice's Idx, so exports from
        // different notices do not share a name.
        save.Click += (_, _) => GridCsv.Save(dlg, grid, $"전체공지{n.Idx}_본지점");
        dlg.Controls.Add(save);
        // The result selector always returns true, because the dialog only displays data and its
        // outcome is not used.
        await UiStyle.ShowAsync(dlg, () => true, owner);
    }

    protected override void Dispose(bool disposing)
    {
        // The preview image was loaded by this panel and is swapped in and out by
        // ShowPreviewAsync, so the last one still shown is released here.
        if (disposing) _previewImage.Image?.Dispose();
        base.Dispose(disposing);
    }
}
