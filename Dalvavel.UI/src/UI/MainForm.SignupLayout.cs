/*
 * Keeps a child window attached to the dkk form, lays out the scaled signup panel, and paints and
 * shapes the main window. cq places the child under the top navigation and records its offset. Its
 * move, resize and close handlers then keep both windows moving together, using a driving flag so
 * that a move made in code is not echoed back. SignupLayout builds cards, labels, boxes and
 * buttons in design units scaled by Px, and OnHostResize reruns LayoutCards to resize them. df
 * paints gradients, rounds the window region except when maximized, and re-lays out bottom-docked
 * strips after a restore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dalvavel.UI.Forms;

#nullable disable
namespace Dalvavel.UI
{
  public partial class MainForm : Form, IMessageFilter
  {
    private sealed partial class cq
    {
      /// <summary>
      /// Sizes and positions the child against the dkk form, then stores the child's offset from
      /// the form's top-left corner, which OnMainMoved reuses. Example: the form is at (100,50) and
      /// the child lands at (150,130), so the stored offset is (50,80).
      /// </summary>
      internal void PlaceChild()
      {
        // While driving is set, OnChildMoved ignores the LocationChanged events raised here, so
        // they are not pushed back onto the form.
        driving = true;
        // The width is never below 400, even when the form is narrower. When matchWidth is off,
        // the child keeps its own width and is only shrunk to this limit.
        int width = Math.Max(400, dkk.Width);
        if (matchWidth)
          child.Width = width;
        else if (child.Width > width)
          child.Width = width;
        // By default the top is the screen Y of the navigation bar's bottom edge. topScreenY can
        // supply a different value instead.
        int top = topScreenY == null
          ? dkk.PointToScreen(new Point(0, dkk.pnlTopNav.Bottom)).Y
          : topScreenY();
        if (matchHeight)
        {
          int height = dkk.Bottom - top;
          // The child's height is only changed when more than 200 pixels remain below the top, so
          // a small form leaves it as it was.
          if (height > 200)
            child.Height = height;
        }
        // Centers the child horizontally over the form.
        child.Location = new Point(dkk.Left + (dkk.Width - child.Width) / 2, top);
        driving = false;
        // The offset is taken after the child has been placed, so it reflects any width clamping
        // above.
        offset = new Point(child.Left - dkk.Left, child.Top - dkk.Top);
      }

      /// <summary>
      /// Moves the child so it keeps its stored offset from the form. Nothing happens while the
      /// form is minimized, or while the child is disposed or hidden.
      /// </summary>
      internal void OnMainMoved(object s, EventArgs e)
      {
        if (dkk.WindowState == FormWindowState.Minimized || child.IsDisposed || !child.Visible)
          return;
        driving = true;
        child.Location = new Point(dkk.Left + offset.X, dkk.Top + offset.Y);
        driving = false;
      }

      /// <summary>
      /// Drags the form along when the user moves the child. It reverses the stored offset to find
      /// where the form should go.
      /// </summary>
      internal void OnChildMoved(object s, EventArgs e)
      {
        // The driving check stops moves made by PlaceChild and OnMainMoved from feeding back into
        // the form.
        if (driving || child.IsDisposed || dkk.WindowState == FormWindowState.Minimized)
          return;
        if (!child.IsHandleCreated || !child.Visible)
          return;
        // A location of exactly (0,0) is ignored, so it never pulls the form to the negative
        // offset.
        if (child.Left == 0 && child.Top == 0)
          return;
        int left = child.Left - offset.X;
        int top = child.Top - offset.Y;
        if (left == dkk.Left && top == dkk.Top)
          return;
        Rectangle area = Screen.FromHandle(dkk.Handle).WorkingArea;
        // Refuses a form position with its top above the work area, or its top within 40 pixels of
        // the work area's bottom. It also refuses a position that leaves less than 80 pixels of
        // the form horizontally inside the work area.
        if (top < area.Top || left + dkk.Width < area.Left + 80 || left > area.Right - 80 || top > area.Bottom - 40)
          return;
        driving = true;
        dkk.Location = new Point(left, top);
        driving = false;
      }

      internal void OnMainResized(object s, EventArgs e)
      {
        if (child.IsDisposed)
          return;
        if (dkk.WindowState == FormWindowState.Minimized)
        {
          // With closeOnMinimize set, minimizing closes the child, which leads to OnChildClosed
          // unhooking the handlers. Otherwise the child is hidden.
          if (closeOnMinimize)
          {
            child.Close();
            return;
          }
          if (child.Visible)
          {
            // hiddenWithMain records that the hide was caused by the minimize. Only then does a
            // later restore show the child again.
            hiddenWithMain = true;
            child.Hide();
          }
        }
        else if (hiddenWithMain)
        {
          hiddenWithMain = false;
          child.Show();
          // The child is moved back to its stored offset, because the form may have moved while it
          // was hidden.
          OnMainMoved(s, e);
        }
      }

      internal void Reposition(object s, EventArgs e)
      {
        PlaceChild();
      }

      /// <summary>
      /// Detaches all three handlers from both windows once the child is closed.
      /// </summary>
      internal void OnChildClosed(object s, FormClosedEventArgs e)
      {
        dkk.LocationChanged -= OnMainMoved;
        dkk.Resize -= OnMainResized;
        child.LocationChanged -= OnChildMoved;
      }
    }

    /// <summary>
    /// Holds the controls and scale that the signup panel is built with. Coordinates are given in
    /// design units and converted by Px.
    /// </summary>
    private sealed class SignupLayout
    {
      /// <summary>
      /// Multiplier that Px applies to every design unit.
      /// </summary>
      public float scale;
      public Panel host;
      public MainForm form;
      public Font fontLabel;
      public Font fontBox;
      public Panel col2Top;
      /// <summary>
      /// smsRowHidden records whether the rows in smsRows are currently pulled up by step design
      /// units.
      /// </summary>
      public bool smsRowHidden;
      public List<Control> smsRows;
      public int step;
      public Panel panel;
      public Panel cardBottom;
      public Button btnSubmit;
      public Panel cardLeft;
      public Panel cardRight;
      public Panel col2Mid;
      public Button btnDupId;
      public Button btnDupName;
      public Button btnTermsFull;
      public Button btnPrivacyFull;
      public Button btnCancel;

      /// <summary>
      /// Truncates rather than rounds. Example: with scale 1.25, Px(10) gives 12.
      /// </summary>
      internal int Px(int v)
      {
        return (int)(v * scale);
      }

      /// <summary>
      /// Creates a white card on host. Its Paint handler fills a rounded path with a Px(16) radius
      /// and outlines it in a light border. form.SetRoundedCardRegion is then applied to the card.
      /// </summary>
      internal Panel MakeCard(int x, int y0, int w, int h)
      {
        Panel card = new Panel
        {
          Location = new Point(Px(x), Px(y0)),
          Size = new Size(Px(w), Px(h)),
          BackColor = Color.White,
          Parent = host
        };
        card.Paint += (s, e) =>
        {
          e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
          using (GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), Px(16)))
          using (Pen pen = new Pen(Color.FromArgb(221, 230, 242), 1.4f))
          {
            e.Graphics.FillPath(Brushes.White, path);
            e.Graphics.DrawPath(pen, path);
          }
        };
        form.SetRoundedCardRegion(card);
        return card;
      }

      /// <summary>
      /// Places the label 6 design units below the given y, so a label and a text box given the
      /// same y sit offset from each other.
      /// </summary>
      internal Label MakeLabel(Control parent, string text, int x, int y)
      {
        return new Label
        {
          Text = text,
          Location = new Point(Px(x), Px(y + 6)),
          AutoSize = true,
          Font = fontLabel,
          ForeColor = Color.FromArgb(64, 78, 96),
          BackColor = Color.White,
          Parent = parent
        };
      }

      internal TextBox MakeTextBox(Control parent, int x, int y, int w)
      {
        return new TextBox
        {
          Location = new Point(Px(x), Px(y)),
          Font = fontBox,
          BorderStyle = BorderStyle.FixedSingle,
          Parent = parent,
          Width = Px(w)
        };
      }

      internal Button MakeButton(Control parent, string text, int x, int y, int w, int h, Color back, float fontSize = 8.5f)
      {
        Button button = UiStyle.MakeCardButton(text, new Point(Px(x), Px(y)), new Size(Px(w), Px(h)), back);
        button.Font = new Font("맑은 고딕", fontSize, FontStyle.Bold);
        button.Parent = parent;
        return button;
      }

      /// <summary>
      /// When the icon font is available, a glyph image is drawn at x 20 and the title text moves
      /// from x 20 to x 45 to make room for it.
      /// </summary>
      internal void AddCardTitle(Control parent, char glyph, string text)
      {
        int textLeft = 20;
        if (MainForm.IconFontAvailable())
        {
          new PictureBox
          {
            Image = form.RenderGlyph(glyph, Px(17), 0, UiStyle.Accent, null),
            SizeMode = PictureBoxSizeMode.AutoSize,
            Location = new Point(Px(20), Px(16)),
            BackColor = Color.White,
            Parent = parent
          };
          textLeft = 45;
        }
        new Label
        {
          Text = text,
          Location = new Point(Px(textLeft), Px(14)),
          AutoSize = true,
          Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
          ForeColor = UiStyle.TitleNavy,
          BackColor = Color.White,
          Parent = parent
        };
      }

      /// <summary>
      /// async void lets the handler be used as a Click event handler. The check runs on MainForm.
      /// </summary>
      internal async void OnDupIdClick(object s, EventArgs e)
      {
        await form.CheckSignupDupAsync(true);
      }

      internal async void OnDupNameClick(object s, EventArgs e)
      {
        await form.CheckSignupDupAsync(false);
      }

      /// <summary>
      /// Asks whether SMS is available, then shows or hides the SMS verify box and moves every row
      /// in smsRows. It exits early if col2Top has been disposed while awaiting, or if the current
      /// state already matches the answer.
      /// </summary>
      internal async void RefreshSmsRow()
      {
        bool available = await form._formMailService.IsSmsAvailableAsync(false);
        if (col2Top.IsDisposed)
          return;
        if (available == !smsRowHidden)
          return;
        smsRowHidden = !available;
        form._suVerifySms.Visible = available;
        foreach (Control row in smsRows)
          UiStyle.LayoutOf(row).Top += available ? Px(step) : -Px(step);
      }

      /// <summary>
      /// Checks SMS availability again each time the panel becomes visible.
      /// </summary>
      internal void OnPanelVisibleChanged(object s2, EventArgs e2)
      {
        if (panel.Visible)
          RefreshSmsRow();
      }

      /// <summary>
      /// Builds a soft button on the bottom card. Clicking it reads the resource text each time and
      /// shows it in a dialog titled with title. LayoutCards sets its Left later.
      /// </summary>
      internal Button MakeFullTextButton(string caption, string resource, string title)
      {
        Button button = UiStyle.MakeSoftButton("📄 전문", new Point(0, Px(11)), new Size(Px(58), Px(26)));
        button.Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        button.Parent = cardBottom;
        button.Click += (s2, e2) => UiStyle.ShowTextDialog(form, title, UiStyle.ReadResourceText(resource));
        return button;
      }

      internal async void OnSubmitClick(object s, EventArgs e)
      {
        await form.SubmitSignupAsync(btnSubmit);
      }

      /// <summary>
      /// Clears the signup inputs before hiding the panel.
      /// </summary>
      internal void OnCancelClick(object s, EventArgs e)
      {
        form.ClearSignupInputs();
        form.HideSignupPanel();
      }

      /// <summary>
      /// Lays out all signup cards from the host's client size and returns early while either
      /// dimension is zero. Example at scale 1 with a 700×600 host: the card height is max(200,
      /// (600-20-56)/2) = 262. The lower card's top is at 272 and the bottom strip's top at 544.
      /// The column width is max(280, (700-48-36)/2) = 308, and the second column starts at
      /// 24+308+36 = 368.
      /// </summary>
      internal void LayoutCards()
      {
        int width = host.ClientSize.Width;
        int height = host.ClientSize.Height;
        if (width <= 0 || height <= 0)
          return;
        int gap = Px(10);
        int bottomHeight = Px(56);
        int cardHeight = Math.Max(Px(200), (height - gap * 2 - bottomHeight) / 2);
        cardLeft.SetBounds(0, 0, width, cardHeight);
        cardRight.SetBounds(0, cardHeight + gap, width, cardHeight);
        // The bottom strip sits at the host's bottom edge, but never overlaps the second card.
        cardBottom.SetBounds(0, Math.Max(cardRight.Bottom + gap, height - bottomHeight), width, bottomHeight);

        int pad = Px(24);
        int columnGap = Px(36);
        int columnWidth = Math.Max(Px(280), (width - pad * 2 - columnGap) / 2);
        int column2X = pad + columnWidth + columnGap;
        col2Top.SetBounds(column2X, 0, columnWidth, cardHeight);
        col2Mid.SetBounds(column2X, 0, columnWidth, cardHeight);

        int column1Input = pad + Px(100);
        int column1Width = columnWidth - Px(100);
        int dupWidth = btnDupId.Width + Px(10);
        // The ID and branch boxes are shortened by the duplicate-check button width plus Px(10),
        // so the button fits at the right end of the column.
        FitInput(form._suId, column1Input, column1Width - dupWidth);
        FitInput(form._suBranch, column1Input, column1Width - dupWidth);
        FitInput(form._suPw, column1Input, column1Width);
        FitInput(form._suPresident, column1Input, column1Width);
        btnDupId.Left = btnDupName.Left = column1Input + column1Width - btnDupId.Width;

        int column2Input = Px(100);
        int column2Width = columnWidth - Px(100);
        FitInput(form._suCell, column2Input, column2Width);
        FitInput(form._suPhone, column2Input, column2Width);
        FitInput(form._suAuth, column2Input, column2Width);

        int rowInput = pad + Px(VerifyBoxHeight);
        int rowWidth = columnWidth - Px(VerifyBoxHeight);
        if (form._suAddr != null && !form._suAddr.IsDisposed)
          form._suAddr.SetBounds(rowInput, form._suAddr.Top, rowWidth, form._suAddr.Height);
        FitInput(form._suBizNo, rowInput, rowWidth);
        FitInput(form._suBizType, rowInput, rowWidth);
        if (form._suEmail != null && !form._suEmail.IsDisposed)
          form._suEmail.SetBounds(Px(VerifyBoxHeight), form._suEmail.Top, columnWidth - Px(VerifyBoxHeight), form._suEmail.Height);
        foreach (VerifyBox box in new VerifyBox[] { form._suVerifyMail, form._suVerifySms })
        {
          if (box != null && !box.IsDisposed)
            box.Width = columnWidth;
        }
        // The account box starts after the bank selector's container and its Px(8) gap, and takes
        // the remaining column width.
        if (form._suBank.Parent is Panel bankBox)
          FitInput(form._suAccount, Px(VerifyBoxHeight) + bankBox.Width + Px(8), columnWidth - Px(VerifyBoxHeight) - bankBox.Width - Px(8));

        int x = Px(24);
        // Lays the consent checkboxes out left to right. Each full-text button follows its
        // checkbox, and x ends as the total width used.
        foreach (var (check, full) in new (CheckBox, Button)[]
        {
          (form._suAgreeTerms, btnTermsFull),
          (form._suAgreePrivacy, btnPrivacyFull),
          (form._suAgreeCms, null)
        })
        {
          check.Left = x;
          // Vertically centers each control in the bottom strip.
          check.Top = (bottomHeight - check.Height) / 2;
          x += check.PreferredSize.Width + Px(5);
          if (full != null)
          {
            full.Left = x;
            full.Top = (bottomHeight - full.Height) / 2;
            x += full.Width;
          }
          x += Px(16);
        }
        // Cancel is aligned Px(24) from the right edge, and Submit sits Px(14) to its left.
        btnCancel.Left = width - Px(24) - btnCancel.Width;
        btnSubmit.Left = btnCancel.Left - Px(14) - btnSubmit.Width;
        btnCancel.Top = btnSubmit.Top = (bottomHeight - btnSubmit.Height) / 2;
        // x includes the full-text buttons, so if the consent row would come within Px(12) of
        // Submit, those buttons are hidden and the boxes after them close up over their room.
        bool fits = x <= btnSubmit.Left - Px(12);
        btnTermsFull.Visible = btnPrivacyFull.Visible = fits;
        if (!fits)
        {
          // Because the hidden buttons' widths were counted in x, the later checkboxes are moved
          // left by those widths. Privacy moves by one width and CMS by both.
          form._suAgreePrivacy.Left -= btnTermsFull.Width;
          form._suAgreeCms.Left -= btnTermsFull.Width + btnPrivacyFull.Width;
        }
      }

      /// <summary>
      /// Sizes the panel around an input and insets the input inside it. Nothing happens if the
      /// input's parent is not a Panel. Example: a font height of 17 gives an inset of 8, so a
      /// 200-wide box holds a 184-wide input.
      /// </summary>
      internal void FitInput(Control input, int left, int width)
      {
        if (!(input.Parent is Panel box))
          return;
        box.Left = left;
        box.Width = Math.Max(Px(92), width);
        int inset = Math.Max(6, input.Font.Height / 2);
        input.Left = inset;
        input.Width = Math.Max(Px(30), box.Width - inset * 2);
        // Any child panels in the box are pinned to the input's right edge, just below its top.
        foreach (Control control in box.Controls)
        {
          if (control is Panel adorner)
            adorner.Location = new Point(input.Right - adorner.Width, input.Top + 1);
        }
        // The box is repainted so that its drawn frame matches the new size.
        box.Invalidate();
      }

      internal void OnHostResize(object s, EventArgs e)
      {
        LayoutCards();
      }
    }

    private sealed partial class df
    {
      public MainForm owner;
      public Panel titleStrip;
      public Panel btnWinClose;
      public int stripH;
      public Panel btnWinMin;
      public Action relayout;

      internal void PaintHeader(object s, PaintEventArgs e)
      {
        Rectangle rect = owner.pnlHeader.ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0)
          return;
        // An angle of 0 makes the gradient run left to right across the header.
        using (LinearGradientBrush brush = new LinearGradientBrush(rect, UiNavBack, UiNavyLit, 0f))
          e.Graphics.FillRectangle(brush, rect);
      }

      /// <summary>
      /// A maximized window drops its custom region. Any other state gets a rounded region with a
      /// radius of 16 unscaled pixels, rebuilt from the current size.
      /// </summary>
      internal void ApplyRegion()
      {
        if (owner.WindowState == FormWindowState.Maximized)
        {
          owner.Region = null;
          return;
        }
        using (GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, owner.Width, owner.Height), 16))
          owner.Region = new Region(path);
      }

      internal void ApplyRegionOnResize(object s, EventArgs e)
      {
        ApplyRegion();
      }

      internal void ApplyRegionOnHandle(object s, EventArgs e)
      {
        ApplyRegion();
      }

      internal void OnRestored(object s, EventArgs e)
      {
        if (owner.WindowState != FormWindowState.Normal || !owner.IsHandleCreated)
          return;
        try
        {
          // RepairBottomStrip is posted to run after the current message is handled. Any exception
          // from posting it is ignored.
          owner.BeginInvoke(new Action(RepairBottomStrip));
        }
        catch
        {
        }
      }

      /// <summary>
      /// Re-runs the form's layout only if a bottom-docked control extends past the client height.
      /// It then logs the client height and the banner's top and bottom, or "-" when there is no
      /// banner.
      /// </summary>
      internal void RepairBottomStrip()
      {
        if (owner.IsDisposed || owner.WindowState != FormWindowState.Normal)
          return;
        bool pushedOut = false;
        foreach (Control control in owner.Controls)
        {
          if (control.Dock == DockStyle.Bottom && control.Bottom > owner.ClientSize.Height)
            pushedOut = true;
        }
        if (!pushedOut)
          return;
        owner.PerformLayout();
        Panel banner = owner._bannerPanel;
        string bannerSpan = banner == null || banner.IsDisposed ? "-" : $"{banner.Top}-{banner.Bottom}";
        owner.AppendLogSafe($"[창] 복원 뒤 바닥 띠가 창 밖으로 밀려 있어 다시 배치했습니다 (창 {owner.ClientSize.Height} · 띠 {bannerSpan})");
      }

      internal void PaintTitleStrip(object s, PaintEventArgs e)
      {
        Rectangle rect = titleStrip.ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0)
          return;
        // The gradient runs left to right from UiNavyDeep to a fixed navy color.
        using (LinearGradientBrush brush = new LinearGradientBrush(rect, UiNavyDeep, Color.FromArgb(14, 56, 108), 0f))
          e.Graphics.FillRectangle(brush, rect);
      }
    }
  }
}
