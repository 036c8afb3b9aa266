using System.Management;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Automation;
using System.Net.Http;
using System.Text.Json;
using System.Drawing.Drawing2D;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Process = System.Diagnostics.Process;
using Encoding = System.Text.Encoding;
using File = System.IO.File;
using Exception = System.Exception;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    private async Task OpenGuideFolderSafeAsync()
    {
        await Task.Run(() => NaviUpdateGuidePictureHelper.OpenFolderInExplorer());
    }

    private Button Roundify(Button b, int radius = 18, Color? outsideBg = null)
    {
        b.FlatAppearance.BorderSize = 0;
        b.TabStop = false;
        b.Cursor = Cursors.Hand;
        radius = 6;
        void Apply()
        {
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, b.Width, b.Height), Px(radius));
            b.Region = new Region(path);
        }
        var outside = outsideBg;
        bool hover = false, down = false;
        var fill = b.BackColor == Color.FromName("Control") ? Arrow_BTN_LAST_BG : b.BackColor;
        b.MouseEnter += (a, d) => { hover = true; b.Invalidate(); };
        b.MouseLeave += (a, d) => { hover = false; down = false; b.Invalidate(); };
        b.MouseDown += (a, d) => { down = true; b.Invalidate(); };
        b.MouseUp += (a, d) => { down = false; b.Invalidate(); };
        b.ForeColorChanged += (s, e) => b.Invalidate();
        b.EnabledChanged += (s, e) => b.Invalidate();
        b.Paint += (s, e) =>
        {
            var g = e.Graphics;
            using (var back = new SolidBrush(outside ?? b.Parent?.BackColor ?? UiBodyBack))
                g.FillRectangle(back, 0, 0, b.Width, b.Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var c = !b.Enabled ? Color.FromArgb(205, 214, 228)
                : down ? ControlPaint.Dark(fill, 0.15f)
                : hover ? ControlPaint.Dark(fill, 0.05f)
                : fill;
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, b.Width, b.Height), Px(radius));
            using var br = new SolidBrush(c);
            g.FillPath(br, path);
            TextRenderer.DrawText(g, b.Text, b.Font,
                new Rectangle(0, 0, b.Width, b.Height),
                b.Enabled ? b.ForeColor : Color.FromArgb(250, 251, 253),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix);
        };
        Apply(); b.SizeChanged += (s, e) => Apply();
        return b;
    }

    private Button PresetLink(Button b)
    {
        b.BackColor = Ln_LINK_IDLE_BG;
        b.HandleCreated += (s, e) =>
        {
            try
            {
                if (!b.IsDisposed) Marshal.ThrowExceptionForHR(DwmSetWindowAttribute(b.Handle, DWMWA_BORDER_COLOR, ref Ln_LINK_IDLE_BORDER, sizeof(uint)));
            }
            catch { }
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>이모지 대리 쌍·U+FE0F·U+200D 를 치운다 — 그릴 수 없는 상자(□) 회피.</summary>
    private static string StripEmoji(string? t)
    {
        if (string.IsNullOrEmpty(t)) return "";
        var s = t.Replace("\uFE0F", "").Replace("\u200D", "");
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            int c = s[i];
            if (c >= 0xD83C && c <= 0xD9FF) { i++; continue; }
            sb.Append(s[i]);
        }
        return sb.ToString().Trim();
    }

    #region Performance Diary (성능날짜)
    private Form? _perfDiaryWin;
    private static readonly string[] PerfSeriesKey = { "lat", "frm", "brn" };

    private Form? _actPerfWin;

    #endregion
}
