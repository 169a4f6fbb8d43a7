/*
 * Builds a borderless, topmost popup menu with three clickable rows (open, launch-at-sign-in
 * toggle, exit) that the caller places next to an anchor point with ShowNear. CreateActionRow
 * builds each row as a Panel with hover and click handlers on the panel and both of its labels.
 * Clicks pass through an enabled check to the caller's callback, and each callback then closes the
 * form. SetLaunchAtSignInState updates the toggle row's glyph, colors, cursor and the enabled flag
 * that its handlers read at event time. One path builder shapes both the rounded window region and
 * the painted border, and losing focus closes the popup.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VirtualToken.Desktop;

internal sealed class TrayMenuForm : Form
{
    private readonly Action _openAction;
    private readonly Action _toggleLaunchAtSignInAction;
    private readonly Action _exitAction;
    private readonly Panel _launchAtSignInRow;
    private readonly Label _launchAtSignInCheckLabel;
    private readonly Label _launchAtSignInTextLabel;
    /// <summary>
    /// Read lazily by the toggle row's enabled and click delegates, so changes made through
    /// SetLaunchAtSignInState take effect without rebuilding the row.
    /// </summary>
    private bool _launchAtSignInEnabled;

    public TrayMenuForm(
        Action openAction,
        Action toggleLaunchAtSignInAction,
        Action exitAction,
        bool launchAtSignInChecked,
        bool launchAtSignInEnabled)
    {
        _openAction = openAction;
        _toggleLaunchAtSignInAction = toggleLaunchAtSignInAction;
        _exitAction = exitAction;
        // Must be set before the toggle row is created, because CreateActionRow evaluates the
        // enabled delegate immediately to pick the initial cursor and text color.
        _launchAtSignInEnabled = launchAtSignInEnabled;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        ClientSize = new Size(244, 126);
        Padding = new Padding(10);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        DoubleBuffered = true;

        TableLayoutPanel rootLayout = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            ColumnCount = 1,
            RowCount = 4,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Fixed row heights: two 32-pixel action rows, a 12-pixel band for the divider, then the
        // exit row; the divider fills that band minus its 5-pixel top and bottom margins.
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));

        // Each callback runs before Close, so the caller's handler still sees the form open; Close
        // on a form shown with Show also disposes it, so a new instance is needed for the next
        // display.
        Panel openRow = CreateActionRow("Open TelviBex", enabled: () => true, () =>
        {
            _openAction();
            Close();
        });

        _launchAtSignInRow = CreateActionRow("Launch at sign-in", () => _launchAtSignInEnabled, () =>
        {
            if (!_launchAtSignInEnabled)
            {
                return;
            }

            _toggleLaunchAtSignInAction();
            Close();
        });
        // Controls[...] looks children up by Name, so these strings must match the names assigned
        // in CreateActionRow; a mismatch leaves the field null and fails in
        // SetLaunchAtSignInState.
        _launchAtSignInTextLabel = (Label)_launchAtSignInRow.Controls["text"]!;
        _launchAtSignInCheckLabel = (Label)_launchAtSignInRow.Controls["check"]!;
        // Called only after both label fields are assigned, since it writes to them.
        SetLaunchAtSignInState(launchAtSignInChecked, launchAtSignInEnabled);

        Panel divider = new()
        {
            Height = 1,
            Dock = DockStyle.Fill,
            Margin = new Padding(10, 5, 10, 5),
            BackColor = Color.FromArgb(232, 238, 241)
        };

        Panel exitRow = CreateActionRow("Exit TelviBex", enabled: () => true, () =>
        {
            _exitAction();
            Close();
        });

        rootLayout.Controls.Add(openRow, 0, 0);
        rootLayout.Controls.Add(_launchAtSignInRow, 0, 1);
        rootLayout.Controls.Add(divider, 0, 2);
        rootLayout.Controls.Add(exitRow, 0, 3);

        Controls.Add(rootLayout);

        // The region is applied on Load, once the form has its size; clicking anywhere outside the
        // popup deactivates it, which dismisses it like a context menu.
        Load += (_, _) => ApplyRoundedRegion();
        Deactivate += (_, _) => Close();
    }

    /// <summary>
    /// Safe to call while the menu is open, because the row's hover and click handlers re-read the
    /// enabled flag, so a disabled row stops reacting at once. The check column shows an icon-font
    /// glyph when checked and is blank otherwise.
    /// </summary>
    public void SetLaunchAtSignInState(bool isChecked, bool isEnabled)
    {
        _launchAtSignInEnabled = isEnabled;
        _launchAtSignInCheckLabel.Text = isChecked ? "\uE73E" : string.Empty;
        _launchAtSignInTextLabel.ForeColor = isEnabled
            ? Color.FromArgb(17, 53, 60)
            : Color.FromArgb(153, 170, 176);
        _launchAtSignInCheckLabel.ForeColor = Color.FromArgb(15, 122, 76);
        _launchAtSignInRow.Cursor = isEnabled ? Cursors.Hand : Cursors.Arrow;
    }

    /// <summary>
    /// Prefers placing the menu above and slightly left of the anchor, then corrects against the
    /// working area of the anchor's monitor. Example: anchor (100, 1000) with a 244 by 126 form
    /// gives left -136 and top 864. With a working area from x 0 to bottom 1040, left becomes 8 and
    /// top stays, since 864 plus 126 fits. With no room above, the menu flips below the anchor, and
    /// the right and bottom checks run last, so they override earlier adjustments.
    /// </summary>
    public void ShowNear(Point anchor)
    {
        Rectangle workingArea = Screen.FromPoint(anchor).WorkingArea;

        int left = anchor.X - Width + 8;
        int top = anchor.Y - Height - 10;

        if (left < workingArea.Left)
        {
            left = workingArea.Left + 8;
        }

        if (top < workingArea.Top)
        {
            top = anchor.Y + 8;
        }

        if (left + Width > workingArea.Right)
        {
            left = workingArea.Right - Width - 8;
        }

        if (top + Height > workingArea.Bottom)
        {
            top = workingArea.Bottom - Height - 8;
        }

        Location = new Point(left, top);
        Show();
        // Activate gives the popup focus, so the Deactivate handler that closes it fires when the
        // user clicks elsewhere.
        Activate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        using Pen borderPen = new(Color.FromArgb(223, 233, 237));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), radius: 20);
        e.Graphics.DrawPath(borderPen, path);
    }

    private Panel CreateActionRow(string text, Func<bool> enabled, Action action)
    {
        Panel row = new()
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(10, 0, 10, 0),
            BackColor = Color.White,
            Cursor = enabled() ? Cursors.Hand : Cursors.Arrow
        };

        Label checkLabel = new()
        {
            Name = "check",
            Width = 18,
            Dock = DockStyle.Right,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe Fluent Icons", 10f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(15, 122, 76),
            Text = string.Empty
        };

        Label textLabel = new CrispLabel
        {
            Name = "text",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = enabled() ? Color.FromArgb(17, 53, 60) : Color.FromArgb(153, 170, 176),
            Text = text
        };

        // The Fill label is added before the Right-docked one, so the check column claims the
        // right edge first and the text fills what remains.
        row.Controls.Add(textLabel);
        row.Controls.Add(checkLabel);

        // Reads enabled on every event, so a disabled row never shows a hover color. The labels
        // get the same handlers because moving from the panel onto a child label raises MouseLeave
        // on the panel.
        void SetHover(bool hovered)
        {
            if (!enabled())
            {
                row.BackColor = Color.White;
                return;
            }

            row.BackColor = hovered ? Color.FromArgb(242, 251, 253) : Color.White;
        }

        row.MouseEnter += (_, _) => SetHover(true);
        row.MouseLeave += (_, _) => SetHover(false);
        textLabel.MouseEnter += (_, _) => SetHover(true);
        textLabel.MouseLeave += (_, _) => SetHover(false);
        checkLabel.MouseEnter += (_, _) => SetHover(true);
        checkLabel.MouseLeave += (_, _) => SetHover(false);

        void InvokeActionIfEnabled()
        {
            if (enabled())
            {
                action();
            }
        }

        // Clicks on a label do not bubble up to the panel, so each child needs its own handler.
        row.Click += (_, _) => InvokeActionIfEnabled();
        textLabel.Click += (_, _) => InvokeActionIfEnabled();
        checkLabel.Click += (_, _) => InvokeActionIfEnabled();

        return row;
    }

    private void ApplyRoundedRegion()
    {
        using GraphicsPath path = CreateRoundedPath(new Rectangle(0, 0, Width, Height), 20);
        // The path can be disposed right after this, because the region holds its own geometry.
        Region = new Region(path);
    }

    /// <summary>
    /// Draws its text with TextRenderer instead of the base label painting. NoPrefix keeps an
    /// ampersand literal, and EndEllipsis cuts overflowing text with an ellipsis.
    /// </summary>
    private sealed class CrispLabel : Label
    {
        public CrispLabel()
        {
            UseCompatibleTextRendering = false;
            AutoEllipsis = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            const TextFormatFlags flags =
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPrefix |
                TextFormatFlags.EndEllipsis |
                TextFormatFlags.PreserveGraphicsClipping;

            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, flags);
        }
    }

    /// <summary>
    /// Traces the four corner arcs clockwise from the top-left, each a 90-degree quarter circle,
    /// and CloseFigure joins them with straight edges. With radius 20, each corner uses a 40 by 40
    /// box, and bounds smaller than 40 in either direction make the arcs overlap. The caller owns
    /// and disposes the returned path.
    /// </summary>
    private static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        int diameter = radius * 2;
        GraphicsPath path = new();
        path.StartFigure();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
