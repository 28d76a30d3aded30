/*
 * Shows a dialog for browsing and editing a vehicle alignment database and picking one vehicle
 * from it. The search text filters the make list, the chosen make fills the model list, and the
 * chosen model becomes `current`, which fills the text boxes and the value grid. Edits in those
 * controls write straight into `current` and set `Modified`. The `loading` flag is raised while
 * code fills controls, so change handlers skip programmatic updates. `savedVehicles` holds JSON
 * snapshots from the last save or open and drives Discard, and `autoFilled` marks toe values
 * derived from their counterparts. After the dialog closes, the caller reads `Database`,
 * `Selected`, `NoVehicle`, `Format`, `EntryMode` and `SavedDatabase`.
 */
using System.Diagnostics;
using System.Text.Json;

namespace MivoVio;

/// <summary>
/// Edits the `VehicleDatabase` object handed to the constructor in place, until Restore factory,
/// Open or Use default replaces `Database` with another object.
/// </summary>
public sealed class VehicleForm : Form
{
    readonly TextBox txtFilter = new() { Dock = DockStyle.Fill };
    readonly ListBox lstMakes = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    readonly ListBox lstModels = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    readonly TextBox txtMake = new() { Dock = DockStyle.Fill };
    readonly TextBox txtModel = new() { Dock = DockStyle.Fill };
    readonly Label lblSource = new() { AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
    readonly TextBox txtNotes = new() { Dock = DockStyle.Fill, Multiline = true, Height = 54, ScrollBars = ScrollBars.Vertical };
    readonly DataGridView grid = new();
    readonly Label lblCount = new() { AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
    readonly Button btnNew = new() { Text = "New", AutoSize = true };
    readonly Button btnDuplicate = new() { Text = "Duplicate", AutoSize = true };
    readonly Button btnDelete = new() { Text = "Delete", AutoSize = true };
    readonly Button btnFactory = new() { Text = "Restore factory database...", AutoSize = true };
    readonly Button btnImportWeb = new() { Text = "Import from web...", AutoSize = true };
    readonly Button btnDatabase = new() { Text = "Database file ▾", AutoSize = true };
    readonly ContextMenuStrip databaseMenu = new();
    readonly Button btnSave = new() { Text = "Save", Width = 90 };
    readonly Button btnDiscard = new() { Text = "Discard changes", AutoSize = true };
    /// <summary>
    /// Maps each vehicle Id to the JSON snapshot taken by the last `RememberSaved`. A vehicle whose
    /// Id is missing here counts as never saved.
    /// </summary>
    Dictionary<string, string> savedVehicles = [];
    readonly ComboBox cmbFormat = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    readonly ComboBox cmbEntry = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    readonly Label lblHint = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
    /// <summary>
    /// The vehicle shown in the detail pane, or null when no model is selected. Every text and grid
    /// edit targets this object.
    /// </summary>
    VehicleSpec? current;
    /// <summary>
    /// Raised while code fills lists, text boxes or grid cells. The handlers then neither write
    /// values back into the vehicle nor cascade into `FillModels` or `ShowVehicle`.
    /// </summary>
    bool loading;
    /// <summary>
    /// Backing field for `Modified`. It is read directly by `UpdateEditButtons`, so that method
    /// does not go through the property setter.
    /// </summary>
    bool modified;

    public VehicleForm(VehicleDatabase workingCopy, string? selectedId, AngleFormat format,
        VehicleEntryMode entryMode = VehicleEntryMode.Tolerances)
    {
        AppIcon.Apply(this);
        Database = workingCopy;
        Format = format;
        EntryMode = entryMode;

        cmbEntry.Items.AddRange(EntryModeNames);
        // The cast relies on the enum order matching `EntryModeNames`: index 0 is tolerances,
        // index 1 is limits.
        cmbEntry.SelectedIndex = (int)entryMode;
        cmbEntry.SelectedIndexChanged += (_, _) =>
        {
            // Commits a pending cell edit under the old mode first, because `WriteCell` reads the
            // field index by the current `EntryMode`. Switching first would store the typed value
            // into the wrong field.
            grid.EndEdit();
            EntryMode = (VehicleEntryMode)cmbEntry.SelectedIndex;
            UpdateEntryMode();
            // Redraws every row with the new column meaning.
            ShowVehicle(current);
        };
        cmbFormat.Items.AddRange(AngleText.FormatNames);
        cmbFormat.SelectedIndex = (int)format;
        cmbFormat.SelectedIndexChanged += (_, _) =>
        {
            // Commits the pending edit while `Format` still matches the text shown, so the
            // unchanged-text check in `WriteCell` compares like with like.
            grid.EndEdit();
            Format = (AngleFormat)cmbFormat.SelectedIndex;
            ShowVehicle(current);
        };

        Text = "Vehicle";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(1180, 720);
        MinimumSize = new Size(900, 520);
        AutoScaleMode = AutoScaleMode.Font;

        var searchPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        searchPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        searchPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        searchPanel.Controls.Add(new Label { Text = "Search", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, 0, 0);
        searchPanel.Controls.Add(txtFilter, 1, 0);

        var makeBox = new GroupBox { Text = "1. Make", Dock = DockStyle.Fill, Padding = new Padding(6) };
        makeBox.Controls.Add(lstMakes);
        var modelBox = new GroupBox { Text = "2. Model and years", Dock = DockStyle.Fill, Padding = new Padding(6) };
        modelBox.Controls.Add(lstModels);

        SetupGrid();

        // Five auto-sized rows hold the fields, the grid row takes the remaining height, and the
        // last row holds the hint.
        var detailPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(4) };
        detailPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        detailPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var r = 0; r < 5; r++) detailPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailPanel.Controls.Add(MakeLabel("Make"), 0, 0);
        detailPanel.Controls.Add(txtMake, 1, 0);
        detailPanel.Controls.Add(MakeLabel("Model"), 0, 1);
        detailPanel.Controls.Add(txtModel, 1, 1);
        detailPanel.Controls.Add(MakeLabel("Source"), 0, 2);
        detailPanel.Controls.Add(lblSource, 1, 2);
        detailPanel.Controls.Add(MakeLabel("Notes"), 0, 3);
        detailPanel.Controls.Add(txtNotes, 1, 3);
        detailPanel.Controls.Add(MakeLabel("Angle format"), 0, 4);
        var formatPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Left };
        formatPanel.Controls.Add(cmbFormat);
        formatPanel.Controls.Add(new Label { Text = "Enter values as", AutoSize = true, Margin = new Padding(16, 7, 3, 3) });
        formatPanel.Controls.Add(cmbEntry);
        detailPanel.Controls.Add(formatPanel, 1, 4);
        detailPanel.Controls.Add(grid, 0, 5);
        detailPanel.SetColumnSpan(grid, 2);
        detailPanel.Controls.Add(lblHint, 0, 6);
        detailPanel.SetColumnSpan(lblHint, 2);

        var valuesBox = new GroupBox { Text = "3. Reference values", Dock = DockStyle.Fill, Padding = new Padding(6) };
        valuesBox.Controls.Add(detailPanel);

        // Select and Cancel close the form through `DialogResult`. The `FormClosing` handler can
        // still veto an OK.
        var btnSelect = new Button { Text = "Select", DialogResult = DialogResult.OK, Width = 100 };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 100 };
        var btnNoVehicle = new Button { Text = "No vehicle", AutoSize = true };
        AcceptButton = btnSelect;
        CancelButton = btnCancel;

        // Controls flow right to left, so the first one added sits at the far right: Cancel, then
        // Select, No vehicle, Save and Discard. Save's wide right margin sets the editing buttons
        // apart from the dialog buttons.
        var rightButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty
        };
        rightButtons.Controls.Add(btnCancel);
        rightButtons.Controls.Add(btnSelect);
        rightButtons.Controls.Add(btnNoVehicle);
        btnSave.Margin = new Padding(3, 3, 24, 3);
        rightButtons.Controls.Add(btnSave);
        rightButtons.Controls.Add(btnDiscard);

        var leftButtons = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Left, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty
        };
        leftButtons.Controls.AddRange([btnNew, btnDuplicate, btnDelete, btnImportWeb, btnDatabase, btnFactory, lblCount]);

        var bottomPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 4, 0, 0)
        };
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bottomPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bottomPanel.Controls.Add(leftButtons, 0, 0);
        bottomPanel.Controls.Add(rightButtons, 1, 0);

        // Three columns: makes at 200 pixels, models at 340, and reference values taking the rest.
        var mainPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Padding = new Padding(8) };
        mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
        mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainPanel.Controls.Add(searchPanel, 0, 0);
        mainPanel.SetColumnSpan(searchPanel, 2);
        mainPanel.Controls.Add(makeBox, 0, 1);
        mainPanel.Controls.Add(modelBox, 1, 1);
        mainPanel.Controls.Add(valuesBox, 2, 1);
        mainPanel.Controls.Add(bottomPanel, 0, 2);
        mainPanel.SetColumnSpan(bottomPanel, 3);
        Controls.Add(mainPanel);

        // Rebuilds both lists for the new query and keeps the shown vehicle if it still matches.
        txtFilter.TextChanged += (_, _) => RefreshLists(current);
        // Choosing a make clears the model selection and the detail pane.
        lstMakes.SelectedIndexChanged += (_, _) => { if (!loading) FillModels(null); };
        lstModels.SelectedIndexChanged += (_, _) => { if (!loading) ShowVehicle(lstModels.SelectedItem as VehicleSpec); };
        // Double-click accepts only when a vehicle is shown, which matches the check in
        // `FormClosing`.
        lstModels.DoubleClick += (_, _) => { if (current != null) DialogResult = DialogResult.OK; };
        txtMake.TextChanged += (_, _) =>
        {
            // Make and model are stored trimmed. The lists are rebuilt only when focus leaves the
            // box, through the `Leave` handlers below.
            if (!loading && current != null) { current.Make = txtMake.Text.Trim(); Modified = true; }
        };
        txtModel.TextChanged += (_, _) =>
        {
            if (!loading && current != null) { current.Model = txtModel.Text.Trim(); Modified = true; }
        };
        txtNotes.TextChanged += (_, _) =>
        {
            if (!loading && current != null) { current.Notes = txtNotes.Text; Modified = true; }
        };
        txtMake.Leave += (_, _) => RefreshLists(current);
        txtModel.Leave += (_, _) => RefreshLists(current);
        btnNew.Click += (_, _) => NewVehicle();
        btnDuplicate.Click += (_, _) => DuplicateVehicle();
        btnDelete.Click += (_, _) => DeleteVehicle();
        btnFactory.Click += (_, _) => RestoreFactory();
        btnImportWeb.Click += async (_, _) => await ImportFromWeb();
        databaseMenu.Items.Add("Open database file (.json)...", null, (_, _) => OpenDatabaseFile());
        databaseMenu.Items.Add("Import factory alignment CSV...", null, (_, _) => ImportFactoryCsv());
        databaseMenu.Items.Add("Save database as...", null, (_, _) => SaveDatabaseAs());
        databaseMenu.Items.Add(new ToolStripSeparator());
        databaseMenu.Items.Add("Use default database file", null, (_, _) => UseDefaultDatabase());
        // Opens the menu just below the button's lower edge.
        btnDatabase.Click += (_, _) => databaseMenu.Show(btnDatabase, new Point(0, btnDatabase.Height));
        btnNoVehicle.Click += (_, _) =>
        {
            // With `NoVehicle` set, `Selected` returns null even when a vehicle is shown.
            NoVehicle = true;
            DialogResult = DialogResult.OK;
        };
        btnSave.Click += (_, _) => SaveNow();
        btnDiscard.Click += (_, _) => DiscardCurrent();
        // The database as passed in becomes the baseline that Discard restores from and compares
        // against.
        RememberSaved();
        FormClosing += (_, e) =>
        {
            // A value still being typed in a cell is committed before the dialog ends.
            grid.EndEdit();
            // Closing with OK needs either a shown vehicle or No vehicle; otherwise `e.Cancel`
            // keeps the dialog open.
            if (DialogResult == DialogResult.OK && !NoVehicle && current == null)
            {
                MessageBox.Show(this, "Select a model, or use \"No vehicle\".", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
            }
        };
        // The initial selection is whatever `Find` returns for `selectedId`. A null result shows
        // the lists with no vehicle.
        RefreshLists(Database.Find(selectedId));
    }

    public VehicleDatabase Database { get; private set; }
    public AngleFormat Format { get; private set; }
    public VehicleEntryMode EntryMode { get; private set; }
    /// <summary>
    /// Every change to the flag also refreshes the Save and Discard buttons.
    /// </summary>
    public bool Modified { get {return modified;} private set {modified = value; UpdateEditButtons();} }
    /// <summary>
    /// Holds a clone taken after each successful save in this dialog. It stays null until such a
    /// save.
    /// </summary>
    public VehicleDatabase SavedDatabase { get; private set; }
    /// <summary>
    /// JSON text serves both as a value-equality test and as a copy that can be restored.
    /// </summary>
    static string Snapshot(VehicleSpec v) => JsonSerializer.Serialize(v);

    void RememberSaved()
    {
        // Grouping by Id keeps only the first vehicle when Ids repeat, so `ToDictionary` cannot
        // throw on a duplicate key.
        savedVehicles = Database.Vehicles.GroupBy(v => v.Id)
            .ToDictionary(g => g.Key, g => Snapshot(g.First()));
        UpdateEditButtons();
    }

    /// <summary>
    /// True when the shown vehicle has no snapshot, meaning it was added since the last save, or
    /// when its serialized form differs from the snapshot.
    /// </summary>
    bool CurrentChanged => current != null
        && (!savedVehicles.TryGetValue(current.Id, out var snap) || snap != Snapshot(current));

    void UpdateEditButtons()
    {
        // Save follows the whole-database flag, while Discard follows only the shown vehicle.
        // After a deletion, for example, Save is enabled but Discard stays off for an unchanged
        // vehicle.
        btnSave.Enabled = modified;
        btnDiscard.Enabled = CurrentChanged;
    }

    void SaveNow()
    {
        grid.EndEdit();
        // On failure nothing is reset: `Modified` and the snapshots stay as they were.
        try { Database.Save(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Saving failed:\n" + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        SavedDatabase = Database.Clone();
        Modified = false;
        // Takes new snapshots so Discard now restores to the state just written.
        RememberSaved();
    }

    void DiscardCurrent()
    {
        grid.EndEdit();
        // Nothing to do when the shown vehicle matches its snapshot.
        if (current == null || !CurrentChanged) return;
        var v = current;
        // The position is taken before anything changes, so the restored object can replace the
        // old one at the same index.
        var i = Database.Vehicles.IndexOf(v);
        // No snapshot means the vehicle was added after the last save, so discarding it means
        // removing it, after confirmation.
        if (!savedVehicles.TryGetValue(v.Id, out var snap))
        {
            if (MessageBox.Show(this,
                $"\"{v.DisplayName}\" has not been saved yet. Discarding removes it. Continue?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Database.Vehicles.Remove(v);
            // Auto-fill marks are keyed "Id|key", so this drops every mark belonging to the
            // removed vehicle.
            autoFilled.RemoveWhere(k => k.StartsWith(v.Id + "|", StringComparison.Ordinal));
            // The whole database is still modified if the vehicle count or any vehicle differs
            // from the snapshots. With two vehicles edited, discarding one leaves `Modified` true.
            Modified = Database.Vehicles.Count != savedVehicles.Count
                || Database.Vehicles.Any(x => !savedVehicles.TryGetValue(x.Id, out var s) || s != Snapshot(x));
            RefreshLists(null);
            return;
        }
        // Deserialization builds a new object, and the edited object drops out of the list.
        var restored = JsonSerializer.Deserialize<VehicleSpec>(snap)!;
        Database.Vehicles[i] = restored;
        autoFilled.RemoveWhere(k => k.StartsWith(v.Id + "|", StringComparison.Ordinal));
        Modified = Database.Vehicles.Count != savedVehicles.Count
            || Database.Vehicles.Any(x => !savedVehicles.TryGetValue(x.Id, out var s) || s != Snapshot(x));
        // The filter is cleared so the restored vehicle is listed even when its restored make or
        // model no longer matches the query.
        txtFilter.Text = "";
        RefreshLists(restored);
    }
    public bool NoVehicle { get; private set; }
    /// <summary>
    /// The result handed to the caller: null after No vehicle, otherwise the shown vehicle, which
    /// may also be null.
    /// </summary>
    public VehicleSpec? Selected => NoVehicle ? null : current;

    /// <summary>
    /// The order must match the `VehicleEntryMode` values that the combo box index is cast to.
    /// </summary>
    public static readonly string[] EntryModeNames = ["Ideal ± tolerances", "Min / ideal / max limits"];

    bool Matches(VehicleSpec v)
    {
        var query = txtFilter.Text.Trim();
        if (query.Length == 0) return true;
        var text = v.Make + " " + v.Model;
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(t => text.Contains(t, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Rebuilds the make list from the matching vehicles and selects the make of `keep`, or else
    /// the make selected before. It then lets `FillModels` pick the model.
    /// </summary>
    void RefreshLists(VehicleSpec? keep)
    {
        // Suppresses the make list's `SelectedIndexChanged` handler, which would call
        // `FillModels(null)` and lose `keep`.
        loading = true;
        // Makes differing only in case are listed once, in the first spelling met, so "abc" and
        // "ABC" give one entry.
        var makes = Database.Vehicles.Where(Matches).Select(v => v.Make)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(m => m, StringComparer.CurrentCultureIgnoreCase).ToArray();
        var wantMake = keep?.Make ?? lstMakes.SelectedItem as string;
        lstMakes.BeginUpdate();
        lstMakes.Items.Clear();
        lstMakes.Items.AddRange(makes);
        lstMakes.EndUpdate();
        // When the wanted make is filtered out, `FindIndex` yields -1. Nothing is selected, and
        // the model list and detail pane end up empty.
        lstMakes.SelectedIndex = wantMake == null ? -1
            : Array.FindIndex(makes, m => string.Equals(m, wantMake, StringComparison.CurrentCultureIgnoreCase));
        loading = false;
        FillModels(keep);
        lblCount.Text = $"{Database.Vehicles.Count} vehicles";
        // The title shows the file path that a save would write to.
        Text = "Vehicle - " + Database.SavePath;
    }

    /// <summary>
    /// Lists the selected make's matching models sorted by model, selects `keep` if `Array.IndexOf`
    /// finds it there, and shows it. Otherwise it clears the detail pane.
    /// </summary>
    void FillModels(VehicleSpec? keep)
    {
        loading = true;
        var make = lstMakes.SelectedItem as string;
        var models = make == null ? Array.Empty<VehicleSpec>()
            : Database.Vehicles.Where(v => string.Equals(v.Make, make, StringComparison.CurrentCultureIgnoreCase) && Matches(v))
                .OrderBy(v => v.Model, StringComparer.CurrentCultureIgnoreCase).ToArray();
        lstModels.BeginUpdate();
        lstModels.Items.Clear();
        lstModels.Items.AddRange(models);
        lstModels.EndUpdate();
        var index = keep == null ? -1 : Array.IndexOf(models, keep);
        lstModels.SelectedIndex = index;
        loading = false;
        ShowVehicle(index >= 0 ? keep : null);
    }

    /// <summary>
    /// Grid layout: column 0 holds the parameter name, columns 1–3 the left side and columns 4–6
    /// the right side. A field index is the column minus its side's start.
    /// </summary>
    const int ColParam = 0, ColLeft = 1, ColRight = 4;
    const int FieldIdeal = 0, FieldMinus = 1, FieldPlus = 2;
    /// <summary>
    /// The two modes reuse field indices 0–2 with different meanings.
    /// </summary>
    const int FieldMin = 0, FieldLimIdeal = 1, FieldMax = 2;
    /// <summary>
    /// Holds "vehicleId|specKey" entries for values written by the toe derivation rather than
    /// typed. Only these entries may be overwritten or removed by a later derivation.
    /// </summary>
    readonly HashSet<string> autoFilled = [];
    /// <summary>
    /// Pairs each per-wheel toe key with the key of its axle total.
    /// </summary>
    static readonly (string Source, string Total)[] ToePairs =
        [("FrontToe", "FrontTotalToe"), ("RearToe", "RearTotalToe")];

    /// <summary>
    /// Builds the columns and one row per `SpecKeys.All` entry, with the `SpecParam` kept in
    /// `row.Tag`. Single-value rows get read-only grey right-side cells.
    /// </summary>
    void SetupGrid()
    {
        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.Add("param", "Parameter");
        foreach (var side in new[] { "Left", "Right" })
        {
            grid.Columns.Add(side + "Ideal", side + " ideal");
            grid.Columns.Add(side + "Minus", "− tol");
            grid.Columns.Add(side + "Plus", "+ tol");
        }
        grid.Columns[ColParam].ReadOnly = true;
        grid.Columns[ColParam].FillWeight = 190;
        for (var c = 1; c < grid.Columns.Count; c++)
        {
            grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[c].FillWeight = c is ColLeft or ColRight ? 100 : 80;
        }
        grid.Columns[ColRight].DividerWidth = 0;
        // A thicker divider after the last left-side column sets the two sides apart.
        grid.Columns[ColRight - 1].DividerWidth = 3;
        foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        foreach (var spec in SpecKeys.All)
        {
            // One name plus six empty value cells, matching the seven columns.
            var row = grid.Rows[grid.Rows.Add(spec.Name, "", "", "", "", "", "")];
            row.Tag = spec;
            if (!spec.Sided)
                for (var c = ColRight; c < ColRight + 3; c++)
                {
                    row.Cells[c].ReadOnly = true;
                    row.Cells[c].Style.BackColor = SystemColors.Control;
                }
        }
        // Edits are stored when a cell edit ends. Ends caused by code refilling the grid are
        // skipped.
        grid.CellEndEdit += (_, e) => { if (!loading) WriteCell(e.RowIndex, e.ColumnIndex); };
        UpdateEntryMode();
    }

    bool LimitsMode => EntryMode == VehicleEntryMode.Limits;

    void UpdateEntryMode()
    {
        // The ideal column gets the larger fill weight: it is the middle field in limits mode and
        // the first one in tolerance mode.
        var header = LimitsMode ? new[] { "min", "ideal", "max" } : new[] { "ideal", "− tol", "+ tol" };
        for (var side = 0; side < 2; side++)
        {
            var start = side == 0 ? ColLeft : ColRight;
            var prefix = side == 0 ? "Left" : "Right";
            var texts = header.Select((t, i) => i == 0 ? prefix + " " + t : t).ToArray();
            for (var i = 0; i < 3; i++)
            {
                grid.Columns[start + i].HeaderText = texts[i];
                grid.Columns[start + i].FillWeight = LimitsMode ? (i == FieldLimIdeal ? 100 : 80) : (i == FieldIdeal ? 100 : 80);
            }
        }
        lblHint.Text = (LimitsMode
                ? "Min and max are the allowed limits. The ideal value follows the middle of the range until you enter it yourself; clear it to go back to the middle. Clear min or max to remove a limit. "
                : "Ideal value with tolerance below (−) and above (+). Clear the ideal value to remove a limit. ")
            + "Toe + = toe-in. Single-value rows use the left columns. Input: 1.25, -0,5, 1°15', 1:15 or 15'.";
    }

    /// <summary>
    /// Sets `current` and refills all controls under `loading`, so the `TextChanged` handlers do
    /// not write the displayed text back into the vehicle.
    /// </summary>
    void ShowVehicle(VehicleSpec? v)
    {
        current = v;
        loading = true;
        var has = v != null;
        // Without a vehicle, the editing controls, Duplicate and Delete are disabled.
        txtNotes.Enabled = grid.Enabled = txtModel.Enabled = txtMake.Enabled = btnDuplicate.Enabled = btnDelete.Enabled = has;
        txtMake.Text = v?.Make ?? "";
        txtModel.Text = v?.Model ?? "";
        txtNotes.Text = v?.Notes ?? "";
        lblSource.Text = v?.Source ?? "";
        foreach (DataGridViewRow row in grid.Rows) ShowRow(row);
        loading = false;
        UpdateEditButtons();
    }

    void ShowRow(DataGridViewRow row)
    {
        // Sided parameters read two keys built by `SpecKeys.Sided`. Single-value parameters fill
        // only the left columns.
        var spec = (SpecParam)row.Tag!;
        if (spec.Sided)
        {
            SetCells(row, ColLeft, current?.Get(SpecKeys.Sided(spec.Key, false)));
            SetCells(row, ColRight, current?.Get(SpecKeys.Sided(spec.Key, true)));
        }
        else SetCells(row, ColLeft, current?.Get(spec.Key));
    }

    /// <summary>
    /// Returns the text a cell shows for one field: empty without a limit. Limits mode shows Min,
    /// Ideal and Max, all signed. Tolerance mode shows a signed ideal and unsigned tolerances.
    /// </summary>
    string FieldText(AngleSpec? s, int field) => s == null ? ""
        : LimitsMode
            ? AngleText.Format(field switch { FieldMin => s.Min, FieldLimIdeal => s.Ideal, _ => s.Max }, Format, signed: true)
            : AngleText.Format(field == FieldIdeal ? s.Ideal : field == FieldMinus ? s.TolMinus : s.TolPlus,
                Format, signed: field == FieldIdeal);

    void SetCells(DataGridViewRow row, int col, AngleSpec? s)
    {
        for (var i = 0; i < 3; i++) row.Cells[col + i].Value = FieldText(s, i);
        // Redrawing clears any parse error left on the cells.
        for (var i = 0; i < 3; i++) row.Cells[col + i].ErrorText = "";
    }

    /// <summary>
    /// Maps the edited cell to a spec key and field, parses the text, and updates `current.Limits`.
    /// It then refreshes derived toe values and redraws the whole grid.
    /// </summary>
    void WriteCell(int rowIndex, int colIndex)
    {
        // Column 0 is the read-only name column, and negative indices come from header cells.
        if (current == null || rowIndex < 0 || colIndex <= 0) return;
        var row = grid.Rows[rowIndex];
        var spec = (SpecParam)row.Tag!;
        var right = colIndex >= ColRight;
        if (right && !spec.Sided) return;
        var start = right ? ColRight : ColLeft;
        var field = colIndex - start;
        var key = spec.Sided ? SpecKeys.Sided(spec.Key, right) : spec.Key;
        var cell = row.Cells[colIndex];
        var text = Convert.ToString(cell.Value)?.Trim() ?? "";
        cell.ErrorText = "";
        current.Limits.TryGetValue(key, out var cur);
        // A cell left exactly as displayed is not parsed back into the stored value and does not
        // mark the vehicle modified.
        if (text == FieldText(cur, field)) return;
        if (LimitsMode)
        {
            if (!WriteLimitsCell(key, cur, field, text, cell)) return;
        }
        else
        {
            if (text.Length == 0)
            {
                // Clearing the ideal removes the whole limit. Clearing a tolerance only sets it to
                // 0.
                if (field == FieldIdeal) current.Limits.Remove(key);
                else if (cur != null)
                {
                    if (field == FieldMinus) cur.TolMinus = 0; else cur.TolPlus = 0;
                }
            }
            else
            {
                if (!AngleText.TryParse(text, out var v)) { cell.ErrorText = "Enter an angle, e.g. 1.25, -0.5, 1°15' or 15'"; return; }
                // The first value entered for a key creates its `AngleSpec`.
                if (cur == null) current.Limits[key] = cur = new AngleSpec();
                if (field == FieldIdeal) cur.Ideal = v;
                else if (field == FieldMinus) { cur.TolMinus = Math.Abs(v); if (cur.TolPlus == 0) cur.TolPlus = cur.TolMinus; }
                else { cur.TolPlus = Math.Abs(v); if (cur.TolMinus == 0) cur.TolMinus = cur.TolPlus; }
            }
        }
        Modified = true;
        // A typed value is no longer auto-filled, so later derivations leave it alone.
        autoFilled.Remove(AutoKey(key));
        FillToeCounterparts(key);
        loading = true;
        // Every row is redrawn because the derivation may have changed other rows, and the edited
        // cell should show the parsed value in the current format.
        foreach (DataGridViewRow r in grid.Rows) ShowRow(r);
        loading = false;
    }

    /// <summary>
    /// Returns false when the text is rejected, leaving an error on the cell. Returns true when the
    /// limit was changed, created or removed.
    /// </summary>
    bool WriteLimitsCell(string key, AngleSpec? spec, int field, string text, DataGridViewCell cell)
    {
        if (text.Length == 0)
        {
            if (field == FieldLimIdeal)
            {
                // Clearing the ideal moves it back to the middle of the range, because `keepIdeal`
                // is null.
                if (spec != null) SetRange(spec, spec.Min, spec.Max, null);
            }
            else current!.Limits.Remove(key);
            return true;
        }
        if (!AngleText.TryParse(text, out var v)) { cell.ErrorText = "Enter an angle, e.g. 1.25, -0.5, 1°15' or 15'"; return false; }
        if (spec == null)
        {
            // Whichever field was typed, the first value becomes the ideal.
            current!.Limits[key] = new AngleSpec { Ideal = v };
            return true;
        }
        var min = spec.Min; var max = spec.Max;
        // If the ideal sits at the midpoint, it keeps following the middle. With range −1..1 and
        // ideal 0, a max of 3 moves the ideal to 1. An ideal of 0.5 would instead stay, giving
        // tolerances 1.5 and 2.5.
        var wasMid = Math.Abs(spec.Ideal - (min + max) / 2) < 1e-6;
        switch (field)
        {
            case FieldMin:
                min = v;
                break;
            case FieldMax:
                max = v;
                break;
            default:
                // The ideal must lie within the range, with a 1e-9 slack. With range 0..1,
                // entering 1.5 is rejected.
                if (v < min - 1e-9 || v > max + 1e-9) { cell.ErrorText = "The ideal value must be between min and max."; return false; }
                spec.TolMinus = v - min;
                spec.TolPlus = max - v;
                spec.Ideal = v;
                return true;
        }
        // A crossed range is swapped. Entering min 2 while max is 1 gives the range 1..2.
        if (min > max) (min, max) = (max, min);
        SetRange(spec, min, max, wasMid ? null : spec.Ideal);
        return true;
    }

    /// <summary>
    /// Keeps `keepIdeal` if it lies inside the range, otherwise uses the midpoint, and derives both
    /// tolerances from it. For example, `keepIdeal` 3 with range 0..2 gives ideal 1 and tolerances
    /// 1 and 1.
    /// </summary>
    static void SetRange(AngleSpec spec, double min, double max, double? keepIdeal)
    {
        var ideal = keepIdeal is { } k && k >= min - 1e-9 && k <= max + 1e-9 ? k : (min + max) / 2;
        spec.Ideal = ideal;
        spec.TolMinus = Math.Max(0, ideal - min);
        spec.TolPlus = Math.Max(0, max - ideal);
    }

    /// <summary>
    /// Requires a shown vehicle. Marks are per vehicle, so equal keys of different vehicles stay
    /// apart.
    /// </summary>
    string AutoKey(string key) => current!.Id + "|" + key;

    /// <summary>
    /// Editing a per-wheel toe sets the axle total to left plus right, or to twice the one side
    /// present. Editing the total sets each side to half of it. For example, 0.1±0.05 and 0.15±0.05
    /// give a total of 0.25±0.1.
    /// </summary>
    void FillToeCounterparts(string editedKey)
    {
        foreach (var (source, total) in ToePairs)
        {
            var left = SpecKeys.Sided(source, false);
            var right = SpecKeys.Sided(source, true);
            if (editedKey == left || editedKey == right)
            {
                var l = current!.Get(left);
                var r = current.Get(right);
                var pair = l != null && r != null ? Add(l, r) : l != null ? Scale(l, 2) : r != null ? Scale(r, 2) : null;
                SetDerived(total, pair);
            }
            else if (editedKey == total)
            {
                var t = current!.Get(total);
                var half = t == null ? null : Scale(t, 0.5);
                SetDerived(left, half);
                // The clone keeps the two sides from sharing one object, which a later in-place
                // edit of one side would otherwise change for both.
                SetDerived(right, half?.Clone());
            }
        }
    }

    void SetDerived(string key, AngleSpec? value)
    {
        // A value present and not marked as auto-filled was typed, so it is never overwritten.
        if (current!.Limits.ContainsKey(key) && !autoFilled.Contains(AutoKey(key))) return;
        // A missing source removes only an auto-filled value, together with its mark.
        if (value == null) { current.Limits.Remove(key); autoFilled.Remove(AutoKey(key)); return; }
        current.Limits[key] = value;
        autoFilled.Add(AutoKey(key));
    }

    /// <summary>
    /// Scales or adds ideal and both tolerances component by component.
    /// </summary>
    static AngleSpec Scale(AngleSpec s, double k) => new() { Ideal = s.Ideal * k, TolMinus = s.TolMinus * k, TolPlus = s.TolPlus * k };
    static AngleSpec Add(AngleSpec a, AngleSpec b) => new() { Ideal = a.Ideal + b.Ideal, TolMinus = a.TolMinus + b.TolMinus, TolPlus = a.TolPlus + b.TolPlus };

    void NewVehicle()
    {
        // The make comes from the shown vehicle, else the selected make, else a placeholder.
        var v = new VehicleSpec { Make = current?.Make ?? lstMakes.SelectedItem as string ?? "New make", Model = "New model", Source = "User" };
        Database.Vehicles.Add(v);
        Modified = true;
        // The filter is cleared so the new entry is listed, and the model text is selected so
        // typing replaces it.
        txtFilter.Text = "";
        RefreshLists(v);
        txtModel.Focus();
        txtModel.SelectAll();
    }

    void DuplicateVehicle()
    {
        if (current == null) return;
        var copy = current.Clone();
        // The copy needs its own Id because snapshots and auto-fill marks are keyed by Id. "N"
        // gives 32 hex digits without hyphens.
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Model = current.Model + " (copy)";
        copy.Source = "User";
        // Trim removes the trailing space left when the original has no notes.
        copy.Notes = $"Copied from {current.Source} {current.DisplayName}. {current.Notes}".Trim();
        Database.Vehicles.Add(copy);
        Modified = true;
        RefreshLists(copy);
        txtModel.Focus();
    }

    void DeleteVehicle()
    {
        if (current == null) return;
        if (MessageBox.Show(this, $"Delete \"{current.DisplayName}\"?", Text, MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) != DialogResult.Yes) return;
        Database.Vehicles.Remove(current);
        Modified = true;
        RefreshLists(null);
    }

    void RestoreFactory()
    {
        if (MessageBox.Show(this,
                "Replace the whole vehicle database with the factory database?\nAll added and edited vehicles are lost (after Select).",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // On a reported problem, the current database stays in place.
        var db = VehicleDatabase.LoadFactory(out var problem);
        if (problem != null)
        {
            MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        db.FilePath = Database.FilePath; // saved with Select
        Database = db;
        // `savedVehicles` is not retaken, so Discard compares the factory vehicles with the
        // snapshots of the previous database.
        autoFilled.Clear();
        Modified = true;
        RefreshLists(null);
    }

    /// <summary>
    /// Asks for a data page address, downloads one vehicle, and either replaces the values of a
    /// vehicle with the same make and model or adds the import as a new vehicle.
    /// </summary>
    async Task ImportFromWeb()
    {
        var url = JltechnoImporter.ExampleUrl;
        try
        {
            // A data page address in the clipboard is offered as the default.
            var clip = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
            if (JltechnoImporter.Validate(clip, out _) == null) url = clip;
        }
        catch (Exception) { }
        Uri? address;
        // Asks again, showing the rejected text, until the validator returns no problem or the
        // user cancels.
        for (;;)
        {
            var entered = AskText("Import from web",
                "Address of a J&L Techno alignment data page\n(http://www.jltechno.com/en/alignment_specs.php?...ModelID=...):",
                url);
            if (entered == null) return;
            var problem = JltechnoImporter.Validate(entered, out address);
            if (problem == null) break;
            MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            url = entered;
        }
        UseWaitCursor = true;
        // The form is disabled during the download so nothing is edited meanwhile. `finally`
        // re-enables it on both success and failure.
        Enabled = false;
        VehicleSpec imported;
        try { imported = await JltechnoImporter.ImportAsync(address!, CancellationToken.None); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Import failed:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        finally { Enabled = true; UseWaitCursor = false; }
        // The import takes the database's existing spelling of the make, so it is listed under
        // that make.
        var makeSpelling = Database.Vehicles.Select(v => v.Make)
            .FirstOrDefault(m => string.Equals(m, imported.Make, StringComparison.CurrentCultureIgnoreCase));
        if (makeSpelling != null) imported.Make = makeSpelling;

        var existing = Database.Vehicles.FirstOrDefault(v =>
            string.Equals(v.Make, imported.Make, StringComparison.CurrentCultureIgnoreCase) &&
            string.Equals(v.Model, imported.Model, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
        {
            var answer = MessageBox.Show(this,
                $"\"{existing.DisplayName}\" is already in the database.\n\nYes = replace its values with the imported ones\nNo = add the import as a new vehicle",
                Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            if (answer == DialogResult.Yes)
            {
                // Replacing keeps the existing vehicle's Id, make and model, and takes only its
                // values, source and notes.
                existing.Limits = imported.Limits;
                existing.Source = imported.Source;
                existing.Notes = imported.Notes;
                // The imported values are database-provided, so earlier auto-fill marks go.
                autoFilled.RemoveWhere(k => k.StartsWith(existing.Id + "|", StringComparison.Ordinal));
                Modified = true;
                txtFilter.Text = "";
                RefreshLists(existing);
                return;
            }
        }
        Database.Vehicles.Add(imported);
        Modified = true;
        txtFilter.Text = "";
        RefreshLists(imported);
        MessageBox.Show(this,
            $"Imported \"{imported.DisplayName}\" ({imported.Limits.Count} values).\n" +
            "Check the values; they are saved with Select.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void OpenDatabaseFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Open vehicle database",
            Filter = "Vehicle database (*.json)|*.json|All files (*.*)|*.*",
            InitialDirectory = Path.GetDirectoryName(Database.SavePath)
        };
        // The file is chosen before the prompt about losing changes. On a load failure, the
        // current database stays.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (Modified && MessageBox.Show(this, "Changes made in this window to the current database are dropped. Continue?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try { Database = VehicleDatabase.LoadFile(dialog.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Opening the database failed:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Modified = false;
        // The opened file becomes the new baseline for Discard.
        RememberSaved();
        autoFilled.Clear();
        txtFilter.Text = "";
        RefreshLists(null);
    }

    void ImportFactoryCsv()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import factory alignment CSV (factory_alignment_semicolon.csv)",
            Filter = "Semicolon CSV (*.csv)|*.csv|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        List<VehicleSpec> vehicles;
        try { vehicles = FactoryCsvImporter.Load(dialog.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Reading the CSV failed:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var answer = MessageBox.Show(this,
            $"{vehicles.Count} vehicles read.\n\nYes = replace the whole database with them\n" +
            "No = add them (vehicles with the same id are replaced)",
            Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel) return;
        // No merges by Id: existing vehicles with an imported Id are removed first, then all
        // imports are added at the end.
        // Auto-fill marks of replaced vehicles go with them, so the imported values stay.
        if (answer == DialogResult.Yes) { Database.Vehicles = vehicles; autoFilled.Clear(); }
        else
        {
            // The database A, B with an import of B′ and C becomes A, B′, C.
            var ids = vehicles.Select(v => v.Id).ToHashSet();
            Database.Vehicles.RemoveAll(v => ids.Contains(v.Id));
            autoFilled.RemoveWhere(k => ids.Any(id => k.StartsWith(id + "|", StringComparison.Ordinal)));
            Database.Vehicles.AddRange(vehicles);
        }
        Modified = true;
        txtFilter.Text = "";
        RefreshLists(null);
    }

    void SaveDatabaseAs()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save vehicle database as",
            Filter = "Vehicle database (*.json)|*.json",
            FileName = Path.GetFileName(Database.SavePath),
            InitialDirectory = Path.GetDirectoryName(Database.SavePath)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Save writes to FilePath, so it is set first, and set back when the save fails.
        var previousPath = Database.FilePath;
        Database.FilePath = dialog.FileName;
        try { Database.Save(); }
        catch (Exception ex)
        {
            Database.FilePath = previousPath;
            MessageBox.Show(this, "Saving failed:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        SavedDatabase = Database.Clone();
        Modified = false;
        RememberSaved();
        // Redraws the lists so the title shows the new path.
        RefreshLists(current);
    }

    void UseDefaultDatabase()
    {
        // Only offered while a non-default file is in use.
        if (Database.FilePath == null) return;
        var answer = MessageBox.Show(this,
            $"Switch to the default database ({VehicleDatabase.UserPath})?\n\nYes = open the default database\n" +
            "No = save the vehicles shown now to the default file",
            Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel) return;
        if (answer == DialogResult.Yes)
        {
            // The loaded result is used even when a problem is reported.
            Database = VehicleDatabase.Load(null, out var problem);
            if (problem != null)
                MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Modified = false;
            autoFilled.Clear();
            RememberSaved();
        }
        else
        {
            // Clearing the path makes the current vehicles target the default file. `Modified`
            // marks them as still to be saved.
            Database.FilePath = null;
            Modified = true;
        }
        txtFilter.Text = "";
        RefreshLists(null);
    }

    /// <summary>
    /// Returns the trimmed text on Import, or null on Cancel or close.
    /// </summary>
    string? AskText(string title, string prompt, string initial)
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(760, 130),
            AutoScaleMode = AutoScaleMode.Font
        };
        var label = new Label { Text = prompt, AutoSize = true, Location = new Point(12, 10) };
        var box = new TextBox { Text = initial, Location = new Point(12, 54), Width = 736, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var ok = new Button { Text = "Import", DialogResult = DialogResult.OK, Location = new Point(560, 92), Width = 90 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(658, 92), Width = 90 };
        form.Controls.AddRange([label, box, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // The text starts selected so a pasted address replaces it.
        form.Shown += (_, _) => { box.Focus(); box.SelectAll(); };
        return form.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
    }

    /// <summary>
    /// The top margin of 7 lines the label text up with the neighbouring text boxes.
    /// </summary>
    static Label MakeLabel(string text) => new()
    {
        Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 3, 3)
    };
}
