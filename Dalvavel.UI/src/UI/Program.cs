using System.Drawing.Imaging;
using Dalvavel.InputAgent;

namespace Dalvavel.UI;

/// <summary>프로그램 시작점. 도우미·서비스 모드(AgentEntry)면 그것만 하고 끝낸다.</summary>
public static class Program
{
    /// <summary>이 프로세스가 시작된 시각.</summary>
    public static readonly DateTime StartedAt = DateTime.Now;

    /// <summary>앱 자체 업데이트 뒤 다시 켜진 실행인지. 업데이터(AppUpdateService.ApplyAndRestart)는 명령줄 표시를 넘기지 않으므로 늘 false.</summary>
    public static readonly bool StartedAfterUpdate = false;

    [STAThread]
    public static void Main()
    {
        // argv[0]이 프로그램 경로여야 하므로 Main의 args가 아니라 GetCommandLineArgs를 넘긴다.
        if (AgentEntry.TryRun(Environment.GetCommandLineArgs(), GrabScreen)) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }

    /// <summary>원격지원 도우미가 쓰는 화면 캡처 — 주 화면 전체를 PNG로.</summary>
    private static byte[] GrabScreen()
    {
        var bounds = Screen.PrimaryScreen!.Bounds;
        using var bmp = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
