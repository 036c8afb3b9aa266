/*
 * Hands back the last recorded 3D key only when it matches the given model's memory version,
 * otherwise an empty string.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using WinFormsTimer = System.Windows.Forms.Timer;
using Label = System.Windows.Forms.Label;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using MPanel = Dalvavel.UI.MPanel;
using MButton = Dalvavel.UI.MButton;
using MTextBox = Dalvavel.UI.MTextBox;
using MComboBox = Dalvavel.UI.MComboBox;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    private string Inavi3dKeyFor(NaviModelItem model)
    {
        // Strips one trailing ".ver" in any letter case, so "A1.VER" and "A1" compare equal.
        string Bare(string v) => v.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)
            ? v[..^4] : v;
        var key = (_lastInavi3dUidLine ?? "").Trim();
        var car = (model?.MemoryVer ?? "").Trim();
        // A missing model, version or stored key yields an empty string and writes nothing to the
        // log.
        if (key.Length == 0 || car.Length == 0)
        {
            return "";
        }
        if (string.Equals(Bare(key), Bare(car), StringComparison.OrdinalIgnoreCase))
        {
            // The stored key is returned as it was kept, including any ".ver" suffix.
            return key;
        }
        // On a mismatch, both bare values are logged before the key is refused.
        AppendLog("[3D] 남아 있던 열쇠(" + Bare(key) + ")가 이 카드 것(" + Bare(car) + ")이 아닙니다 - 쓰지 않습니다.");
        return "";
    }
}
