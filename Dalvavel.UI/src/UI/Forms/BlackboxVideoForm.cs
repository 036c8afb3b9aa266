/*
 * Lists the video files found on a blackbox memory card and lets the user play, back up, open
 * externally, format or report them. When the form is shown, a background scan fills the shared
 * `_all` list, which every later step reads under `lock(_all)`. The scan then links front/rear
 * pairs, sorts the list and calls `FillGrid` to build one grid row per recording. Row `Tag` holds
 * the main item and the "file" cell `Tag` holds its partner, and checking, playback, VLC and
 * backup all read that contract back. `PlayRow` serialises clicks through `_playBusy`.
 * `PlayRowCore` then tries, in turn, a recorded pair, a ".rim" split, an empty file check, a
 * multi-track split with VLC as fallback, and finally the built-in player or the shell.
 */
using System.Diagnostics;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// Viewer for video stored on the blackbox card. Forward/rear pairs are shown
/// as one row, never auto-played: the user checks one or more rows and decides
/// what to back up (clips can be many MB each).
/// </summary>
public class BlackboxVideoForm : Form
{
    /// <summary>
    /// Receives every progress and result line; `ShowProgress` also mirrors its text into the
    /// status label.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Every video found on the card. The scan callback adds to it from a worker thread while the
    /// UI thread reads it, so every access is wrapped in `lock(_all)`.
    /// </summary>
    private readonly List<BlackboxVideoItem> _all = new();
    private readonly string _driveRoot;
    private readonly string _brand;
    /// <summary>
    /// Called with a success flag and a description whenever a play attempt succeeds or fails.
    /// </summary>
    private readonly Action<bool, string> _recordPlay;
    /// <summary>
    /// Called once per scan with `true` when none of the sampled files held two or more video
    /// tracks.
    /// </summary>
    private readonly Action<bool, string> _recordTracks;
    /// <summary>
    /// Guards the success report so most play branches record it only once per form; the split
    /// branches set it without checking first.
    /// </summary>
    private bool _playOkLogged;

    private readonly string _viewerExe;
    private readonly string _viewerUrl;
    private readonly string _viewerWebUrl;
    private readonly string _installedViewer;   // full path of an installed viewer exe
    private readonly DataGridView _grid;
    private readonly ComboBox _cmbKind;
    private readonly Label _lblStatus;
    private readonly Label _lblTip;
    /// <summary>
    /// Created by `ScanAsync` and cancelled when the form closes, so a scan still running stops
    /// feeding a disposed form.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Status text shown when no row is checked; `FillGrid` rebuilds it and `UpdateSelectionInfo`
    /// restores it.
    /// </summary>
    private string _baseStatus = "영상을 찾는 중...";
    private readonly Action<string>? _openFormat;   // hands the drive letter to the format flow
    private readonly string? _branchId;             // store id used to send a video to the head office
    private bool _playBusy; // a click is already preparing/sliding a clip

    /// <summary>
    /// Scales a 96-DPI layout value to the form's current DPI. For example, at 144 DPI `S(100)`
    /// gives 150; the cast truncates any fraction.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>
    /// Builds every control up front. The optional arguments decide which buttons and the context
    /// menu exist, and scanning waits for the `Shown` event.
    /// </summary>
    public BlackboxVideoForm(string driveRoot, string? brand, string? viewerExe, string? viewerUrl,
        string? viewerWebUrl, string? installedViewer, Action<string> log,
        Action<string>? openFormat = null, Action<bool, string>? recordPlay = null,
        Action<bool, string>? recordTracks = null, string? branchId = null)
    {
        _driveRoot = driveRoot;
        _brand = brand;
        _viewerExe = viewerExe;
        _viewerUrl = viewerUrl;
        _viewerWebUrl = viewerWebUrl;
        _installedViewer = installedViewer;
        _log = log;
        _openFormat = openFormat;
        _branchId = branchId;
        _recordPlay = recordPlay;
        _recordTracks = recordTracks;

        BackColor = Color.FromArgb(244, 247, 251);
        ShowInTaskbar = false;
        // 956×600 logical pixels, the same base that all `S(...)` positions below are laid out
        // against.
        ClientSize = new Size(S(956), S(600));

        var bodyFont = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        var uiFont = new Font("맑은 고딕", 9f);
        string name = brand != null ? brand + " 블랙박스" : "블랙박스";

        Controls.Add(new Label
        {
            Text = $"🎬 {driveRoot.TrimEnd('\\')} 카드의 {name} 녹화 영상입니다. 두 번 누르면 재생됩니다.",
            Location = new Point(S(24), S(58)),
            AutoSize = true,
            Font = bodyFont,
            ForeColor = UiStyle.TitleNavy,
            BackColor = Color.Transparent
        });

        Controls.Add(new Label
        {
            Text = "구분",
            Location = new Point(S(28), S(96)),
            AutoSize = true,
            Font = uiFont,
            ForeColor = Color.FromArgb(70, 80, 95),
            BackColor = Color.Transparent
        });
        _cmbKind = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = uiFont,
            BackColor = Color.White
        };
        // `FillGrid` treats the first entry as "no filter" and compares every other entry verbatim
        // with each item's `Kind`.
        _cmbKind.Items.AddRange(new object[] { "전체", "이벤트", "주행", "주차", "기타" });
        _cmbKind.SelectedIndex = 0;
        // Every filter change rebuilds the whole grid from `_all`, which also drops any checks
        // made before.
        _cmbKind.SelectedIndexChanged += (_, _) => FillGrid();
        Controls.Add(UiStyle.RoundField(_cmbKind, new Point(S(66), S(90)), new Size(S(120), S(32)), null, Color.White));

        _grid = new DataGridView
        {
            Location = new Point(S(24), S(132)),
            Size = new Size(S(908), S(356)),
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            Font = uiFont
        };
        UiStyle.StyleGrid(_grid, rowHeight: S(28));

        // "chk" is the only editable column. The event handlers below find it by this name, so
        // renaming it breaks checking, toggling and double-click.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
            { HeaderText = "선택", Name = "chk", Width = S(46) });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "날짜", Name = "date", Width = S(100), ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "시간", Name = "time", Width = S(80), ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "구분", Name = "kind", Width = S(104), ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "파일", Name = "file", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "크기", Name = "size", Width = S(84), ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });

        // Double-clicking a header gives `RowIndex` -1 and is ignored. Double-clicking a checkbox
        // cell only toggles it and does not play.
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name != "chk")
                PlayRow(e.RowIndex);
        };
        // Commits the checkbox edit at once, so `CellValueChanged` fires on the click itself
        // rather than when the cell loses focus; otherwise the checked count would lag one click
        // behind.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "chk")
                UpdateSelectionInfo();
        };
        // Clicking the "chk" header toggles every row through `ToggleAllChecks`.
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "chk")
                ToggleAllChecks();
        };
        // With a store id, give the selected video a way to reach the head office.
        if (branchId != null)
        {
            // The report menu exists only when a store id was given, which matches
            // `OfferReportAsync` doing nothing without one.
            var ctx = new ContextMenuStrip { Font = uiFont };
            ctx.Items.Add("🚨  이 영상이 안 나와요 - 본사로 보내 분석 요청", null, (_, _) =>
            {
                // Reads `CurrentRow`, which the right-click handler below moves first. The report
                // task is not awaited; its dialogs run on the UI thread.
                if (_grid.CurrentRow?.Tag is BlackboxVideoItem bv)
                    _ = OfferReportAsync(bv, "매장이 직접 제보");
            });
            _grid.ContextMenuStrip = ctx;
            // Right-click must select the row it was clicked on.
            _grid.CellMouseDown += (_, e) =>
            {
                // `Math.Max(1, ...)` keeps the current cell off the checkbox column (0) and off
                // the row header (-1). For example, a right-click on a row header lands on column
                // 1.
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                    _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[Math.Max(1, e.ColumnIndex)];
            };
        }
        Controls.Add(_grid);

        // Shared status line for scan progress, the base summary, the checked count, backup
        // progress and upload progress.
        _lblStatus = new Label
        {
            Location = new Point(S(28), S(492)),
            AutoSize = false,
            Font = uiFont,
            Size = new Size(S(300), S(34)),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(90, 100, 115),
            BackColor = Color.Transparent,
            Text = "영상을 찾는 중..."
        };
        Controls.Add(_lblStatus);
        // Shown when sampled videos hold two or more video tracks and no
        // manufacturer viewer is available.
        _lblTip = new Label
        {
            Location = new Point(S(200), S(96)),
            AutoSize = false,
            Size = new Size(S(732), S(24)),
            Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(176, 0, 0),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleRight,
            Text = "※ 영상이 제대로 안 나오면 블랙박스 전용 프로그램 설치를 권장드립니다.",
            Visible = false
        };
        Controls.Add(_lblTip);

        // Right edge of the button row; buttons are placed from right to left.
        int right = S(932);
        // Each call moves the cursor left by the button width, places the button there, then
        // leaves a 10-pixel gap. At 96 DPI, Play (100) sits at x=832, the cursor moves to 822, and
        // Backup (132) sits at x=690.
        Button? Btn(string text, int width, Color color, Action onClick)
        {
            right -= S(width);
            Button b = UiStyle.MakeCardButton(text, new Point(right, S(532)), new Size(S(width), S(40)), color);
            b.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            b.Click += (_, _) => onClick();
            Controls.Add(b);
            right -= S(10);
            return b;
        }
        // Plays whichever row is current; with no current row the click does nothing.
        Btn("▶  재생", 100, UiStyle.Accent, () =>
        {
            if (_grid.CurrentRow != null)
                PlayRow(_grid.CurrentRow.Index);
        });
        // Copy the checked items to another place by hand.
        Btn("💾  선택 백업", 132, UiStyle.CancelGray, () => _ = BackupSelectedAsync());
        Btn("🎞  VLC로 열기", 128, UiStyle.CancelGray, OpenInVlc);
        Btn("📂  폴더 열기", 124, UiStyle.CancelGray, OpenFolder);
        // The format button appears only when a format callback was supplied.
        if (openFormat != null)
            Btn("🧹  포맷", 96, UiStyle.CancelGray, DoFormat);

        // Manufacturer viewer: run the installed one, otherwise offer its download.
        if (_installedViewer != null)
            Btn("🖥  설치된 뷰어 실행", 134, UiStyle.CancelGray, RunInstalledViewer);
        else if (viewerUrl != null || viewerWebUrl != null)
            Btn("⬇  전용 뷰어 받기", 134, UiStyle.CancelGray, OpenViewerUrl);

        // Manufacturer viewer carried on the card itself.
        if (_viewerExe != null)
            Btn("🎬  카드 뷰어 실행", 134, UiStyle.CancelGray, RunCardViewer);

        UiStyle.ApplyCardChrome(this, "🎬",
            brand != null ? "블랙박스 영상 - " + brand : "블랙박스 영상",
            includeRestart: false, includeMinimize: true);

        // Manual placement so the `Load` handler can centre the form over its owner. The top is
        // clamped at 0, so a short owner near the screen top cannot push the title bar off-screen.
        StartPosition = FormStartPosition.Manual;
        Load += (_, _) =>
        {
            if (Owner != null)
            {
                Location = new Point(
                    Owner.Left + (Owner.Width - Width) / 2,
                    Math.Max(0, Owner.Top + (Owner.Height - Height) / 2));
            }
        };
        // The scan starts only once the form is visible, so the "searching" status is seen while
        // it runs.
        Shown += async (_, _) => await ScanAsync();
        // Cancels a scan still in progress; `ScanAsync` then returns without touching the grid.
        FormClosed += (_, _) => _scanCts?.Cancel();
    }

    /// <summary>
    /// Runs `ScanVideos` on the thread pool with a per-item callback. The callback runs off the UI
    /// thread, so it adds under the lock and marshals label updates through `BeginInvoke`.
    /// </summary>
    private async Task ScanAsync()
    {
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        // Count at the last progress update. Only the scan callback reads or writes it.
        int lastShown = 0;

        int total = await Task.Run(() => BlackboxCardService.ScanVideos(_driveRoot, item =>
        {
            int count;
            lock (_all)
            {
                _all.Add(item);
                count = _all.Count;
            }
            // Show how much was found while the drive is still being
            // scanned - a full card can hold thousands of videos and
            // waiting for the whole drive to finish looked frozen.
            if (count - lastShown >= 200)
            {
                // Progress updates therefore appear at about every 200 items (200, 400, 600…)
                // rather than once per file.
                lastShown = count;
                try
                {
                    // `BeginInvoke` throws once the window handle is gone; the empty catch drops
                    // that update and lets the scan continue.
                    BeginInvoke(() =>
                    {
                        if (!IsDisposed) _lblStatus.Text = $"영상을 찾는 중... ({count:N0}편)";
                    });
                }
                catch { }
            }
        }, ct), ct);
        // A closed or cancelled form gets no grid fill and no log line.
        if (IsDisposed || ct.IsCancellationRequested)
        {
            return;
        }

        lock (_all)
        {
            // Pairs are linked once the whole list is known, then the list is sorted newest first
            // by `Time`. Both steps hold the lock because `FillGrid` and `ReportTracksAsync` read
            // the list afterwards.
            BlackboxCardService.LinkPairs(_all);
            _all.Sort((a, b) => b.Time.CompareTo(a.Time));
        }
        // The `await` continuation resumes on the UI thread, so the grid can be filled directly
        // here.
        FillGrid();
        _log($"[블랙박스 영상] {_driveRoot} 영상 {total:N0}편을 찾았습니다.");

        // Sample a few files for their video track count and record the result.
        _ = ReportTracksAsync();
    }

    /// <summary>
    /// Fire-and-forget check of how many video tracks a few files carry. Every exception is
    /// swallowed so it can never disturb the form.
    /// </summary>
    private async Task ReportTracksAsync()
    {
        try
        {
            List<BlackboxVideoItem> sample;
            lock (_all)
            {
                // After the sort these are the five newest non-empty files.
                sample = _all.Where(v => v.SizeBytes > 0).Take(5).ToList();
            }
            if (sample.Count == 0)
                return;

            // Header reads touch the card, so they run off the UI thread.
            var tracks = await Task.Run(() =>
                sample.Select(v => BlackboxCardService.CountVideoTracks(v.FullPath)).ToList());
            // A count of 0 means unreadable. For example, counts [2,2,1,0,2] give multi 3, single
            // 1, unknown 1, and `_recordTracks` receives false.
            int multi = tracks.Count(c => c >= 2);
            int single = tracks.Count(c => c == 1);
            int unknown = tracks.Count(c => c == 0);

            // A sample of five says how many store cards hold the wide video
            // without anyone being asked to count files.
            string file = System.IO.Path.GetFileName(sample[0].FullPath);
            _log($"[블랙박스 영상] 트랙 수: 2개이상 {multi} · 1개 {single} · 못읽음 {unknown}");
            _recordTracks?.Invoke(multi == 0,
                $"{_brand ?? "블랙박스"} - 트랙 2개이상 {multi}/{tracks.Count} · 1개 {single} · 못읽음 {unknown} · 예 {file}");

            bool hasViewer = _viewerExe != null || _installedViewer != null;
            // The tip is shown only when a multi-track file was sampled and neither a card viewer
            // nor an installed viewer is available.
            if (multi > 0 && !hasViewer && !IsDisposed)
            {
                try
                {
                    BeginInvoke(() => { _lblTip.Visible = true; });
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds every grid row from a filtered snapshot of `_all`, merging each linked pair into
    /// one row, then refreshes the status summary.
    /// </summary>
    private void FillGrid()
    {
        // With no selection the filter falls back to the first entry, which shows every item.
        string kind = _cmbKind.SelectedItem as string ?? "전체";
        List<BlackboxVideoItem> rows;
        lock (_all)
        {
            // Copies the list so the grid is built without holding the lock.
            rows = kind == "전체" ? _all.ToList() : _all.Where(v => v.Kind == kind).ToList();
        }

        // Draw once, and let every filter change replace all rows at once.
        _grid.SuspendLayout();
        // Clearing rows also discards every check, so `UpdateSelectionInfo` at the end shows the
        // base status.
        _grid.Rows.Clear();

        // Paths already placed in a row, compared case-insensitively, so the second half of a pair
        // is skipped when its own turn comes.
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BlackboxVideoItem item in rows)
        {
            if (shown.Contains(item.FullPath))
                continue; // already listed as the rear half of a pair

            BlackboxVideoItem? pair = item.Pair;
            // A pair is merged only when both halves pass the current filter; otherwise each half
            // gets its own row.
            if (pair != null && !rows.Contains(pair))
                pair = null; // its partner is outside the current filter
            // The rear item of a pair is never the main one. For a rear item R paired with F, main
            // is F and sub is R; for F itself the result is the same, and `shown` then skips R.
            BlackboxVideoItem main = pair != null && item.Channel == "후방" ? pair : item;
            // Sub is the other half of a kept pair, or null for a single file.
            BlackboxVideoItem? sub = pair != null && main == item ? pair : pair != null ? item : null;
            shown.Add(main.FullPath);
            if (sub != null)
                shown.Add(sub.FullPath);

            // The rear half of a pair is the same recording, so the row
            // carries both files together with their combined size.
            string file = sub == null ? main.RelPath : main.RelPath + "   +   " + System.IO.Path.GetFileName(sub.FullPath);
            // Single files show their kind plus channel when the channel is front or rear; merged
            // rows show the kind plus both channels.
            string kinds = sub == null
                ? (main.Channel is "전방" or "후방" ? $"{main.Kind}·{main.Channel}" : main.Kind)
                : $"{main.Kind}·전후";
            // Combined size, so a 50 MB front plus a 30 MB rear shows as "80MB".
            long size = main.SizeBytes + (sub != null ? sub.SizeBytes : 0);
            int r = _grid.Rows.Add(false, main.Time.ToString("yyyy-MM-dd"),
                main.Time.ToString("HH:mm:ss"), kinds, file, Bytes(size));
            // Row `Tag` holds the main item and the file cell `Tag` holds the partner. Checking,
            // playback, navigation, VLC, the context menu and backup all depend on this layout.
            _grid.Rows[r].Tag = main;
            if (sub != null)
                _grid.Rows[r].Cells["file"].Tag = sub;
            // Event recordings are drawn in red.
            if (main.Kind == "이벤트")
                _grid.Rows[r].DefaultCellStyle.ForeColor = Color.FromArgb(200, 30, 30);
        }
        _grid.ResumeLayout();

        // Event and pair counts cover the whole card, not the current filter.
        int evt;
        lock (_all)
        {
            evt = _all.Count(v => v.Kind == "이벤트");
        }
        int pairs;
        lock (_all)
        {
            // Both halves of a pair carry `Pair`, so dividing by 2 counts recordings; for example,
            // 10 linked items give 5 pairs.
            pairs = _all.Count(v => v.Pair != null) / 2;
        }
        string pairNote = pairs > 0 ? $" · 전후 {pairs:N0}쌍 묶음" : "";
        // Adds a "shown" part only when the filter hides some items, and a note once the card
        // holds 3000 or more items.
        _baseStatus = _all.Count == 0
            ? "영상을 찾지 못했습니다. [폴더 열기]로 직접 확인해 보세요."
            : $"영상 {_all.Count:N0}편 (이벤트 {evt:N0}편){(rows.Count != _all.Count ? $" - {kind} {rows.Count:N0}편 표시" : "")}{pairNote}{(_all.Count >= 3000 ? " - 최근 것 위주로 일부만 보였습니다" : "")}";
        UpdateSelectionInfo();
    }

    /// <summary>Checked rows as actual files. A paired row contributes both
    /// halves of the recording.</summary>
    private List<BlackboxVideoItem> CheckedItems()
    {
        // Expands each checked row into real files, so a merged row contributes two items.
        var result = new List<BlackboxVideoItem>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Unset checkbox cells hold null rather than false, so only a real `true` counts.
            if (row.Cells["chk"].Value is bool b && b && row.Tag is BlackboxVideoItem item)
            {
                result.Add(item);
                if (row.Cells["file"].Tag is BlackboxVideoItem sub)
                    result.Add(sub);
            }
        }
        return result;
    }

    private void ToggleAllChecks()
    {
        // Checks every row if any row is unchecked; if all are already checked, unchecks them all.
        // An empty grid changes nothing.
        bool setAll = _grid.Rows.Cast<DataGridViewRow>()
            .Any(r => !(r.Cells["chk"].Value is bool bb && bb));
        foreach (DataGridViewRow row in _grid.Rows)
            row.Cells["chk"].Value = setAll;
        UpdateSelectionInfo();
    }

    private void UpdateSelectionInfo()
    {
        var picked = CheckedItems();
        if (picked.Count == 0)
        {
            _lblStatus.ForeColor = Color.FromArgb(90, 100, 115);
            _lblStatus.Text = _baseStatus;
            return;
        }
        // Whole mebibytes with integer division; for example, 3,000,000,000 bytes shows as
        // 2,861MB.
        long mb = picked.Sum(v => v.SizeBytes) / 1024 / 1024;
        _lblStatus.ForeColor = UiStyle.Accent;
        _lblStatus.Text = $"✔ {picked.Count}편 체크 · {mb:N0}MB  ([💾 선택 백업]으로 담기)";
    }

    /// <summary>
    /// Below 1 GiB the size is shown as whole MB, otherwise as GB with two decimals. For example,
    /// 52,428,800 gives "50MB" and 1,610,612,736 gives "1.50GB".
    /// </summary>
    private static string Bytes(long b) =>
        b < 1024L * 1024 * 1024
            ? (b / 1024.0 / 1024.0).ToString("F0") + "MB"
            : (b / 1024.0 / 1024.0 / 1024.0).ToString("F2") + "GB";

    /// <summary>All shown rows as playback clips (pairs as one side-by-side
    /// pair) with the row index that corresponds to <paramref name="current"/>.</summary>
    private (List<BlackboxPlayerForm.Clip> clips, int current) BuildClips(BlackboxVideoItem current)
    {
        // Every visible row becomes one clip, so the player can step through the list in grid
        // order.
        var clips = new List<BlackboxPlayerForm.Clip>();
        int currentIdx = 0;
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (!(r.Tag is BlackboxVideoItem item))
                continue;
            var sub = r.Cells["file"].Tag as BlackboxVideoItem;
            // The match works with either half, so starting from a rear file still selects its
            // row.
            if (item == current || (sub != null && sub == current))
                currentIdx = clips.Count;
            clips.Add(new BlackboxPlayerForm.Clip(item, sub, null));
        }
        // An empty grid still yields a single clip for the requested item.
        if (clips.Count == 0)
            clips.Add(new BlackboxPlayerForm.Clip(current, null, null));
        return (clips, currentIdx);
    }

    /// <summary>
    /// `async void` because it is called from event handlers. `_playBusy` stops a second click from
    /// starting another open while one is still being prepared.
    /// </summary>
    private async void PlayRow(int rowIndex)
    {
        if (!(_grid.Rows[rowIndex].Tag is BlackboxVideoItem v))
            return;
        if (_playBusy)
        {
            // Swallowing the click looked like the program had locked up -
            // say that the previous clip is still being opened.
            ShowProgress("[블랙박스 영상] 앞의 영상을 여는 중입니다 - 끝나면 다시 눌러 주세요.");
            return;
        }
        // Cleared in `finally`, so a failed or thrown play never leaves clicks blocked.
        _playBusy = true;
        try { await PlayRowCore(rowIndex, v); }
        finally
        {
            _playBusy = false;
            // Replaces the last progress line with the normal status once the play attempt ends.
            try { UpdateSelectionInfo(); } catch { }
        }
    }

    /// <summary>Progress line for handling one clip, written to the log and the
    /// status label. Must be called on the form thread.</summary>
    private void ShowProgress(string s)
    {
        // The log prefix is swapped for an hourglass in the label so the short label shows the
        // message itself.
        _log(s);
        try { _lblStatus.Text = s.Replace("[블랙박스 영상] ", "⏳ "); } catch { }
    }

    /// <summary>Like ShowProgress but safe from any thread - marshals via
    /// BeginInvoke if the handle exists, otherwise only logs.</summary>
    private void PostProgress(string s)
    {
        try
        {
            // Without a window handle `BeginInvoke` cannot run, so the line only goes to the log.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(() => ShowProgress(s));
            else _log(s);
        }
        catch { /* form gone - drop the progress */ }
    }

    /// <summary>Real video halves of a split into one side-by-side clip.</summary>
    private static BlackboxPlayerForm.Clip MakeSplitClip(BlackboxVideoItem v,
        BlackboxAviSplitter.SplitResult r)
    {
        // Wraps each split output as a new item that keeps the source's time, kind and relative
        // path. Reading the file length throws if the output is missing, and the callers' catch
        // blocks handle that.
        BlackboxVideoItem? Item(string? p, string ch) => p == null ? null : new BlackboxVideoItem
        {
            FullPath = p, RelPath = v.RelPath, Time = v.Time, Kind = v.Kind,
            Channel = ch, SizeBytes = new System.IO.FileInfo(p).Length
        };
        // Null outputs stay null, so a two-channel split leaves camera slots 3 and 4 empty.
        return new BlackboxPlayerForm.Clip(Item(r.Front, "전방"), Item(r.Rear, "후방"),
            Item(r.Cam3, "카메라3"), Item(r.Cam4, "카메라4"));
    }

    /// <summary>Next/previous row, splitting multi-track files on demand like
    /// the normal clip builder does. Returns null past either end of the list.</summary>
    private Func<int, Task<(BlackboxPlayerForm.Clip clip, bool hasPrev, bool hasNext)?>> MakeNavigator(int startRow)
    {
        // The position is captured and advances only when the target row yields a clip, so a
        // failed step leaves the player where it was.
        int cur = startRow;
        return async direction =>
        {
            int n = cur + direction;
            // Stepping past either end returns null.
            if (n < 0 || n >= _grid.Rows.Count)
                return null;
            var clip = await PrepareClipForRowAsync(n);
            if (clip == null)
                return null;
            cur = n;
            // Moves the grid cursor to column 1 so it tracks the player without landing on the
            // checkbox.
            try { _grid.CurrentCell = _grid.Rows[n].Cells[1]; } catch { }
            // The flags let the player enable or disable its previous and next controls for the
            // new row.
            return (clip, n > 0, n < _grid.Rows.Count - 1);
        };
    }

    /// <summary>Builds the clip a row would play, splitting a multi-track file,
    /// without opening any window. Slower steps bring their progress line.</summary>
    private async Task<BlackboxPlayerForm.Clip?> PrepareClipForRowAsync(int rowIndex)
    {
        // Follows the same order of decisions as `PlayRowCore` but never shows a message; any
        // failure or unplayable row gives null.
        try
        {
            if (!(_grid.Rows[rowIndex].Tag is BlackboxVideoItem v))
                return null;
            var pair = _grid.Rows[rowIndex].Cells["file"].Tag as BlackboxVideoItem;
            if (pair != null)
            {
                // Same main/sub choice as in `FillGrid`: a rear item hands the main slot to its
                // partner.
                var main = v.Channel == "후방" ? pair : v;
                var sub = main == v ? pair : v;
                return new BlackboxPlayerForm.Clip(main, sub, null);
            }
            if (v.FullPath.EndsWith(".rim", StringComparison.OrdinalIgnoreCase))
            {
                var s = await Task.Run(() => BlackboxAviSplitter.TrySplit(v.FullPath, PostProgress));
                return s == null ? null : MakeSplitClip(v, s.Value);
            }
            // Files holding only a header give null, which stops navigation at that row.
            if (BlackboxAviSplitter.IsEmptyAvi(v.FullPath))
                return null;
            // Header read of the video track count - the same check the click
            // path runs.
            int tracks = 0;
            // A failed header read leaves the count at 0, so the file is played as a single clip.
            try { tracks = await Task.Run(() => BlackboxCardService.CountVideoTracks(v.FullPath)); } catch { }
            if (tracks >= 2)
            {
                var s = await Task.Run(() => BlackboxAviSplitter.TrySplit(v.FullPath, PostProgress));
                return s == null ? null : MakeSplitClip(v, s.Value);
            }
            return new BlackboxPlayerForm.Clip(v, null, null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Plays one row, trying the player form first and falling back to external programs. Any
    /// exception drops to the catch at the end, which logs it and offers a report.
    /// </summary>
    private async Task PlayRowCore(int rowIndex, BlackboxVideoItem v)
    {
        // Partner file of a merged row, or null.
        var pair = _grid.Rows[rowIndex].Cells["file"].Tag as BlackboxVideoItem;
        try
        {
            // A recorded pair is played as one side-by-side video.
            if (pair != null)
            {
                var main = v.Channel == "후방" ? pair : v;
                var sub = main == v ? pair : v;

                // The clip list covers every row, so the player can move to neighbouring
                // recordings.
                var (clips, currentIdx) = BuildClips(main);

                // When the player form cannot open, each half goes to the shell's default player
                // instead.
                if (BlackboxPlayerForm.TryOpen(this, clips, currentIdx, BackupItemsAsync, _log))
                {
                    _log($"[블랙박스 영상] 나란히 보기: {main.RelPath} + {System.IO.Path.GetFileName(sub.FullPath)}");
                    if (!_playOkLogged)
                    {
                        _playOkLogged = true;
                        _recordPlay?.Invoke(true, $"{_brand ?? "블랙박스"} - 나란히 보기 {main.RelPath}");
                    }
                }
                else
                {
                    // A failure on the front file goes to the outer catch; a failure on the rear
                    // file is only logged.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(main.FullPath)
                    { UseShellExecute = true });
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sub.FullPath)
                        { UseShellExecute = true });
                    }
                    catch (Exception exRear)
                    {
                        _log($"[블랙박스 영상] 후방 재생 실패: {exRear.Message}");
                    }
                    _log($"[블랙박스 영상] 재생(각각): {main.RelPath} +후방");
                    if (!_playOkLogged)
                    {
                        _playOkLogged = true;
                        _recordPlay?.Invoke(true, $"{_brand ?? "블랙박스"} - 재생 {main.RelPath} (전후 짝·각각)");
                    }
                }
                return;
            }

            // ".rim" files keep their footage in a proprietary container: split
            // it into separate channel files and play them side by side. When
            // that does not work, the manufacturer viewer on the card is the way.
            if (v.FullPath.EndsWith(".rim", StringComparison.OrdinalIgnoreCase))
            {
                // Splitting runs on the thread pool and reports progress through `PostProgress`,
                // since the callback runs off the UI thread.
                var split = await Task.Run(() => BlackboxAviSplitter.TrySplit(v.FullPath, PostProgress));
                if (split != null)
                {
                    var clip = MakeSplitClip(v, split.Value);
                    var clips = new List<BlackboxPlayerForm.Clip> { clip };
                    // The backup callback ignores the list the player passes and backs up the
                    // source ".rim" file instead of the split outputs.
                    if (BlackboxPlayerForm.TryOpen(this, clips, 0, _ =>
                        BackupItemsAsync(new List<BlackboxVideoItem> { v }), _log,
                        navigate: MakeNavigator(rowIndex),
                        hasPrev: rowIndex > 0, hasNext: rowIndex < _grid.Rows.Count - 1))
                    {
                        _log($"[블랙박스 영상] 전용 형식에서 꺼내 나란히 봅니다: {v.RelPath}");
                        _playOkLogged = true;
                        _recordPlay?.Invoke(true,
                            $"{_brand ?? "블랙박스"} - rim 꺼내서 나란히 {v.RelPath}");
                        return;
                    }
                }
                // rim only: a failed split means the proprietary box.
                _recordPlay?.Invoke(false, $"{_brand ?? "블랙박스"} - rim 못 꺼냄 {v.RelPath}");
                // A ".rim" file never falls through to the generic players below.
                SettingsForm.ShowInfoCard(this,
                    "🎬  전용 프로그램으로 보는 영상입니다",
                    "이 블랙박스는 전용 형식으로 저장합니다.\n" +
                    "아래 [카드 뷰어 실행] 버튼(카드에 든 제조사 프로그램)으로 확인해 주세요.",
                    UiStyle.Accent);
                return;
            }

            // Empty shells: the file holds only the header and no recorded
            // frames, so there is nothing to play and any retry repeats it.
            if (BlackboxAviSplitter.IsEmptyAvi(v.FullPath))
            {
                // Recorded as a failure, but no report is offered for these files.
                _log($"[블랙박스 영상] 녹화가 안 된 빈 파일입니다: {v.RelPath}");
                _recordPlay?.Invoke(false, $"{_brand ?? "블랙박스"} - 빈 파일(머리만) {v.RelPath}");
                SettingsForm.ShowInfoCard(this,
                    "🎬  녹화가 안 된 빈 영상입니다",
                    "블랙박스가 이 영상을 찍기 시작하자마자 전원이 꺼져서 화면이 저장되지 않았습니다.\n" +
                    "(주차 중에 자주 생깁니다) 다른 영상을 골라 주세요.",
                    UiStyle.Accent);
                return;
            }

            // ONE file holding BOTH channels. Plain players show only the
            // first video stream, so the track count is checked up front.
            int tracks = 0;
            // Unlike `PrepareClipForRowAsync`, the track count is read on the UI thread here. A
            // failed read counts as 0 and skips the split branch.
            try { tracks = BlackboxCardService.CountVideoTracks(v.FullPath); } catch { }
            if (tracks >= 2)
            {
                var split = await Task.Run(() => BlackboxAviSplitter.TrySplit(v.FullPath, PostProgress));
                if (split != null)
                {
                    var clip = MakeSplitClip(v, split.Value);
                    var clips = new List<BlackboxPlayerForm.Clip> { clip };
                    if (BlackboxPlayerForm.TryOpen(this, clips, 0, _ =>
                        BackupItemsAsync(new List<BlackboxVideoItem> { v }), _log,
                        navigate: MakeNavigator(rowIndex),
                        hasPrev: rowIndex > 0, hasNext: rowIndex < _grid.Rows.Count - 1))
                    {
                        _log($"[블랙박스 영상] 한 파일에 든 전방·후방을 갈라 나란히 봅니다: {v.RelPath}");
                        _playOkLogged = true;
                        _recordPlay?.Invoke(true, $"{_brand ?? "블랙박스"} - 한파일2채널 갈라서 나란히 {v.RelPath}");
                        return;
                    }
                    // Built but not openable - better the two halves side by
                    // side in Windows' own player than nothing at all.
                    Process.Start(new System.Diagnostics.ProcessStartInfo(split.Value.Front) { UseShellExecute = true });
                    // The rear file is started separately so a failure there is only logged and
                    // the front keeps playing.
                    try { Process.Start(new System.Diagnostics.ProcessStartInfo(split.Value.Rear) { UseShellExecute = true }); }
                    catch (Exception exRear) { _log($"[블랙박스 영상] 후방 재생 실패: {exRear.Message}"); }
                    _log($"[블랙박스 영상] 갈라낸 전방·후방을 각각 띄웁니다: {v.RelPath}");
                    _playOkLogged = true;
                    _recordPlay?.Invoke(true, $"{_brand ?? "블랙박스"} - 한파일2채널 갈라서 각각 {v.RelPath}");
                    return;
                }
                // Last resort: hand the file to VLC, which shows every video track.
                _log($"[블랙박스 영상] 가르기가 안 되는 파일입니다 - VLC 로 넘어갑니다.");
                _recordPlay?.Invoke(false, $"{_brand ?? "블랙박스"} - 한파일2채널 가르기 실패 {v.RelPath}");
                // Awaited, so the report offer finishes before VLC is looked for.
                await OfferReportAsync(v, "한 파일 2채널 - 가르기 실패");
                // Gives a VLC executable path or null; a null leads to the explanation cards
                // below.
                string? vlcCopy = await BlackboxCardService.EnsureVlcAsync(_log);
                if (vlcCopy != null)
                {
                    // Starts VLC directly rather than through the shell; the path is quoted so
                    // spaces survive.
                    Process.Start(new System.Diagnostics.ProcessStartInfo(vlcCopy)
                    {
                        Arguments = "\"" + v.FullPath + "\"",
                        UseShellExecute = false
                    });
                    _log($"[블랙박스 영상] 한 파일에 영상 {tracks}개 - VLC 로 엽니다: {v.RelPath}");
                    _log($"[블랙박스 영상] 이 영상은 뒤쪽이 같은 파일에 들어 있는데 일반 플레이어로는 앞쪽만 보입니다.");
                    _log($"[블랙박스 영상] 뒤쪽까지 보시려면 블랙박스 전용 프로그램 설치를 권장드립니다.");
                    if (!_playOkLogged)
                    {
                        _playOkLogged = true;
                        string brandName = _brand ?? "블랙박스";
                        _recordPlay?.Invoke(true, $"{brandName} - 다중트랙 {tracks} VLC {v.RelPath}");
                    }
                    return;
                }

                // On 32-bit Windows the card explains that VLC cannot be installed; on 64-bit it
                // explains the single-track limit instead.
                if (!Environment.Is64BitOperatingSystem)
                {
                    SettingsForm.ShowInfoCard(this,
                        "⚠  32비트 윈도우는 지원하지 않습니다",
                        $"이 영상은 전방과 후방이 한 파일 안에 들어 있습니다 (영상 {tracks}개).\n\n" +
                        "둘 다 보려면 VLC 플레이어가 있어야 하는데,\n" +
                        "이 컴퓨터는 32비트 윈도우라 설치를 지원하지 않습니다.\n\n" +
                        "64비트 윈도우 컴퓨터에서 열어 주세요.\n" +
                        "지금은 앞쪽 영상 한 편만 재생됩니다.",
                        UiStyle.Warning);
                    _log($"[블랙박스 영상] 32비트 윈도우 - 한 파일에 영상 {tracks}개인데 VLC 를 못 깝니다.");
                }
                else
                {
                    SettingsForm.ShowInfoCard(this,
                        "🎞  이 영상은 전후방이 한 파일에 들어 있습니다",
                        $"이 파일 안에 영상이 {tracks}개 들어 있습니다 (전방 + 후방).\n\n" +
                        "일반 플레이어는 그중 앞쪽 하나만 보여 줍니다.\n\n" +
                        "뒤쪽까지 보시려면 블랙박스 전용 프로그램 설치를 권장드립니다.",
                        UiStyle.Accent);
                    _log($"[블랙박스 영상] 한 파일에 영상 {tracks}개인데 VLC 를 못 깔았습니다 - 기본 플레이어로 엽니다.");
                }
                // No VLC available: fall through to the default player,
                // which shows the front channel.
            }

            // Reached for single-track files and for multi-track files when no VLC was available;
            // a multi-track file then shows only its first video stream.
            var (clips2, currentIdx2) = BuildClips(v);
            if (BlackboxPlayerForm.TryOpen(this, clips2, currentIdx2, BackupItemsAsync, _log))
            {
                _log($"[블랙박스 영상] 재생(우리 창): {v.RelPath}");
                if (!_playOkLogged)
                {
                    _playOkLogged = true;
                    _recordPlay?.Invoke(true, $"{_brand ?? "블랙박스"} - 재생(우리창) {v.RelPath}");
                }
                return;
            }
            // Last resort: the shell's default player for the file type.
            Process.Start(new System.Diagnostics.ProcessStartInfo(v.FullPath) { UseShellExecute = true });
            _log($"[블랙박스 영상] 재생: {v.RelPath}");
            // Recorded once per card, after a clip actually opened - so a card
            // that never opens is told apart from one that does.
            if (!_playOkLogged)
            {
                _playOkLogged = true;
                _recordPlay?.Invoke(true, $"{_brand ?? "블랙박스"} - 재생 {v.RelPath}");
            }
        }
        catch (Exception ex)
        {
            // Logs and records the failure whatever the cause, then explains it only if the form
            // is still open.
            _log($"[블랙박스 영상] 재생 실패: {ex.Message}");
            _recordPlay?.Invoke(false, $"{_brand ?? "블랙박스"} - 재생 실패: {ex.Message}");
            // With a store id, offer to send the video to the head office;
            // otherwise only explain what went wrong.
            if (IsHandleCreated && !IsDisposed)
            {
                if (_branchId != null)
                {
                    // With a store id the user can send the file straight away; the exception
                    // message goes along as the reason.
                    if (UiStyle.ShowConfirm(this, "⚠  재생할 수 없습니다", UiStyle.Warning,
                        "영상을 열지 못했습니다. 카드가 빠졌는지 확인해 주세요.\n\n" +
                        "카드는 그대로인데 안 나오는 영상이라면, 본사로 보내 주시면\n" +
                        "파일을 분석해 프로그램에서 바로 볼 수 있도록 고쳐 드립니다.",
                        "🚨 본사로 보내기", UiStyle.Accent, "닫  기"))
                        await SendReportAsync(v, "재생 실패: " + ex.Message);
                }
                else
                {
                    SettingsForm.ShowInfoCard(this, "⚠  재생할 수 없습니다",
                        "영상을 열지 못했습니다.\n카드가 빠졌는지 확인해 주세요.", UiStyle.Warning);
                }
            }
        }
    }

    /// <summary>Offer to send a video to the head office. Reporting what looks
    /// wrong is the whole point - the admin cannot see the store's screen.</summary>
    private async Task OfferReportAsync(BlackboxVideoItem v, string reason)
    {
        // Without a store id there is nowhere to send the file, so nothing is offered.
        if (_branchId == null)
            return;
        if (!UiStyle.ShowConfirm(this, "🚨  이 영상을 본사로 보낼까요?", UiStyle.TitleNavy,
            Path.GetFileName(v.FullPath) + " (" + Bytes(v.SizeBytes) + ")\n\n" +
            "화면에 안 나오는 영상은 본사가 그 파일을 받아 봐야 고칠 수 있습니다.\n" +
            "보낸 영상은 재생 문제 분석에만 쓰고, 외부에 공개되지 않습니다.",
            "보내기", UiStyle.Accent, "취  소"))
            return;
        await SendReportAsync(v, reason);
    }

    /// <summary>
    /// Uploads one file and tells the user how it went. A failure is logged, recorded as a failed
    /// event and explained, but never rethrown.
    /// </summary>
    private async Task SendReportAsync(BlackboxVideoItem v, string reason)
    {
        try
        {
            _log($"[블랙박스 영상] 본사로 보내는 중입니다: {v.RelPath} ({Bytes(v.SizeBytes)})");
            // `Progress<T>` posts to the context it was created on, so these label updates run on
            // the UI thread.
            var prog = new Progress<WebhardService.UploadProgress>(p =>
            {
                _lblStatus.Text = $"📤 본사로 보내는 중 {p.Percent}%  ({p.MbPerSec:0.0}MB/s)";
            });
            // Callers only get here with a store id, which the null-forgiving operator relies on.
            string folder = await BlackboxReportService.SendAsync(v.FullPath, _branchId!, prog);
            _lblStatus.Text = "📤 본사로 보냈습니다";
            _log($"[블랙박스 영상] 본사로 보냈습니다: {folder}");
            // The event log call is not awaited, so a slow or failed log does not hold up the
            // success card.
            _ = new BranchEventService().LogAsync("bb_report", _branchId,
                Path.GetFileName(v.FullPath), folder + " · " + reason);
            SettingsForm.ShowInfoCard(this, "✅  보냈습니다",
                "영상이 본사에 도착했습니다.\n확인 후 프로그램을 고쳐 업데이트로 내보내 드리겠습니다.",
                UiStyle.Accent);
        }
        catch (Exception ex)
        {
            _log($"[블랙박스 영상] 본사로 보내기 실패: {ex.Message}");
            _ = new BranchEventService().LogAsync("bb_report", _branchId,
                Path.GetFileName(v.FullPath), "실패: " + ex.Message, false);
            SettingsForm.ShowInfoCard(this, "⚠  보내지 못했습니다",
                "지금은 본사로 보내지 못했습니다. 나중에 다시 눌러 주시거나,\n" +
                "[💾 선택 백업]으로 저장한 뒤 압축(zip)해서 [☁️ 웹하드]에 올려 주셔도 됩니다.",
                UiStyle.Warning);
        }
    }

    private void OpenFolder()
    {
        try
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(_driveRoot) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log($"[블랙박스 영상] 폴더 열기 실패: {ex.Message}");
        }
    }

    private void DoFormat()
    {
        if (_openFormat == null)
            return;
        if (!UiStyle.ShowConfirm(this, "🧹  이 메모리를 포맷할까요?", UiStyle.Warning,
            "이 블랙박스 메모리를 포맷합니다.\n카드 안의 녹화 영상이 모두 지워집니다.\n\n" +
            "중요한 영상은 [선택 백업]으로 먼저 저장해 두세요.\n\n포맷 창을 열까요?",
            "포맷 창 열기", UiStyle.Accent, "취  소"))
            return;
        // Passes only the drive letter; for example, "E:\" becomes "E".
        string drive = _driveRoot.TrimEnd('\\', ':');
        _openFormat(drive);
        // The form closes once the format flow takes over the drive.
        Close();
    }

    private Task BackupSelectedAsync() => BackupItemsAsync(CheckedItems());

    /// <summary>
    /// Also handed to the player form as its backup action, so it must work with any list of items,
    /// not only checked rows.
    /// </summary>
    internal async Task BackupItemsAsync(List<BlackboxVideoItem> items)
    {
        // Files that have gone missing are dropped silently; if none remain, the user is told how
        // to check rows.
        var sel = items.Where(v => File.Exists(v.FullPath)).ToList();
        if (sel.Count == 0)
        {
            SettingsForm.ShowInfoCard(this, "백업할 영상을 고르세요",
                "먼저 목록 왼쪽의 [선택] 칸에 체크해 주세요.\n맨 위 [선택] 제목을 누르면 전체가 한 번에 체크됩니다.",
                UiStyle.Warning);
            return;
        }

        using var fb = new FolderBrowserDialog
        {
            Description = "영상을 저장할 폴더를 고르세요 (USB·PC 어디든)",
            ShowNewFolderButton = true
        };
        if (fb.ShowDialog(this) != DialogResult.OK)
            return;

        // A minute-stamped subfolder keeps separate backups apart. It is created on the worker
        // thread, and only after the user confirms.
        string destRoot = Path.Combine(fb.SelectedPath, $"블랙박스영상_{DateTime.Now:yyyyMMdd_HHmm}");
        long mb = sel.Sum(v => v.SizeBytes) / 1024 / 1024;
        if (!UiStyle.ShowConfirm(this, "💾  선택 영상 백업", UiStyle.Accent,
            $"고른 영상 {sel.Count}편(약 {mb:N0}MB)을\n{fb.SelectedPath} 아래에 저장할까요?",
            "저장", UiStyle.Accent, "취  소"))
            return;

        _lblStatus.ForeColor = Color.FromArgb(90, 100, 115);

        int done = 0, fail = 0;
        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(destRoot);
                foreach (BlackboxVideoItem it in sel)
                {
                    try
                    {
                        string name = Path.GetFileName(it.FullPath);
                        string dest = Path.Combine(destRoot, name);
                        // Name clashes get a counter: if "a.avi" exists the copy becomes
                        // "a(1).avi", then "a(2).avi".
                        int dup = 1;
                        while (File.Exists(dest))
                            dest = Path.Combine(destRoot, $"{Path.GetFileNameWithoutExtension(name)}({dup++}){Path.GetExtension(name)}");
                        // Overwrite is off, so a file appearing between the check and the copy
                        // counts as a failure instead of being replaced.
                        File.Copy(it.FullPath, dest, false);
                        done++;
                    }
                    catch { fail++; }

                    // Copies the count so each posted label update shows its own value rather than
                    // a later one.
                    int d = done;
                    if (!IsDisposed)
                        BeginInvoke(() =>
                        {
                            if (!IsDisposed) _lblStatus.Text = $"백업 중... {d}/{sel.Count}편";
                        });
                }
            });
        }
        catch (Exception ex)
        {
            // Reached when the worker throws as a whole, such as when the folder cannot be
            // created; failures on single files only raise `fail`.
            _log($"[블랙박스 영상] 백업 실패: {ex.Message}");
            SettingsForm.ShowInfoCard(this, "⚠  백업 실패", ex.Message, UiStyle.Danger);
            return;
        }

        _log($"[블랙박스 영상] 백업: {done}편 저장, 실패 {fail} → {destRoot}");
        _lblStatus.ForeColor = UiStyle.Success;
        _lblStatus.Text = $"✅ {done}편 백업 완료" + (fail > 0 ? $" (실패 {fail})" : "");
        if (UiStyle.ShowConfirm(this, "✅  백업 완료", UiStyle.Success,
            $"영상 {done}편을 저장했습니다." + (fail > 0 ? $"\n(복사 실패 {fail}편)" : "") +
            $"\n\n{destRoot}\n\n저장한 폴더를 열까요?",
            "폴더 열기", UiStyle.Accent, "취  소"))
        {
            try { Process.Start(new System.Diagnostics.ProcessStartInfo(destRoot) { UseShellExecute = true }); }
            catch { }
        }
    }

    private void OpenInVlc()
    {
        // With no VLC found, the user is only offered the installer download and the method
        // returns.
        string? vlc = BlackboxCardService.FindVlc();
        if (vlc == null)
        {
            if (UiStyle.ShowConfirm(this, "🎞  VLC 무료 플레이어", UiStyle.Accent,
                "이 컴퓨터에 VLC 플레이어가 없습니다.\n\n" +
                "VLC(무료)를 설치하면 블랙박스 2채널(전방+후방) 영상처럼\n" +
                "윈도우 기본 플레이어로 안 열리는 영상도 볼 수 있습니다.\n\n" +
                "설치 파일을 내려받을까요? (받은 파일을 실행하면 설치됩니다)",
                "설치 파일 받기", UiStyle.Accent, "취  소"))
            {
                try
                {
                    Process.Start(new System.Diagnostics.ProcessStartInfo("https://downloads.example/tools/vlc-3.0.23-win64.exe")
                    { UseShellExecute = true });
                }
                catch (Exception ex) { _log("[블랙박스 영상] VLC 링크 열기 실패: " + ex.Message); }
            }
            return;
        }

        // Current row together with its pair, if any; otherwise the whole card.
        var files = new List<string>();
        // Opens the current row with its partner, or the whole drive when no row is selected or
        // the file is gone.
        if (_grid.CurrentRow?.Tag is BlackboxVideoItem v && File.Exists(v.FullPath))
        {
            files.Add(v.FullPath);
            if (_grid.CurrentRow.Cells["file"].Tag is BlackboxVideoItem sub && File.Exists(sub.FullPath))
                files.Add(sub.FullPath);
        }
        else
        {
            files.Add(_driveRoot);
        }

        // Each path is quoted so names with spaces reach VLC as one argument.
        string args = string.Join(" ", files.Select(p => "\"" + p + "\""));
        try
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(vlc) { Arguments = args, UseShellExecute = false });
            _log("[블랙박스 영상] VLC 로 열기: " + string.Join(" + ", files.Select(System.IO.Path.GetFileName)));
        }
        catch (Exception ex)
        {
            _log("[블랙박스 영상] VLC 실행 실패: " + ex.Message);
            SettingsForm.ShowInfoCard(this, "⚠  VLC 실행 실패", ex.Message, UiStyle.Warning);
        }
    }

    private void RunCardViewer()
    {
        try
        {
            // The card viewer path is relative to the drive root and runs with the root as its
            // working directory. If it fails, the folder opens in Explorer instead.
            Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(_driveRoot, _viewerExe!),
                WorkingDirectory = _driveRoot,
                UseShellExecute = true
            });
            _log("[블랙박스 영상] 카드 뷰어 실행: " + _viewerExe);
        }
        catch (Exception ex)
        {
            _log("[블랙박스 영상] 카드 뷰어 실행 실패(" + ex.Message + ") - 탐색기로 엽니다.");
            OpenFolder();
        }
    }

    private void RunInstalledViewer()
    {
        try
        {
            // The button exists only when this path is set, which the null-forgiving operator
            // relies on.
            Process.Start(new System.Diagnostics.ProcessStartInfo(_installedViewer!) { UseShellExecute = true });
            _log("[블랙박스 영상] 설치된 제조사 뷰어 실행: " + _installedViewer);
        }
        catch (Exception ex)
        {
            _log("[블랙박스 영상] 설치된 뷰어 실행 실패: " + ex.Message);
        }
    }

    private void OpenViewerUrl()
    {
        // A viewer package on the card takes priority over the web page. The button is only added
        // when at least one of the two is set.
        string target = _viewerUrl != null
            ? System.IO.Path.Combine(_driveRoot, _viewerUrl)
            : _viewerWebUrl!;
        try
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            _log("[블랙박스 영상] 뷰어 다운로드 페이지 열기: " + target);
        }
        catch (Exception ex)
        {
            _log("[블랙박스 영상] 뷰어 링크 열기 실패: " + ex.Message);
        }
    }
}
