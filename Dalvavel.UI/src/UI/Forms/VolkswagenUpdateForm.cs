/*
 * Drives a three-step dialog: pick a vehicle group, download that group's map archive into a fixed
 * subfolder of the configured download path, then install it onto a removable drive. On Shown,
 * LoadGroupsAsync replaces the default group list, preselects a guess from the model name and
 * fills _sizes with HEAD content lengths. Those sizes later serve as the expected size for
 * resuming, the disk-space check and the completeness check before install. DownloadAsync and
 * PutAsync share _busy, _cts and the enabled state of the controls, and the Go button becomes a
 * stop button while _busy is set. GetAsync resumes from the current file length, and a failed
 * download falls back from the official URL to R2Url and then to a Drive id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>폭스바겐(SEAT·Škoda) 내비 지도 받기. 제조사에서 모델별 지도 zip을 스트리밍으로 받아
/// 사용 경로(환경설정 → 사용 경로) 아래 폭스바겐 폴더에 두고, 받은 지도를 메모리(USB)에 넣는다.</summary>
public sealed class VolkswagenUpdateForm : Form
{
    /// <summary>둘러보기·로그 기록 — 화면에 보이는 말을 보고서에도 적는다.</summary>
    public static Action<string, string, bool>? Note;

    /// <summary>
    /// Swallows any exception thrown by the Note hook, so reporting cannot interrupt the UI flow.
    /// </summary>
    private static void Say(string what, string step, bool ok)
    {
        try { Note?.Invoke(what, step, ok); } catch { }
    }

    private readonly Action<string>? _log;
    private readonly string _modelName;
    private readonly Button _btnGo;
    private readonly Button _btnFolder;
    private readonly Button _btnPdf;
    private readonly Button _btnPut;
    /// <summary>
    /// Set for the whole of DownloadAsync and PutAsync. It makes the Go click cancel instead of
    /// start, makes FormClosing ask before closing, and makes PutAsync return at once.
    /// </summary>
    private bool _busy;

    /// <summary>96 DPI 기준 크기를 이 창의 DPI 에 맞춘다</summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>
    /// Settings are reloaded on every access, and C:\DALVAVEL is used if loading throws. For
    /// example, a usable path of D:\Maps gives D:\Maps\Volkswagen.
    /// </summary>
    private static string WorkRoot
    {
        get
        {
            string root;
            try { root = new AppSettingsService().Load().UsableDownloadPath; }
            catch { root = @"C:\DALVAVEL"; }
            return Path.Combine(root, "Volkswagen");
        }
    }

    /// <summary>
    /// Cancelled by the stop click and by FormClosed. A cancelled source cannot be reset, so
    /// DownloadAsync and PutAsync create a new one before starting if it is already cancelled.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>차종별 지도 묶음 — 제조사 목록 전수에서 파일마다 모델(Keys)이 붙은 것을 엮어 받은 것</summary>
    private List<VolkswagenNaviService.Group> _groups = VolkswagenNaviService.Defaults();
    private readonly List<RadioButton> _radios = new();
    /// <summary>
    /// Keyed by group index. A value of 0, or a missing key, means the size is unknown, and callers
    /// then skip size-based checks.
    /// </summary>
    private readonly Dictionary<int, long> _sizes = new();   // 파일 크기(HEAD) — 다 받았는지 가늠
    private readonly Label _status = new();
    private readonly Label _where = new();
    private readonly RoundBar _bar = new();
    private readonly ComboBox _drives = new();
    /// <summary>
    /// Set when a download starts; OpenFolder prefers it over the current selection.
    /// </summary>
    private string _lastFile = "";

    public VolkswagenUpdateForm(string modelName, Action<string>? log = null)
    {
        _modelName = modelName ?? "";
        _log = log;

        BackColor = Color.FromArgb(244, 247, 251);
        ShowInTaskbar = false;
        // Every layout number goes through S, so at 144 DPI S(620) = 930 pixels.
        ClientSize = new Size(S(620), S(640));
        int contentTop = UiStyle.ApplyCardChrome(this, "🚗", "폭스바겐 내비게이션 지도 받기", showMin: false, showMax: true, articleCenter: false);
        var accent = UiStyle.Accent;
        var mono = new Font("맑은 고딕", 9.5f);

        int y = contentTop + S(18);
        Section("차종 고르기", "STEP 1", ref y);
        y += S(30);
        // One radio per default group, tagged with its index. The size suffix is replaced once
        // LoadGroupsAsync gets a HEAD answer.
        for (int i = 0; i < _groups.Count; i++)
        {
            var rb = new RadioButton
            {
                Text = _groups[i].Title + "   · 크기 확인 중",
                Location = new Point(S(64), y), AutoSize = true,
                Font = new Font("맑은 고딕", 10f), ForeColor = Color.FromArgb(50, 60, 75),
                BackColor = Color.Transparent, Tag = i,
            };
            rb.CheckedChanged += (_, _) => { if (rb.Checked) ShowWhere(); };
            _radios.Add(rb);
            Controls.Add(rb);
            y += S(30);
        }
        Controls.Add(new Label
        {
            Text = "차종마다 파일이 다릅니다. 같은 크기라도 다른 차종 파일을 넣으면 안 됩니다.",
            Location = new Point(S(64), y + S(2)), AutoSize = true,
            Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(150, 158, 172),
            BackColor = Color.Transparent,
        });
        y += S(36);

        Section("지도 받기", "STEP 2", ref y);
        y += S(30);
        _bar.Location = new Point(S(64), y);
        _bar.Size = new Size(S(470), S(14));
        _bar.Visible = false;
        Controls.Add(_bar);
        y += S(22);
        _status.Location = new Point(S(64), y);
        _status.AutoSize = true;
        _status.Font = mono;
        _status.ForeColor = Color.FromArgb(90, 100, 115);
        _status.BackColor = Color.Transparent;
        _status.Text = "차종을 고르고 [받기 시작] 을 누르세요.";
        Controls.Add(_status);
        y += S(24);
        _where.Location = new Point(S(64), y);
        _where.AutoSize = true;
        _where.Font = new Font("맑은 고딕", 8.5f);
        _where.ForeColor = Color.FromArgb(150, 158, 172);
        _where.BackColor = Color.Transparent;
        Controls.Add(_where);
        y += S(34);

        _btnGo = UiStyle.MakeCardButton("⬇  받기 시작", new Point(S(64), y), new Size(S(220), S(46)), accent);
        _btnGo.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        // While _busy this only cancels; the running DownloadAsync then catches the cancellation
        // and resets the button text in its finally.
        _btnGo.Click += async (_, _) =>
        {
            if (_busy) _cts.Cancel();
            else await DownloadAsync();
        };
        Controls.Add(_btnGo);
        _btnFolder = UiStyle.MakeSoftButton("📂  폴더 열기", new Point(S(296), y), new Size(S(120), S(46)));
        _btnFolder.Click += (_, _) => OpenFolder();
        Controls.Add(_btnFolder);
        _btnPdf = UiStyle.MakeSoftButton("📄  설명서", new Point(S(424), y), new Size(S(110), S(46)));
        _btnPdf.Click += (_, _) => OpenPdf();
        Controls.Add(_btnPdf);
        y += S(54);
        Controls.Add(new Label
        {
            Text = "창을 닫아도 받은 만큼은 남습니다. 다시 열면 이어서 받습니다.",
            Location = new Point(S(64), y), AutoSize = true,
            Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(150, 158, 172),
            BackColor = Color.Transparent,
        });
        y += S(30);

        Section("메모리에 넣기", "STEP 3", ref y);
        y += S(30);
        _drives.DropDownStyle = ComboBoxStyle.DropDownList;
        _drives.Font = new Font("맑은 고딕", 10f);
        _drives.Location = new Point(S(64), y + S(6));
        _drives.Width = S(250);
        Controls.Add(_drives);
        var btnDrv = UiStyle.MakeSoftButton("↻", new Point(S(320), y + S(4)), new Size(S(36), S(30)));
        btnDrv.Click += (_, _) => FillDrives();
        Controls.Add(btnDrv);
        _btnPut = UiStyle.MakeCardButton("💾  메모리에 넣기", new Point(S(364), y), new Size(S(170), S(40)), accent);
        _btnPut.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnPut.Click += async (_, _) => await PutAsync();
        Controls.Add(_btnPut);
        y += S(48);
        Controls.Add(new Label
        {
            Text = "메모리의 Data·Meta 폴더만 새 지도로 바꿉니다(다른 파일은 그대로). 넣은 뒤 차에 꽂고\nHome 버튼 2~3초 → 서비스 모드 → 소프트웨어 업데이트 → Update → USB → Start update.",
            Location = new Point(S(64), y), AutoSize = true,
            Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(150, 158, 172),
            BackColor = Color.Transparent,
        });
        // Fills the drive list once at construction; the ↻ button and the end of PutAsync refill
        // it.
        FillDrives();

        StartPosition = FormStartPosition.Manual;
        // Centres the dialog on its owner, with Math.Max keeping the top edge at or below 0 on
        // screen.
        Load += (_, _) =>
        {
            // 주인: 실행 창 가운데
            if (Owner != null)
                Location = new Point(Owner.Left + (Owner.Width - Width) / 2, Math.Max(0, Owner.Top + (Owner.Height - Height) / 2));
        };
        // Runs on Shown, so the window is visible before the network calls start.
        Shown += async (_, _) => await LoadGroupsAsync();
        // Prompts only while busy. Choosing to keep downloading cancels the close. Closing anyway
        // lets FormClosed cancel _cts, which stops the transfer and leaves the partial file for
        // resuming.
        FormClosing += (_, e) =>
        {
            if (!_busy) return;
            // 그냥 닫으면 받기만 멈추지 않고 창도 닫힌다 — 어느 쪽인지 대화로 정한다(받은 만큼은 남아 다음에 이어 받는다)
            if (!UiStyle.ShowConfirm(this, "받는 중입니다", UiStyle.Warning,
                    "지금 닫으면 받기를 멈춥니다.\n받은 만큼은 남아 있어 다시 열면 이어서 받습니다.",
                    "닫  기", UiStyle.Warning, "계속 받기"))
                e.Cancel = true;
        };
        FormClosed += (_, _) => _cts.Cancel();
    }

    /// <summary>
    /// Returns the Tag of the checked radio, or -1 when none is checked.
    /// </summary>
    private int Picked
    {
        get
        {
            foreach (var rb in _radios)
                if (rb.Checked) return (int)rb.Tag!;
            return -1;
        }
    }

    /// <summary>제조사 목록을 받아 그룹별 크기와 받아 둔 크기를 보여 준다</summary>
    private async Task LoadGroupsAsync()
    {
        _groups = await VolkswagenNaviService.LoadAsync(_cts.Token);
        int guess = VolkswagenNaviService.Guess(_groups, _modelName);
        // The guess is applied only when it indexes an existing radio.
        if (guess >= 0 && guess < _radios.Count) _radios[guess].Checked = true;
        Say("창", "열림 · " + _modelName + " → " + (guess >= 0 ? _groups[guess].FileName : "차종 모름"), true);
        // One client with a 15-second timeout is reused for the HEAD requests, which run one group
        // at a time.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        for (int i = 0; i < _groups.Count; i++)
        {
            long len = 0;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, _groups[i].Url);
                using var resp = await http.SendAsync(req, _cts.Token);
                // A missing Content-Length counts as 0, the same as a failed request.
                if (resp.IsSuccessStatusCode) len = resp.Content.Headers.ContentLength ?? 0;
            }
            catch (OperationCanceledException) { return; }
            catch { }
            // 제조사가 빈 응답을 돌려줄 때가 있다 — 우리 사본에서 본다
            if (len <= 0)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Head, VolkswagenNaviService.R2Url(_groups[i].FileName));
                    using var resp = await http.SendAsync(req, _cts.Token);
                    if (resp.IsSuccessStatusCode) len = resp.Content.Headers.ContentLength ?? 0;
                }
                catch (OperationCanceledException) { return; }
                catch { }
            }
            // Stores 0 when both sources gave no length, which marks the size as unknown for later
            // steps.
            _sizes[i] = len;
            // The awaits above can finish after the window has closed, so controls are not touched
            // once it is disposed.
            if (IsDisposed) return;
            long have = FileLen(Path.Combine(WorkRoot, _groups[i].FileName));
            // With len = 8 GB and have = 2 GB, the suffix shows 8.0GB and a 25% partial marker;
            // have ≥ len shows the done mark instead.
            string extra = len > 0
                ? "   · " + Gb(len) + (have >= len ? "  ✓ 받아 둠"
                               : have > 0 ? $"  (받다 멈춤 {have * 100 / len}%)" : "")
                : "   · 제조사 서버 응답 없음";
            _radios[i].Text = _groups[i].Title + extra;
        }
        ShowWhere();
    }

    private void ShowWhere()
    {
        int k = Picked;
        if (k < 0) { _where.Text = ""; return; }
        _where.Text = "받는 곳: " + Path.Combine(WorkRoot, _groups[k].FileName);
    }

    private async Task DownloadAsync()
    {
        int k = Picked;
        if (k < 0)
        {
            _status.ForeColor = UiStyle.Warning;
            _status.Text = "차종을 먼저 골라 주세요.";
            return;
        }
        // Replaces a source that a previous stop already cancelled, so the new download is not
        // cancelled immediately.
        if (_cts.IsCancellationRequested) _cts = new();
        var group = _groups[k];
        string dest = Path.Combine(WorkRoot, group.FileName);
        _lastFile = dest;
        _busy = true;
        // Radios are locked so Picked, and with it the target file, cannot change mid-download.
        foreach (var rb in _radios) rb.Enabled = false;
        _btnGo.Text = "■  멈추기";
        _bar.Visible = true;
        _status.ForeColor = Color.FromArgb(90, 100, 115);
        try
        {
            Directory.CreateDirectory(WorkRoot);
            long want = _sizes.TryGetValue(k, out long w) ? w : 0;
            long have = FileLen(dest);
            if (want > 0)
            {
                long free = new DriveInfo(Path.GetPathRoot(dest)!).AvailableFreeSpace;
                // 2L << 30 is 2 GB of headroom. For example, want = 10 GB and have = 4 GB need 8
                // GB free.
                long need = want - have + (2L << 30);   // 남은 만큼에 2GB 여유
                if (free < need)
                {
                    _status.ForeColor = UiStyle.Danger;
                    _status.Text = $"하드 자리가 모자랍니다 - {Gb(need)} 필요, {Gb(free)} 남음. 환경설정에서 받는 곳을 넓은 드라이브로 바꿔 주세요.";
                    Say("받기", $"★자리 모자람 · {group.FileName} 필요 {Gb(need)} 남음 {Gb(free)}", false);
                    return;
                }
            }
            // An exact size match skips the network entirely; this test only applies when the size
            // is known.
            if (want > 0 && have == want)
            {
                _bar.Value = 100;
                Done(group, "이미 받아 둔 파일입니다");
                return;
            }
            bool fine = false;
            try
            {
                _status.Text = "폭스바겐 서버에서 받는 중... (" + group.FileName + ")";
                await GetAsync(group.Url, dest, want, _cts.Token);
                fine = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception official)
            {
                // 제조사 서버에서 못 받으면 우리 사본(R2)에서, 거기도 안 되면 구글 드라이브에서 받는다
                _log?.Invoke("[폭스바겐] 제조사 서버에서 못 받음 - " + official.Message);
                try
                {
                    _status.ForeColor = UiStyle.Warning;
                    _status.Text = "폭스바겐 서버가 응답하지 않아 맵토리 사본에서 받습니다 (" + group.FileName + ")";
                    Say("받기", "제조사 실패 → 우리 사본 · " + official.Message, false);
                    // Writes to the same dest, so any bytes already received are kept and GetAsync
                    // resumes from them.
                    await GetAsync(VolkswagenNaviService.R2Url(group.FileName), dest, want, _cts.Token);
                    fine = true;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception mine)
                {
                    _log?.Invoke("[폭스바겐] 우리 사본에서도 못 받음 - " + mine.Message);
                    // Without a Drive id, the mirror's exception is rethrown to the outer handler,
                    // which shows its message.
                    if (group.GDriveId.Length == 0) throw;
                    _status.ForeColor = UiStyle.Warning;
                    _status.Text = "맵토리 구글 드라이브에서 받습니다 (" + group.FileName + ")";
                    Say("받기", "사본도 실패 → 구글 · " + mine.Message, false);
                    await GetAsync(VolkswagenNaviService.GDriveUrl(group.GDriveId), dest, want, _cts.Token);
                    fine = true;
                }
            }
            // Reached only after one of the sources completed without throwing.
            if (fine) Done(group, "다 받았습니다");
        }
        catch (OperationCanceledException)
        {
            // The status is updated only if the form still exists, because cancellation also comes
            // from FormClosed.
            if (!IsDisposed)
            {
                _status.ForeColor = UiStyle.Warning;
                _status.Text = "멈췄습니다. 다시 [받기 시작] 을 누르면 이어서 받습니다.";
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                _status.ForeColor = UiStyle.Danger;
                _status.Text = "받기 실패: " + ex.Message;
            }
            Say("받기", "★받기 실패 · " + group.FileName + " · " + ex.Message, false);
        }
        finally
        {
            // Runs on every exit path, including the early returns for low space and an
            // already-complete file.
            _busy = false;
            if (!IsDisposed)
            {
                foreach (var rb in _radios) rb.Enabled = true;
                _btnGo.Text = "⬇  받기 시작";
            }
        }
    }

    private void Done(VolkswagenNaviService.Group g, string what)
    {
        _status.ForeColor = Color.FromArgb(28, 122, 60);
        _status.Text = "✅ " + what + " - 파일을 풀어 USB(또는 SD)에 넣고 차에서 업데이트하세요.";
        _log?.Invoke("[폭스바겐] " + what + ": " + g.FileName);
        Say("받기", what + " · " + g.FileName, true);
    }

    /// <summary>받기 — 이미 받은 만큼 뒤에서 이어 받고, 끊겨도 그대로 남는다. want가 0이면 받은 크기까지.</summary>
    private async Task GetAsync(string url, string dest, long want, CancellationToken ct)
    {
        // No timeout because the archives run to gigabytes; only ct can stop the transfer.
        using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        long have = FileLen(dest);
        using var msg = new HttpRequestMessage(HttpMethod.Get, url);
        // Requests bytes from have to the end, so an existing partial file is continued rather
        // than restarted.
        if (have > 0) msg.Headers.Range = new(have, null);
        using var resp = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 416 with a partial file usually means nothing is left to fetch. The target size d
        // comes from want or from the Content-Range total. If have equals d, the method returns.
        // If have exceeds d, the file is deleted and the method calls itself once with have back
        // at 0. Otherwise execution falls through to EnsureSuccessStatusCode, which throws.
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
        {
            long d = want > 0 ? want : (resp.Content.Headers.ContentRange?.Length ?? 0);
            if (d <= 0 || have == d) return;                  // 이미 다 받음
            if (have > d) { resp.Dispose(); File.Delete(dest); await GetAsync(url, dest, want, ct); return; }  // 사본이 제조사 크기와 다름 — 새로 받는다
        }
        resp.EnsureSuccessStatusCode();
        // A 200 reply means the server ignored the Range request. In that case the file is
        // recreated with FileMode.Create and counting restarts from zero.
        bool append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
        if (!append) have = 0;
        // When want is unknown the total is derived from the reply. For example, have = 3 GB plus
        // a 206 body of 1 GB gives a total of 4 GB.
        long total = want > 0 ? want : have + (resp.Content.Headers.ContentLength ?? 0);
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var dst = new FileStream(dest, append ? FileMode.Append : FileMode.Create,
                                       FileAccess.Write, FileShare.Read, 1 << 20);
        var buf = new byte[1 << 20];
        // mark holds the starting offset, so the speed counts only bytes received in this call.
        long done = have, mark = have;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double lastT = 0;
        int read;
        while ((read = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, read), ct);
            done += read;
            double s = sw.Elapsed.TotalSeconds;
            // Progress is refreshed at most every half second. mbps is the average over the whole
            // elapsed time, floored at 0.5 s.
            if (s - lastT >= 0.5)
            {
                double mbps = (done - mark) / Math.Max(0.5, s) / 1048576;
                lastT = s;
                int pct = total > 0 ? (int)(done * 100 / total) : 0;
                // The ETA is shown only when the total is known and the speed is above 0.1 MB/s,
                // to avoid huge estimates.
                string etaS = total > 0 && mbps > 0.1 ? Eta((total - done) / (mbps * 1048576)) : "";
                string line = $"{Gb(done)} / {(total > 0 ? Gb(total) : "?")} · {mbps:0.0}MB/s"
                            + (etaS.Length > 0 ? " · 약 " + etaS + " 남음" : "");
                try
                {
                    // Continuations may run off the UI thread, so updates are posted with
                    // BeginInvoke, and posting errors during close are ignored.
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() => { _bar.Value = Math.Clamp(pct, 0, 100); _status.Text = line; }));
                }
                catch { }
            }
        }
        // A stream that ends early leaves a partial file. The IOException lets DownloadAsync try
        // the next source, which resumes from that file.
        if (total > 0 && done < total)
            // 끊긴 것이니 이어 받을 수 있게 파일은 그대로 둔다
            throw new IOException($"받다 끊겼습니다({Gb(done)} / {Gb(total)}) - 다시 누르면 이어 받습니다.");
    }

    // ── 받아 둔 지도 → 메모리(USB)에 넣기 ──────────────────────────

    /// <summary>메모리로 쓸 이동식 드라이브만 고른다</summary>
    private void FillDrives()
    {
        _drives.Items.Clear();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // IsReady skips card readers without media. Any drive whose properties throw is
                // skipped by the catch.
                if (d.DriveType != DriveType.Removable || !d.IsReady) continue;   // SD 리더도 이동식으로 잡힌다
                _drives.Items.Add(new DriveItem(d.RootDirectory.FullName, d.DriveFormat,
                                                d.AvailableFreeSpace, d.TotalSize, d.VolumeLabel));
            }
            catch { }
        }
        // The placeholder is a plain string, so SelectedItem is not a DriveItem and PutAsync
        // refuses to proceed.
        if (_drives.Items.Count > 0) _drives.SelectedIndex = 0;
        else { _drives.Items.Add("메모리(USB)를 꽂고 ↻ 를 누르세요"); _drives.SelectedIndex = 0; }
    }

    private sealed record DriveItem(string Root, string Fs, long Free, long Total, string Label)
    {
        /// <summary>
        /// This text appears both in the combo box and in the install confirmation dialog.
        /// </summary>
        public override string ToString() => $"{Root.TrimEnd('\\')} {Label} · {Fs} · {Gb(Free)} 남음";
    }

    /// <summary>
    /// Returns 0 for a missing folder and also when enumeration throws.
    /// </summary>
    private static long DirSize(string p)
    {
        try
        {
            return Directory.Exists(p)
                ? new DirectoryInfo(p).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }
        catch { return 0; }
    }

    private async Task PutAsync()
    {
        if (_busy) return;
        int k = Picked;
        if (k < 0)
        {
            _status.ForeColor = UiStyle.Warning;
            _status.Text = "차종을 먼저 골라 주세요.";
            return;
        }
        var g = _groups[k];
        string file = Path.Combine(WorkRoot, g.FileName);
        long want = _sizes.TryGetValue(k, out long w) ? w : 0;
        // With a known size the file must match it exactly; with an unknown size, existence alone
        // is enough.
        if (!File.Exists(file) || (want > 0 && FileLen(file) != want))
        {
            _status.ForeColor = UiStyle.Warning;
            _status.Text = "먼저 STEP 2 에서 지도를 끝까지 받아 주세요.";
            return;
        }
        if (_drives.SelectedItem is not DriveItem dv)
        {
            _status.ForeColor = UiStyle.Warning;
            _status.Text = "메모리(USB)를 꽂고 ↻ 를 눌러 고르세요.";
            return;
        }

        if (_cts.IsCancellationRequested) _cts = new();
        _busy = true;
        _btnPut.Enabled = false;
        _btnGo.Enabled = false;
        foreach (var rb in _radios) rb.Enabled = false;
        _bar.Visible = true;
        _bar.Value = 0;
        _status.ForeColor = Color.FromArgb(90, 100, 115);
        _status.Text = "압축 안을 살피는 중...";
        try
        {
            // Inspect reads the archive on a worker thread. Its plan supplies Biggest, TotalBytes
            // and NeedsStage for the checks below.
            var plan = await Task.Run(() => VolkswagenMapInstaller.Inspect(file));

            // touareg_my24 차종은 폭스바겐 설명서대로 NTFS 메모리에만 넣는다.
            // FAT 계열 메모리에는 4GB 넘는 파일을 넣을 수 없다.
            bool needsNtfs = Array.IndexOf(g.Keys, "touareg_my24") >= 0;
            // FAT and FAT32 are caught by the prefix test; exFAT is excluded explicitly.
            bool fatLike = dv.Fs.StartsWith("FAT", StringComparison.OrdinalIgnoreCase)
                        && !dv.Fs.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
            string? why =
                needsNtfs && !dv.Fs.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                    ? "이 차종은 메모리를 NTFS 로 포맷해야 합니다(폭스바겐 설명서). 지금 " + dv.Fs + " 입니다."
                : fatLike && plan.Biggest >= uint.MaxValue
                    ? $"이 지도에는 4GB 가 넘는 파일({Gb(plan.Biggest)})이 있어 {dv.Fs} 메모리에는 못 넣습니다. exFAT 또는 NTFS 로 포맷해 주세요."
                : null;
            // Existing Data and Meta are counted as usable space because the install replaces
            // them.
            long held = DirSize(Path.Combine(dv.Root, "Data")) + DirSize(Path.Combine(dv.Root, "Meta"));
            // Keeps a 200 MB margin. For example, a 6 GB plan needs 6.2 GB of free space plus the
            // space held by the old folders.
            if (why == null && dv.Free + held < plan.TotalBytes + (200L << 20))
                why = $"메모리 자리가 모자랍니다 - {Gb(plan.TotalBytes)} 필요, {Gb(dv.Free + held)} 쓸 수 있음.";
            var stage = Path.Combine(WorkRoot, "_풀기");
            // Staging extracts on the work drive, and needs the plan's size plus 1 GB free there.
            if (why == null && plan.NeedsStage)
            {
                long free = new DriveInfo(Path.GetPathRoot(stage)!).AvailableFreeSpace;
                if (free < plan.TotalBytes + (1L << 30))
                    why = $"이 지도는 PC 에서 한 번 더 풀어야 해서 하드에 {Gb(plan.TotalBytes)} 가 더 필요합니다(남음 {Gb(free)}).";
            }
            if (why != null)
            {
                _status.ForeColor = UiStyle.Danger;
                _status.Text = why;
                Say("넣기", $"★막음 · {g.FileName} → {dv.Fs} · {why}", false);
                return;
            }

            // Nothing is written before this confirmation; declining returns with the controls
            // restored by the finally.
            if (!UiStyle.ShowConfirm(this, "💾  메모리에 넣기", UiStyle.TitleNavy,
                    $"{dv}\n\n" +
                    $"이 메모리의 Data·Meta 폴더를 새 지도로 바꿉니다.\n다른 파일은 그대로 둡니다.\n\n" +
                    (plan.NeedsStage ? "이 지도는 두 번 풀어야 해서 10분 넘게 걸립니다." : "몇 분 걸립니다.")
                    + " 메모리를 뽑지 마세요.", "넣  기", UiStyle.Accent, "취  소"))
                return;

            // Called from the installer's worker thread, so the UI update is marshalled the same
            // way as in GetAsync.
            var prog = new VolkswagenMapInstaller.Progress((done, total, what) =>
            {
                int pct = total > 0 ? (int)(done * 100 / total) : 0;
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() =>
                        {
                            _bar.Value = Math.Clamp(pct, 0, 100);
                            _status.Text = $"{what}  ({Gb(done)} / {Gb(total)})";
                        }));
                }
                catch { }
            });
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Say("넣기", $"시작 · {g.FileName} → {dv.Root} {dv.Fs}", true);
            // Install's returned count is shown to the user as the number of items written.
            int n = await Task.Run(() => VolkswagenMapInstaller.Install(file, dv.Root, stage, prog, _cts.Token));
            _bar.Value = 100;
            _status.ForeColor = Color.FromArgb(28, 122, 60);
            _status.Text = $"✅ 메모리에 넣었습니다({n}개 · {sw.Elapsed.TotalMinutes:0}분). 메모리를 뽑아 차에 꽂고 업데이트하세요.";
            Say("넣기", $"완료 · {g.FileName} · {n}개 · {sw.Elapsed.TotalMinutes:0.0}분", true);
            _log?.Invoke($"[폭스바겐] 메모리에 넣음: {g.FileName} → {dv.Root} ({n}개)");
            UiStyle.ShowNotice(this, "✅", "메모리에 넣었습니다",
                "메모리를 뽑아 차의 데이터 USB 포트(주로 센터 콘솔)에 꽂고\n" +
                "Home 버튼을 2~3초 눌러 서비스 모드 →\n" +
                "소프트웨어 업데이트/버전 → 업데이트 시작 → Update → USB → Start update.\n\n" +
                "끝나면 Resume 을 누르세요. 자세한 그림은 [설명서].", Color.FromArgb(28, 122, 60));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                _status.ForeColor = UiStyle.Danger;
                _status.Text = "메모리에 넣지 못했습니다: " + ex.Message;
            }
            Say("넣기", $"★실패 · {g.FileName} · {ex.Message}", false);
        }
        finally
        {
            _busy = false;
            if (!IsDisposed)
            {
                _btnPut.Enabled = true;
                _btnGo.Enabled = true;
                foreach (var rb in _radios) rb.Enabled = true;
                // Refreshes the drive list so the shown free space reflects the new contents.
                FillDrives();
            }
        }
    }

    private void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(WorkRoot);
            int k = Picked;
            // dir holds a file path; when that file exists, /select opens its folder with the file
            // highlighted.
            string dir = _lastFile.Length > 0 ? _lastFile
                       : (k >= 0 ? Path.Combine(WorkRoot, _groups[k].FileName) : "");
            if (dir.Length > 0 && File.Exists(dir))
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dir + "\"");
            else
                System.Diagnostics.Process.Start("explorer.exe", "\"" + WorkRoot + "\"");
        }
        catch { }
    }

    private void OpenPdf()
    {
        int k = Picked;
        if (k < 0) { _status.Text = "차종을 먼저 골라 주세요."; return; }
        try
        {
            // 제조사 PDF 주소에는 공백이 있다 — %20 으로 바꿔 넘긴다
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _groups[k].Pdf.Replace(" ", "%20"), UseShellExecute = true,
            });
        }
        catch { }
    }

    /// <summary>
    /// A missing or unreadable file reads as length 0, which the callers treat as not started.
    /// </summary>
    private static long FileLen(string p)
    {
        try { return File.Exists(p) ? new FileInfo(p).Length : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Uses binary units: 1,610,612,736 bytes shows as 1.5GB, and 524,288,000 bytes as 500MB.
    /// </summary>
    private static string Gb(long b) => b >= 1L << 30 ? $"{b / 1073741824.0:0.0}GB" : $"{b / 1048576.0:0}MB";

    /// <summary>
    /// 45 s gives 45초, 600 s gives 10분, and 5000 s gives 1시간 23분.
    /// </summary>
    private static string Eta(double sec)
    {
        if (sec < 60) return $"{sec:0}초";
        if (sec < 3600) return $"{sec / 60:0}분";
        return $"{(int)(sec / 3600)}시간 {(int)(sec % 3600 / 60)}분";
    }

    /// <summary>
    /// Adds the step tag at the left margin and the title at x 64, raised by 2. y is read here but
    /// not advanced; callers add the gap themselves.
    /// </summary>
    private void Section(string t, string step, ref int y)
    {
        Controls.Add(new Label
        {
            Text = step, Location = new Point(S(24), y), AutoSize = true,
            Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
            ForeColor = UiStyle.Accent, BackColor = Color.Transparent,
        });
        Controls.Add(new Label
        {
            Text = t, Location = new Point(S(64), y - S(2)), AutoSize = true,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy, BackColor = Color.Transparent,
        });
    }
}
