/*
 * Builds a fixed-size dialog that edits part of an AppSettings object: auto update on connect, the
 * workshop details and file logging. The constructor fills the controls from the given settings.
 * The OK click handler writes the trimmed values back into that same object, and Cancel leaves the
 * object untouched. The dialog never saves to disk or restarts logging; currentLogFile is only
 * shown as a status text. Row is a shared helper that appends a label and a control as the next
 * row of a two-column table.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MivoVio;

/// <summary>
/// The application settings dialog: auto update, the workshop details printed
/// on the report and file logging.
/// </summary>
public sealed class AppSettingsForm : Form
{
    private readonly CheckBox chkLog = new CheckBox { Text = "Write the communication log also to a file", AutoSize = true };
    private readonly TextBox txtLogPath = new TextBox { Width = 520 };
    private readonly Button btnBrowse = new Button { Text = "Browse...", AutoSize = true };
    private readonly CheckBox chkAutoUpdate = new CheckBox { Text = "Start auto update when the sensor interface is connected", AutoSize = true };
    private readonly TextBox txtWsName = new TextBox { Width = 420 };
    private readonly TextBox txtWsAddress = new TextBox { Width = 420, Height = 64, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox txtWsPhone = new TextBox { Width = 420 };
    private readonly TextBox txtWsEmail = new TextBox { Width = 420 };
    private readonly TextBox txtTechnician = new TextBox { Width = 420 };
    /// <summary>
    /// A zero maximum height with a 640 px width lets a long path wrap onto as many lines as it
    /// needs.
    /// </summary>
    private readonly Label lblCurrent = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(640, 0) };

    /// <summary>
    /// settings is mutated in place when OK is clicked; pass a copy if Cancel must leave no trace.
    /// </summary>
    public AppSettingsForm(AppSettings settings, string currentLogFile)
    {
        AppIcon.Apply(this);
        Text = "Application settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);

        chkLog.Checked = settings.FileLogging;
        chkAutoUpdate.Checked = settings.AutoUpdateOnConnect;
        txtWsName.Text = settings.WorkshopName;
        // Stored addresses use bare "\n"; collapsing "\r\n" first stops it doubling. Example:
        // "A\r\nB" becomes "A\nB", then "A\r\nB" again on Windows.
        txtWsAddress.Text = (settings.WorkshopAddress ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        txtWsPhone.Text = settings.WorkshopPhone;
        txtWsEmail.Text = settings.WorkshopEmail;
        txtTechnician.Text = settings.Technician;

        GroupBox grpGeneral = new GroupBox { Text = "General", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), Dock = DockStyle.Top };
        grpGeneral.Controls.Add(chkAutoUpdate);
        chkAutoUpdate.Location = new Point(12, 24);

        GroupBox grpWorkshop = new GroupBox { Text = "Workshop (printed on the report)", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), Dock = DockStyle.Top };
        TableLayoutPanel wsGrid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
        Row(wsGrid, "Name", txtWsName);
        Row(wsGrid, "Address", txtWsAddress);
        Row(wsGrid, "Phone", txtWsPhone);
        Row(wsGrid, "Email", txtWsEmail);
        Row(wsGrid, "Technician", txtTechnician);
        grpWorkshop.Controls.Add(wsGrid);

        // A blank stored path is shown as the default path; the OK handler maps the default back
        // to null.
        txtLogPath.Text = string.IsNullOrWhiteSpace(settings.LogFilePath) ? FileLogger.DefaultPath : settings.LogFilePath;
        // A null currentLogFile means no log file is open at the moment.
        lblCurrent.Text = currentLogFile != null
            ? "Writing now: " + currentLogFile
            : "Logging to file is off.";

        GroupBox grpLog = new GroupBox { Text = "Log file", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), Dock = DockStyle.Top };
        // Placed at a fixed spot inside the group box instead of docked like the workshop grid.
        TableLayoutPanel logGrid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Location = new Point(10, 20) };
        logGrid.Controls.Add(chkLog, 0, 0); logGrid.SetColumnSpan(chkLog, 2);
        logGrid.Controls.Add(txtLogPath, 0, 1);
        logGrid.Controls.Add(btnBrowse, 1, 1);
        Label hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            Text = "Every line of the log window (sensor communication, commands, errors) is written with a time stamp. An existing file is never overwritten: a number is added to the name (mivovio_1.log, _2, ...). A new file is started when the program starts or when these settings change."
        };
        logGrid.Controls.Add(hint, 0, 2); logGrid.SetColumnSpan(hint, 2);
        logGrid.Controls.Add(lblCurrent, 0, 3); logGrid.SetColumnSpan(lblCurrent, 2);
        grpLog.Controls.Add(logGrid);

        // Because the button carries a DialogResult, its Click handler below still runs before the
        // modal dialog closes.
        Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // With right-to-left flow, Cancel, added first, sits at the far right and OK sits to its
        // left.
        FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Top };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnOk);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // All content takes the full width of the dialog.
        TableLayoutPanel root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true };
        root.Controls.Add(grpGeneral, 0, 0);
        root.Controls.Add(grpWorkshop, 0, 1);
        root.Controls.Add(grpLog, 0, 2);
        root.Controls.Add(buttons, 0, 3);
        Controls.Add(root);

        chkLog.CheckedChanged += (_, __) => UpdateEnabled();
        btnBrowse.Click += (_, __) => Browse();
        btnOk.Click += (_, __) =>
        {
            settings.FileLogging = chkLog.Checked;
            settings.AutoUpdateOnConnect = chkAutoUpdate.Checked;
            settings.WorkshopName = txtWsName.Text.Trim();
            // Trimmed before the line-ending swap, so the stored address keeps only "\n" between
            // lines.
            settings.WorkshopAddress = txtWsAddress.Text.Trim().Replace("\r\n", "\n");
            settings.WorkshopPhone = txtWsPhone.Text.Trim();
            settings.WorkshopEmail = txtWsEmail.Text.Trim();
            settings.Technician = txtTechnician.Text.Trim();
            string p = txtLogPath.Text.Trim();
            // Example: "  C:\LOGS\x.log " equal to the default path apart from case and spaces is
            // stored as null, so the setting keeps following the default.
            settings.LogFilePath = p.Length == 0 || string.Equals(p, FileLogger.DefaultPath, StringComparison.OrdinalIgnoreCase) ? null : p;
        };

        // chkLog was checked before the handler was attached, so the first enable state has to be
        // set by hand.
        UpdateEnabled();
    }

    private void UpdateEnabled()
    {
        txtLogPath.Enabled = btnBrowse.Enabled = chkLog.Checked;
    }

    /// <summary>
    /// The overwrite prompt is off because choosing an existing file is allowed.
    /// </summary>
    private void Browse()
    {
        string cur = txtLogPath.Text.Trim();
        using SaveFileDialog dlg = new SaveFileDialog
        {
            Title = "Log file",
            Filter = "Log files (*.log;*.txt)|*.log;*.txt|All files (*.*)|*.*",
            OverwritePrompt = false,
            FileName = cur.Length > 0 ? Path.GetFileName(cur) : "mivovio.log"
        };
        try
        {
            // GetFullPath resolves a relative path against the current directory and may throw on
            // an invalid path, which the catch below handles.
            string initialDir = cur.Length > 0 ? Path.GetDirectoryName(Path.GetFullPath(cur)) : null;
            if (initialDir != null && Directory.Exists(initialDir)) dlg.InitialDirectory = initialDir;
        }
        catch (Exception) { /* invalid path: start in the default folder */ }
        if (dlg.ShowDialog(this) == DialogResult.OK)
            txtLogPath.Text = dlg.FileName;
    }

    /// <summary>
    /// RowCount++ yields the old count as the new row index. Example: an empty grid puts the first
    /// pair in row 0 and leaves RowCount at 1.
    /// </summary>
    internal static void Row(TableLayoutPanel grid, string label, Control c)
    {
        int row = grid.RowCount++;
        // The top margin of 6 lowers the label to line up with the text box's text.
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) }, 0, row);
        grid.Controls.Add(c, 1, row);
    }
}
