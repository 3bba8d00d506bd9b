using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Workbench.App;
using Workbench.Core.Licensing;
using Workbench.Piping.PcfImport;
using Xunit;

// Mono's Windows Forms keeps one X11 connection for the process: windows of tests on parallel threads trip over
// each other's timers and dialogs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Workbench.Tests;

/// <summary>The main window through the web view stand-in: each test on a thread of its own, whose queued dialogs end with it.</summary>
public abstract class AppTestBase : IDisposable
{
    protected readonly string _dir = Path.Combine(Path.GetTempPath(), "wb-app-" + Guid.NewGuid().ToString("N"));
    private static readonly DateOnly Today = new(2030, 6, 15);

    protected AppTestBase() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    protected static void OnUiThread(Action test)
    {
        Exception? failure = null;
        var thread = new Thread(() => { try { test(); } catch (Exception e) { failure = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Mono hands the awaited continuations of every window thread to the first one the process made, so each
    /// test thread keeps its own here and <see cref="Until(Func{bool}, int)"/> runs them while it waits.</summary>
    private sealed class Pump : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback D, object? S)> Work = new();
        public override void Post(SendOrPostCallback d, object? state) => Work.Enqueue((d, state));
    }

    /// <summary>Runs the window's messages and the thread's continuations until <paramref name="done"/> holds.</summary>
    protected static void Until(Func<bool> done, int seconds = 60)
    {
        var pump = SynchronizationContext.Current as Pump;
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(1))
        {
            Application.DoEvents();
            while (pump is not null && pump.Work.TryDequeue(out var w)) w.D(w.S);
        }
        Assert.True(done());
    }

    protected static T Until<T>(Task<T> task) { Until(() => task.IsCompleted); return task.GetAwaiter().GetResult(); }

    protected static void Until(Task task) { Until(() => task.IsCompleted); task.GetAwaiter().GetResult(); }

    /// <summary>Shows a window, and from then on keeps this thread's continuations for <see cref="Until(Func{bool}, int)"/>.</summary>
    protected static MainForm Shown(MainForm form)
    {
        form.Show();
        SynchronizationContext.SetSynchronizationContext(new Pump());
        return form;
    }

    /// <summary>The argument of the <paramref name="count"/>th call the program pushed to <paramref name="call"/>
    /// (waiting for it), or of the last one when no count is given.</summary>
    protected static JsonElement Pushed(MainForm form, string call, int count = 0)
    {
        if (count > 0) Until(() => Page(form).Scripts.Count(s => s.StartsWith(call)) >= count, 30);
        var calls = Page(form).Scripts.Where(s => s.StartsWith(call)).ToList();
        var script = count > 0 ? calls[count - 1] : calls.Last();
        return JsonDocument.Parse(script.Substring(call.Length, script.Length - call.Length - 1)).RootElement;
    }

    /// <summary>A manager on a temp path, for a ring of the tests' own; with a genuine licence in it when asked.</summary>
    protected LicenseManager Licence(bool licensed)
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var ring = new LicenseKeyRing().Add("t1", SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
        var signed = LicenseFile.Sign(new LicensePayload { Id = "1", Customer = "C", Kid = "t1", ValidUntil = Today, UpdatesUntil = Today }, (ECPrivateKeyParameters)pair.Private);
        File.WriteAllText(Path.Combine(_dir, "genuine.wblic"), signed.ToJson());
        File.WriteAllText(Path.Combine(_dir, "altered.wblic"), new LicenseFile(signed.PayloadText.Replace("\"C\"", "\"D\""), signed.Signature).ToJson());
        var path = Path.Combine(_dir, "licence", "license.wblic");
        if (licensed) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.Copy(Path.Combine(_dir, "genuine.wblic"), path); }
        return new LicenseManager(ring, path, "m", Today, () => Today);
    }

    protected MainForm Window(bool licensed, params string[] files) => Shown(new MainForm(files, Licence(licensed)));

    protected static WebView2 Page(MainForm form) => form.Controls.OfType<WebView2>().Single();

    protected static void Post(MainForm form, string json) => Page(form).CoreWebView2!.PostFromPage(json);

    /// <summary>The file list last pushed to the page (or the <paramref name="count"/>th), as key → visible.</summary>
    protected static Dictionary<string, bool> Files(MainForm form, int count = 0) =>
        Pushed(form, "window.workbenchFiles && window.workbenchFiles.set(", count).EnumerateArray().ToDictionary(f => f.GetProperty("key").GetString()!, f => f.GetProperty("visible").GetBoolean());

    protected static ToolStripMenuItem Item(MainForm form, string menu, string text) =>
        form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == menu).DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    protected const string SpoolsPush = "window.workbenchSpools && window.workbenchSpools.set(";

    /// <summary>The window with <see cref="PipingTests.Model"/> open as model.ifc, its spools read by opening the Spools window.</summary>
    protected MainForm Spooled()
    {
        string ifc = Path.Combine(_dir, "model.ifc");
        PcfIfcWriter.Write(ifc, "model", PipingTests.Model);
        var form = Window(true, ifc);
        Post(form, "{\"type\":\"window\",\"id\":\"spools\",\"open\":true}");
        Pushed(form, SpoolsPush, 1);
        return form;
    }

    /// <summary>Adds the frame files FR3 to FR5, a pipe each reaching 1800, 2400 and 3000 (600 apart), and waits for their grid.</summary>
    protected void AddFrames(MainForm form)
    {
        foreach (int n in new[] { 3, 4, 5 })
        {
            string fr = Path.Combine(_dir, "FR" + n + ".ifc");
            var (a, b) = (PipingTests.V(600 * n - 100, 0), PipingTests.V(600 * n, 0));
            PcfIfcWriter.Write(fr, "FR", [PipingTests.Part("P", "PIPE 60.3x3.9", null, [a, b]) with { Meshes = [PipeMesh.Cylinder(a, b, 30)] }]);
            form.AddFile(fr);
        }
        Until(() => form.CurrentGrid().HasFrames);
    }
}

public class AppTests : AppTestBase
{
    [Fact]
    public void ModelsAreListedRemovedUndoneAndHidden() => OnUiThread(() =>
    {
        string deck = Path.Combine(_dir, "deck.ifc"), other = Path.Combine(_dir, "sub", "deck.ifc");
        using var form = Window(false, deck);
        Assert.True(form.Visible);
        Assert.Equal(new[] { "deck.ifc" }, Files(form).Keys);
        form.AddFile(other);
        Assert.Equal(new[] { "deck.ifc", "deck (2).ifc" }, Files(form).Keys);

        Post(form, "{\"type\":\"files\",\"action\":\"remove\",\"keys\":[\"deck.ifc\"]}");
        Assert.Equal(new[] { "deck (2).ifc" }, Files(form).Keys);
        Post(form, "{\"type\":\"shortcut\",\"name\":\"undo\"}");
        Assert.Equal(new[] { "deck.ifc", "deck (2).ifc" }, Files(form).Keys);
        Assert.True(Item(form, "&Edit", "&Redo").Enabled);

        Post(form, "{\"type\":\"files\",\"action\":\"visible\",\"key\":\"deck.ifc\",\"visible\":false}");
        Assert.False(Files(form)["deck.ifc"]);
        Assert.True(Files(form)["deck (2).ifc"]);
        // A new change ends what could be redone.
        Assert.False(Item(form, "&Edit", "&Redo").Enabled);
    });

    [Theory]
    [InlineData(false, "{\"type\":\"window\",\"id\":\"weights\",\"open\":true}")]
    [InlineData(false, "{\"type\":\"windows\",\"state\":{\"weights\":true}}")]
    [InlineData(true, "{\"type\":\"window\",\"id\":\"weights\",\"open\":true}")]
    public void ProWindowsOpenOnlyWithALicence(bool licensed, string message) => OnUiThread(() =>
    {
        using var form = Window(licensed);
        Post(form, message);
        Assert.Equal(licensed, Item(form, "&Windows", "Weights").Checked);
        Assert.Equal(!licensed, Page(form).Scripts.Contains("window.workbenchWindows && window.workbenchWindows.set(\"weights\", false)"));
        // A free window opens in either state.
        Post(form, "{\"type\":\"window\",\"id\":\"views\",\"open\":true}");
        Assert.True(Item(form, "&Windows", "Views").Checked);
    });

    [Theory]
    [InlineData("genuine.wblic", LicenseState.Licensed)]
    [InlineData("altered.wblic", LicenseState.Free)]
    public void LicenceWindowWritesOnlyAGenuineLicence(string file, LicenseState state) => OnUiThread(() =>
    {
        var licence = Licence(false);
        using var form = new LicenceForm(licence);
        bool changed = false;
        form.LicenceChanged += (_, _) => changed = true;
        form.Install(Path.Combine(_dir, file));
        Assert.Equal(state, licence.Status.State);
        Assert.Equal(state == LicenseState.Licensed, licence.HasLicenseFile);
        Assert.Equal(state == LicenseState.Licensed, changed);
        Assert.Equal(state == LicenseState.Licensed, form.NoteText == "Licence installed.");
    });

    [Fact]
    public void ASecondLaunchHandsItsFilesToTheWindow() => OnUiThread(() =>
    {
        using var form = Window(false);
        using var first = InstanceChannel.Claim();
        Assert.NotNull(first);
        Assert.Null(InstanceChannel.Claim());
        first!.Listen(form.OpenFromOtherInstance);
        Assert.True(InstanceChannel.HandOver([Path.Combine(_dir, "deck.ifc")]));
        Assert.Equal(["deck.ifc"], Files(form, 1).Keys);
    });
}
