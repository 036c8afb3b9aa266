using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using Dalvavel.Core.Services;
using Dalvavel.UI.RemoteSupport;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 원격지원 상담 창 (본사 쪽). 본사 중계 서버에 Viewer 로 붙어, 매장이 불러 준 코드(또는 상시 접속
/// 지점의 접속코드)로 매장 화면을 보고 마우스·키보드를 보낸다. 파일은 [📁 파일 가져오기] 창으로.
/// 주고받는 메시지는 <see cref="RemoteSupportAgent"/> 머리말 참고.
/// </summary>
public sealed class RemoteViewerForm : Form
{
    private readonly UnattendedBranch? _target;
    private readonly string _grant;
    private readonly TextBox _txtCode = new();
    private readonly Button _btnConnect;
    private readonly Label _lblStatus = new();
    private readonly Button _btnRefresh, _btnFiles, _btnBlock, _btnCad, _btnTaskMgr, _btnClose;
    private readonly ScreenView _view;

    private RemoteChannel? _ch;
    private Bitmap? _frame;
    private int _remoteW, _remoteH;
    private bool _blocked;
    private readonly Timer _refresh = new() { Interval = 700 };

    // 파일 가져오기 창과 주고받는 대기 자리.
    private TaskCompletionSource<byte[]?>? _dirReply;
    private TaskCompletionSource<bool>? _fileDone;
    private FileStream? _incoming;
    private string _incomingPath = "";

    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>지금 붙어 있는(또는 붙는 중인) 코드. 아직 없으면 null.</summary>
    public string? ActiveCode { get; private set; }

    /// <param name="target">상시 접속 지점 또는 코드로 고른 대상. null 이면 창에서 코드를 넣는다.</param>
    /// <param name="maximized">true 면 최대화로 연다.</param>
    public RemoteViewerForm(UnattendedBranch? target, string grant, bool maximized)
    {
        _target = target;
        _grant = grant ?? "";
        Text = "원격지원 상담" + (target != null && target.BranchName.Length > 0 ? " — " + target.BranchName : "");
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(S(1100), S(720));
        MinimumSize = new Size(S(640), S(420));
        BackColor = UiStyle.Page;
        Font = new Font("맑은 고딕", 9.5f);
        KeyPreview = false;
        if (maximized) WindowState = FormWindowState.Maximized;

        var bar = new Panel { Dock = DockStyle.Top, Height = S(52), BackColor = UiStyle.TitleNavy };
        Controls.Add(bar);

        int x = S(12);
        _txtCode.Font = new Font("맑은 고딕", 13f, FontStyle.Bold);
        _txtCode.MaxLength = 6;
        _txtCode.CharacterCasing = CharacterCasing.Upper;
        _txtCode.TextAlign = HorizontalAlignment.Center;
        _txtCode.SetBounds(x, S(12), S(120), S(28));
        _txtCode.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ConnectTyped(); } };
        bar.Controls.Add(_txtCode);
        _btnConnect = UiStyle.MakeCardButton("연결", new Point(x + S(128), S(9)), new Size(S(72), S(34)), UiStyle.Accent);
        _btnConnect.Click += (_, _) => ConnectTyped();
        bar.Controls.Add(_btnConnect);
        if (target != null) { _txtCode.Visible = false; _btnConnect.Visible = false; }
        else x += S(212);

        _btnRefresh = BarButton(bar, "↻ 새로고침", ref x, S(100));
        _btnRefresh.Click += async (_, _) => await SendAsync(RemoteMsg.WantFull, Array.Empty<byte>());
        _btnFiles = BarButton(bar, "📁 파일 가져오기", ref x, S(130));
        _btnFiles.Click += (_, _) => OpenFiles();
        _btnBlock = BarButton(bar, "🔒 매장 입력 막기", ref x, S(140));
        _btnBlock.Click += async (_, _) =>
        {
            _blocked = !_blocked;
            _btnBlock.Text = _blocked ? "🔓 입력 막기 풀기" : "🔒 매장 입력 막기";
            await SendAsync(RemoteMsg.Command, RemoteChannel.BuildIndex((int)(_blocked ? RemoteCommand.BlockInputOn : RemoteCommand.BlockInputOff)));
        };
        _btnCad = BarButton(bar, "Ctrl+Alt+Del", ref x, S(104));
        _btnCad.Click += async (_, _) => await SendAsync(RemoteMsg.Command, RemoteChannel.BuildIndex((int)RemoteCommand.CtrlAltDel));
        _btnTaskMgr = BarButton(bar, "작업 관리자", ref x, S(96));
        _btnTaskMgr.Click += async (_, _) => await SendAsync(RemoteMsg.Command, RemoteChannel.BuildIndex((int)RemoteCommand.TaskManager));
        _btnClose = BarButton(bar, "끊기", ref x, S(70));
        _btnClose.Click += (_, _) => Close();

        _lblStatus.AutoSize = false;
        _lblStatus.SetBounds(x + S(8), S(16), S(360), S(22));
        _lblStatus.ForeColor = Color.White;
        _lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        bar.Controls.Add(_lblStatus);

        _view = new ScreenView(this) { Dock = DockStyle.Fill, BackColor = Color.FromArgb(30, 34, 40) };
        Controls.Add(_view);
        _view.BringToFront();

        SetConnected(false);
        _refresh.Tick += async (_, _) => await SendAsync(RemoteMsg.WantFull, Array.Empty<byte>());
        ButtonTelemetry.HookAll(this, "원격상담");

        Shown += (_, _) =>
        {
            if (_target != null) Connect(_target.AccessCode);
            else { _lblStatus.Text = "매장이 불러 주는 6자리 번호를 넣고 [연결]"; _txtCode.Focus(); }
        };
        FormClosed += (_, _) => Disconnect(true);
    }

    private Button BarButton(Panel bar, string text, ref int x, int w)
    {
        var b = UiStyle.MakeCardButton(text, new Point(x, S(9)), new Size(w, S(34)), Color.FromArgb(52, 74, 118));
        bar.Controls.Add(b);
        x += w + S(6);
        return b;
    }

    private void SetConnected(bool on)
    {
        _btnRefresh.Enabled = _btnFiles.Enabled = _btnBlock.Enabled = _btnCad.Enabled = _btnTaskMgr.Enabled = on;
        _refresh.Enabled = on;
    }

    private void ConnectTyped()
    {
        var code = _txtCode.Text.Trim().ToUpperInvariant();
        if (code.Length < 4) { _lblStatus.Text = "번호를 넣으세요 (매장 화면에 뜬 6자리)."; return; }
        Connect(code);
    }

    private async void Connect(string code)
    {
        Disconnect(false);
        var s = new AppSettingsService().Load();
        var host = s.RemoteSupportHost?.Trim() ?? "";
        if (host.Length == 0)
        {
            _lblStatus.Text = "본사 접속 주소(설정)가 비어 있습니다.";
            return;
        }
        ActiveCode = code;
        _lblStatus.Text = code + " 로 연결하는 중... (매장이 기다리는 중이어야 합니다)";
        try
        {
            var client = await RemoteSupportAgent.ConnectRelayAsync(host, s.RemoteSupportPort, RelayRole.Viewer, code);
            var ch = new RemoteChannel(client, code);
            _ch = ch;
            _ = Task.Run(() => ReceiveLoopAsync(ch));
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _lblStatus.Text = "연결하지 못했습니다: " + ex.Message;
        }
    }

    private void Disconnect(bool closing)
    {
        var ch = _ch;
        _ch = null;
        if (ch != null)
        {
            try { ch.SendAsync(RemoteMsg.Bye, Array.Empty<byte>()).Wait(1000); } catch { }
            ch.Dispose();
        }
        _dirReply?.TrySetResult(null);
        _fileDone?.TrySetException(new IOException("연결이 끊겼습니다."));
        CloseIncoming(false);
        if (!closing && !IsDisposed) SetConnected(false);
        if (closing) _refresh.Dispose();
    }

    private async Task SendAsync(RemoteMsg type, byte[] payload)
    {
        var ch = _ch;
        if (ch == null) return;
        try { await ch.SendAsync(type, payload); } catch { }
    }

    private async Task ReceiveLoopAsync(RemoteChannel ch)
    {
        string why = "연결이 끊겼습니다.";
        // 번호가 틀리면 중계가 매장과 짝을 짓지 못해 매장의 Hello 가 오지 않는다 — 15초를 넘기면 끊는다.
        var helloWait = new CancellationTokenSource(15000);
        helloWait.Token.Register(ch.Dispose);
        try
        {
            while (true)
            {
                var msg = await ch.ReceiveAsync().ConfigureAwait(false);
                if (msg == null) break;
                var (type, p) = msg.Value;
                switch (type)
                {
                    case RemoteMsg.Hello:
                        helloWait.Dispose();
                        var (w, h, branch) = RemoteChannel.ReadHello(p);
                        _remoteW = w; _remoteH = h;
                        await ch.SendAsync(RemoteMsg.Hello, RemoteChannel.BuildHello(0, 0, _grant)).ConfigureAwait(false);
                        Ui(() => { if (branch.Length > 0) Text = "원격지원 상담 — " + branch; });
                        break;
                    case RemoteMsg.Accepted:
                        Ui(() => { _lblStatus.Text = "연결됨 · " + ActiveCode; SetConnected(true); _view.Focus(); });
                        await ch.SendAsync(RemoteMsg.WantFull, Array.Empty<byte>()).ConfigureAwait(false);
                        break;
                    case RemoteMsg.Tiles:
                        OnTile(p);
                        break;
                    case RemoteMsg.DirListReply:
                        _dirReply?.TrySetResult(p);
                        break;
                    case RemoteMsg.FileBegin:
                        BeginIncoming(p);
                        break;
                    case RemoteMsg.FileChunk:
                        _incoming?.Write(p, 0, p.Length);
                        break;
                    case RemoteMsg.FileEnd:
                        CloseIncoming(true);
                        break;
                    case RemoteMsg.FileNotice:
                        var text = RemoteChannel.ReadText(p);
                        if (_fileDone != null) _fileDone.TrySetException(new IOException(text));
                        else Ui(() => _lblStatus.Text = text);
                        break;
                    case RemoteMsg.Rebooting:
                        why = "매장 프로그램이 다시 시작합니다. 잠시 뒤 다시 연결하세요.";
                        break;
                    case RemoteMsg.EndSession:
                    case RemoteMsg.Bye:
                        why = "매장이 원격지원을 끝냈습니다.";
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || helloWait.IsCancellationRequested)
        {
            why = "번호가 맞지 않습니다.";
        }
        catch (Exception)
        {
        }
        if (_ch == ch)
        {
            _ch = null;
            ch.Dispose();
            _dirReply?.TrySetResult(null);
            _fileDone?.TrySetException(new IOException(why));
            Ui(() => { _lblStatus.Text = why; SetConnected(false); });
        }
    }

    private void OnTile(byte[] p)
    {
        if (p.Length <= 8) return;
        int tx = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(0));
        int ty = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(4));
        Bitmap tile;
        try { tile = new Bitmap(new MemoryStream(p, 8, p.Length - 8)); }
        catch { return; }
        Ui(() =>
        {
            using (tile)
            {
                if (_frame == null || tx + tile.Width > _frame.Width || ty + tile.Height > _frame.Height)
                {
                    var bigger = new Bitmap(Math.Max(_frame?.Width ?? 0, tx + tile.Width), Math.Max(_frame?.Height ?? 0, ty + tile.Height));
                    using var g0 = Graphics.FromImage(bigger);
                    if (_frame != null) g0.DrawImageUnscaled(_frame, 0, 0);
                    _frame?.Dispose();
                    _frame = bigger;
                }
                using (var g = Graphics.FromImage(_frame)) g.DrawImageUnscaled(tile, tx, ty);
                if (_remoteW <= 0) { _remoteW = _frame.Width; _remoteH = _frame.Height; }
            }
            _view.Invalidate();
        });
    }

    private void BeginIncoming(byte[] p)
    {
        CloseIncoming(false);
        var name = p.Length > 8 ? RemoteChannel.ReadText(p.AsSpan(8).ToArray()) : "file";
        name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "원격지원");
        Directory.CreateDirectory(dir);
        _incomingPath = Path.Combine(dir, name.Length > 0 ? name : "file");
        _incoming = new FileStream(_incomingPath, FileMode.Create, FileAccess.Write);
        Ui(() => _lblStatus.Text = "파일 받는 중: " + name);
    }

    private void CloseIncoming(bool done)
    {
        var fs = _incoming;
        _incoming = null;
        if (fs == null) return;
        fs.Dispose();
        if (!done) { try { File.Delete(_incomingPath); } catch { } return; }
        var path = _incomingPath;
        if (_fileDone != null) _fileDone.TrySetResult(true);
        Ui(() => _lblStatus.Text = "받은 파일: " + path);
    }

    private void OpenFiles()
    {
        if (_ch == null) return;
        using var f = new RemoteFileBrowserForm("매장 PC 파일 가져오기", ListAsync, FetchAsync,
            () => SendAsync(RemoteMsg.FileRequest, Array.Empty<byte>()));
        f.ShowDialog(this);
    }

    private async Task<byte[]> ListAsync(string path)
    {
        var tcs = new TaskCompletionSource<byte[]?>();
        _dirReply = tcs;
        await SendAsync(RemoteMsg.DirList, RemoteChannel.BuildText(path));
        var done = await Task.WhenAny(tcs.Task, Task.Delay(10000));
        _dirReply = null;
        return done == tcs.Task ? tcs.Task.Result! : null!;
    }

    private async Task FetchAsync(string path)
    {
        var tcs = new TaskCompletionSource<bool>();
        _fileDone = tcs;
        try
        {
            await SendAsync(RemoteMsg.FileFetch, RemoteChannel.BuildText(path));
            await tcs.Task;
        }
        finally
        {
            _fileDone = null;
        }
    }

    private void Ui(Action a)
    {
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { }
    }

    // 받은 화면을 창에 맞춰(비율 유지) 그리는 자리. 마우스·키 입력을 매장 좌표로 바꿔 보낸다.
    private sealed class ScreenView : Control
    {
        private readonly RemoteViewerForm _owner;

        public ScreenView(RemoteViewerForm owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            TabStop = true;
        }

        private Rectangle Dest()
        {
            var f = _owner._frame;
            if (f == null || Width <= 0 || Height <= 0) return Rectangle.Empty;
            float k = Math.Min(Width / (float)f.Width, Height / (float)f.Height);
            int w = (int)(f.Width * k), h = (int)(f.Height * k);
            return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var f = _owner._frame;
            if (f == null)
            {
                TextRenderer.DrawText(e.Graphics, "매장 화면을 기다리는 중...", _owner.Font, ClientRectangle, Color.Gainsboro,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            e.Graphics.DrawImage(f, Dest());
        }

        private bool ToRemote(Point p, out int x, out int y)
        {
            x = y = 0;
            var d = Dest();
            if (d.Width <= 0 || !d.Contains(p)) return false;
            int rw = _owner._remoteW > 0 ? _owner._remoteW : _owner._frame!.Width;
            int rh = _owner._remoteH > 0 ? _owner._remoteH : _owner._frame!.Height;
            x = (p.X - d.X) * rw / d.Width;
            y = (p.Y - d.Y) * rh / d.Height;
            return true;
        }

        private static int Button(MouseButtons b) => b == MouseButtons.Right ? 2 : b == MouseButtons.Middle ? 3 : 1;

        private void Send(RemoteInputKind kind, int a, int b, int c)
            => _ = _owner.SendAsync(RemoteMsg.Input, RemoteChannel.BuildInput(kind, a, b, c));

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (ToRemote(e.Location, out var x, out var y)) Send(RemoteInputKind.MouseMove, x, y, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (ToRemote(e.Location, out var x, out var y)) Send(RemoteInputKind.MouseDown, x, y, Button(e.Button));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (ToRemote(e.Location, out var x, out var y)) Send(RemoteInputKind.MouseUp, x, y, Button(e.Button));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (ToRemote(e.Location, out var x, out var y)) Send(RemoteInputKind.MouseWheel, x, y, e.Delta);
        }

        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
            Send(RemoteInputKind.KeyDown, (int)e.KeyCode, 0, 0);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            e.Handled = true;
            Send(RemoteInputKind.KeyUp, (int)e.KeyCode, 0, 0);
        }
    }
}
