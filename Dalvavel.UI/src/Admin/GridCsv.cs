/*
 * Exports a DataGridView to a CSV file chosen through a save dialog, then opens the saved file
 * with the shell. Only visible columns are written, in the grid's Columns collection order.
 * Caller-supplied extra columns are appended after them, with each header and value computed per
 * row. Every field passes through one quoting helper, and the text is written as UTF-8 with a
 * byte-order mark.
 */
using System.Diagnostics;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>목록 표(DataGridView)를 엑셀에서 여는 CSV로 저장. UTF-8 BOM을 붙여 한글이 깨지지 않는다.
/// 보이는 열만, 보이는 순서대로 내보낸다.</summary>
internal static class GridCsv
{
    /// <summary>
    /// Doubles embedded quotes and wraps the field in quotes only if it contains a comma, quote, CR
    /// or LF; a"b becomes "a""b", and null becomes an empty field.
    /// </summary>
    private static string Cell(string v)
    {
        var s = (v ?? "").Replace("\"", "\"\"");
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r') ? $"\"{s}\"" : s;
    }

    /// <summary>기본 보이는 열 + extra(머리글, 셀계산) 추가 분.</summary>
    public static void Save(Form owner, DataGridView grid, string baseName,
                            params (string header, Func<DataGridViewRow, string> value)[] extra)
    {
        // An empty grid shows a warning and returns before any file dialog appears.
        if (grid.Rows.Count == 0)
        {
            UiStyle.ShowNotice(owner, "📄", "엑셀로 저장", "저장할 내용이 없습니다.", UiStyle.Warning);
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Title = "엑셀(CSV)로 저장", Filter = "엑셀 CSV 파일 (*.csv)|*.csv",
            FileName = $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        // Any failure while building or writing the file is shown as a danger notice with the
        // exception message.
        try
        {
            var sb = new System.Text.StringBuilder();
            var cols = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn c in grid.Columns) if (c.Visible) cols.Add(c);
            var headers = cols.Select(c => Cell(c.HeaderText)).ToList();
            if (extra != null) headers.AddRange(extra.Select(x => Cell(x.header)));
            sb.AppendLine(string.Join(",", headers));
            foreach (DataGridViewRow row in grid.Rows)
            {
                var cells = cols.Select(c => Cell(row.Cells[c.Index].Value?.ToString())).ToList();
                // A throwing extra-column function yields an empty cell for that row instead of
                // aborting the whole export.
                if (extra != null) foreach (var x in extra) { string val; try { val = x.value(row); } catch { val = ""; } cells.Add(Cell(val)); }
                sb.AppendLine(string.Join(",", cells));
            }
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true)); // BOM → 엑셀이 UTF-8로 연다
            // 저장하면 바로 연다. 실패해도 저장은 됐으니 무시.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex) { UiStyle.ShowNotice(owner, "❗", "엑셀로 저장", ex.Message, UiStyle.Danger); }
    }
}
