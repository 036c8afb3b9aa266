using System;
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.RemoteSupport;

// 매장 PC 쪽 원격지원. 본사 중계 서버(설정 RemoteSupportHost:RemoteSupportPort)에 Host 로 붙어
// 상담원(Viewer)을 기다리고, 화면을 보내고 입력을 받아 재생한다.
//
// 중계 인사 (평문, 접속 직후 한 번): role(1, 'H'/'V') | n(1) | 세션 id(n, ASCII) — 세션 id 는 코드에서 유도한
// 값(RelayId)이라 중계 서버는 코드(=암호 키)를 모른다. 그 뒤는 RemoteChannel 의 암호 프레임.
//
// 흐름: Host 는 붙자마자 Hello(w,h,지점명)를 보낸다(중계가 짝을 지을 때까지 쌓여 있다가 전달됨).
//       Viewer 가 Hello 로 답하면 Accepted 를 보내고 세션 시작.
// 화면: WantFull → Tiles = x(4) | y(4) | PNG  (전체 화면은 0,0 한 장)
// 입력: Input = kind(1) a b c — 마우스는 a,b = 화면 좌표(c = 버튼 1왼쪽 2오른쪽 3가운데 / 휠 양), 키는 a = 가상키
// 파일: DirList(경로) → DirListReply(RemoteFileBrowser 형식), FileFetch(경로) / FileRequest(매장이 고름)
//       → FileBegin = 크기(8) | 이름(UTF-8), FileChunk..., FileEnd.  실패·취소는 FileNotice(글).
public static class RemoteSupportAgent
{
    private const int ChunkSize = 256 * 1024;

    private static readonly object Gate = new();
    private static RemoteChannel? _channel;          // 상담원이 붙어 있는 채널
    private static CancellationTokenSource? _unattendedCts;
    private static string _branchId = "";
    private static string _branchName = "";

    public static event Action<string>? Status;
    public static event Action<string>? Started;
    public static event Action? Ended;

    /// <summary>상담원이 지금 화면을 보고 있는지.</summary>
    public static bool IsSharing => _channel != null;

    /// <summary>지금 세션의 코드 (번호 요청이면 6자리, 상시 접속이면 접속코드).</summary>
    public static string CurrentCode { get; private set; } = "";

    /// <summary>상시 접속 대기가 켜져 있는지.</summary>
    public static bool UnattendedOn => _unattendedCts != null;

    /// <summary>로그인한 지점을 붙인다. 그 지점이 상시 접속을 켜 두었으면 다시 대기를 시작한다.</summary>
    public static void AttachBranch(string id, string displayName)
    {
        _branchId = id ?? "";
        _branchName = displayName ?? "";
        if (_branchId.Length == 0 || UnattendedOn) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var code = await new RemoteAccessService().CodeOfAsync(_branchId).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(code)) StartUnattended(code!);
            }
            catch
            {
            }
        });
    }

    /// <summary>번호 요청: 새 6자리 코드로 중계에 붙어 상담원을 기다린다. 코드를 곧바로 돌려준다.
    /// 로그인 전(지점이 아직 붙지 않았을 때)에는 요청 창의 이름을 상담원에게 보인다.</summary>
    public static string RequestSession(string host, int port, string branchName = "")
    {
        if (_branchName.Length == 0) _branchName = branchName ?? "";
        var code = RemoteChannel.NewSessionCode();
        _ = Task.Run(async () =>
        {
            try
            {
                Status?.Invoke("본사에 연결하는 중...");
                using var client = await ConnectRelayAsync(host, port, RelayRole.Host, code).ConfigureAwait(false);
                Status?.Invoke("상담원 연결을 기다리는 중입니다. 번호를 불러 주세요.");
                await ServeAsync(client, code, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Status?.Invoke("본사에 연결하지 못했습니다: " + ex.Message);
            }
        });
        return code;
    }

    /// <summary>상시 접속을 켠다: 접속코드를 등록하고 대기를 시작한다.</summary>
    public static async Task<bool> EnableUnattendedAsync(string branchId, string branchName)
    {
        _branchId = branchId;
        _branchName = branchName;
        var code = RemoteChannel.NewSessionCode();
        try
        {
            if (!await new RemoteAccessService().EnableAsync(branchId, branchName, code)) return false;
        }
        catch
        {
            return false;
        }
        StartUnattended(code);
        return true;
    }

    /// <summary>상시 접속을 끈다 (등록을 지우고 대기를 멈춘다).</summary>
    public static async Task DisableUnattendedAsync()
    {
        var cts = Interlocked.Exchange(ref _unattendedCts, null);
        cts?.Cancel();
        if (_branchId.Length > 0) await new RemoteAccessService().DisableAsync(_branchId);
    }

    /// <summary>지금 세션을 끝낸다 (상담원에게 알리고 끊는다).</summary>
    public static async Task EndSessionAsync()
    {
        var ch = _channel;
        if (ch == null) return;
        try { await ch.SendAsync(RemoteMsg.EndSession, Array.Empty<byte>()).ConfigureAwait(false); } catch { }
        ch.Dispose();
    }

    /// <summary>독립 원격(프로그램 없이 이어 가는 원격)으로 넘긴다. 이 판에는 넘겨받을 독립 원격이 없어 넘기지 못한다(false).</summary>
    public static Task<bool> HandOffToStandaloneAsync() => Task.FromResult(false);

    /// <summary>프로그램이 다시 시작한다고 상담원에게 알린다.</summary>
    public static async Task<bool> NotifyAppRestartAsync()
    {
        var ch = _channel;
        if (ch == null) return false;
        try
        {
            await ch.SendAsync(RemoteMsg.Rebooting, new[] { (byte)RestartReason.AppUpdate }).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>매장이 고른 파일 하나를 상담원에게 보낸다.</summary>
    public static async Task<bool> SendFileAsync()
    {
        var ch = _channel;
        if (ch == null) return false;
        var path = PickFile();
        if (path == null) return false;
        return await SendFileAsync(ch, path).ConfigureAwait(false);
    }

    /// <summary>중계 서버에 붙어 중계 인사(역할·세션 id)를 보낸 연결.</summary>
    public static async Task<TcpClient> ConnectRelayAsync(string host, int port, RelayRole role, string code)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port).ConfigureAwait(false);
            var id = Encoding.ASCII.GetBytes(RelayId(code));
            var hello = new byte[2 + id.Length];
            hello[0] = (byte)role;
            hello[1] = (byte)id.Length;
            Buffer.BlockCopy(id, 0, hello, 2, id.Length);
            await client.GetStream().WriteAsync(hello, 0, hello.Length).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Close();
            throw;
        }
    }

    // 중계가 짝을 짓는 세션 id — 코드 자체는 보내지 않는다.
    private static string RelayId(string code)
    {
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes("dalvavel-relay-v1:" + (code ?? "").Trim().ToUpperInvariant()));
        return BitConverter.ToString(h, 0, 16).Replace("-", "").ToLowerInvariant();
    }

    private static void StartUnattended(string code)
    {
        var cts = new CancellationTokenSource();
        if (Interlocked.CompareExchange(ref _unattendedCts, cts, null) != null) return;
        _ = Task.Run(() => UnattendedLoopAsync(code, cts.Token));
    }

    // 상시 접속: 세션이 끝나거나 끊기면 다시 붙어 기다린다. 1분마다 대기 신호를 남긴다.
    private static async Task UnattendedLoopAsync(string code, CancellationToken ct)
    {
        var branchId = _branchId;
        using var touch = new System.Threading.Timer(_ =>
        {
            _ = new RemoteAccessService().TouchAsync(branchId).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }, null, 0, 60_000);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var s = new AppSettingsService().Load();
                var host = s.RemoteSupportHost?.Trim() ?? "";
                if (host.Length > 0)
                {
                    using var client = await ConnectRelayAsync(host, s.RemoteSupportPort, RelayRole.Host, code).ConfigureAwait(false);
                    using (ct.Register(() => client.Close()))
                        await ServeAsync(client, code, ct).ConfigureAwait(false);
                }
            }
            catch
            {
            }
            try { await Task.Delay(5000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    // 한 세션: 상담원이 Hello 로 답할 때까지 기다렸다가, 연결이 끊길 때까지 요청에 답한다.
    private static async Task ServeAsync(TcpClient client, string code, CancellationToken ct)
    {
        using var ch = new RemoteChannel(client, code);
        var (w, h) = ScreenSize();
        await ch.SendAsync(RemoteMsg.Hello, RemoteChannel.BuildHello(w, h, _branchName), ct).ConfigureAwait(false);
        bool started = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var msg = await ch.ReceiveAsync(ct).ConfigureAwait(false);
                if (msg == null) break;
                var (type, p) = msg.Value;
                if (!started)
                {
                    if (type != RemoteMsg.Hello) continue;
                    started = true;
                    lock (Gate) { _channel = ch; CurrentCode = code; }
                    await ch.SendAsync(RemoteMsg.Accepted, Array.Empty<byte>(), ct).ConfigureAwait(false);
                    RemoteInputLog.Note($"세션 시작 {_branchId} 코드 {code}");
                    Started?.Invoke(code);
                    continue;
                }
                if (type == RemoteMsg.Bye || type == RemoteMsg.EndSession) break;
                await HandleAsync(ch, type, p).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is CryptographicException
                                   || ex is InvalidDataException || ex is OperationCanceledException || ex is SocketException)
        {
            // 끊김 · 다른 코드(복호 실패) · 취소: 세션을 끝낸다.
        }
        finally
        {
            if (started)
            {
                lock (Gate) { if (_channel == ch) { _channel = null; CurrentCode = ""; } }
                if (InputBlocker.IsBlocked) InputBlocker.Set(false);
                Status?.Invoke("원격지원이 끝났습니다.");
                Ended?.Invoke();
            }
        }
    }

    private static async Task HandleAsync(RemoteChannel ch, RemoteMsg type, byte[] p)
    {
        switch (type)
        {
            case RemoteMsg.WantFull:
                var png = Capture();
                var tile = new byte[8 + png.Length];
                Buffer.BlockCopy(png, 0, tile, 8, png.Length);
                await ch.SendAsync(RemoteMsg.Tiles, tile).ConfigureAwait(false);
                break;
            case RemoteMsg.Ping:
                await ch.SendAsync(RemoteMsg.Pong, p).ConfigureAwait(false);
                break;
            case RemoteMsg.Input:
                if (p.Length >= 13) Replay(RemoteChannel.ReadInput(p));
                break;
            case RemoteMsg.Command:
                var cmd = (RemoteCommand)RemoteChannel.ReadIndex(p);
                if (cmd == RemoteCommand.BlockInputOn) InputBlocker.Set(true);
                else if (cmd == RemoteCommand.BlockInputOff) InputBlocker.Set(false);
                else if (cmd == RemoteCommand.CtrlAltDel) { try { SendSAS(false); } catch { } }   // sas.dll: Windows 밖에서는 넘어간다
                else if (cmd == RemoteCommand.TaskManager) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("taskmgr.exe") { UseShellExecute = false }); } catch { } }
                break;
            case RemoteMsg.DirList:
                await ch.SendAsync(RemoteMsg.DirListReply, Encoding.UTF8.GetBytes(ListDir(RemoteChannel.ReadText(p)))).ConfigureAwait(false);
                break;
            case RemoteMsg.FileFetch:
                await SendFileAsync(ch, RemoteChannel.ReadText(p)).ConfigureAwait(false);
                break;
            case RemoteMsg.FileRequest:
                var picked = PickFile();
                if (picked == null) await ch.SendAsync(RemoteMsg.FileNotice, RemoteChannel.BuildText("매장에서 파일 고르기를 취소했습니다.")).ConfigureAwait(false);
                else await SendFileAsync(ch, picked).ConfigureAwait(false);
                break;
        }
    }

    private static async Task<bool> SendFileAsync(RemoteChannel ch, string path)
    {
        FileStream fs;
        try
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        catch (Exception ex)
        {
            await ch.SendAsync(RemoteMsg.FileNotice, RemoteChannel.BuildText("파일을 열지 못했습니다: " + ex.Message)).ConfigureAwait(false);
            return false;
        }
        using (fs)
        {
            var name = Encoding.UTF8.GetBytes(Path.GetFileName(path));
            var begin = new byte[8 + name.Length];
            BinaryPrimitives.WriteInt64LittleEndian(begin.AsSpan(0), fs.Length);
            Buffer.BlockCopy(name, 0, begin, 8, name.Length);
            await ch.SendAsync(RemoteMsg.FileBegin, begin).ConfigureAwait(false);
            var buf = new byte[ChunkSize];
            int n;
            while ((n = await fs.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
            {
                var chunk = new byte[n];
                Buffer.BlockCopy(buf, 0, chunk, 0, n);
                await ch.SendAsync(RemoteMsg.FileChunk, chunk).ConfigureAwait(false);
            }
            await ch.SendAsync(RemoteMsg.FileEnd, Array.Empty<byte>()).ConfigureAwait(false);
        }
        RemoteInputLog.Note("파일 보냄 " + path);
        return true;
    }

    // 폴더 목록 (RemoteFileBrowser.Parse 형식): 첫 줄 = 폴더, 다음 줄 = 종류\t이름\t크기\t설명. 빈 경로는 드라이브 목록.
    private static string ListDir(string path)
    {
        var sb = new StringBuilder();
        sb.Append(path).Append('\n');
        try
        {
            if (path.Length == 0)
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    string label = "";
                    try { if (d.IsReady) label = d.VolumeLabel; } catch { }
                    sb.Append("D\t").Append(d.Name).Append("\t0\t").Append(label).Append('\n');
                }
                return sb.ToString();
            }
            var dir = new DirectoryInfo(path);
            foreach (var d in dir.GetDirectories())
                sb.Append("D\t").Append(d.Name).Append("\t0\t").Append(d.LastWriteTime.ToString("yyyy-MM-dd HH:mm")).Append('\n');
            foreach (var f in dir.GetFiles())
                sb.Append("F\t").Append(f.Name).Append('\t').Append(f.Length).Append('\t').Append(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm")).Append('\n');
        }
        catch (Exception ex)
        {
            sb.Append("!\t").Append("열 수 없습니다: ").Append(ex.Message.Replace('\t', ' ').Replace('\n', ' ')).Append('\n');
        }
        return sb.ToString();
    }

    // 매장 쪽 파일 고르기 창. 대화상자는 STA 스레드가 필요하다.
    private static string? PickFile()
    {
        string? picked = null;
        void Show()
        {
            using var dlg = new OpenFileDialog { Title = "상담원에게 보낼 파일", CheckFileExists = true };
            if (dlg.ShowDialog() == DialogResult.OK) picked = dlg.FileName;
        }
        try
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) Show();
            else
            {
                var t = new Thread(Show) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
            }
        }
        catch
        {
        }
        return picked;
    }

    private static (int, int) ScreenSize()
    {
        try
        {
            var b = Screen.PrimaryScreen!.Bounds;
            return (b.Width, b.Height);
        }
        catch
        {
            return (0, 0);
        }
    }

    // 주 화면 전체를 PNG 로. 읽지 못하면(잠금 화면, 화면 없음) 검은 화면을 보낸다.
    private static byte[] Capture()
    {
        Bitmap bmp;
        try
        {
            var bounds = Screen.PrimaryScreen!.Bounds;
            bmp = new Bitmap(bounds.Width, bounds.Height);
            try
            {
                using var g = Graphics.FromImage(bmp);
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            catch
            {
            }
        }
        catch
        {
            bmp = new Bitmap(640, 480);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.Black);
        }
        using (bmp)
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }

    // ---- 입력 재생 (user32 SendInput; Windows 밖에서는 조용히 넘어간다) ----

    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint KeyUpFlag = 0x0002;
    private const uint MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseRightDown = 0x0008, MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020, MouseMiddleUp = 0x0040, MouseWheelFlag = 0x0800;

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mi; [FieldOffset(0)] public KeybdInput Ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion U; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    // 보안 주의 신호(Ctrl+Alt+Del). 서비스이거나 정책(SoftwareSASGeneration)이 허락할 때만 듣는다.
    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);

    private static void Replay((RemoteInputKind kind, int a, int b, int c) e)
    {
        try
        {
            switch (e.kind)
            {
                case RemoteInputKind.MouseMove:
                    SetCursorPos(e.a, e.b);
                    RemoteInputLog.Throttled($"마우스 {e.a},{e.b}");
                    break;
                case RemoteInputKind.MouseDown:
                case RemoteInputKind.MouseUp:
                    SetCursorPos(e.a, e.b);
                    bool down = e.kind == RemoteInputKind.MouseDown;
                    uint flag = e.c == 2 ? (down ? MouseRightDown : MouseRightUp)
                              : e.c == 3 ? (down ? MouseMiddleDown : MouseMiddleUp)
                              : (down ? MouseLeftDown : MouseLeftUp);
                    Send(new Input { Type = InputMouse, U = new InputUnion { Mi = new MouseInput { Flags = flag } } });
                    if (down) RemoteInputLog.Note($"클릭진단 {e.a},{e.b} 버튼 {e.c}");
                    break;
                case RemoteInputKind.MouseWheel:
                    SetCursorPos(e.a, e.b);
                    Send(new Input { Type = InputMouse, U = new InputUnion { Mi = new MouseInput { Flags = MouseWheelFlag, MouseData = unchecked((uint)e.c) } } });
                    break;
                case RemoteInputKind.KeyDown:
                case RemoteInputKind.KeyUp:
                    Send(new Input
                    {
                        Type = InputKeyboard,
                        U = new InputUnion { Ki = new KeybdInput { Vk = (ushort)e.a, Flags = e.kind == RemoteInputKind.KeyUp ? KeyUpFlag : 0 } },
                    });
                    break;
            }
        }
        catch
        {
            // user32 가 없다(Windows 밖).
        }
    }

    private static void Send(Input input) => SendInput(1, new[] { input }, Marshal.SizeOf<Input>());
}
