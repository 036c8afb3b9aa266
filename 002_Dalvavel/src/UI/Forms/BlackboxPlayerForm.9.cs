using System;
using System.Windows.Forms;
using Dalvavel.Core.Blackbox;
using Dalvavel.Core.Logging;
using Dalvavel.Core.Recording;
using Dalvavel.Core.Runtime;
using Dalvavel.Core.Scenario;
using Dalvavel.UI.Desktop;
using Dalvavel.UI.Properties;
using Dalvavel.UI.Controls;

namespace Dalvavel.UI.Forms
{
    public sealed partial class BlackboxPlayerForm : Form
    {
        /// <summary>
        /// Callback for each top-level window; lParam is the caller's value, returning false stops
        /// enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }
}
