/*
 * Builds a one-page printable alignment report from a vehicle specification, an optional earlier
 * snapshot and the current snapshot. CreateDocument wraps Draw in a PrintDocument sized by
 * ApplyA4, but Draw also works with any Graphics and rectangle. Draw lays out the page from top to
 * bottom with a running y: the header and workshop block, the identification fields, one table per
 * axle built from Rows, a legend and footnote, then signature lines pinned to the bottom. Each row
 * looks up the same key in the specification and in both snapshots, and DrawValue colours the
 * value by checking it against the specification.
 */
using System.Drawing.Printing;

namespace MivoVio;

/// <summary>
/// Printable record of a measurement: vehicle identification, the stored
/// specification and measured values with pass/fail highlighting.
/// Rendering goes through GDI+ PrintDocument so it works with any printer.
/// </summary>
public sealed class AlignmentReport
{
    public VehicleSpec? Vehicle { get; init; }
    public MeasurementSnapshot Current { get; init; } = new();
    public MeasurementSnapshot? Before { get; init; }
    public AngleFormat Format { get; init; }
    public WorkshopInfo? Workshop { get; init; }
    public DateTime Created { get; init; } = DateTime.Now;

    /// <summary>
    /// Row order drives the printout: a group header and column heading are drawn whenever Group
    /// changes, so rows of one group must stay adjacent. Key must match the keys written by
    /// MeasurementSnapshot.From and looked up in the vehicle specification; a key with no value
    /// prints as not measured.
    /// </summary>
    private static readonly (string Group, string Label, string Key)[] Rows =
    {
        ("Front axle", "Camber left", "FrontCamber.L"),
        ("Front axle", "Camber right", "FrontCamber.R"),
        ("Front axle", "Cross camber", "FrontCrossCamber"),
        ("Front axle", "Caster left", "FrontCaster.L"),
        ("Front axle", "Caster right", "FrontCaster.R"),
        ("Front axle", "Cross caster", "FrontCrossCaster"),
        ("Front axle", "SAI left", "FrontSAI.L"),
        ("Front axle", "SAI right", "FrontSAI.R"),
        ("Front axle", "Included angle left", "FrontIncluded.L"),
        ("Front axle", "Included angle right", "FrontIncluded.R"),
        ("Front axle", "Toe left", "FrontToe.L"),
        ("Front axle", "Toe right", "FrontToe.R"),
        ("Front axle", "Total toe", "FrontTotalToe"),
        ("Front axle", "Setback", "Setback"),
        ("Rear axle", "Camber left", "RearCamber.L"),
        ("Rear axle", "Camber right", "RearCamber.R"),
        ("Rear axle", "Cross camber", "RearCrossCamber"),
        ("Rear axle", "Toe left", "RearToe.L"),
        ("Rear axle", "Toe right", "RearToe.R"),
        ("Rear axle", "Total toe", "RearTotalToe"),
        ("Rear axle", "Thrust angle", "ThrustAngle"),
    };

    /// <summary>
    /// Shared by DrawValue and the legend so the legend swatches match the value colours.
    /// </summary>
    internal static readonly Color Red = Color.FromArgb(200, 30, 30);
    internal static readonly Color Green = Color.FromArgb(20, 130, 50);

    public PrintDocument CreateDocument()
    {
        var doc = new PrintDocument { DocumentName = "Wheel alignment report" };
        ApplyA4(doc.DefaultPageSettings);
        // All content goes on a single page; HasMorePages is always false, so nothing continues
        // onto a second sheet.
        doc.PrintPage += (_, e) => { Draw(e.Graphics!, e.MarginBounds); e.HasMorePages = false; };
        return doc;
    }

    /// <summary>
    /// Fixes the page dimensions to DIN A4 portrait with 15 mm margins, falling
    /// back to a custom A4 size when the printer offers none or is invalid.
    /// </summary>
    public static void ApplyA4(PageSettings page)
    {
        page.Landscape = false;
        // Margins and PaperSize are in hundredths of an inch, so the fallback 827 x 1169 is the A4
        // sheet size.
        page.Margins = new Margins(59, 59, 59, 59);
        try
        {
            // Reading PaperSizes queries the installed printer, which is where
            // InvalidPrinterException can arise; a printer that lists no A4 entry gets the same
            // custom size.
            var a4 = page.PrinterSettings.PaperSizes.Cast<PaperSize>()
                       .FirstOrDefault(p => p.Kind == PaperKind.A4);
            page.PaperSize = a4 ?? new PaperSize("A4", 827, 1169);
        }
        catch (InvalidPrinterException)
        {
            page.PaperSize = new PaperSize("A4", 827, 1169);
        }
    }

    public void Draw(Graphics g, Rectangle area)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var fTitle = new Font("Segoe UI", 18, FontStyle.Bold);
        using var fHead = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        using var fText = new Font("Segoe UI", 9.5f);
        using var fBold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        using var fSmall = new Font("Segoe UI", 8);
        using var pen = new Pen(Color.FromArgb(160, 160, 160));
        using var fill = new SolidBrush(Color.FromArgb(235, 238, 242));
        var ink = Brushes.Black;
        var muted = Brushes.DimGray;

        float x0 = area.Left;
        float y = area.Top;
        float w = area.Width;

        // Right-aligned workshop block beside the title.
        float blockW = w * 0.42f;
        float rx = x0 + w - blockW;
        float ry = area.Top;
        using (var right = new StringFormat { Alignment = StringAlignment.Far })
        {
            // The workshop block is drawn first from the top of the area, and ry records how far
            // down it reaches so the separator line can clear it.
            if (Workshop != null && !Workshop.IsEmpty)
            {
                if (!string.IsNullOrWhiteSpace(Workshop.Name))
                {
                    g.DrawString(Workshop.Name.Trim(), fHead, ink,
                        new RectangleF(rx, ry, blockW, fHead.GetHeight(g) * 2), right);
                    // The name may wrap within blockW, so the advance uses the measured wrapped
                    // height instead of a single line height.
                    ry += g.MeasureString(Workshop.Name.Trim(), fHead, (int)blockW).Height;
                }
                foreach (string line in Workshop.Lines())
                {
                    g.DrawString(line, fSmall, muted, new RectangleF(rx, ry, blockW, fSmall.GetHeight(g) + 1), right);
                    ry += fSmall.GetHeight(g);
                }
            }
        }

        g.DrawString("Wheel alignment report", fTitle, ink, x0, y);
        y += fTitle.GetHeight(g);
        g.DrawString(Created.ToString("yyyy-MM-dd HH:mm"), fText, muted, x0, y);
        // The separator goes 6 units below whichever is lower, the date line or the workshop
        // block; for example, a date bottom of 60 and ry of 85 put it at 91.
        y = Math.Max(y + fText.GetHeight(g), ry) + 6;
        g.DrawLine(pen, x0, y, x0 + w, y);
        y += 8;

        // Identification block
        DrawField(g, "Vehicle", Vehicle?.DisplayName is { Length: > 0 } dn ? dn : "(no vehicle selected - no specification)", fText, fBold, x0, ref y);
        if (!string.IsNullOrWhiteSpace(Vehicle?.Source))
            DrawField(g, "Specification source", Vehicle.Source, fText, fText, x0, ref y);
        DrawField(g, "Before measurement", Before is { } b ? b.Time.ToString("yyyy-MM-dd HH:mm:ss") : "not stored", fText, fText, x0, ref y);
        DrawField(g, "Current", Current.Time.ToString("yyyy-MM-dd HH:mm:ss"), fText, fText, x0, ref y);
        if (!string.IsNullOrWhiteSpace(Workshop?.Technician))
            DrawField(g, "Technician", Workshop.Technician.Trim(), fText, fText, x0, ref y);
        y += 10;

        // Column geometry
        float colLabel = 0.27f * w, colSpec = 0.33f * w, colBefore = 0.20f * w, colNow = 0.20f * w;
        float[] widths = { colLabel, colSpec, colBefore, colNow };
        string[] head = { "Parameter", "Specification (min … ideal … max)", "Before", "Current" };
        float rowH = fText.GetHeight(g) + 7;

        string? group = null;
        foreach (var (grp, label, key) in Rows)
        {
            if (grp != group)
            {
                group = grp;
                y += 6;
                g.DrawString(grp, fHead, ink, x0, y);
                y += fHead.GetHeight(g) + 3;
                g.FillRectangle(fill, x0, y, w, rowH);
                float hx = x0;
                for (int i = 0; i < head.Length; i++)
                {
                    // Only the Before and Current headings (index 2 and 3) are centred, matching
                    // the centred values below them.
                    DrawCell(g, head[i], fSmall, muted, hx, y, widths[i], rowH, i >= 2);
                    hx += widths[i];
                }
                y += rowH;
                g.DrawLine(pen, x0, y, x0 + w, y);
            }

            // A key missing from any source gives null, which SpecText prints as - and DrawValue
            // as ---.
            AngleSpec? spec = Vehicle?.Get(key);
            double? before = Before?.Get(key);
            double? now = Current.Get(key);

            float cx = x0;
            DrawCell(g, label, fText, ink, cx, y, colLabel, rowH, false); cx += colLabel;
            DrawCell(g, SpecText(spec), fText, spec == null ? muted : ink, cx, y, colSpec, rowH, false); cx += colSpec;
            DrawValue(g, before, spec, fText, cx, y, colBefore, rowH); cx += colBefore;
            DrawValue(g, now, spec, fBold, cx, y, colNow, rowH);
            y += rowH;
            g.DrawLine(pen, x0, y, x0 + w, y);
        }

        y += 14;
        using (var ok = new SolidBrush(Green))
        using (var bad = new SolidBrush(Red))
        {
            g.DrawString("■ within specification", fSmall, ok, x0, y);
            g.DrawString("■ out of specification", fSmall, bad, x0 + 170, y);
            g.DrawString("--- not measured", fSmall, muted, x0 + 340, y);
        }
        y += fSmall.GetHeight(g) + 4;
        string fmt = Format == AngleFormat.DegreesMinutes ? "degrees and minutes" : "degrees";
        g.DrawString($"Angles in {fmt}. Toe + = toe-in. Caster, SAI and included angle come from the last steering swing.",
                     fSmall, muted, new RectangleF(x0, y, w, 40));

        // Signature lines anchored at the bottom of the printable area.
        float sigY = area.Bottom - 40;
        // The signature lines are drawn only when they sit more than 40 units below y, so they
        // stay clear of the 40-unit footnote box; with area.Bottom = 1110, sigY is 1070 and y must
        // be under 1030.
        if (sigY > y + 40)
        {
            g.DrawLine(Pens.Black, x0, sigY, x0 + w * 0.4f, sigY);
            g.DrawLine(Pens.Black, x0 + w * 0.55f, sigY, x0 + w, sigY);
            string tech = string.IsNullOrWhiteSpace(Workshop?.Technician) ? "Technician" : "Technician: " + Workshop.Technician.Trim();
            g.DrawString(tech, fSmall, muted, x0, sigY + 3);
            g.DrawString("Customer / notes", fSmall, muted, x0 + w * 0.55f, sigY + 3);
        }
    }

    static void DrawField(Graphics g, string label, string value, Font fLabel, Font fValue, float x, ref float y)
    {
        g.DrawString(label + ":", fLabel, Brushes.DimGray, x, y);
        // Values start 160 units right of the label start, and y advances by the value font's
        // height plus 2 so consecutive fields stack.
        g.DrawString(value, fValue, Brushes.Black, x + 160, y);
        y += fValue.GetHeight(g) + 2;
    }

    static void DrawCell(Graphics g, string text, Font font, Brush brush,
                         float x, float y, float w, float h, bool center)
    {
        using var sf = new StringFormat
        {
            Alignment = center ? StringAlignment.Center : StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        // Text is inset 4 units on each side, kept to one line and cut with an ellipsis when wider
        // than the cell.
        g.DrawString(text, font, brush, new RectangleF(x + 4, y, w - 8, h), sf);
    }

    void DrawValue(Graphics g, double? value, AngleSpec? spec, Font font, float x, float y, float w, float h)
    {
        if (value == null) { DrawCell(g, "---", font, Brushes.Gray, x, y, w, h, true); return; }
        // Without a specification the value stays black; otherwise it is green when spec.Contains
        // accepts it and red when it does not.
        using var b = new SolidBrush(spec == null ? Color.Black
            : spec.Contains(value.Value) ? Green : Red);
        string t = AngleText.Format(value.Value, Format, true);
        if (spec != null && !spec.Contains(value.Value))
            t += value.Value < spec.Min ? "  ▼" : "  ▲";
        DrawCell(g, t, font, b, x, y, w, h, true);
    }

    /// <summary>
    /// Min, ideal and max use the report's angle format, through the same call DrawValue uses for
    /// measured values.
    /// </summary>
    string SpecText(AngleSpec? s) => s == null ? "-"
        : $"{AngleText.Format(s.Min, Format, true)} … {AngleText.Format(s.Ideal, Format, true)} … {AngleText.Format(s.Max, Format, true)}";
}
