using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MivoVio;

/// <summary>
/// Donation / About dialog. The PayPal image is embedded in the EXE
/// as a resource; clicking the image or the link opens the donation link
/// in the default browser.
/// </summary>
public sealed class AboutForm : Form
{
    /// <summary>
    /// DonateEmail is a const, so it is already set when this static field initializes, even though
    /// it is declared below. Escaping it keeps characters such as @ from breaking the query string.
    /// </summary>
    public static readonly string DonateUrl =
        "https://www.paypal.com/donate/?business=" + Uri.EscapeDataString(DonateEmail) +
        "&currency_code=EUR";

    public const string DonateEmail = "donate@author.example";

    public AboutForm()
    {
        AppIcon.Apply(this);
        Text = "About MivoVio";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18);
        BackColor = Color.White;

        // Version can be null, so the label below falls back to "1.0.0". ToString(3) shows only
        // major.minor.build.
        var version = Assembly.GetExecutingAssembly().GetName().Version;

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill,
        };

        var header = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 0, 0, 4),
        };
        var logo = AppIcon.Image(64);
        // Without the logo, the header holds just the title label.
        if (logo is not null)
        {
            header.Controls.Add(new PictureBox
            {
                Image = logo, Size = new Size(64, 64),
                Margin = new Padding(3, 3, 12, 3),
            });
        }
        header.Controls.Add(new Label
        {
            Text = "MivoVio",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 18, FontStyle.Bold),
            Margin = new Padding(3, 20, 3, 3),
        });
        layout.Controls.Add(header);

        layout.Controls.Add(new Label
        {
            Text = "Wheel alignment software for Hunter sensor heads\n" +
                   $"Version {version?.ToString(3) ?? "1.0.0"}",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 2, 3, 12),
        });

        // Math.Max keeps the shown year at or above the fixed floor even if the system clock is
        // set earlier.
        layout.Controls.Add(new Label
        {
            Text = $"\u00A9 {Math.Max(2026, DateTime.Now.Year)} Sample Author",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold),
            Margin = new Padding(3, 3, 3, 16),
        });

        layout.Controls.Add(new Label
        {
            Text = "If this program is useful to you, you can support its development:",
            AutoSize = true,
            Margin = new Padding(3, 3, 3, 8),
        });

        var paypalImg = LoadDonateImage();
        if (paypalImg is not null)
        {
            var pic = new PictureBox
            {
                Image = paypalImg,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(248, 120),
                Cursor = Cursors.Hand,
                Margin = new Padding(3, 3, 3, 2),
                AccessibleName = "Donate with PayPal",
                AccessibleRole = AccessibleRole.PushButton,
            };
            // Hovering the picture shows the full URL the click will open.
            new ToolTip().SetToolTip(pic, DonateUrl);
            pic.Click += (_, _) => OpenDonate();
            layout.Controls.Add(pic);
        }

        var link = new LinkLabel
        {
            Text = "PayPal: " + DonateEmail,
            AutoSize = true,
            Margin = new Padding(3, 3, 3, 16),
        };
        link.LinkClicked += (_, _) => OpenDonate();
        layout.Controls.Add(link);

        var ok = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true,
            Anchor = AnchorStyles.Right };
        layout.Controls.Add(ok);
        // Using one button for both roles lets either Enter or Escape close the dialog with
        // DialogResult.OK.
        AcceptButton = ok; CancelButton = ok;

        Controls.Add(layout);
    }

    private void OpenDonate()
    {
        // UseShellExecute must be true for a URL to open in the default browser. Without it,
        // Process.Start treats the URL as an executable path and throws.
        try { Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            // The URL is repeated so the user can still open it by hand.
            MessageBox.Show(this, "Could not open the browser:\n" + ex.Message + "\n\n" + DonateUrl,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private static Image? LoadDonateImage()
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("MivoVio.paypal_donate.png");
            if (s is null) return null;
            using var src = Image.FromStream(s);
            // Image.FromStream needs its stream open for the image's whole lifetime. Copying into
            // a new Bitmap lets both the stream and the source image be disposed here.
            return new Bitmap(src);
        }
        catch { return null; }
    }
}
