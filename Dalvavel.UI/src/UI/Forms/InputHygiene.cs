namespace Dalvavel.UI.Forms;

/// <summary>
/// Input hygiene shared by text boxes across Dalvavel clients.
///
/// <para><b>Full-width characters.</b> A Japanese IME can produce a
/// full-width digit or symbol (for example <c>２</c>) where an ASCII
/// character was meant. <see cref="Normalize"/> folds full-width ASCII
/// (U+FF01–FF5E) back to its ASCII equivalent as the user types, and
/// turns an ideographic space (U+3000) into an ordinary space.
/// Substitution is character-for-character, so typing stays in
/// sync.</para>
///
/// <para><b>Numeric fields.</b> <see cref="Digits"/> turns the IME off
/// for a box (<c>ImeMode.Disable</c>), so an in-flight composition
/// cannot alter the value.</para>
///
/// </summary>
public static class InputHygiene
{
    /// <summary>Distance from a full-width ASCII form (U+FF01) to its
    /// ASCII twin (U+0021).</summary>
    private const int Gap = 0xFF01 - 0x0021;

    /// <summary>Fold full-width ASCII (U+FF01–FF5E) to ASCII and an
    /// ideographic space (U+3000) to a plain space. Every other
    /// character passes through untouched, so normal Japanese text is
    /// never affected. Returns the same instance when nothing changes.</summary>
    public static string Normalize(string s)
    {
        // A null input returns "", and an empty one comes back as is.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        System.Text.StringBuilder? sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Example: '２' is U+FF12, minus Gap 0xFEE0, giving U+0032 '2'.
            char n = c is >= '！' and <= '～' ? (char)(c - Gap)
                   : c == '　'               ? ' '
                   : c;
            if (n == c) { sb?.Append(c); continue; }
            // The builder is made only at the first changed character, and the unchanged prefix
            // s[0..i) is copied in one call.
            sb ??= new System.Text.StringBuilder(s.Length).Append(s, 0, i);
            sb.Append(n);
        }
        return sb?.ToString() ?? s;
    }

    private const string Mark = "__inputhygiene__";

    /// <summary>
    /// Sanitise a text box live (not only on save). A box already marked
    /// as wired is skipped. Cursor position is restored through the
    /// substitution so typing flow is unaffected.
    /// </summary>
    public static void Clean(System.Windows.Forms.TextBox? box)
    {
        if (box == null || box.Tag as string == Mark) return;
        // Only an empty Tag gets the mark, so a Tag already in use is kept.
        if (box.Tag == null) box.Tag = Mark;
        // Setting Text inside the handler raises TextChanged again, and this flag stops that
        // nested call from running Normalize a second time.
        bool busy = false;
        box.TextChanged += (_, _) =>
        {
            if (busy) return;
            string cur = box.Text;
            string fixedVal = Normalize(cur);
            // Returning when nothing changed leaves the caret and selection as they are.
            if (fixedVal == cur) return;
            busy = true;
            try
            {
                int sel = box.SelectionStart;
                box.Text = fixedVal;
                // Substitution is same-length, so clamping restores the
                // caret without drift.
                box.SelectionStart = Math.Min(sel, fixedVal.Length);
            }
            finally { busy = false; }
        };
    }

    /// <summary>A numeric field: turn the IME off so no composition can
    /// corrupt the value, and fold any full-width character that still
    /// arrives.</summary>
    public static void Digits(System.Windows.Forms.TextBox? box)
    {
        if (box == null) return;
        box.ImeMode = System.Windows.Forms.ImeMode.Disable;
        Clean(box);
    }

    /// <summary>Recursively clean every TextBox under
    /// <paramref name="root"/>, including ones added later. Call once
    /// after <c>InitializeComponent</c>/Load.</summary>
    public static void Apply(System.Windows.Forms.Control? root)
    {
        if (root == null) return;
        if (root is System.Windows.Forms.TextBox tb) Clean(tb);
        foreach (System.Windows.Forms.Control child in root.Controls)
            Apply(child);
        // Removing before adding keeps one subscription per control when Apply runs again on the
        // same tree. The handler is a static method, so the removal matches.
        root.ControlAdded -= OnAdded;
        root.ControlAdded += OnAdded;
    }

    private static void OnAdded(object? sender, System.Windows.Forms.ControlEventArgs e)
        => Apply(e.Control);
}
