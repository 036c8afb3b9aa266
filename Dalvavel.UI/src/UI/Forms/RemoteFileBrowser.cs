using System.Text;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 원격 PC 폴더 목록 응답 읽기 — RemoteFileBrowserForm 이 받은 바이트를 항목으로 푼다.
/// 응답은 UTF-8 글 줄:
///   첫 줄  = 지금 폴더(빈 줄이면 드라이브 목록)
///   다음 줄 = 종류 \t 이름 \t 크기 \t 설명   — 종류 D=폴더(드라이브는 이름이 \ 로 끝남), F=파일, !=안내(이름 칸이 안내 글)
/// </summary>
public static class RemoteFileBrowser
{
    /// <summary>목록의 한 줄. Notice 가 있으면 고를 수 없는 안내 줄이다.</summary>
    public sealed class Entry
    {
        public string Name { get; init; } = "";
        public bool IsDir { get; init; }
        public long Size { get; init; }
        /// <summary>고친 날짜 등 설명 칸.</summary>
        public string Info { get; init; } = "";
        public string? Notice { get; init; }
    }

    public static (string Dir, List<Entry> Entries) Parse(byte[] bytes)
    {
        var lines = Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>()).Replace("\r\n", "\n").Split('\n');
        string dir = lines.Length > 0 ? lines[0].Trim() : "";
        var list = new List<Entry>();
        for (int i = 1; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            var c = lines[i].Split('\t');
            string kind = c[0].Trim();
            string name = c.Length > 1 ? c[1] : "";
            long size = c.Length > 2 && long.TryParse(c[2].Trim(), out var s) ? s : 0;
            string info = c.Length > 3 ? c[3] : "";
            if (kind == "!") list.Add(new Entry { Notice = name });
            else if (name.Length > 0) list.Add(new Entry { Name = name, IsDir = kind == "D", Size = size, Info = info });
        }
        // 폴더 먼저, 그다음 파일 — 각각 이름 차례. 안내 줄은 맨 위.
        list = list.OrderBy(e => e.Notice != null ? 0 : e.IsDir ? 1 : 2)
                   .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        return (dir, list);
    }

    /// <summary>파일 크기를 읽기 쉽게: 1.5GB · 12.3MB · 45KB · 900B.</summary>
    public static string Human(long size)
        => size >= 1L << 30 ? $"{size / (double)(1L << 30):0.0}GB"
         : size >= 1L << 20 ? $"{size / (double)(1L << 20):0.0}MB"
         : size >= 1L << 10 ? $"{size / 1024.0:0}KB"
         : $"{Math.Max(0, size)}B";
}
