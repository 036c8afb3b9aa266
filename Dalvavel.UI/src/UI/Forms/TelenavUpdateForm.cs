using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 🚗 쉐보레 텔레나브 업데이트 — 꽂힌 텔레나브 SD 카드에 미리 받아 둔 지도(TelenavPrefetchService.WorkRoot)를 넣는다.
/// </summary>
public class TelenavUpdateForm : Form
{
    private readonly string _card;
    private readonly Action<string> _log;
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly Button _go;

    private int S(int v) => (int)(v * this.CurrentDpi / 96.0);

    public TelenavUpdateForm(string card, Action<string> log)
    {
        _card = card ?? ""; _log = log;

        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; BackColor = Color.White; ShowInTaskbar = false;
        ClientSize = new Size(S(520), S(250));

        bool looks = ChevyTelenavService.LooksLikeTelenavCard(_card);
        Controls.Add(new Label { Text = "카드: " + _card + (looks ? "  (텔레나브 카드)" : "  (텔레나브 폴더를 찾지 못했습니다)"), Location = new Point(S(24), S(66)), AutoSize = true,
                                 Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = looks ? Color.FromArgb(0, 90, 190) : UiStyle.Warning, BackColor = Color.White });

        int files = PrefetchedFiles().Length;
        _status = new Label
        {
            Text = files > 0 ? $"미리 받은 지도 파일 {files}개를 카드에 넣습니다.\n넣는 동안 카드를 빼지 마세요."
                             : "미리 받은 텔레나브 지도가 없습니다.\n(" + TelenavPrefetchService.WorkRoot + ")",
            Location = new Point(S(24), S(100)), Size = new Size(S(470), S(44)), Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.White,
        };
        Controls.Add(_status);
        _bar = new ProgressBar { Location = new Point(S(24), S(154)), Size = new Size(S(470), S(12)), Maximum = Math.Max(1, files) };
        Controls.Add(_bar);

        _go = UiStyle.MakeCardButton("🚗  업데이트", new Point(S(334), S(186)), new Size(S(160), S(44)), UiStyle.Accent);
        _go.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
        // 카드가 텔레나브로 보이고 넣을 지도가 있을 때만 누를 수 있다.
        _go.Enabled = looks && files > 0;
        _go.Click += async (_, _) => await CopyAsync();
        Controls.Add(_go);

        UiStyle.ApplyCardChrome(this, "🚗", "쉐보레 텔레나브 업데이트");
        UiStyle.PinToMainBody(this);
    }

    private static string[] PrefetchedFiles()
    {
        try
        {
            var root = TelenavPrefetchService.WorkRoot;
            return Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.AllDirectories) : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    // 미리 받은 폴더의 모양 그대로 카드 맨 위에 덮어쓴다 (지도를 어디서 받는지는 코드에 없어 받기는 하지 않는다).
    private async Task CopyAsync()
    {
        var files = PrefetchedFiles();
        var root = TelenavPrefetchService.WorkRoot;
        _go.Enabled = false;
        _log($"[텔레나브] {_card} 에 지도 파일 {files.Length}개를 넣습니다.");
        int done = 0;
        try
        {
            foreach (var src in files)
            {
                string rel = src.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string dst = Path.Combine(_card, rel);
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst, true);
                });
                _bar.Value = ++done;
                _status.Text = $"넣는 중... {done}/{files.Length}\n{rel}";
            }
            _status.Text = "업데이트를 마쳤습니다. 카드를 안전하게 빼서 차에 꽂아 주세요.";
            _log($"[텔레나브] 업데이트 완료: {done}개 ({_card})");
        }
        catch (Exception ex)
        {
            _status.Text = $"넣지 못했습니다 ({done}/{files.Length}) - {ex.Message}";
            _log($"[텔레나브] 업데이트 실패: {ex.Message}");
            _go.Enabled = true;
        }
    }
}
