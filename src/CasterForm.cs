using System.Globalization;

namespace MivoVio;

/// <summary>
/// The caster/SAI swing dialog: choose mode and swing, then follow the instructions while the
/// main form feeds every read. The whole measurement lives in CasterProcedure; this form only
/// starts it and shows its state.
/// </summary>
public sealed class CasterForm : Form
{
    // Width of the full-width rows; the swing table needs about 680.
    private const int W = 700;

    private readonly VehicleSpec? spec;
    private readonly CasterProcedure procedure = new CasterProcedure(CasterMode.CasterAndSai);

    private readonly ComboBox cmbMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly ComboBox cmbSwing = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly Button btnStart = new Button { Text = "Start", AutoSize = true };
    private readonly Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, Enabled = false };
    // Fixed sizes keep the dialog from jumping while the texts change several times a second.
    private readonly Label lblInstruction = new Label { AutoSize = false, Size = new Size(W, 28) };
    private readonly GroupBox grpMeter = new GroupBox { Text = "Straight ahead / center", Size = new Size(W, 56) };
    private readonly Label lblMeter = new Label { AutoSize = false, Size = new Size(90, 20), Location = new Point(12, 24), Text = "---" };
    private readonly ProgressBar barMeter = new ProgressBar { Minimum = 0, Maximum = 100, Size = new Size(200, 18), Location = new Point(110, 24) };
    private readonly GroupBox grpSwing = new GroupBox { Text = "Swing", Size = new Size(W, 110) };
    private readonly Label[,] swingCells = new Label[2, 5];
    private readonly ProgressBar[] swingBars = new ProgressBar[2];
    private readonly Label lblProblems = new Label { AutoSize = false, Size = new Size(W, 64), ForeColor = AlignmentReport.Red };
    private readonly ListBox lstAccepted = new ListBox { Size = new Size(W - 24, 96), IntegralHeight = false };
    private readonly Label[] lblCaster = new Label[2];
    private readonly Label[] lblSai = new Label[2];
    private readonly Label[] lblIncluded = new Label[2];
    private readonly Label lblCross = ValueLabel();

    /// <summary>Set only when the dialog closes with OK; Cancel leaves it null.</summary>
    public CasterResult? Result { get; private set; }

    /// <summary>
    /// The spec only colours the results; without one they are shown in black.
    /// </summary>
    public CasterForm(VehicleSpec? spec)
    {
        AppIcon.Apply(this);
        this.spec = spec;
        Text = "Caster / SAI";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);

        // The items follow CasterMode order, so the selected index casts straight to the mode.
        cmbMode.Items.AddRange(["Caster and SAI", "Caster only", "SAI only"]);
        cmbMode.SelectedIndex = 0;
        foreach (double deg in CasterProcedure.SwingChoices) cmbSwing.Items.Add(SwingText(deg));
        cmbSwing.SelectedIndex = 0;
        var setup = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        setup.Controls.AddRange(
        [
            Caption("Mode"), cmbMode, Caption("Swing"), cmbSwing, btnStart
        ]);

        lblInstruction.Font = new Font(lblInstruction.Font.FontFamily, 11f, FontStyle.Bold);
        grpMeter.Controls.Add(lblMeter);
        grpMeter.Controls.Add(barMeter);

        var swingGrid = new TableLayoutPanel { ColumnCount = 7, RowCount = 3, Dock = DockStyle.Fill };
        string[] heads = ["", "Turn", "Diff", "In window", "Hold", "Stored", "Problem"];
        int[] widths = [80, 65, 65, 65, 100, 50, 250];
        for (int c = 0; c < heads.Length; c++)
            swingGrid.Controls.Add(new Label { Text = heads[c], AutoSize = false, Size = new Size(widths[c] - 6, 18) }, c, 0);
        for (int i = 0; i < 2; i++)
        {
            swingGrid.Controls.Add(new Label { Text = WheelInfo.Names[i], AutoSize = false, Size = new Size(widths[0] - 6, 20) }, 0, i + 1);
            swingBars[i] = new ProgressBar { Minimum = 0, Maximum = 100, Size = new Size(widths[4] - 6, 16) };
            // Grid column 4 is the hold bar, so label cells 0-2 sit in columns 1-3 and cells 3-4 in
            // columns 5-6.
            for (int c = 0; c < 5; c++)
            {
                int col = c < 3 ? c + 1 : c + 2;
                swingCells[i, c] = new Label { AutoSize = false, Size = new Size(widths[col] - 6, 20) };
                swingGrid.Controls.Add(swingCells[i, c], col, i + 1);
            }
            swingGrid.Controls.Add(swingBars[i], 4, i + 1);
        }
        grpSwing.Controls.Add(swingGrid);

        var grpAccepted = new GroupBox { Text = "Accepted", Size = new Size(W, 124) };
        lstAccepted.Location = new Point(12, 20);
        grpAccepted.Controls.Add(lstAccepted);

        var grpResult = new GroupBox { Text = "Result", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), Dock = DockStyle.Top };
        var resultGrid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Top };
        resultGrid.Controls.Add(Caption(""), 0, 0);
        resultGrid.Controls.Add(Caption("Left"), 1, 0);
        resultGrid.Controls.Add(Caption("Right"), 2, 0);
        for (int i = 0; i < 2; i++)
        {
            lblCaster[i] = ValueLabel();
            lblSai[i] = ValueLabel();
            lblIncluded[i] = ValueLabel();
        }
        ResultRow(resultGrid, 1, "Caster", lblCaster);
        ResultRow(resultGrid, 2, "SAI", lblSai);
        ResultRow(resultGrid, 3, "Included angle", lblIncluded);
        resultGrid.Controls.Add(Caption("Cross caster"), 0, 4);
        resultGrid.Controls.Add(lblCross, 1, 4);
        grpResult.Controls.Add(resultGrid);

        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Top };
        // Right-to-left flow: the first control added sits rightmost.
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnOk);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // Not docked: under Mono a docked root in an AutoSize form shrinks the dialog to its padding.
        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        root.Controls.Add(setup, 0, 0);
        root.Controls.Add(lblInstruction, 0, 1);
        root.Controls.Add(grpMeter, 0, 2);
        root.Controls.Add(grpSwing, 0, 3);
        root.Controls.Add(lblProblems, 0, 4);
        root.Controls.Add(grpAccepted, 0, 5);
        root.Controls.Add(grpResult, 0, 6);
        root.Controls.Add(buttons, 0, 7);
        Controls.Add(root);

        // Raised from inside Update, so it runs on the UI thread like Feed itself.
        procedure.Accepted += message =>
        {
            lstAccepted.Items.Add(message);
            lstAccepted.TopIndex = lstAccepted.Items.Count - 1;
        };
        btnStart.Click += (_, _) =>
        {
            lstAccepted.Items.Clear();
            procedure.Start((CasterMode)cmbMode.SelectedIndex, CasterProcedure.SwingChoices[cmbSwing.SelectedIndex]);
            ShowState();
        };
        // Runs before the button's DialogResult closes the form.
        btnOk.Click += (_, _) => Result = procedure.Result;

        ShowState();
    }

    /// <summary>Passes one read to the procedure and refreshes the display.</summary>
    public void Feed(HeadReading?[] heads, AlignmentResult result)
    {
        // The main form may still deliver a read after the dialog has closed.
        if (IsDisposed) return;
        // The procedure checks every head for null itself; the ! only quiets the element nullability.
        procedure.Update(heads!, result, DateTime.Now);
        ShowState();
    }

    private void ShowState()
    {
        CasterStep step = procedure.Step;
        lblInstruction.Text = step switch
        {
            CasterStep.Straight => "Steer straight ahead and hold",
            CasterStep.Left => $"Steer LEFT to {SwingText(procedure.SwingDeg)} and hold",
            CasterStep.Right => $"Steer RIGHT to {SwingText(procedure.SwingDeg)} and hold",
            CasterStep.Center => "Steer back to center and hold",
            CasterStep.Done => "Done - press OK to use the results",
            _ => "Choose the mode and swing, put the wheels straight ahead, then press Start"
        };

        bool meter = step is CasterStep.Straight or CasterStep.Center;
        grpMeter.Enabled = meter;
        lblMeter.Text = meter ? AlignmentView.FormatDeg(procedure.StepValue) : "---";
        barMeter.Value = meter ? Percent(procedure.StepHold) : 0;

        bool swing = step is CasterStep.Left or CasterStep.Right;
        grpSwing.Enabled = swing;
        for (int i = 0; i < 2; i++)
        {
            SwingWheel w = procedure.Wheels[i];
            swingCells[i, 0].Text = swing ? AlignmentView.FormatDeg(w.Turn) : "---";
            swingCells[i, 1].Text = swing ? AlignmentView.FormatDeg(w.Diff) : "---";
            swingCells[i, 2].Text = swing ? (w.InWindow ? "yes" : "no") : "";
            swingCells[i, 3].Text = swing && w.Captured ? "yes" : "";
            swingCells[i, 4].Text = swing ? w.Problem ?? "" : "";
            swingBars[i].Value = swing ? Percent(w.Hold) : 0;
        }

        // Problems are rebuilt only while a step runs, so outside one the list would be stale.
        lblProblems.Text = step is CasterStep.Idle or CasterStep.Done ? "" : string.Join(Environment.NewLine, procedure.Problems);

        // Start clears Result, so a restart also blanks the values here.
        CasterResult? r = procedure.Result;
        for (int i = 0; i < 2; i++)
        {
            string side = i == 0 ? ".L" : ".R";
            ShowValue(lblCaster[i], r?.Caster[i], "FrontCaster" + side);
            ShowValue(lblSai[i], r?.Sai[i], "FrontSAI" + side);
            ShowValue(lblIncluded[i], r?.IncludedAngle[i], "FrontIncluded" + side);
        }
        ShowValue(lblCross, r?.CrossCaster, "FrontCrossCaster");
        btnOk.Enabled = r != null;
    }

    /// <summary>Same colour rule as the report: black without a spec, green inside, red outside.</summary>
    private void ShowValue(Label label, double? value, string key)
    {
        AngleSpec? s = spec?.Get(key);
        label.Text = AlignmentView.FormatDeg(value);
        label.ForeColor = value == null ? SystemColors.GrayText
            : s == null ? Color.Black
            : s.Contains(value.Value) ? AlignmentReport.Green : AlignmentReport.Red;
    }

    private static int Percent(double fraction) => (int)Math.Round(Math.Clamp(fraction, 0, 1) * 100);

    /// <summary>Example: 7.5 gives "7.5°", 10 gives "10°".</summary>
    private static string SwingText(double deg) => deg.ToString("0.##", CultureInfo.InvariantCulture) + "°";

    private static Label Caption(string text) =>
        new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) };

    private static Label ValueLabel() =>
        new Label { AutoSize = false, Size = new Size(90, 18), Margin = new Padding(3, 6, 8, 3), Text = "---", Font = new Font(Control.DefaultFont, FontStyle.Bold) };

    private static void ResultRow(TableLayoutPanel grid, int row, string caption, Label[] values)
    {
        grid.Controls.Add(Caption(caption), 0, row);
        grid.Controls.Add(values[0], 1, row);
        grid.Controls.Add(values[1], 2, row);
    }
}
