/*
 * Builds a fixed-size dark dialog showing a logo read from an embedded resource, the assembly
 * version, a licence line the caller sets, and a link that opens a shipped licences folder. The
 * constructor lays out every control at absolute pixel positions on a 520-wide client area, scaled
 * by DPI from a 96-DPI design. Before showing, a caller can set LicenceLine, and can set Inert to
 * keep the window from taking focus. Once the native handle exists, OnHandleCreated hands the
 * window to DarkTitleBar so the caption matches the dark body colours.
 */
using System.Diagnostics;

namespace Workbench.App;

// "About" box: logo, version, licence line and a link to the third-party licences.
// It can be shown inert, so it never takes activation from the viewer.
internal sealed class AboutForm : Form
{
    private readonly PictureBox _logo;
    private readonly Label _licenceLine = new();
    public string LicenceLine
    {
        get => _licenceLine.Text;
        // A null value is stored as an empty string, so the getter never returns null.
        set => _licenceLine.Text = value ?? "";
    }
    /// <summary>
    /// False when LoadLogo found no embedded resource, so a caller can check whether the picture
    /// box is empty without looking at its pixels.
    /// </summary>
    public bool LogoLoaded => _logo.Image is not null;
    public bool Inert { get; set; }
    protected override bool ShowWithoutActivation => Inert;
    /// <summary>
    /// WinForms reads CreateParams only when it creates the handle, so Inert has to be set before
    /// the form is first shown; setting it afterwards does not change the window styles.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            if (Inert) cp.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x80 /* WS_EX_TOOLWINDOW */ | 0x20 /* WS_EX_TRANSPARENT */;
            return cp;
        }
    }

    public AboutForm()
    {
        Text = "About Talledex Workbench";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(520, 430);
        BackColor = System.Drawing.ColorTranslator.FromHtml("#0a0a0a");
        ForeColor = MenuColors.Text;
        // ExtractAssociatedIcon can throw, for example on an unusual executable path; any failure
        // keeps the default form icon instead of failing the dialog.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { /* no icon */ }

        // Centred horizontally: 50 px left margin + 420 px width + 50 px right margin = 520, the
        // client width. Zoom keeps the image's aspect ratio inside that box.
        _logo = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new System.Drawing.Size(420, 208),
            Location = new System.Drawing.Point(50, 28),
            Image = LoadLogo()
        };
        var version = new Label
        {
            Text = "Talledex Workbench  " + typeof(AboutForm).Assembly.GetName().Version!.ToString(3),
            ForeColor = MenuColors.Text,
            Font = new System.Drawing.Font(Font.FontFamily, 11F, System.Drawing.FontStyle.Bold),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Size = new System.Drawing.Size(520, 28),
            Location = new System.Drawing.Point(0, 256)
        };
        var tag = new Label
        {
            Text = "Model review, weights, piping and production tools for IFC models.",
            ForeColor = System.Drawing.ColorTranslator.FromHtml("#aaaaaa"),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Size = new System.Drawing.Size(460, 40),
            Location = new System.Drawing.Point(30, 292)
        };
        // The only button. Its DialogResult closes a modal ShowDialog with OK without any click
        // handler.
        var ok = new Button
        {
            Text = "Close", DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.ColorTranslator.FromHtml("#3a3b3e"),
            ForeColor = MenuColors.Text,
            Size = new System.Drawing.Size(96, 32),
            Location = new System.Drawing.Point(212, 378),
            Cursor = Cursors.Hand
        };
        ok.FlatAppearance.BorderColor = MenuColors.Border;
        ok.FlatAppearance.MouseOverBackColor = System.Drawing.ColorTranslator.FromHtml("#46474a");

        _licenceLine.ForeColor = System.Drawing.ColorTranslator.FromHtml("#ff8a3a");
        _licenceLine.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        _licenceLine.Size = new System.Drawing.Size(480, 40);
        _licenceLine.Location = new System.Drawing.Point(20, 332);

        var thirdParty = new LinkLabel
        {
            Text = "Third-party licences",
            AutoSize = true,
            LinkColor = System.Drawing.ColorTranslator.FromHtml("#8fb8e8"),
            ActiveLinkColor = System.Drawing.Color.White,
            VisitedLinkColor = System.Drawing.ColorTranslator.FromHtml("#8fb8e8"),
            BackColor = System.Drawing.Color.Transparent,
            Location = new System.Drawing.Point(22, 386),
            Cursor = Cursors.Hand
        };
        // The discards ignore sender and event args; the handler does not depend on which link
        // area was clicked.
        thirdParty.LinkClicked += (_, _) => OpenLicences();

        Controls.AddRange(new System.Windows.Forms.Control[] { _logo, version, tag, _licenceLine, thirdParty, ok });
        // Setting the same button as both AcceptButton and CancelButton makes Enter and Escape
        // both close the dialog with DialogResult.OK.
        AcceptButton = ok;
        CancelButton = ok;
    }

    // Opens the "Licenses" folder next to the executable, if it was shipped.
    private static void OpenLicences()
    {
        // When the folder is absent, nothing happens and the user sees no message. A shell
        // failure, such as having no handler for folders, is swallowed the same way.
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Licenses");
            if (Directory.Exists(dir))
                Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch { /* no handler — nothing to do */ }
    }

    /// <summary>
    /// Returns null instead of throwing when the resource is missing, which leaves the picture box
    /// empty and LogoLoaded false.
    /// </summary>
    private static System.Drawing.Image? LoadLogo()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // The manifest resource name must match exactly, because GetManifestResourceStream returns
        // null on any mismatch. The using disposes the resource stream when the method returns,
        // which is safe because the image is built from the in-memory copy.
        using var stream = asm.GetManifestResourceStream("logo-about.png");
        if (stream is null) return null;
        var ms = new System.IO.MemoryStream();
        stream.CopyTo(ms);
        // The copy leaves the MemoryStream positioned at its end, so it is rewound before
        // Image.FromStream reads it. Otherwise the decoder would see no data.
        ms.Position = 0;
        // Fully decouple from the stream so we can dispose the source immediately.
        return System.Drawing.Image.FromStream(ms);
    }

    /// <summary>
    /// base.OnHandleCreated runs first so the handle exists. DarkTitleBar.Apply returns without
    /// doing anything while IsHandleCreated is false.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); DarkTitleBar.Apply(this); }
}
