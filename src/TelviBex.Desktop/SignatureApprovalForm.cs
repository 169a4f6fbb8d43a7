/*
 * Shows a topmost dialog that asks for approval of one signature request and collects a six-digit
 * code. Sign is enabled only while the box holds exactly six digits, and Otp returns that code
 * only when the dialog ended with OK. A one-second timer, started when the dialog appears, updates
 * the countdown. At the deadline it cancels the dialog and sets TimedOut. RestoreOriginWindow is
 * separate and brings the requesting process's window to the front.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

/// <summary>
/// Asks the user to approve a signature with the 6-digit OTP. Closes itself, with
/// <see cref="TimedOut"/> set, before the broker's 60-second approval wait runs out.
/// </summary>
internal sealed class SignatureApprovalForm : Form
{
    /// <summary>
    /// Counted from construction, not from when the dialog appears. Time spent before Show shortens
    /// the visible countdown.
    /// </summary>
    private static readonly TimeSpan ApprovalWindow = TimeSpan.FromSeconds(55);
    private static readonly Color TextColor = Color.FromArgb(17, 53, 60);
    private static readonly Color MutedColor = Color.FromArgb(91, 112, 117);

    private readonly SignatureApprovalRequest _request;
    private readonly TextBox _otpBox;
    private readonly Button _signButton;
    private readonly Label _countdownLabel;
    private readonly System.Windows.Forms.Timer _countdownTimer;
    private readonly DateTime _deadlineUtc;

    public SignatureApprovalForm(SignatureApprovalRequest request)
    {
        _request = request;
        // The deadline is fixed once against the UTC clock, so the countdown does not drift with
        // late timer ticks.
        _deadlineUtc = DateTime.UtcNow + ApprovalWindow;

        Text = "TelviBex - approve signature";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(380, 300);
        Padding = new Padding(18);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            BackColor = Color.White
        };

        layout.Controls.Add(CreateLabel("Approve this signature?", new Font("Segoe UI", 12f, FontStyle.Bold), TextColor));
        layout.Controls.Add(CreateLabel($"Document: {request.DocumentName}", Font, TextColor));
        layout.Controls.Add(CreateLabel($"Requested by: {request.Origin}", Font, TextColor));
        layout.Controls.Add(CreateLabel($"Credential: {request.KeyId}", Font, MutedColor));
        // An error line is added only when the request carries a non-blank message.
        if (!string.IsNullOrWhiteSpace(request.ErrorMessage))
        {
            layout.Controls.Add(CreateLabel(request.ErrorMessage, Font, Color.FromArgb(154, 52, 18)));
        }

        layout.Controls.Add(CreateLabel("Enter the 6-digit code from your authenticator:", Font, TextColor));
        _otpBox = new TextBox
        {
            MaxLength = 6,
            Width = 140,
            Font = new Font("Segoe UI", 14f),
            ForeColor = TextColor
        };
        // Non-digits are blocked, but control keys such as Backspace pass. Pasted text bypasses
        // KeyPress, so Sign and Otp check the whole text again with IsCompleteCode.
        _otpBox.KeyPress += (_, e) => e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        // _signButton is assigned further down. This handler reads it only when the text changes
        // after construction.
        _otpBox.TextChanged += (_, _) => _signButton!.Enabled = IsCompleteCode(_otpBox.Text);
        layout.Controls.Add(_otpBox);

        _countdownLabel = CreateLabel(string.Empty, Font, MutedColor);
        layout.Controls.Add(_countdownLabel);

        // DialogResult OK makes a click on Sign, or Enter through AcceptButton, close the dialog
        // with OK. A disabled Sign does not react.
        _signButton = new Button
        {
            Text = "Sign",
            DialogResult = DialogResult.OK,
            Enabled = false,
            BackColor = Color.FromArgb(0, 138, 149),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true
        };
        Button cancelButton = new()
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            ForeColor = TextColor,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true
        };
        FlowLayoutPanel buttons = new()
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            AutoSize = true
        };
        // With right-to-left flow, Cancel, added first, sits at the far right, and Sign sits to
        // its left.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(_signButton);
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        // Enter triggers Sign and Escape triggers Cancel. Both end the modal dialog with their
        // DialogResult.
        AcceptButton = _signButton;
        CancelButton = cancelButton;

        _countdownTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _countdownTimer.Tick += (_, _) => UpdateCountdown();
        // The countdown starts only once the form is visible. Focus goes to the code box so typing
        // can begin at once.
        Shown += (_, _) =>
        {
            UpdateCountdown();
            _countdownTimer.Start();
            Activate();
            _otpBox.Focus();
        };
        // Stopping the timer here keeps a pending tick from trying to close the form again.
        FormClosed += (_, _) => _countdownTimer.Stop();
    }

    /// <summary>The code the user typed; set when the dialog closes with Sign.</summary>
    public string Otp => DialogResult == DialogResult.OK && IsCompleteCode(_otpBox.Text) ? _otpBox.Text : string.Empty;

    public bool TimedOut { get; private set; }

    /// <summary>Brings the window of the process that asked for the signature back to the front.</summary>
    public void RestoreOriginWindow()
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, and
            // MainWindowHandle throws InvalidOperationException once the process has exited. Both
            // land in the catch below. A process without a main window gives a zero handle and
            // returns early.
            using var origin = Process.GetProcessById(_request.OriginProcessId);
            var handle = origin.MainWindowHandle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // A minimized window is restored first, since bringing it to the foreground alone
            // would leave it minimized.
            if (NativeMethods.IsIconic(handle))
            {
                NativeMethods.ShowWindow(handle, NativeMethods.SwRestore);
            }

            NativeMethods.SetForegroundWindow(handle);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The origin process has exited: there is no window to restore.
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _countdownTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private void UpdateCountdown()
    {
        // Example: with 12.3 s left, the label reads 13 s. Once remaining reaches zero or less,
        // the timer stops, TimedOut is set and the dialog closes as Cancel.
        var remaining = _deadlineUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            _countdownTimer.Stop();
            TimedOut = true;
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        _countdownLabel.Text = $"This request expires in {Math.Ceiling(remaining.TotalSeconds)} s.";
    }

    private static bool IsCompleteCode(string text) => text.Length == 6 && text.All(char.IsDigit);

    /// <summary>
    /// A maximum width of 340 with height 0 lets the auto-sized labels wrap long text instead of
    /// widening the 380-wide dialog.
    /// </summary>
    private static Label CreateLabel(string text, Font font, Color color) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        AutoSize = true,
        MaximumSize = new Size(340, 0),
        Margin = new Padding(0, 0, 0, 8)
    };

    private static class NativeMethods
    {
        public const int SwRestore = 9;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(IntPtr hWnd);
    }
}
