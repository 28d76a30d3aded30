/*
 * Shows an alignment report in a print preview and lets the user print it or save it as a PDF
 * through the Windows "Microsoft Print to PDF" printer. The preview, each print and each PDF save
 * take their own document from report.CreateDocument. Print and PDF both force A4 page settings
 * just before printing. Failures during printing, saving or opening the file are shown as warning
 * message boxes instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MivoVio;

/// <summary>Print preview + "Print..." + "Save PDF...". PDF needs Windows'
/// "Microsoft Print to PDF" -- nothing third party. A4 for real, margins as
/// the preview shows them.</summary>
public sealed class ReportForm : Form
{
    private readonly AlignmentReport report;
    public const string PdfPrinter = "Microsoft Print to PDF";

    private readonly PrintPreviewControl preview = new()
            {Dock = DockStyle.Fill, Zoom = 1.0, UseAntiAlias = true};

    public ReportForm(AlignmentReport report)
    {
        AppIcon.Apply(this);
        this.report = report;
        Text = "Alignment report";
        Width = 900;
        Height = 1000;
        StartPosition = FormStartPosition.CenterParent;
        // The preview keeps this document for the form's lifetime; Print and SavePdf never reuse
        // it.
        preview.Document = report.CreateDocument();
        preview.AutoZoom = true;

        var bar = new FlowLayoutPanel {Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4)};
        var printButton = new Button {Text = "Print...", AutoSize = true};
        var pdfButton = new Button {Text = "Save PDF...", AutoSize = true};
        var closeButton = new Button {Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel};
        var zoom = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Width = 110};
        zoom.Items.AddRange(["Fit page", "75 %", "100 %", "150 %"]);
        zoom.SelectedIndex = 0;
        // Index 0 turns auto-fit back on; any other index picks its zoom from the array below. For
        // example, "150 %" is index 3 and gives 1.5.
        zoom.SelectedIndexChanged += (_, _) =>
        {
            if (zoom.SelectedIndex == 0)
                preview.AutoZoom = true;
            else
                preview.Zoom = new[] {0.0, 0.75, 1.0, 1.5}[zoom.SelectedIndex];
        };
        bar.Controls.AddRange(
        [
            printButton, pdfButton,
            new Label {Text = "Zoom", AutoSize = true, Margin = new Padding(16, 8, 3, 3)}, zoom,
            closeButton
        ]);
        // Escape triggers Close, and its Cancel DialogResult closes the form when it is shown as a
        // dialog.
        CancelButton = closeButton;
        // Docking follows reverse add order, so the bar added last claims the top strip first and
        // the preview fills the rest.
        Controls.Add(preview);
        Controls.Add(bar);
        printButton.Click += (_, _) => Print();
        pdfButton.Click += (_, _) => SavePdf();
    }

    private void Print()
    {
        // One document per print (and per file save below): sharing would let
        // one operation's page cache leak into the next.
        using var document = report.CreateDocument();
        var dialog = new PrintDialog {Document = document, UseEXDialog = true};
        using (dialog)
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // A4 is applied after the dialog, so the printer the user picked is kept but the paper
            // is always A4.
            AlignmentReport.ApplyA4(document.DefaultPageSettings);
            try
            {
                document.Print();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Printing failed:\n" + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    private void SavePdf()
    {
        // Printer names are compared case-insensitively against every installed printer.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(PdfPrinter, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                "The Windows printer \"Microsoft Print to PDF\" is not installed.\n" +
                "Enable it in Windows Features (\"Microsoft Print to PDF\"), or use Print... with another PDF printer.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string vehicle = report.Vehicle?.DisplayName ?? "";
        // The name becomes "alignment_" plus the creation time as yyyyMMdd_HHmm, plus "_" and the
        // vehicle name if there is one. A vehicle "Car A/B" ends up as "Car_A_B": the '/' is
        // replaced below and the space at the FileName line.
        string suggested = $"alignment_{report.Created:yyyyMMdd_HHmm}" + (vehicle.Length > 0 ? "_" + vehicle : "");
        foreach (char c in Path.GetInvalidFileNameChars()) suggested = suggested.Replace(c, '_');
        using var dialog = new SaveFileDialog
        {
            Title = "Save report as PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = suggested.Replace(' ', '_') + ".pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Remove an existing file first so printing to it does not fail.
            if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);
            using var document = report.CreateDocument();
            // PrintToFile with PrintFileName sends the output straight to the chosen path, so the
            // PDF printer does not ask for a file name.
            document.PrinterSettings.PrinterName = PdfPrinter;
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = dialog.FileName;
            AlignmentReport.ApplyA4(document.DefaultPageSettings);
            // Print without the progress dialog.
            document.PrintController = new StandardPrintController();
            document.Print();
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "Saving the PDF failed:\n" + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returning here skips the "Open it now?" prompt when nothing was saved.
            return;
        }
        if (MessageBox.Show(this, "Saved " + dialog.FileName + "\n\nOpen it now?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        {
            try
            {
                // UseShellExecute opens the PDF in whatever program Windows associates with .pdf
                // files.
                Process.Start(new ProcessStartInfo(dialog.FileName) {UseShellExecute = true});
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
