/*
 * Tests the review exchange. Page comments are turned into BCF topics, written into a BCF ZIP,
 * read back and turned into comment JSON again. BCF status words are mapped to the app's own
 * statuses. A file that is no BCF archive is refused, while a single bad issue is only reported.
 * ModelDiff sorts old and current elements into added, removed, moved, changed and unchanged.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Workbench.Core.Review;
using Xunit;

namespace Workbench.Tests;

public class CoreReviewTests
{
    // The page's comments as the viewer sends them: Y-up points, camera as eye and target.
    const string Comments = """
        {"version":2,"comments":[
          {"guid":"g1","text":"Leaking flange\nsee photo","author":"Ann","created":"2024-05-01T10:00:00Z",
           "position":[1,2,3],"status":"Rejected","priority":"High","assignee":"Bo","ifcGuid":"3abc",
           "snapshot":"data:image/png;base64,AQID","camera":{"p":[0,0,10],"t":[0,0,5]}},
          {"guid":"g2","text":"0123456789012345678901234567890123456789012345678901234567890123456789012345678901234",
           "status":"InProgress","priority":"Low"}]}
        """;

    [Fact]
    public void CommentsGoThroughBcfAndBack()
    {
        using var ms = new MemoryStream();
        // The stream is written in memory and rewound before reading.
        Bcf.Write(ms, BcfExchange.FromCommentsJson(Comments));
        ms.Position = 0;
        var problems = new List<string>();
        // Read collects failures per issue into the list instead of throwing.
        var topics = Bcf.Read(ms, problems);
        Assert.Empty(problems);

        var long_ = topics.Single(t => t.Guid == "g2");
        // Text longer than 80 characters is cut to 80, counting the trailing dots.
        Assert.Equal(80, long_.Title.Length);
        Assert.EndsWith("...", long_.Title);
        // A comment without position or camera gives a topic with neither pin nor camera.
        Assert.Null(long_.Camera);
        Assert.Null(long_.Pin);

        var t1 = topics.Single(t => t.Guid == "g1");
        Assert.Equal("Leaking flange", t1.Title);
        // Y-up (x, y, z) becomes Z-up (x, −z, y): (1, 2, 3) turns into (1, −3, 2).
        Assert.Equal(new[] { 1.0, -3, 2 }, t1.Pin);                 // IFC is Z-up
        // The view from p (0, 0, 10) to t (0, 0, 5) is (0, 0, −1) Y-up, which maps to (0, 1, 0).
        Assert.Equal(new[] { 0.0, 1, 0 }, t1.Camera.Direction);

        var back = JsonDocument.Parse(BcfExchange.ToCommentsJson(topics)).RootElement.GetProperty("comments")
            .EnumerateArray().ToDictionary(c => c.GetProperty("guid").GetString()!);
        var c1 = back["g1"];
        string S(JsonElement c, string n) => c.GetProperty(n).GetString()!;
        double[] V(JsonElement a) => a.EnumerateArray().Select(x => x.GetDouble()).ToArray();
        Assert.Equal("Leaking flange\nsee photo", S(c1, "text"));
        Assert.Equal(("Rejected", "High", "Bo", "Ann", "3abc"), (S(c1, "status"), S(c1, "priority"), S(c1, "assignee"), S(c1, "author"), S(c1, "ifcGuid")));
        Assert.Equal("data:image/png;base64,AQID", S(c1, "snapshot"));
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), DateTime.Parse(S(c1, "created")).ToUniversalTime());
        Assert.Equal(new[] { 1.0, 2, 3 }, V(c1.GetProperty("position")));
        Assert.Equal(new[] { 0.0, 0, 10 }, V(c1.GetProperty("camera").GetProperty("p")));
        // A pinned comment's target lies at the pin's distance along the view.
        Assert.Equal(10 - Math.Sqrt(54), V(c1.GetProperty("camera").GetProperty("t"))[2], 9);
        Assert.Equal(("InProgress", "Low"), (S(back["g2"], "status"), S(back["g2"], "priority")));
        // A topic without a camera writes no camera property back.
        Assert.False(back["g2"].TryGetProperty("camera", out _));
    }

    /// <summary>
    /// A Rejected label, matched with spaces and case ignored, turns Closed into Rejected;
    /// in-progress maps to InProgress, and a word outside these cases, such as Info, falls back to
    /// Open.
    /// </summary>
    [Theory]
    [InlineData("Closed", null, "Resolved")]       // closed without the tag accepted the fix
    [InlineData("Closed", " REJECTED ", "Rejected")]
    [InlineData("in-progress", null, "InProgress")]
    [InlineData("Info", null, "Open")]
    public void BcfStatusWordsMapToOurs(string word, string? label, string status)
        => Assert.Equal(status, Bcf.StatusFromBcf(word, label is null ? null : new[] { label }));

    [Fact]
    public void BcfReadRefusesNonBcfAndReportsABadIssue()
    {
        // A stream that is no ZIP is refused, and so is a ZIP without a bcf.version entry.
        Assert.Contains("not a ZIP", Assert.Throws<InvalidDataException>(() => Bcf.Read(new MemoryStream(Encoding.ASCII.GetBytes("nope")))).Message);
        Assert.Contains("no bcf.version", Assert.Throws<InvalidDataException>(() => Bcf.Read(Zip(("a/markup.bcf", "<Markup/>")))).Message);

        var problems = new List<string>();
        // The markup without a Topic is reported and skipped, while the good issue is still read.
        var topics = Bcf.Read(Zip(("bcf.version", "<Version/>"), ("bad/markup.bcf", "<Markup/>"),
            ("ok/markup.bcf", "<Markup><Topic Guid='ok' TopicStatus='Closed'><Labels>Rejected</Labels><Title>T</Title></Topic></Markup>")), problems);
        Assert.Equal("Rejected", Assert.Single(topics).Status);
        Assert.StartsWith("Issue bad was not read", Assert.Single(problems));
    }

    /// <summary>
    /// Each entry is written as text; leaveOpen keeps the stream usable after the archive is
    /// disposed, and it is rewound for reading.
    /// </summary>
    internal static MemoryStream Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Values are taken from kv in pairs of key and value, and every element gets the type Pipe.
    /// </summary>
    static DiffElement El(int label, string gid, string name, params string[] kv)
    {
        var values = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) values[kv[i]] = kv[i + 1];
        return new DiffElement(label, gid, name, "Pipe", values);
    }

    [Fact]
    public void DiffSortsEveryElementIntoOneKind()
    {
        var old = new[]
        {
            El(1, "A", "Still", "CG Point", "x=0, y=0, z=0", "Length", "100"),
            El(2, "B", "Shifted", "End Point X", "0", "End Point Y", "0", "End Point Z", "0", "Length", "100"),
            El(3, "C1", "Valve", "Size", "DN50"),
            El(4, "", "Twin"), El(5, "", "Twin"),
            El(6, "G", "Gone"),
        };
        var current = new[]
        {
            El(11, "A", "Still", "CG Point", "x=0.5, y=0, z=0", "Length", " 100 "),   // inside the tolerance
            El(12, "B", "Shifted", "End Point X", "0", "End Point Y", "6", "End Point Z", "8", "Length", "120"),
            El(13, "C2", "Valve", "Size", "DN65", "Note", ""),                       // new id, found by name
            El(14, "", "Twin"), El(15, "", "Twin"),                                 // ambiguous names never pair
            El(16, "F", "New"),
        };
        // Items come ordered by kind: added, then removed, then moved, then changed; the twins,
        // never paired, appear in both added and removed.
        var r = ModelDiff.Compare(old, current);

        // Only A is unchanged: its CG shift of 0.5 is inside the tolerance, and its Length
        // compares equal once trimmed.
        Assert.Equal(1, r.Unchanged);
        Assert.Equal(new[] { DiffKind.Added, DiffKind.Added, DiffKind.Added, DiffKind.Removed, DiffKind.Removed, DiffKind.Removed, DiffKind.Moved, DiffKind.Changed },
            r.Items.Select(i => i.Kind).ToArray());
        Assert.Equal(new[] { "New", "Twin", "Twin", "Gone", "Twin", "Twin" }, r.Items.Take(6).Select(i => i.Name));

        var moved = r.Items.Single(i => i.Kind == DiffKind.Moved);
        // The end point goes from (0, 0, 0) to (0, 6, 8), so the move is √(36 + 64) = 10 mm.
        Assert.Equal(10, moved.MovedMm, 9);
        Assert.Equal((2, 12), (moved.BaseLabel, moved.NewLabel));
        Assert.Equal(new PropertyChange("Length", "100", "120"), Assert.Single(moved.Changes));

        var changed = r.Items.Single(i => i.Kind == DiffKind.Changed);
        // C1 and C2 pair by name, and the empty Note adds no change, leaving only Size.
        Assert.Equal(("name", "C2"), (changed.MatchedBy, changed.GlobalId));
        Assert.Equal(new PropertyChange("Size", "DN50", "DN65"), Assert.Single(changed.Changes));
    }
}
