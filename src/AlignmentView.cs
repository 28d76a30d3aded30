namespace MivoVio;

/// <summary>
/// The main window's live display: each wheel's camber and toe, the axle values and, once
/// measured, caster and SAI, each against the selected vehicle's spec with the report's colours.
/// </summary>
public sealed class AlignmentView : Control
{
    public AlignmentResult Result { get; set; } = new();
    public CasterResult? Caster { get; set; }
    /// <summary>Null entries are wheels without a sensor.</summary>
    public int?[] Addresses { get; set; } = new int?[4];
    /// <summary>WheelInfo order; filled by index by the main window.</summary>
    public HeadReading?[] Heads { get; } = new HeadReading?[4];
    public VehicleSpec? Spec { get; set; }

    public AlignmentView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
    }

    /// <summary>Signed degrees, or "---" when not measured, as the report prints it.</summary>
    public static string FormatDeg(double? value) =>
        value is { } v ? AngleText.Format(v, AngleFormat.Degrees, true) : "---";

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using var fTitle = new Font(Font.FontFamily, 11, FontStyle.Bold);
        using var fValue = new Font(Font.FontFamily, 14, FontStyle.Bold);
        using var fText = new Font(Font.FontFamily, 9.5f);
        // The snapshot holds every value under the keys the vehicle spec uses.
        var values = MeasurementSnapshot.From(Result, Caster);
        float rowH = fValue.GetHeight(g) + 8;
        float colW = ClientSize.Width / 3f;
        float halfH = (ClientSize.Height - 30) / 2f;

        g.DrawString(Spec is { } s ? "Vehicle: " + s.DisplayName : "No vehicle selected - values without specification",
            fTitle, Brushes.Black, 8, 6);

        for (int i = 0; i < 4; i++)
        {
            // Left wheels in the left column, right wheels in the right one; front above rear.
            float x = i % 2 == 0 ? 8 : 2 * colW + 8;
            float y = 30 + (i < 2 ? 0 : halfH) + 6;
            string axle = i < 2 ? "Front" : "Rear";
            bool right = i % 2 == 1;
            g.DrawString(WheelInfo.Names[i] + (Addresses[i] is { } a ? $" (sensor {a:X})" : ""), fTitle, Brushes.Black, x, y);
            y += fTitle.GetHeight(g) + 4;
            if (Addresses[i] == null)
            {
                g.DrawString("not assigned", fText, Brushes.Gray, x, y);
                continue;
            }
            if (Heads[i] is { Usable: false } h)
            {
                g.DrawString(h.Error ?? "error", fText, Brushes.Firebrick, x, y);
                y += fText.GetHeight(g) + 2;
            }
            DrawRow(g, "Camber", values, SpecKeys.Sided(axle + "Camber", right), x, ref y, colW, rowH, fText, fValue);
            DrawRow(g, "Toe", values, SpecKeys.Sided(axle + "Toe", right), x, ref y, colW, rowH, fText, fValue);
            if (i < 2 && Caster != null)
            {
                DrawRow(g, "Caster", values, SpecKeys.Sided("FrontCaster", right), x, ref y, colW, rowH, fText, fValue);
                DrawRow(g, "SAI", values, SpecKeys.Sided("FrontSAI", right), x, ref y, colW, rowH, fText, fValue);
                DrawRow(g, "Included angle", values, SpecKeys.Sided("FrontIncluded", right), x, ref y, colW, rowH, fText, fValue);
            }
        }

        float cx = colW + 8;
        float fy = 36;
        g.DrawString("Front axle", fTitle, Brushes.Black, cx, fy);
        fy += fTitle.GetHeight(g) + 4;
        DrawRow(g, "Total toe", values, "FrontTotalToe", cx, ref fy, colW, rowH, fText, fValue);
        DrawRow(g, "Cross camber", values, "FrontCrossCamber", cx, ref fy, colW, rowH, fText, fValue);
        DrawRow(g, "Setback", values, "Setback", cx, ref fy, colW, rowH, fText, fValue);
        if (Caster != null)
            DrawRow(g, "Cross caster", values, "FrontCrossCaster", cx, ref fy, colW, rowH, fText, fValue);

        float ry = 36 + halfH;
        g.DrawString("Rear axle", fTitle, Brushes.Black, cx, ry);
        ry += fTitle.GetHeight(g) + 4;
        DrawRow(g, "Total toe", values, "RearTotalToe", cx, ref ry, colW, rowH, fText, fValue);
        DrawRow(g, "Cross camber", values, "RearCrossCamber", cx, ref ry, colW, rowH, fText, fValue);
        DrawRow(g, "Thrust angle", values, "ThrustAngle", cx, ref ry, colW, rowH, fText, fValue);

        using var pen = new Pen(Color.FromArgb(200, 200, 200));
        g.DrawLine(pen, 0, 30 + halfH, ClientSize.Width, 30 + halfH);
        g.DrawLine(pen, colW, 30, colW, ClientSize.Height);
        g.DrawLine(pen, 2 * colW, 30, 2 * colW, ClientSize.Height);
    }

    /// <summary>
    /// Label, value and spec range on one row. Colour rule as AlignmentReport.DrawValue: grey
    /// "---" when not measured, black without a spec, green inside it, red outside.
    /// </summary>
    private void DrawRow(Graphics g, string label, MeasurementSnapshot values, string key, float x, ref float y,
                         float w, float h, Font fText, Font fValue)
    {
        double? value = values.Get(key);
        AngleSpec? spec = Spec?.Get(key);
        Color color = value is not { } v ? Color.Gray
            : spec == null ? Color.Black
            : spec.Contains(v) ? AlignmentReport.Green : AlignmentReport.Red;
        using var brush = new SolidBrush(color);
        float textY = y + (h - fText.GetHeight(g)) / 2;
        g.DrawString(label, fText, Brushes.DimGray, x, textY);
        g.DrawString(FormatDeg(value), fValue, brush, x + w * 0.30f, y + 2);
        if (spec != null)
            g.DrawString($"{FormatDeg(spec.Min)} … {FormatDeg(spec.Max)}", fText, Brushes.Gray, x + w * 0.62f, textY);
        y += h;
    }
}
