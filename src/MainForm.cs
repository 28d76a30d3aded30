/*
 * The main window connects to a sensor bus, polls up to four wheel heads and shows the computed
 * alignment in a graphic view, a per-wheel table and a timestamped log. Reading, initializing,
 * restarting compensation and disconnecting all pass through one single-permit semaphore, so only
 * one of them uses the bus at a time. Bus work runs on the thread pool, and the form updates
 * itself after each await. Decoded readings are stored in lastReadings, then UpdateDisplay
 * recomputes the alignment, refreshes the view and table, and raises ReadingsUpdated for an open
 * caster dialog. Settings dialogs edit a clone that is copied back and saved, which may replace or
 * reopen the bus.
 */
using System.IO.Ports;

namespace MivoVio;

/// <summary>Main window: connection controls, live alignment display and data table.</summary>
public sealed class MainForm : Form
{
    private readonly AppSettings settings;
    /// <summary>
    /// Not readonly because ReplaceBus swaps in a new instance when the interface setting changes;
    /// code that must keep one bus across an await copies it to a local first.
    /// </summary>
    private ISensorBus bus;

    private readonly AlignmentView view = new() { Dock = DockStyle.Fill };
    private readonly ListView headList = new();
    private readonly TextBox logBox = new();
    private readonly SplitContainer split = new();
    private readonly SplitContainer bottomSplit = new();

    private readonly ToolStripMenuItem btnConnect = new("&Connect");
    private readonly ToolStripMenuItem btnRead = new("&Read once") { ShortcutKeys = Keys.F5 };
    private readonly ToolStripMenuItem btnInit = new("&Initialize sensors")
    {
        ToolTipText = "Send the console power-up setup (cmd 5/6/7 + broadcast) to the assigned sensors"
    };
    private readonly ToolStripMenuItem btnAuto = new("&Auto update") { CheckOnClick = true, ShortcutKeys = Keys.F6 };
    private readonly ToolStripMenuItem btnVehicle = new("&Vehicle...")
    {
        ToolTipText = "Select or edit the vehicle and its reference values"
    };
    private readonly ToolStripMenuItem btnSettings = new("Sensor &settings...");
    private readonly ToolStripMenuItem mnuAppSettings = new("&Application settings...");
    private readonly FileLogger fileLog = new();

    private readonly ToolStripMenuItem mnuSetReference = new("&Save as ‘Before’ measurement")
    {
        ToolTipText = "Store the current measurement as the Before values of the report"
    };
    private readonly ToolStripMenuItem mnuClearReference = new("Clear ‘Before’ measurement");
    private readonly ToolStripMenuItem mnuReport = new("&Generate report...") { ShortcutKeys = Keys.Control | Keys.P };
    private readonly ToolStripStatusLabel lblReference = new("Before: not saved");
    private MeasurementSnapshot? reference;
    private readonly ToolStripMenuItem mnuCaster = new("&Caster / SAI...")
    {
        ToolTipText = "Guided steering swing for caster, SAI and included angle"
    };

    private readonly ToolStripStatusLabel lblConnection = new("Disconnected");
    private readonly ToolStripStatusLabel lblInfo = new("") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Indexed by wheel 0..3 in the same order as WheelInfo.Names and settings.Addresses; indexes 0
    /// and 1 are the front heads. Entries keep their last value until overwritten, so rear readings
    /// survive front-only cycles.
    /// </summary>
    private readonly HeadReading?[] lastReadings = new HeadReading?[4];
    /// <summary>
    /// Single permit shared by reads, initialization, compensation restart and disconnect.
    /// ReadAllAsync tries it without waiting and skips if it is busy; the others wait their turn.
    /// </summary>
    private readonly SemaphoreSlim readGate = new(1, 1);
    /// <summary>
    /// Holds per-sensor mode state across reads; it is reset whenever compensation is restarted or
    /// sensor settings are accepted, so stale state is not reapplied.
    /// </summary>
    private readonly SensorCommands.ModeKeeper modeKeeper = new();
    private readonly ToolStripMenuItem btnRestartComp = new("Restart &compensation")
    {
        ToolTipText = "Send cmd 6 = 01 to all sensors; the selected compensation procedure is then re-armed"
    };
    private VehicleDatabase vehicleDb = new();
    /// <summary>
    /// Token source of the running auto-update loop, or null when no loop is active; replaced on
    /// every StartAuto.
    /// </summary>
    private CancellationTokenSource? autoCts;
    private bool connecting;
    private CasterResult? casterResult;
    /// <summary>
    /// While true (during the caster dialog) reads skip the rear heads except on every
    /// RearKeepAliveCycles-th read, counted by frontOnlyCycle.
    /// </summary>
    private bool frontOnly;
    private int frontOnlyCycle;
    private const int RearKeepAliveCycles = 3;
    /// <summary>
    /// When set, it replaces settings.AutoIntervalMs as the auto-update period.
    /// </summary>
    private int? intervalOverride;
    /// <summary>
    /// Raised at the end of every UpdateDisplay with a copy of the readings and the computed
    /// result; OpenCaster subscribes the caster dialog to it for as long as the dialog is open.
    /// </summary>
    private event Action<HeadReading?[], AlignmentResult>? ReadingsUpdated;

    public MainForm()
    {
        // Settings are loaded first because the bus factory, the auto-connect check and later
        // handlers all read from them.
        settings = AppSettings.Load();
        AppIcon.Apply(this);
        Text = "Hunter sensor alignment";
        Width = 1280;
        Height = 860;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;

        var menu = new MenuStrip();
        var mSensors = new ToolStripMenuItem("&Sensors");
        mSensors.DropDownItems.AddRange(new ToolStripItem[]
        {
            btnConnect, new ToolStripSeparator(), btnInit, btnRead, btnAuto, btnRestartComp,
            new ToolStripSeparator(), btnSettings
        });
        var mFile = new ToolStripMenuItem("&File");
        var exitItem = new ToolStripMenuItem("E&xit");
        exitItem.Click += (_, _) => Close();
        mFile.DropDownItems.AddRange(new ToolStripItem[]
        {
            mnuSetReference, mnuClearReference, mnuReport,
            new ToolStripSeparator(), mnuAppSettings, new ToolStripSeparator(), exitItem
        });
        mnuSetReference.Click += (_, _) => SetReference();
        mnuClearReference.Click += (_, _) => ClearReference();
        mnuReport.Click += (_, _) => GenerateReport();
        mnuClearReference.Enabled = false;
        var mMeasure = new ToolStripMenuItem("&Measure");
        mMeasure.DropDownItems.Add(mnuCaster);
        var mHelp = new ToolStripMenuItem("&Help");
        var aboutItem = new ToolStripMenuItem("&About MivoVio...");
        aboutItem.Click += (_, _) =>
        {
            using var about = new AboutForm();
            about.ShowDialog(this);
        };
        mHelp.DropDownItems.Add(aboutItem);
        menu.Items.AddRange(new ToolStripItem[] { mFile, mSensors, btnVehicle, mMeasure, mHelp });
        MainMenuStrip = menu;

        var status = new StatusStrip();
        status.Items.Add(lblConnection);
        status.Items.Add(new ToolStripSeparator());
        status.Items.Add(lblInfo);
        status.Items.Add(lblReference);

        headList.Dock = DockStyle.Fill;
        headList.View = View.Details;
        headList.FullRowSelect = true;
        headList.GridLines = true;
        headList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        headList.Columns.Add("Wheel", 90);
        headList.Columns.Add("Sensor", 60);
        headList.Columns.Add("Time", 80);
        headList.Columns.Add("State", 120);
        headList.Columns.Add("Status", 60);
        headList.Columns.Add("Camber", 130);
        headList.Columns.Add("Caster sensor", 130);
        headList.Columns.Add("C.Toe", 130);
        headList.Columns.Add("L.Toe", 130);
        headList.Columns.Add("Compensation", 120);
        headList.Columns.Add("Rotation", 70);
        // One row per wheel is created up front with empty cells for every column, so
        // UpdateDisplay can write SubItems[1] to SubItems[10] by index without adding items.
        for (int i = 0; i < 4; i++)
        {
            var item = new ListViewItem(WheelInfo.Names[i]);
            for (int c = 1; c < headList.Columns.Count; c++) item.SubItems.Add("");
            headList.Items.Add(item);
        }

        logBox.Dock = DockStyle.Fill;
        logBox.Multiline = true;
        logBox.ReadOnly = true;
        logBox.ScrollBars = ScrollBars.Vertical;
        logBox.WordWrap = false;
        logBox.Font = new Font("Consolas", 9f);
        logBox.BackColor = Color.FromArgb(250, 250, 250);

        bottomSplit.Dock = DockStyle.Fill;
        bottomSplit.Orientation = Orientation.Vertical;
        bottomSplit.Panel1.Controls.Add(headList);
        bottomSplit.Panel2.Controls.Add(logBox);
        split.Dock = DockStyle.Fill;
        split.Orientation = Orientation.Horizontal;
        split.Panel1.Controls.Add(view);
        split.Panel2.Controls.Add(bottomSplit);

        // The fill-docked split is added before the menu and status strip, so the strips take
        // their edges first and the split fills the remaining area.
        Controls.Add(split);
        Controls.Add(menu);
        Controls.Add(status);

        btnConnect.Click += async (_, _) => await ToggleConnectionAsync();
        btnRead.Click += async (_, _) => await ReadAllAsync();
        btnInit.Click += async (_, _) => await InitializeSensorsAsync();
        btnRestartComp.Click += async (_, _) => await RestartCompensationAsync();
        // Start and stop are driven by the Checked state, so any code that sets btnAuto.Checked
        // (connect, disconnect, caster dialog, settings) also starts or cancels the loop through
        // this handler.
        btnAuto.CheckedChanged += (_, _) => { if (btnAuto.Checked) StartAuto(); else CancelAuto(); };
        btnSettings.Click += (_, _) => OpenSettings();
        mnuAppSettings.Click += (_, _) => OpenAppSettings();
        btnVehicle.Click += (_, _) => OpenVehicles();
        mnuCaster.Click += (_, _) => OpenCaster();

        // The interface setting is stored as an int and cast to BusKind; the same factory call is
        // repeated in ReplaceBus.
        bus = SensorBusFactory.Create((BusKind)settings.Interface, settings);
        bus.LineLogged += OnBusLine;

        Load += (_, _) =>
        {
            try
            {
                // Splitter positions are set in Load, when the client size is known. For example,
                // a client height of 830 puts the splitter at 600, leaving 230 pixels for the
                // table and log; the width split gives the table 62 percent, but never less than
                // 400 pixels.
                split.SplitterDistance = Math.Max(300, ClientSize.Height - 230);
                bottomSplit.SplitterDistance = Math.Max(400, (int)(ClientSize.Width * 0.62));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
            {
                // minimum panel sizes exceed the available space; keep the default split
            }
            StartFileLog();
            LoadVehicles();
            UpdateConnectionUi();
            UpdateDisplay();
        };
        Shown += async (_, _) =>
        {
            // Auto-connect is attempted only if the saved port is currently listed, and a failure
            // just updates the status text without showing a dialog.
            if (settings.AutoConnect && SerialPort.GetPortNames()
                    .Contains(settings.PortName, StringComparer.OrdinalIgnoreCase))
                await ConnectAsync(showErrors: false);
        };
        FormClosing += (_, _) =>
        {
            // The auto loop is stopped before the bus is disposed. The handler is detached before
            // disposing, so no bus lines arrive after the window is gone, and the closing line is
            // written before the file logger is disposed.
            StopAuto();
            bus.LineLogged -= OnBusLine;
            bus.Dispose();
            settings.Save();
            fileLog.Write($"{DateTime.Now:HH:mm:ss.fff} # program closed");
            fileLog.Dispose();
        };
    }

    private async Task ToggleConnectionAsync()
    {
        if (bus.IsOpen)
        {
            StopAuto();
            // A read still running finishes first, so the port is not closed under it.
            await readGate.WaitAsync();
            // Close runs on the thread pool so a slow port shutdown does not freeze the window;
            // the permit is released even if Close throws.
            try { await Task.Run(() => bus.Close()); }
            finally { readGate.Release(); }
            UpdateConnectionUi();
        }
        else
        {
            await ConnectAsync(showErrors: true);
        }
    }

    private async Task ConnectAsync(bool showErrors)
    {
        // The flag is cleared in the finally block, so a failed open does not leave the button
        // locked.
        if (connecting) return;     // guard against a second click while the port is opening
        connecting = true;
        string port = settings.PortName;
        int baud = settings.BaudRate;
        var pinned = bus;           // pin: the bus must not change while it is being opened
        bool opened = false;
        lblConnection.Text = $"Connecting {port} ({pinned.Kind})...";
        btnConnect.Enabled = false;
        try
        {
            // Opening can block, so it runs off the UI thread; the button is disabled meanwhile so
            // the user cannot toggle it during the open.
            await Task.Run(() => pinned.Open(port, baud));
            opened = true;
            lblInfo.Text = "Connected. Use Read once or Auto update.";
        }
        catch (Exception ex)
        {
            lblInfo.Text = "Cannot open " + port + ": " + ex.Message;
            if (showErrors)
                MessageBox.Show(this, "Cannot open " + port + ":\n" + ex.Message, Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            connecting = false;
            btnConnect.Enabled = true;
            UpdateConnectionUi();
        }
        // Auto update is switched on only after a successful open, and only if the port is still
        // open and auto update is not already running; setting Checked starts the loop through the
        // CheckedChanged handler.
        if (opened && bus.IsOpen && settings.AutoUpdateOnConnect && !btnAuto.Checked)
            btnAuto.Checked = true;
    }

    private void UpdateConnectionUi()
    {
        bool open = bus.IsOpen;
        btnConnect.Text = open ? "Disconnect" : "Connect";
        btnRead.Enabled = open;
        btnAuto.Enabled = open;
        btnInit.Enabled = open;
        btnRestartComp.Enabled = open;
        mnuCaster.Enabled = open;
        // Unchecking fires CheckedChanged, which cancels a running loop, so losing the connection
        // also ends auto update.
        if (!open && btnAuto.Checked) btnAuto.Checked = false;
        lblConnection.Text = open
            ? $"Connected {bus.PortName} ({bus.Kind})"
            : $"Disconnected ({settings.PortName}, {bus.Kind})";
    }

    private async Task ReadAllAsync()
    {
        if (!bus.IsOpen) { lblInfo.Text = "Not connected."; return; }
        if (!await readGate.WaitAsync(0)) return;     // previous read still running
        try
        {
            // The addresses and options are copied on the UI thread, so the background loop works
            // with one consistent set even if settings change during the read.
            var addresses = (int?[])settings.Addresses.Clone();
            int timeout = settings.ReplyTimeoutMs;
            bool manageModes = settings.ManageModes;
            int compType = settings.CompensationType;
            // The counter only advances while frontOnly is true. Cycles 0, 3, 6 and so on give
            // false and read all heads; cycles 1, 2, 4, 5 and so on read the front pair only,
            // which keeps the rear readings from getting old.
            bool onlyFront = frontOnly && frontOnlyCycle++ % RearKeepAliveCycles != 0;
            if (addresses.All(a => a == null))
            {
                lblInfo.Text = "No sensor IDs assigned. Open Settings.";
                return;
            }
            var started = DateTime.Now;
            var readings = await Task.Run(() =>
            {
                var result = new HeadReading?[4];
                for (int i = 0; i < 4; i++)
                {
                    int? address = addresses[i];
                    // Unassigned slots, and rear slots on a front-only cycle, are skipped and stay
                    // null in result.
                    if (address is not { } id || onlyFront && i >= 2) continue;
                    string? reply = bus.Query(Protocol.ReadCommand(id, 1), timeout);
                    // A missing reply becomes an explicit no-reply reading rather than null, so
                    // the table shows an error for that head instead of "not read".
                    result[i] = reply == null ? HeadReading.NoReply(id) : HeadReading.Decode(id, reply);
                    // Mode management runs only for heads that decoded usably; its messages are
                    // routed through OnBusLine, because this code runs on a worker thread.
                    if (manageModes && result[i] is { Usable: true } usable)
                        modeKeeper.Apply(bus, usable, compType, timeout,
                                         m => OnBusLine("# " + m));
                }
                return result;
            });
            // The window may have closed while the bus was queried; touching its controls then
            // would fail.
            if (IsDisposed) return;
            for (int i = 0; i < 4; i++)
                if (!onlyFront || i < 2) lastReadings[i] = readings[i];

            int usableCount = readings.Count(r => r is { Usable: true });
            // Counts only the heads this cycle tried to read. For example, with all four assigned,
            // a front-only cycle expects 2, so the label shows "2/2" rather than "2/4".
            int expected = Enumerable.Range(0, 4).Count(i => addresses[i] != null && (!onlyFront || i < 2));
            lblInfo.Text = $"Read {started:HH:mm:ss}: {usableCount}/{expected} sensors OK";
            UpdateDisplay();
        }
        catch (Exception ex)
        {
            lblInfo.Text = "Read failed: " + ex.Message;
            AppendLog("! " + ex.Message);
            // If the failure also closed the port, auto update is stopped and the menus are
            // disabled; a failure on an open port keeps the loop running.
            if (!bus.IsOpen)
            {
                StopAuto();
                UpdateConnectionUi();
            }            
        }
        finally
        {
            readGate.Release();
        }
    }

    private async Task InitializeSensorsAsync()
    {
        if (!bus.IsOpen) { lblInfo.Text = "Not connected."; return; }
        var ids = settings.Addresses.Where(a => a != null).Select(a => a!.Value).ToList();
        if (ids.Count == 0) { lblInfo.Text = "No sensor IDs assigned. Open Settings."; return; }
        // Unlike a read, initialization waits for the permit, so it runs as soon as any pending
        // read finishes instead of being dropped.
        await readGate.WaitAsync();
        btnInit.Enabled = false;
        try
        {
            lblInfo.Text = "Initializing sensors...";
            int timeout = settings.ReplyTimeoutMs;
            Action<string> log = m => OnBusLine("# " + m);
            await Task.Run(() => SensorCommands.Initialize(bus, ids, timeout, log));
            lblInfo.Text = "Sensors initialized (see log).";
            // The sensors were just reset, so earlier caster and SAI values are discarded and the
            // user is told in the log to measure them again.
            ClearCasterResult("sensors initialized");
        }
        catch (Exception ex)
        {
            lblInfo.Text = "Initialize failed: " + ex.Message;
            AppendLog("! " + ex.Message);
        }
        finally
        {
            // Re-enabled only if the port is still open, matching what UpdateConnectionUi would
            // set.
            btnInit.Enabled = bus.IsOpen;
            readGate.Release();
        }
    }

    /// <summary>Sends cmd 6 = 01 to the assigned sensors; the compensation procedure is
    /// re-armed on the next read.</summary>
    private async Task RestartCompensationAsync()
    {
        if (!bus.IsOpen) return;
        var ids = settings.Addresses.Where(a => a != null).Select(a => a!.Value).ToList();
        await readGate.WaitAsync();
        try
        {
            int timeout = settings.ReplyTimeoutMs;
            Action<string> log = m => OnBusLine("# " + m);
            await Task.Run(() => SensorCommands.RestartCompensation(bus, ids, timeout, log));
            // The mode keeper's state is cleared after the restart, so the next read arms the
            // selected compensation again from scratch.
            modeKeeper.Reset();
            lblInfo.Text = "Compensation reset; it is re-armed on the next read.";
            ClearCasterResult("compensation restarted");
        }
        catch (Exception ex)
        {
            lblInfo.Text = "Restart failed: " + ex.Message;
        }
        finally
        {
            readGate.Release();
        }
    }

    private void StartAuto()
    {
        // Any earlier loop is cancelled first, so at most one loop owns autoCts; manual reads are
        // disabled while the loop runs.
        CancelAuto();
        if (!bus.IsOpen) { btnAuto.Checked = false; return; }
        var cts = new CancellationTokenSource();
        autoCts = cts;
        btnRead.Enabled = false;
        // The loop is started without awaiting; it ends on its own when the token is cancelled or
        // the bus closes.
        _ = AutoLoopAsync(cts.Token);
    }

    private void CancelAuto()
    {
        var oldCts = autoCts;
        // autoCts is cleared before Cancel, so the cancelled loop sees a token that is no longer
        // current and does not call StopAuto itself.
        autoCts = null;
        oldCts?.Cancel();
        btnRead.Enabled = bus.IsOpen;
    }

    private void StopAuto()
    {
        CancelAuto();
        if (btnAuto.Checked) btnAuto.Checked = false;
    }

    private async Task AutoLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && bus.IsOpen)
        {
            long t0 = Environment.TickCount64;
            await ReadAllAsync();
            long elapsed = Environment.TickCount64 - t0;
            // The period is measured from the start of the read. For example, with a 500 ms
            // interval and a read that took 180 ms the loop waits 320 ms; a read that took 600 ms
            // still gets a 20 ms pause before the next one.
            int wait = (int)Math.Max(20, (intervalOverride ?? settings.AutoIntervalMs) - elapsed);
            try { await Task.Delay(wait, token); }
            catch (OperationCanceledException) { break; }
        }
        // The loop left because the bus closed rather than being cancelled, so it unchecks the
        // button itself; on cancellation the caller has already updated the UI.
        if (!token.IsCancellationRequested) StopAuto();
    }

    private void UpdateDisplay()
    {
        // The alignment is computed from all four stored readings, while the view and table hide
        // readings for slots that are currently unassigned.
        var result = AlignmentResult.Compute(lastReadings);
        view.Result = result;
        view.Caster = casterResult;
        view.Addresses = (int?[])settings.Addresses.Clone();
        for (int i = 0; i < 4; i++)
            view.Heads[i] = settings.Addresses[i] == null ? null : lastReadings[i];
        view.Invalidate();

        for (int i = 0; i < 4; i++)
        {
            var item = headList.Items[i];
            var h = settings.Addresses[i] == null ? null : lastReadings[i];
            // Sensor IDs are shown in hex, for example 26 as "1A".
            item.SubItems[1].Text = settings.Addresses[i] is { } sid ? sid.ToString("X") : "-";
            item.SubItems[2].Text = h == null ? "" : h.Time.ToString("HH:mm:ss");
            item.SubItems[3].Text = h == null
                ? (settings.Addresses[i] == null ? "not assigned" : "not read")
                : (h.Usable ? $"OK ({h.ByteCount} B)" : h.Error ?? "error");
            item.SubItems[4].Text = h is { Usable: true } ? $"{h.Status:X4}" : "";
            item.SubItems[5].Text = Cell(h, h?.Camber);
            item.SubItems[6].Text = Cell(h, h?.Caster);
            item.SubItems[7].Text = Cell(h, h?.CrossToe);
            item.SubItems[8].Text = Cell(h, h?.LongToe);
            item.SubItems[9].Text = h is { Usable: true } ? CompText(h) : "";
            // Rotation is shown with an explicit sign and two decimals, and only for usable
            // readings.
            item.SubItems[10].Text = h?.RotationDegrees is { } rot && h.Usable ? rot.ToString("+0.00;-0.00;0.00") : "";
            item.ForeColor = h == null ? SystemColors.GrayText
                : (h.Usable ? SystemColors.WindowText : Color.Firebrick);
        }

        // A copy is passed so subscribers never hold the live array that later reads overwrite.
        ReadingsUpdated?.Invoke((HeadReading?[])lastReadings.Clone(), result);
    }

    private void OpenCaster()
    {
        if (!bus.IsOpen)
        {
            MessageBox.Show(this, "Connect to the sensors first.", Text, MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
            return;
        }
        // Indexes 0 and 1 are the front heads; the guided swing needs both.
        if (settings.Addresses[0] == null || settings.Addresses[1] == null)
        {
            MessageBox.Show(this, "Both front sensors (left front, right front) must be assigned in Settings.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        bool autoWasOn = btnAuto.Checked;
        frontOnly = true;
        frontOnlyCycle = 0;
        // Polls the front pair at most every 200 ms during the swing. For example, a 500 ms
        // setting becomes 200, while a 100 ms setting is kept.
        intervalOverride = Math.Min(settings.AutoIntervalMs, 200);
        // Auto update is switched on if needed; the finally block switches it off again only if it
        // was off before.
        if (!autoWasOn) btnAuto.Checked = true;
        using var form = new CasterForm(view.Spec);
        // A named local function is used so the exact same delegate can be removed in the finally
        // block.
        void feed(HeadReading?[] h, AlignmentResult r) => form.Feed(h, r);
        ReadingsUpdated += feed;
        try
        {
            if (form.ShowDialog(this) == DialogResult.OK && form.Result != null)
            {
                casterResult = form.Result;
                AppendLog($"# caster: L {AlignmentView.FormatDeg(casterResult.Caster[0])} R {AlignmentView.FormatDeg(casterResult.Caster[1])}  " +
                          $"SAI L {AlignmentView.FormatDeg(casterResult.Sai[0])} R {AlignmentView.FormatDeg(casterResult.Sai[1])}");
            }
        }
        finally
        {
            ReadingsUpdated -= feed;
            // Normal full reads at the configured interval resume even if the dialog throws; the
            // display is then redrawn so the view shows any new caster result.
            frontOnly = false;
            intervalOverride = null;
            if (!autoWasOn) StopAuto();
            UpdateDisplay();
        }
    }

    /// <summary>State text for one head: how compensation is armed or whether the head has
    /// been compensated.</summary>
    public static string CompText(HeadReading h)
    {
        // A compensated head reports "compensated" whatever its mode byte says; otherwise 0x10 and
        // 0x20 map to armed 3-point and 2-point, and any unlisted value reads as not compensated.
        string mode = h.Compensated ? "compensated" : h.CompensationMode switch
        {
            0x10 => "3-pt armed",
            0x20 => "2-pt armed",
            0x30 => "comp mode 0x30",
            _ => "not compensated"
        };
        return h.ButtonDown ? mode + " [btn]" : mode;
    }

    private static string Cell(HeadReading? h, TransducerValue? t)
    {
        // Unusable heads and missing transducers give an empty cell rather than a number.
        if (h == null || !h.Usable || t == null) return "";
        string s = t.Degrees.ToString("+0.000;-0.000;0.000");
        // Invalid values still show their number, followed by the flag word in hex, for example
        // "+0.123 inv 0004".
        return t.Valid ? s : $"{s} inv {t.Flag:X4}";
    }

    private void ClearCasterResult(string reason)
    {
        // Nothing is logged or redrawn when there is no caster result to clear.
        if (casterResult == null) return;
        casterResult = null;
        AppendLog("# caster / SAI values cleared (" + reason + ") - measure them again");
        UpdateDisplay();
    }

    private MeasurementSnapshot CurrentSnapshot() =>
        MeasurementSnapshot.From(AlignmentResult.Compute(lastReadings), casterResult);

    private void SetReference()
    {
        var snapshot = CurrentSnapshot();
        // A snapshot with no values at all is refused, so an unread session cannot become the
        // Before reference.
        if (!snapshot.HasAny)
        {
            MessageBox.Show(this, "There are no valid measurements to store. Read the sensors first.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // An existing reference is replaced only after the user confirms; answering No leaves it
        // and the status label unchanged.
        if (reference != null
            && MessageBox.Show(this, $"Replace the Before measurement saved at {reference.Time:HH:mm:ss}?",
                               Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        reference = snapshot;
        lblReference.Text = $"Before: {reference.Time:HH:mm:ss}";
        mnuClearReference.Enabled = true;
        AppendLog("# Before measurement saved: " + string.Join("  ",
            snapshot.Values.Where(kv => kv.Value != null).Select(kv => $"{kv.Key} {kv.Value:+0.000;-0.000;0.000}")));
    }

    private void ClearReference()
    {
        reference = null;
        lblReference.Text = "Before: not saved";
        mnuClearReference.Enabled = false;
        AppendLog("# Before measurement cleared");
    }

    private void GenerateReport()
    {
        // The report always uses the current readings and caster result; Before is null when no
        // reference was saved.
        var report = new AlignmentReport
        {
            Vehicle = view.Spec,
            Before = reference,
            Current = CurrentSnapshot(),
            Format = (AngleFormat)settings.AngleFormat,
            Workshop = new WorkshopInfo(settings.WorkshopName, settings.WorkshopAddress,
                                        settings.WorkshopPhone, settings.WorkshopEmail, settings.Technician)
        };
        using var form = new ReportForm(report);
        form.ShowDialog(this);
    }

    private void OpenAppSettings()
    {
        // The dialog edits a clone, so cancelling leaves the live settings untouched.
        var draft = settings.Clone();
        using var dlg = new AppSettingsForm(draft, fileLog.CurrentPath);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The log file is restarted only when file logging was switched on or off, or its path
        // changed; the path is compared without case.
        bool logOptionsChanged =
            draft.FileLogging != settings.FileLogging
            || !string.Equals(draft.LogFilePath, settings.LogFilePath, StringComparison.OrdinalIgnoreCase);
        settings.CopyFrom(draft);
        settings.Save();
        if (logOptionsChanged) StartFileLog();
    }

    /// <summary>Opens or closes the file mirror to match <see cref="AppSettings.FileLogging"/>.</summary>
    private void StartFileLog()
    {
        if (!settings.FileLogging)
        {
            // A logger that is not open is left alone, so turning logging off twice logs nothing.
            if (fileLog.CurrentPath != null)
            {
                AppendLog("# log file closed: " + fileLog.CurrentPath);
                fileLog.Stop();
            }
            return;
        }
        if (fileLog.Start(settings.LogFilePath))
            AppendLog("# logging to file " + fileLog.CurrentPath);
        else
            AppendLog("! log file could not be opened: " + fileLog.Error);
    }

    private void OpenSettings()
    {
        // Auto update is stopped while the dialog is open and restored afterwards, so reads do not
        // run against settings that are being edited.
        bool autoWasOn = btnAuto.Checked;
        StopAuto();
        using var dlg = new SettingsForm(settings.Clone(), bus);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            bool interfaceChanged = dlg.Result.Interface != settings.Interface;
            // Port, baud rate and interface changes need the port reopened; other changes apply to
            // the open connection.
            bool needReopen = interfaceChanged
                || !string.Equals(dlg.Result.PortName, settings.PortName, StringComparison.OrdinalIgnoreCase)
                || dlg.Result.BaudRate != settings.BaudRate;
            bool wasOpen = bus.IsOpen;
            settings.CopyFrom(dlg.Result);
            settings.Save();
            if (interfaceChanged)
                ReplaceBus();
            else if (bus is FtdiBus ftdi)
            {
                ftdi.ReplyGapMs = settings.FtdiGapMs;
                ftdi.EchoTimeoutMs = settings.FtdiEchoTimeoutMs;
            }
            modeKeeper.Reset();
            UpdateDisplay();
            UpdateConnectionUi();
            if (needReopen && wasOpen)
            {
                // The bus is closed and reconnected with the new parameters; the method returns
                // here, so auto update comes back only through ConnectAsync's AutoUpdateOnConnect
                // option.
                bus.Close();
                _ = ConnectAsync(showErrors: true);
                return;
            }
        }
        if (autoWasOn && bus.IsOpen) btnAuto.Checked = true;
    }

    /// <summary>Swaps the running serial bus for the configured interface (SerialPort or FTDI).</summary>
    private void ReplaceBus()
    {
        // The handler is detached before disposal, so the old bus cannot log into the form
        // afterwards.
        bus.LineLogged -= OnBusLine;
        bus.Dispose();
        bus = SensorBusFactory.Create((BusKind)settings.Interface, settings);
        bus.LineLogged += OnBusLine;
        AppendLog("-- interface: " + bus.Kind);
    }

    private void LoadVehicles()
    {
        vehicleDb = VehicleDatabase.Load(settings.VehicleDbPath, out string? warning);
        if (warning != null) AppendLog("! vehicle database: " + warning);
        // The view shows the vehicle selected last time, looked up in the newly loaded database.
        view.Spec = vehicleDb.Find(settings.VehicleId);
        view.Invalidate();
    }

    private void OpenVehicles()
    {
        using var dlg = new VehicleForm(vehicleDb.Clone(), settings.VehicleId,
                                        (AngleFormat)settings.AngleFormat, (VehicleEntryMode)settings.VehicleEntryMode);
        var outcome = dlg.ShowDialog(this);
        // Angle format and entry mode are saved even when the dialog is cancelled.
        if ((int)dlg.Format != settings.AngleFormat || (int)dlg.EntryMode != settings.VehicleEntryMode)
        {
            settings.AngleFormat = (int)dlg.Format;
            settings.VehicleEntryMode = (int)dlg.EntryMode;
            settings.Save();
        }
        if (outcome != DialogResult.OK)
        {
            // Cancelling can still return a database the dialog saved; it is adopted so the main
            // window and settings point to the same file.
            if (dlg.SavedDatabase != null)
            {
                vehicleDb = dlg.SavedDatabase;
                settings.VehicleDbPath = vehicleDb.FilePath;
                settings.Save();
                view.Spec = vehicleDb.Find(settings.VehicleId);
                view.Invalidate();
            }
            return;
        }
        vehicleDb = dlg.Database;
        if (settings.VehicleDbPath != vehicleDb.FilePath)
        {
            settings.VehicleDbPath = vehicleDb.FilePath;
            AppendLog("Vehicle database: " + vehicleDb.SavePath);
        }
        if (dlg.Modified)
        {
            try { vehicleDb.Save(); }
            catch (Exception ex) { MessageBox.Show(this, "Saving the vehicle database failed:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        // The selection is looked up again in the returned database, so the view gets that
        // database's entry; no selection clears the vehicle.
        VehicleSpec? spec = dlg.Selected == null ? null : vehicleDb.Find(dlg.Selected.Id);
        settings.VehicleId = spec?.Id;
        settings.Save();
        view.Spec = spec;
        view.Invalidate();
    }

    private void OnBusLine(string line)
    {
        // Bus lines can arrive from worker threads and during shutdown, so they are posted to the
        // UI thread and dropped once the window handle is gone.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new MethodInvoker(() => AppendLog(line))); }
        catch (InvalidOperationException) { /* handle destroyed while closing */ }
    }

    private void AppendLog(string line)
    {
        // The box is emptied once it passes 200,000 characters to stop it growing without limit;
        // the file mirror keeps the full history.
        if (logBox.TextLength > 200_000) logBox.Clear();
        string stamped = $"{DateTime.Now:HH:mm:ss.fff} {line}";
        logBox.AppendText(stamped + Environment.NewLine);
        if (fileLog.CurrentPath != null)
        {
            fileLog.Write(stamped);
            // A failed write shuts the logger, which shows up as CurrentPath becoming null; the
            // notice is added to the box directly so it is not sent back to the closed file.
            if (fileLog.CurrentPath == null)
                logBox.AppendText($"{DateTime.Now:HH:mm:ss.fff} ! log file stopped: {fileLog.Error}{Environment.NewLine}");
        }
    }
}
