/*
 * Adds a private callback delegate type for window handles to the player form.
 */
using System;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms
{
    public sealed partial class BlackboxPlayerForm : Form
    {
        /// <summary>
        /// Takes a window handle and a caller-supplied IntPtr value, and returns a bool.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }
}
