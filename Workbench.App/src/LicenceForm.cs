/*
 * Shows and changes the licence held by a LicenseManager the caller passes in. RefreshView asks
 * the manager for a fresh status and renders it into a coloured headline, a details block, a
 * ticked feature list and a note line; it also enables the remove button only when a licence file
 * exists. Importing a file and removing the licence both go through the manager, then re-render
 * and raise LicenceChanged so the owner can update the features it offers. Tell writes a one-off
 * result message into the note line, and it must run after RefreshView, which overwrites that
 * line. The read-only text properties expose what the labels show without reading pixels.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Workbench.Core.Licensing;
using LicenseManager = Workbench.Core.Licensing.LicenseManager;

namespace Workbench.App;

// Licence management: shows what is licensed, offers this computer's ID for issuing the
// licence against, and takes a .wblic file. A licence decides what you may open, never
// whether you own your data. A lapsed licence states plainly that your projects and files
// are untouched.
internal sealed class LicenceForm : Form
{
    private const string ContactEmail = "support@vendor.example";

    /// <summary>
    /// The form never disposes the manager. It only reads MachineId and HasLicenseFile and calls
    /// Refresh, Install and Remove on it, so the caller keeps ownership.
    /// </summary>
    private readonly LicenseManager _licence;
    private readonly Label _headline = new() { };
    private readonly Label _details = new() { };
    private readonly Label _features = new() { };
    private readonly Label _note = new() { };
    /// <summary>
    /// Kept as a field, unlike the other buttons, because RefreshView toggles its Enabled state
    /// after every change.
    /// </summary>
    private readonly Button _remove;

    // Inert so showing it never takes activation from the viewer.
    public bool Inert { get; set; }
    protected override bool ShowWithoutActivation => Inert;
    /// <summary>
    /// The same window-style scheme as the about box. Inert must be set before the handle is
    /// created, because CreateParams is read only at that point.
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

    /// <summary>
    /// Raised after a successful remove and after any install whose status is not Invalid. A read
    /// or access failure and an Invalid file leave it unraised.
    /// </summary>
    public event EventHandler? LicenceChanged;

    // Test/inspection surface.
    public string StatusText => _headline.Text;
    public string DetailsText => _details.Text;
    public string FeaturesText => _features.Text;
    public string NoteText => _note.Text;

    public LicenceForm(LicenseManager licence)
    {
        _licence = licence;
        Text = "Licence";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(600, 560);
        BackColor = System.Drawing.ColorTranslator.FromHtml("#0a0a0a");
        ForeColor = MenuColors.Text;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { /* no icon */ }

        var title = new Label
        {
            Text = "Talledex Workbench licence",
            Font = new System.Drawing.Font(Font.FontFamily, 13F, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.White,
            AutoSize = false, Size = new System.Drawing.Size(560, 32), Location = new System.Drawing.Point(20, 18)
        };
        _headline.Font = new System.Drawing.Font(Font.FontFamily, 10.5F, System.Drawing.FontStyle.Bold);
        _headline.AutoSize = false;
        _headline.Size = new System.Drawing.Size(560, 48);
        _headline.Location = new System.Drawing.Point(20, 58);
        _details.AutoSize = false;
        _details.Size = new System.Drawing.Size(560, 96);
        _details.Location = new System.Drawing.Point(20, 110);
        _details.ForeColor = System.Drawing.ColorTranslator.FromHtml("#bbbbbb");

        var machineLabel = new Label
        {
            Text = "This computer's ID (for a licence tied to one computer)",
            AutoSize = false, Size = new System.Drawing.Size(560, 20), Location = new System.Drawing.Point(20, 214),
            ForeColor = System.Drawing.ColorTranslator.FromHtml("#999999")
        };
        // Read-only, so the user can select and copy the ID by hand as well as with the Copy
        // button. Both paths use the same MachineId value.
        var machine = new TextBox
        {
            Text = _licence.MachineId,
            ReadOnly = true,
            Font = new System.Drawing.Font("Consolas", 10.5F),
            BackColor = System.Drawing.ColorTranslator.FromHtml("#1a1a1c"),
            ForeColor = System.Drawing.Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Size = new System.Drawing.Size(300, 26),
            Location = new System.Drawing.Point(20, 238)
        };
        var copy = MakeButton("Copy", new System.Drawing.Point(332, 236), new System.Drawing.Size(80, 30));
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // The failure is ignored, and the ID stays visible to copy manually.
            try { System.Windows.Forms.Clipboard.SetText(_licence.MachineId); }
            catch (ExternalException) { /* clipboard busy — nothing to do */ }
        };

        var featuresLabel = new Label
        {
            Text = "What this edition includes",
            AutoSize = false, Size = new System.Drawing.Size(560, 20), Location = new System.Drawing.Point(20, 284),
            ForeColor = System.Drawing.ColorTranslator.FromHtml("#999999")
        };
        _features.AutoSize = false;
        _features.Size = new System.Drawing.Size(560, 130);
        _features.Location = new System.Drawing.Point(20, 308);

        _note.AutoSize = false;
        _note.Size = new System.Drawing.Size(560, 40);
        _note.Location = new System.Drawing.Point(20, 444);

        var import = MakeButton("Import licence file...", new System.Drawing.Point(20, 488), new System.Drawing.Size(170, 34));
        import.Click += (_, _) => ImportFile();
        _remove = MakeButton("Remove licence", new System.Drawing.Point(200, 488), new System.Drawing.Size(130, 34));
        _remove.Click += (_, _) => RemoveLicence();
        var ok = MakeButton("Close", new System.Drawing.Point(500, 488), new System.Drawing.Size(80, 34));
        ok.DialogResult = DialogResult.OK;

        // Two link ranges are added over parts of this one label text. Each range's LinkData holds
        // the target that the LinkClicked handler opens.
        var contact = new LinkLabel
        {
            Text = $"Need a licence or a 14-day trial? {ContactEmail}  ·  vendor.example",
            AutoSize = false, Size = new System.Drawing.Size(560, 22), Location = new System.Drawing.Point(20, 530),
            LinkColor = System.Drawing.ColorTranslator.FromHtml("#ff8a3a"),
            ActiveLinkColor = System.Drawing.Color.White,
            VisitedLinkColor = System.Drawing.ColorTranslator.FromHtml("#ff8a3a"),
            ForeColor = System.Drawing.ColorTranslator.FromHtml("#999999")
        };
        // IndexOf finds the start of the mail address in the composed text, and the range covers
        // exactly its length.
        contact.Links.Add(contact.Text.IndexOf(ContactEmail, StringComparison.Ordinal), ContactEmail.Length,
            $"mailto:{ContactEmail}?subject=Talledex%20Workbench%20licence");
        // LastIndexOf is needed because the domain also appears inside the mail address. The last
        // occurrence is the standalone one after the separator.
        contact.Links.Add(contact.Text.LastIndexOf("vendor.example", StringComparison.Ordinal), "vendor.example".Length,
            "https://vendor.example");
        contact.LinkClicked += (_, e) =>
        {
            // LinkData is the string stored when the range was added. Win32Exception, thrown when
            // no program handles the mail or web scheme, is swallowed.
            try { Process.Start(new ProcessStartInfo((string)e.Link!.LinkData!) { UseShellExecute = true }); }
            catch (Win32Exception) { /* no handler — nothing useful to report */ }
        };

        Controls.AddRange(new System.Windows.Forms.Control[]
        {
            title, _headline, _details, machineLabel, machine, copy, featuresLabel, _features, _note,
            import, _remove, ok, contact
        });
        AcceptButton = ok;
        CancelButton = ok;
        // Runs last, after _remove and every label exist, because RefreshView writes to all of
        // them. The first paint therefore already shows the current status.
        RefreshView();
    }

    private static Button MakeButton(string text, System.Drawing.Point at, System.Drawing.Size size)
    {
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.ColorTranslator.FromHtml("#3a3b3e"),
            ForeColor = MenuColors.Text,
            Location = at, Size = size, Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderColor = MenuColors.Border;
        b.FlatAppearance.MouseOverBackColor = System.Drawing.ColorTranslator.FromHtml("#46474a");
        return b;
    }

    private void RefreshView()
    {
        // Each call asks the manager to re-evaluate instead of reusing an earlier status, so the
        // view reflects the file as it is now.
        var s = _licence.Refresh();
        var green = System.Drawing.ColorTranslator.FromHtml("#5fd08a");
        var amber = System.Drawing.ColorTranslator.FromHtml("#ffb454");
        var red = System.Drawing.ColorTranslator.FromHtml("#ff6b6b");

        // Licensed is green, Free uses the normal text colour, and Grace is amber. Every other
        // state, including Expired, UpdatesExpired and Invalid, falls to red.
        _headline.ForeColor = s.State switch
        {
            LicenseState.Licensed => green,
            LicenseState.Free => MenuColors.Text,
            LicenseState.Grace => amber,
            _ => red
        };
        _headline.Text = Headline(s);

        var details = new System.Text.StringBuilder();
        // A status can carry a licence object even when not Licensed, so an expired licence still
        // shows its customer and dates. Only a null licence shows the free-edition explanation.
        var l = s.License;
        if (l is not null)
        {
            details.AppendLine($"Licensed to: {l.Customer}" + (string.IsNullOrEmpty(l.Email) ? "" : $" <{l.Email}>"));
            details.AppendLine($"Valid until: {l.ValidUntil:yyyy-MM-dd}    Updates until: {l.UpdatesUntil:yyyy-MM-dd}");
            details.AppendLine($"Users: {l.Seats}    Edition: {l.EditionLabel}");
            // A null Machine means the licence is not bound to one computer.
            details.Append($"Works on: {(l.Machine is null ? "any computer" : "the computer " + l.Machine + " only")}");
        }
        else
        {
            details.Append("3D review, measurements, sections and comments are always free. The Pro features (piping, spools, isometrics, PCF, weights,\n" +
                           "BCF and version compare) need a licence.\n" +
                           "To try them, ask for a 14-day trial licence and send the Machine ID above.");
        }
        _details.Text = details.ToString();

        var feats = new System.Text.StringBuilder();
        feats.AppendLine("✓  3D review, measurements, sections, comments");
        // Show every feature with its real state, so a customer sees exactly what their licence unlocks.
        foreach (var f in LicenseFeatures.AllPro)
        {
            // Every Pro feature is listed whether or not it is allowed, with a tick or a dash from
            // Allows. The free line above it always shows a tick.
            feats.AppendLine((s.Allows(f) ? "✓" : "–") + "  " + LicenseFeatures.DisplayName(f));
        }
        // TrimEnd drops the newline left by the last AppendLine, so the label does not end with an
        // empty line.
        _features.Text = feats.ToString().TrimEnd();

        // Licensed and Free already state their message in the headline, so the note stays
        // empty to avoid repeating it.
        _note.Text = s.State is LicenseState.Licensed or LicenseState.Free ? "" : s.Message;
        // When the note is empty, its colour does not show. Grace messages are amber and all other
        // states' messages are red.
        _note.ForeColor = s.State == LicenseState.Grace ? amber : red;
        // Follows the file's presence rather than the state, so a file that fails to validate can
        // still be removed.
        _remove.Enabled = _licence.HasLicenseFile;
    }

    /// <summary>
    /// For Free, a message that already begins with "Free edition" is dropped so the prefix is not
    /// doubled. Any other message is appended after "Free edition. ". Licensed shows the manager's
    /// message unchanged.
    /// </summary>
    private static string Headline(LicenseStatus s) => s.State switch
    {
        LicenseState.Licensed => s.Message,
        LicenseState.Free => "Free edition. " + (s.Message.StartsWith("Free edition", StringComparison.Ordinal) ? "" : s.Message),
        LicenseState.Grace => "Licence expired: still working for a few days.",
        LicenseState.Expired => "Licence expired.",
        LicenseState.UpdatesExpired => "This version is newer than the updates your licence covers.",
        _ => "This licence cannot be used."
    };

    private void ImportFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Licence file",
            Filter = "Licence files (*.wblic)|*.wblic|All files|*.*",
            CheckFileExists = true
        };
        // Cancelling the dialog returns without touching the licence, the view or the event.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Install(dlg.FileName);
    }

    // Installs a licence file. Public so it can be exercised without the file dialog.
    public void Install(string path)
    {
        LicenseStatus s;
        // The whole file is read as text and passed to the manager. Only I/O and access errors
        // become a note; any other exception propagates to the caller.
        try { s = _licence.Install(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Tell("The licence file could not be read or saved: " + e.Message, problem: true);
            return;
        }
        // The view is refreshed before Tell because RefreshView rewrites the note line. Calling
        // Tell afterwards keeps its message visible.
        RefreshView();
        // Invalid returns early and does not raise LicenceChanged.
        if (s.State == LicenseState.Invalid) { Tell(s.Message, problem: true); return; }
        // Licensed and Grace count as success and show a green confirmation. Free, Expired and
        // UpdatesExpired show the manager's message in red, yet still raise LicenceChanged because
        // the installed file changed.
        Tell(s.State is LicenseState.Licensed or LicenseState.Grace ? "Licence installed." : s.Message, problem: s.State is not (LicenseState.Licensed or LicenseState.Grace));
        LicenceChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RemoveLicence()
    {
        // When Inert, the confirmation box is skipped and removal proceeds at once, so the form
        // can be driven without a modal prompt.
        if (!Inert && MessageBox.Show(this,
                "Remove the licence from this computer? The Pro features stop working. Your projects and files are not touched, and you can import the licence file again.",
                "Remove licence", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _licence.Remove();
        RefreshView();
        LicenceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The message lasts only until the next RefreshView, which replaces both the note's text and
    /// its colour.
    /// </summary>
    private void Tell(string text, bool problem)
    {
        _note.Text = text;
        _note.ForeColor = problem ? System.Drawing.ColorTranslator.FromHtml("#ff6b6b") : System.Drawing.ColorTranslator.FromHtml("#5fd08a");
    }

    /// <summary>
    /// Applied after the base call so the handle exists when DarkTitleBar checks IsHandleCreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); DarkTitleBar.Apply(this); }
}
