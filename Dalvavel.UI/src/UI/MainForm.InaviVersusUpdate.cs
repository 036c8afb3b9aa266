/*
 * Holds busy-display state for startup: a WinForms timer, a saved colour, an applied flag and an
 * empty-by-default text.
 */
using System.Drawing;
using Dalvavel.Core.Services;

namespace Dalvavel.UI;

public partial class MainForm : System.Windows.Forms.Form
{

    private sealed class StartBusyUi
    {
        public System.Windows.Forms.Timer Timer;
        public Color Back;
        public bool Applied;
        public string Text = "";
    }
}
