/*
 * Shows the current AppSettings in the dialog's controls and, when OK is clicked, copies the
 * controls back into that same object. Stored values are clamped to each control's range before
 * they are shown. The controls sit in four group boxes stacked in one undocked root table.
 * UpdateEnabled switches between the bridge fields and the FTDI fields whenever the interface
 * changes. The test section sends one raw line over the bus passed in and reads the reply off the
 * UI thread, and the dialog refuses to close until that query has finished.
 */
using System.IO.Ports;

namespace MivoVio;

/// <summary>
/// The sensor settings dialog: interface, port and bus timing, the address of each wheel head,
/// compensation and polling, plus a Write/Read test on the live bus.
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly ComboBox cboInterface = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
    private readonly ComboBox cboPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 200 };
    /// <summary>
    /// The baud rate applies only to the bridge; UpdateEnabled greys this field when FTDI is
    /// selected.
    /// </summary>
    private readonly NumericUpDown nudBaud = Num(9600, 1000000);
    private readonly Label lblBaudHint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly NumericUpDown nudGap = Num(2, 500);
    private readonly NumericUpDown nudEcho = Num(5, 2000);
    /// <summary>
    /// One combo per wheel name, in WheelInfo order, so index i here matches index i of
    /// settings.Addresses.
    /// </summary>
    private readonly ComboBox[] cboAddress = new ComboBox[WheelInfo.Names.Length];
    private readonly CheckBox chkManage = new CheckBox { Text = "Keep the heads in the configured mode (rewrite cmd 6/7 when the status shows otherwise)", AutoSize = true };
    private readonly ComboBox cboComp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly NumericUpDown nudInterval = Num(100, 60000);
    private readonly NumericUpDown nudTimeout = Num(300, 10000);
    private readonly CheckBox chkAutoConnect = new CheckBox { Text = "Connect at program start when the port is present", AutoSize = true };
    private readonly TextBox txtLine = new TextBox { Width = 300, Text = "101" };
    private readonly CheckBox chkCrc = new CheckBox { Text = "add CRC", AutoSize = true, Margin = new Padding(8, 5, 3, 3) };
    private readonly Button btnSend = new Button { Text = "Send", AutoSize = true };
    private readonly Label lblTestNote = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly TextBox txtResults = new TextBox { Width = 640, Height = 160, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f) };
    /// <summary>
    /// Shared with the caller; this form only reads IsOpen and calls Query, and never opens or
    /// closes the bus.
    /// </summary>
    private readonly ISensorBus bus;
    /// <summary>
    /// True from just before the test query starts until it ends or fails; FormClosing reads it to
    /// block closing meanwhile.
    /// </summary>
    private bool testing;

    /// <summary>The settings passed in, edited only when OK is clicked.</summary>
    public AppSettings Result { get; }

    public SettingsForm(AppSettings settings, ISensorBus bus)
    {
        AppIcon.Apply(this);
        Text = "Sensor settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);
        // Result is the caller's own instance rather than a copy, so the OK handler's writes are
        // visible through the caller's reference.
        Result = settings;
        this.bus = bus;

        cboInterface.Items.AddRange(SensorBusFactory.Names);
        // A stored index outside the list is pulled to the nearest end: a negative value selects
        // the first entry and a too-large one the last.
        cboInterface.SelectedIndex = Math.Clamp(settings.Interface, 0, SensorBusFactory.Names.Length - 1);
        // Free text stays allowed, since the wanted adapter may not be plugged in yet.
        cboPort.Items.AddRange(SerialPort.GetPortNames().Distinct().OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray<object>());
        // Setting Text after filling Items lets a saved port that is not currently present still
        // appear in the box.
        cboPort.Text = settings.PortName;
        SetValue(nudBaud, settings.BaudRate);
        SetValue(nudGap, settings.FtdiGapMs);
        SetValue(nudEcho, settings.FtdiEchoTimeoutMs);
        chkManage.Checked = settings.ManageModes;
        cboComp.Items.AddRange(SensorCommands.CompensationTypeNames);
        cboComp.SelectedIndex = Math.Clamp(settings.CompensationType, 0, SensorCommands.CompensationTypeNames.Length - 1);
        SetValue(nudInterval, settings.AutoIntervalMs);
        SetValue(nudTimeout, settings.ReplyTimeoutMs);
        chkAutoConnect.Checked = settings.AutoConnect;

        GroupBox grpBus = Group("Sensor interface");
        TableLayoutPanel busGrid = Grid(grpBus);
        AppSettingsForm.Row(busGrid, "Interface", cboInterface);
        AppSettingsForm.Row(busGrid, "Port", cboPort);
        AppSettingsForm.Row(busGrid, "Baud rate", nudBaud);
        AppSettingsForm.Row(busGrid, "", lblBaudHint);
        AppSettingsForm.Row(busGrid, "FTDI frame gap (ms)", nudGap);
        AppSettingsForm.Row(busGrid, "FTDI echo timeout (ms)", nudEcho);
        AppSettingsForm.Row(busGrid, "", chkAutoConnect);

        GroupBox grpAddr = Group("Sensor addresses");
        TableLayoutPanel addrGrid = Grid(grpAddr);
        // Each combo holds 17 items: "none" followed by the hex addresses 0 to F.
        for (int i = 0; i < cboAddress.Length; i++)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
            c.Items.Add("none");
            for (int a = 0; a < 16; a++) c.Items.Add(a.ToString("X"));
            // Index 0 is "none", so address n sits at index n + 1.
            c.SelectedIndex = settings.Addresses?.ElementAtOrDefault(i) is int addr ? addr + 1 : 0;
            cboAddress[i] = c;
            AppSettingsForm.Row(addrGrid, WheelInfo.Names[i], c);
        }

        GroupBox grpMeasure = Group("Measurement");
        TableLayoutPanel measureGrid = Grid(grpMeasure);
        AppSettingsForm.Row(measureGrid, "Runout compensation", cboComp);
        AppSettingsForm.Row(measureGrid, "", chkManage);
        AppSettingsForm.Row(measureGrid, "Auto update interval (ms)", nudInterval);
        AppSettingsForm.Row(measureGrid, "Reply timeout (ms)", nudTimeout);

        GroupBox grpTest = Group("Write/Read test");
        TableLayoutPanel testGrid = Grid(grpTest);
        // Grid creates two columns for label and control; the test area is one stacked column, so
        // this sets it back to one.
        testGrid.ColumnCount = 1;
        FlowLayoutPanel testLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        testLine.Controls.Add(txtLine);
        testLine.Controls.Add(chkCrc);
        testLine.Controls.Add(btnSend);
        testGrid.Controls.Add(testLine, 0, 0);
        testGrid.Controls.Add(lblTestNote, 0, 1);
        testGrid.Controls.Add(txtResults, 0, 2);
        // Read once while the dialog is built; a later change in the connection is not reflected
        // in this text.
        lblTestNote.Text = bus.IsOpen
            ? "Hex words go to the bus as typed; the reply timeout above applies."
            : "Connect first to use the test.";
        btnSend.Enabled = bus.IsOpen;

        Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Anchored right so the buttons sit at the right edge of the root column rather than flush
        // left.
        FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnOk);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // Nothing is docked: under Mono a docked child of an AutoSize form or group box collapses
        // its parent to a few pixels wide. Anchoring stretches the groups to a common width.
        TableLayoutPanel root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        root.Controls.Add(grpBus, 0, 0);
        root.Controls.Add(grpAddr, 0, 1);
        root.Controls.Add(grpMeasure, 0, 2);
        root.Controls.Add(grpTest, 0, 3);
        root.Controls.Add(buttons, 0, 4);
        Controls.Add(root);

        cboInterface.SelectedIndexChanged += (_, _) => UpdateEnabled();
        // Any exception from the query is caught inside SendTestAsync, so nothing escapes this
        // async void handler.
        btnSend.Click += async (_, _) => await SendTestAsync();
        // A running query holds the shared bus, which MainForm may close or replace as soon as
        // the dialog is gone.
        FormClosing += (_, e) => { if (testing) e.Cancel = true; };
        btnOk.Click += (_, _) =>
        {
            settings.Interface = cboInterface.SelectedIndex;
            settings.PortName = cboPort.Text.Trim();
            settings.BaudRate = (int)nudBaud.Value;
            settings.FtdiGapMs = (int)nudGap.Value;
            settings.FtdiEchoTimeoutMs = (int)nudEcho.Value;
            // Index 0 becomes null (no sensor) and index n becomes address n - 1; for example "A",
            // at index 11, is stored as 10.
            settings.Addresses = cboAddress.Select(c => c.SelectedIndex == 0 ? (int?)null : c.SelectedIndex - 1).ToArray();
            settings.ManageModes = chkManage.Checked;
            // The index is stored as it stands, since the combo lists
            // SensorCommands.CompensationTypeNames in their own order.
            settings.CompensationType = cboComp.SelectedIndex;
            settings.AutoIntervalMs = (int)nudInterval.Value;
            settings.ReplyTimeoutMs = (int)nudTimeout.Value;
            settings.AutoConnect = chkAutoConnect.Checked;
        };

        // Sets the initial enabled state, because SelectedIndexChanged fired earlier, before this
        // handler was attached.
        UpdateEnabled();
    }

    /// <summary>
    /// Compares the selected index with BusKind.Ftdi, so the interface list must follow BusKind's
    /// order.
    /// </summary>
    private void UpdateEnabled()
    {
        // The baud value is kept but greyed for FTDI, so switching back to the bridge restores it.
        bool ftdi = cboInterface.SelectedIndex == (int)BusKind.Ftdi;
        nudBaud.Enabled = !ftdi;
        nudGap.Enabled = nudEcho.Enabled = ftdi;
        lblBaudHint.Text = ftdi
            ? $"FTDI direct always runs at {FtdiBus.BusBaud} baud; the rate above is for the bridge."
            : "Must match the bridge sketch.";
    }

    /// <summary>
    /// Checks the typed line, then runs one query and appends the request, the reply and its
    /// description, or "no reply", or the error text, to the results box.
    /// </summary>
    private async Task SendTestAsync()
    {
        // A null return means the text could not be turned into a line, and nothing is sent.
        string? line = SensorCommands.BuildRaw(txtLine.Text, chkCrc.Checked);
        if (line == null)
        {
            Append("Enter 3-digit hex words separated by spaces, e.g. 101 or 106 011");
            return;
        }
        if (!bus.IsOpen)
        {
            Append("Not connected.");
            return;
        }
        // The timeout shown in the dialog, not the saved one, so it can be tried before OK.
        int timeout = (int)nudTimeout.Value;
        Append("> " + line);
        // Set before the await so that FormClosing already sees the query as running.
        testing = true;
        // Disabled so a second click cannot start an overlapping query on the same bus.
        btnSend.Enabled = false;
        try
        {
            // Query blocks until the reply or the timeout, so it runs on a pool thread. The
            // continuation returns to the UI thread, which lets Append touch the text box.
            string? reply = await Task.Run(() => bus.Query(line, timeout));
            if (reply == null) Append("no reply");
            else
            {
                Append("< " + reply);
                Append("  " + Protocol.Describe(reply));
            }
        }
        catch (Exception ex)
        {
            Append("error: " + ex.Message);
        }
        finally
        {
            testing = false;
            // Re-enabled only if the bus is still open after the query.
            btnSend.Enabled = bus.IsOpen;
        }
    }

    private void Append(string text) => txtResults.AppendText(text + Environment.NewLine);

    private static NumericUpDown Num(int min, int max) =>
        new NumericUpDown { Minimum = min, Maximum = max, Width = 100 };

    // A stored value outside the control's range would throw, so it is clamped first.
    private static void SetValue(NumericUpDown n, int value) =>
        n.Value = Math.Clamp(value, (int)n.Minimum, (int)n.Maximum);

    /// <summary>
    /// Left and right anchoring stretches each group to the root column's width, which is set by
    /// the widest group.
    /// </summary>
    private static GroupBox Group(string text) =>
        new GroupBox { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), Anchor = AnchorStyles.Left | AnchorStyles.Right };

    private static TableLayoutPanel Grid(GroupBox group)
    {
        // The offset places the grid below the group box's caption; the two columns hold a caption
        // and its control.
        TableLayoutPanel grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(10, 20) };
        group.Controls.Add(grid);
        return grid;
    }
}
