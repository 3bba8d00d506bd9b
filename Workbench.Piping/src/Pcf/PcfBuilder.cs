/*
 * Turns one spool of a pipe network into a PCF document. It writes a header of unit and pipeline
 * attribute records, then optional END-CONNECTION records where the spool meets other spools, then
 * one record per part in a depth-first walk, with WELD records between connected parts. A private
 * Builder holds the network, spool, options and the document, and Build must run the header,
 * connection and body steps in that order, because every record is appended to one list as it is
 * made. The Isogen option changes the output style throughout: ISOGEN style drops empty lines and
 * adds bore and end code to end points, while the other style keeps bare keywords and writes sizes
 * as given.
 */
using System.Globalization;
using System.Text;
using Workbench.Piping.Model;
using Workbench.Piping.Reading;
using Workbench.Piping.Spools;

namespace Workbench.Piping.Pcf;

/// <summary>
/// Builds the coded-plain pipe file from one spool.
/// </summary>
public static class PcfBuilder
{
    /// <summary>
    /// Invariant culture, so numbers are always written with a decimal point, whatever the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A new Builder is made for each call, so no state is carried from one spool's document to the
    /// next.
    /// </summary>
    public static PcfDocument Build(PipeNetwork network, SpoolSummary spool, PcfOptions options)
        => new Builder(network, spool, options).Build();

    /// <summary>
    /// Gives one document per spool, paired with the spool's name, in the set's order; ToList
    /// builds each one once, at this call.
    /// </summary>
    public static IReadOnlyList<(string Name, PcfDocument Pcf)> BuildAll(
        PipeNetwork network, SpoolSet spools, PcfOptions options)
        => spools.Spools.Select(s => (s.Name, Build(network, s, options))).ToList();

    /// <summary>A spool number as a file name, each character a file name cannot hold replaced by '_'.</summary>
    public static string FileName(string spool)
    {
        // The invalid set comes from the platform, so the same spool name can map differently
        // between operating systems; on any platform "A/1" gives "A_1.pcf".
        char[] bad = Path.GetInvalidFileNameChars();
        return new string(spool.Select(c => bad.Contains(c) ? '_' : c).ToArray()) + ".pcf";
    }

    /// <summary>
    /// The text is encoded with the options' encoding and written as raw bytes, replacing any file
    /// already at the path.
    /// </summary>
    public static void Save(string path, PcfDocument pcf, PcfOptions options)
        => File.WriteAllBytes(path, options.Encoding.GetBytes(pcf.ToText()));

    private const string G3 = "   "; // the three blanks an attribute keyword's value is styled with

    /// <summary>The four-letter end code an ISOGEN end point takes from its end treatment.</summary>
    public static string EndCode(PipePort port)
    {
        // A null port and a null treatment both count as empty. The tests run in order and the
        // first match wins, so "THRD FLG" gives "SC", not "FL".
        string t = (port?.EndTreatment ?? "").ToUpperInvariant();
        if (t.Length == 0) return "BW";
        if (t.Contains("THRD") || t.Contains("THREAD") || t.Contains("SCREW")) return "SC";
        if (t.Contains("COMPR") || t.Contains("IJOINT")) return "CP";
        if (t.Contains("GLUE")) return "GL";
        if (t.Contains("FLG") || t.Contains("FLANG")) return "FL";
        // "SW" must be a whole token after splitting on blank, hyphen or comma, so "SW-3000"
        // matches, while "SOCKET" matches anywhere in the text.
        if (t.Split(' ', '-', ',').Contains("SW") || t.Contains("SOCKET")) return "SW";
        return "BW"; // the code for an end ready to weld
    }

    private sealed class Builder
    {
        private readonly PipeNetwork _net;
        private readonly SpoolSummary _spool;
        private readonly PcfOptions _options;
        private readonly bool _iso;
        /// <summary>
        /// Ids of the spool's own parts, compared ordinally; the connection step uses this set to
        /// tell which side of a network link lies here.
        /// </summary>
        private readonly HashSet<string> _inSpool;
        /// <summary>
        /// Records go into this document in the order they are made, and that order is the order of
        /// the file.
        /// </summary>
        private readonly PcfDocument _doc = new();

        public Builder(PipeNetwork net, SpoolSummary spool, PcfOptions options)
        {
            _net = net; _spool = spool; _options = options; _iso = options.Isogen;
            // Duplicate part ids collapse into one entry here.
            _inSpool = spool.Parts.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        }

        public PcfDocument Build()
        {
            // The header goes first because Rec appends, so it has to be written before any other
            // record.
            WriteHeader();
            if (_options.WriteSpoolConnections) WriteSpoolConnections();
            WriteBody();
            return _doc;
        }

        // ---------------------------------------------------------------- numbers

        private static string N2(double v) => v.ToString("F2", Inv);
        /// <summary>
        /// Four decimals, used for the centre-of-gravity BOM columns.
        /// </summary>
        private static string N4(double v) => v.ToString("F4", Inv);
        /// <summary>
        /// Halves are rounded away from zero before formatting, so 2.5 gives "3" and -2.5 gives
        /// "-3".
        /// </summary>
        private static string N0(double v) => Math.Round(v, MidpointRounding.AwayFromZero).ToString("F0", Inv);
        /// <summary>
        /// Up to four decimals, with trailing zeros dropped: 50.0 gives "50" and 12.34567 gives
        /// "12.3457".
        /// </summary>
        private static string Trim(double v) => v.ToString("0.####", Inv);

        // --------------------------------------------------------------- records

        private PcfRecord Rec(string keyword, string value = "", string gap = "  ")
        {
            // The gap is kept only when there is a value, so a bare keyword carries no trailing
            // blanks. The record is added to the document at once and returned so lines can be
            // added to it.
            var r = new PcfRecord(new("", keyword, value.Length > 0 ? gap : "", value));
            _doc.Records.Add(r);
            return r;
        }

        private void Line(PcfRecord r, string keyword, string value, string gap = "  ", bool keepWhenEmpty = false)
        {
            // An empty value is dropped unless keepWhenEmpty is set, and in ISOGEN mode it is
            // always dropped, so only the other style ever writes an empty attribute line.
            if (value.Length == 0 && (!keepWhenEmpty || _iso)) return;
            r.Lines.Add(new("    ", keyword, gap, value));
        }

        /// <summary>An attribute keyword with no value, when there is nothing to put there.</summary>
        private void LegacyEmpty(PcfRecord r, string keyword)
        {
            // Outside ISOGEN the keyword is written with its two-blank gap and no value; in ISOGEN
            // mode nothing is written.
            if (!_iso) r.Lines.Add(new PcfLine("    ", keyword, "  ", ""));
        }

        /// <summary>A keyword that takes no value at all.</summary>
        private static void Flag(PcfRecord r, string keyword)
            => r.Lines.Add(new PcfLine("    ", keyword, "", ""));

        // --------------------------------------------------------------- points

        private string Point(Vec3 p) => $"{N2(p.X)}  {N2(p.Y)}  {N2(p.Z)}";

        /// <summary>A port's bore for the file, as ISOGEN reads it, a number of millimetres.</summary>
        private static string BoreOf(PipePort port)
            => port is null ? null
             : port.NominalMm.HasValue ? Trim(port.NominalMm.GetValueOrDefault())
             : port.NominalSize?.Split(' ')[0];

        /// <summary>"x y z", with the bore and end treatment ISOGEN asks for on an end point too.</summary>
        private string EndPoint(PipePort port, Vec3 at, bool legacyBw = false)
        {
            // Coordinates are given to two decimals, separated by two blanks.
            string p = Point(at);
            if (_iso)
            {
                // BoreOf prefers NominalMm and otherwise takes the first word of NominalSize, so
                // "50 mm" gives "50". When neither is present the bore is left out.
                string bore = BoreOf(port);
                if (bore is not null) p += $"  {bore}";
                // The end code is added even for a null port, and in that case it is "BW".
                p += $"  {EndCode(port)}";
            }
            else
            {
                // The nominal size is used as given, except that an inch mark is set off by a
                // blank, so 2" becomes 2 ".
                if (port?.NominalSize is not null) p += $"  {port.NominalSize.Replace("\"", " \"")}";
                // legacyBw adds "BW" only in this style; ISOGEN always carries its own end code
                // instead.
                if (legacyBw) p += "  BW";
            }
            // The result is never empty, so END-POINT lines built from it are always written.
            return p;
        }

        // ------------------------------------------------------------- properties

        private static string Prop(PipeComponent c, string name)
            => c.Properties.TryGetValue(name, out var v) ? v.Trim() : "";

        /// <summary>
        /// An empty string when the property is missing, and values are trimmed.
        /// </summary>
        private static string Material(PipeComponent c) => Prop(c, "PIPE_Material");
        /// <summary>
        /// PIPE_Thickness is used first; Thickness is used only when PIPE_Thickness is missing or
        /// blank.
        /// </summary>
        private static string Wall(PipeComponent c) => Prop(c, "PIPE_Thickness") is { Length: > 0 } v ? v : Prop(c, "Thickness");

        /// <summary>
        /// How long the seller cuts a straight piece of pipe, which is what its cut-length
        /// column carries, as a number, no unit.
        /// </summary>
        private static string CutLength(PipeComponent c) => Prop(c, "Length").Replace("mm", "").Trim();

        /// <summary>
        /// "Finish - 1" is used first. The "Finishes" property is used only when that is blank, and
        /// its "&lt;None&gt;" counts as no finish.
        /// </summary>
        private static string Finishes(PipeComponent c)
        {
            string f = Prop(c, "Finish - 1");
            if (f.Length == 0)
            {
                f = Prop(c, "Finishes");
                if (f == "<None>") f = "";
            }
            return f;
        }

        private static string SystemName(PipeComponent c)
        {
            // The part after the first " / " names the system, which is written at the head of the file.
            string[] bits = (c.System ?? "").Replace(" / ", ";").Split(';');
            // " / " is turned into ';' before splitting, so "Plant / Cooling / Loop" gives only
            // "Cooling", the second piece, not the rest; a ';' in the name itself also splits.
            return bits.Length > 1 ? bits[1] : "";
        }

        /// <summary>
        /// A part with no weight counts as zero grams.
        /// </summary>
        private static double Grams(PipeComponent c) => (c.WeightKg ?? 0) * 1000;

        /// <summary>
        /// The Length property, when ValueParser gives millimetres from it, comes first; then the
        /// part's LengthMm; then zero.
        /// </summary>
        private static double LengthMm(PipeComponent c)
            => ValueParser.Millimetres(Prop(c, "Length")) ?? c.LengthMm ?? 0;

        /// <summary>The SKEY the catalogue gives a part by its first end, or its own PIPE_STOCK_SKEY outside ISOGEN.</summary>
        private string SkeyOf(PipeComponent p, PipePort end1)
            => _iso ? _options.Skeys.For(p, EndCode(end1)) : Prop(p, "PIPE_STOCK_SKEY");

        // ------------------------------------------------------------- the head

        private void WriteHeader()
        {
            var h = _options.Header;
            // Units are fixed: bores, coordinates and bolts are in millimetres, and weights in
            // kilograms, which is what ATTRIBUTE8 below is written in.
            Rec("ISOGEN-FILES", h.IsogenFiles);
            Rec("UNITS-BORE", "MM");
            Rec("UNITS-CO-ORDS", "MM");
            Rec("UNITS-WEIGHT", "KGS");
            Rec("UNITS-BOLT-DIA", "MM");
            Rec("UNITS-BOLT-LENGTH", "MM");

            // When parts disagree, the last part in spool order with a non-empty system name
            // decides.
            string system = _spool.Parts.Select(SystemName).LastOrDefault(s => s.Length > 0) ?? "";
            // The most common non-empty finish is used. OrderByDescending is stable, so a tie goes
            // to the finish that appears first among the parts.
            string finish = _spool.Parts.Select(Finishes).Where(f => f.Length > 0)
                .GroupBy(f => f).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? "";
            // Rounded to whole millimetres: (1234.5, 0.4, -2.5) gives "1235mm, 0mm, -3mm". A spool
            // with no centre of gravity gives an empty attribute.
            string cog = _spool.CenterOfGravity is { } c
                ? $"{N0(c.X)}mm, {N0(c.Y)}mm, {N0(c.Z)}mm" : "";

            var r = Rec("PIPELINE-REFERENCE", _spool.Name, "    ");
            // Works like Line, but each keyword chooses the gap its bare legacy line takes when it
            // has no value.
            void attr(string keyword, string value, string emptyGap = "  ")
            {
                if (value.Length > 0) r.Lines.Add(new PcfLine("    ", keyword, "  ", value));
                else if (!_iso) r.Lines.Add(new PcfLine("    ", keyword, emptyGap, ""));
            }

            // A missing date is written bare, with a one-blank gap, outside ISOGEN.
            attr("DATE-DMY", h.Date, " ");
            attr("ATTRIBUTE1", h.Project);
            attr("ATTRIBUTE2", h.Client);
            attr("ATTRIBUTE3", h.Owner);
            attr("ATTRIBUTE4", h.ProjectNumber);
            attr("ATTRIBUTE5", h.YardNumber);
            attr("ATTRIBUTE6", system);
            attr("ATTRIBUTE7", cog);
            // Total weight in kilograms. Each part's grams are rounded to two places as decimals,
            // then summed, divided by 1000 and rounded again: 1.23456 kg and 0.5 kg give 1234.56 +
            // 500.00 = 1734.56 g, so "1.73". The value is never empty, so the line is always
            // written.
            attr("ATTRIBUTE8", Math.Round(_spool.Parts.Sum(p => Math.Round((decimal)Grams(p), 2)) / 1000, 2,
                MidpointRounding.AwayFromZero).ToString("F2", Inv));
            attr("ATTRIBUTE9", finish);
            attr("PROJECT-IDENTIFIER", h.ProjectIdentifier, "");
            attr("REVISION", h.Revision);
            attr("AREA", h.Area, "");
            attr("PIPING-SPEC", h.PipingSpec);
            // Insulation and tracing specs are always empty, so they are written bare outside
            // ISOGEN and left out in ISOGEN.
            attr("INSULATION-SPEC", "", "");
            attr("TRACING-SPEC", "", "");
        }

        // ------------------------------------------------- where the spool joins

        private string SpoolOf(string id) => _net.Find(id)?.SpoolName is { Length: > 0 } s ? s.Trim() : null;

        /// <summary>One END-CONNECTION record per run joining here to a run in another spool.</summary>
        private void WriteSpoolConnections()
        {
            foreach (PipeConnection connection in _net.Connections)
            {
                bool inA = _inSpool.Contains(connection.A), inB = _inSpool.Contains(connection.B);
                // Only a link with exactly one side in this spool marks a joint to another spool.
                if (inA == inB) continue;
                PipeComponent here = _net.Find(inA ? connection.A : connection.B);
                PipeComponent there = _net.Find(inA ? connection.B : connection.A);
                // A neighbour with no spool name gets no END-CONNECTION record; Find is assumed to
                // return the neighbour here, because its Id is read directly.
                if (SpoolOf(there.Id) is not { } other) continue;

                (PipePort p, PipePort q) = here.Ports
                    .SelectMany(lp => there.Ports.Select(rp => (lp, rp)))
                    .OrderBy(x => x.lp.Point.DistanceTo(x.rp.Point)).First();
                // p and q are the closest pair among all the ports of the two parts. The boundary
                // weld is written first and marked CONTINUATION, and then the END-CONNECTION
                // record placed at this side's port follows it.
                WriteWeld(p, q, WeldType(p, q), continuation: true);
                var r = Rec("END-CONNECTION-PIPELINE");
                // The legacy style uses a ten-blank gap and four blanks between coordinates;
                // ISOGEN uses the plain point.
                r.Lines.Add(new("    ", "CO-ORDS", _iso ? "  " : "          ",
                    _iso ? Point(p.Point) : Point(p.Point).Replace("  ", "    ")));
                r.Lines.Add(new("    ", "PIPELINE-REFERENCE", "    ", other));
            }
        }

        private static string WeldType(PipePort a, PipePort b)
        {
            string ca = EndCode(a), cb = EndCode(b);
            // The first end's code is used unless it is BW, and then the second end's: BW with FL
            // gives FL, SC with FL gives SC, and BW with BW gives BW.
            return ca != "BW" ? ca : cb;
        }

        private void WriteWeld(PipePort a, PipePort b, string type, bool continuation = false)
        {
            // In ISOGEN mode a type the SKEY table does not count as a weld writes nothing. The
            // legacy style always writes the weld.
            if (_iso && !_options.Skeys.IsWeld(type)) return; // an end that needs no weld in the isometric
            var r = Rec("WELD");
            Line(r, "END-POINT", EndPoint(a, a.Point), keepWhenEmpty: false);
            Line(r, "END-POINT", EndPoint(b, b.Point), keepWhenEmpty: false);
            // ISOGEN uses the table's workshop-weld SKEY; the legacy style writes the end code
            // itself as the SKEY.
            Line(r, "SKEY", _iso ? _options.Skeys.WorkshopWeld : type);
            Flag(r, "FABRICATION-ITEM");
            LegacyEmpty(r, "PIPING-SPEC");
            // CONTINUATION comes last, and only for welds at a spool boundary.
            if (continuation) Flag(r, "CONTINUATION");
        }

        // ---------------------------------------------------------- the body

        private void WriteBody()
        {
            // Parts of kind Other that have no ports are dropped. Ordering by label and then by
            // ordinal id gives the same output for the same input.
            var wanted = _spool.Parts
                .Where(p => p.Kind != PipeKind.Other || p.HasPorts)
                .OrderBy(p => p.IfcLabel).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();

            // ToDictionary needs the wanted part ids to be unique.
            var adjacency = wanted.ToDictionary(p => p.Id, _ => new List<PipeConnection>(), StringComparer.Ordinal);
            // A link is kept only when both of its ends are wanted parts, and it is listed under
            // both so the walk can reach it from either side.
            foreach (PipeConnection c in _net.Connections)
                if (adjacency.ContainsKey(c.A) && adjacency.ContainsKey(c.B))
                {
                    adjacency[c.A].Add(c);
                    adjacency[c.B].Add(c);
                }

            // A tap is kept when its host is written here and its branch is a straight or bent
            // pipe; the branch itself may lie outside the spool.
            var taps = _net.Taps.Where(t => adjacency.ContainsKey(t.Host)
                && _net.Find(t.Branch)?.Kind is PipeKind.Pipe or PipeKind.BentPipe).ToList();

            var visited = new HashSet<string>(StringComparer.Ordinal);
            // A connection is walked once, from whichever side reaches it first.
            var welded = new HashSet<PipeConnection>();
            // Parts with a free end start first, so an open run is written from one end. A part
            // already reached by an earlier walk is skipped when it is popped, so each connected
            // group is written once, and a closed loop starts at its lowest label.
            foreach (PipeComponent start in wanted.OrderBy(p => !HasFreeEnd(p) ? 1 : 0).ThenBy(p => p.IfcLabel))
                Walk(start);
            // Walk below is a local function.
            return;

            void Walk(PipeComponent start)
            {
                // Depth-first, the way a pipeline runs, so a spool reads from one end to the other.
                var stack = new Stack<PipeComponent>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    PipeComponent part = stack.Pop();
                    // A part can be pushed more than once before it is visited, so the second pop
                    // is skipped here.
                    if (!visited.Add(part.Id)) continue;
                    // The part record is written before its welds, so each weld follows the first
                    // of its two parts.
                    WritePart(part, taps);

                    var ahead = new List<PipeComponent>();
                    // Links are taken by this part's port index, so the neighbour on port 1 is
                    // written before the neighbour on port 2.
                    foreach (PipeConnection c in adjacency[part.Id]
                        .OrderBy(c => c.A == part.Id ? c.PortA : c.PortB))
                    {
                        string other = c.A == part.Id ? c.B : c.A;
                        // The welded set means a link shared by two visited parts still gives one
                        // WELD. Its ends are taken in the link's A, B order, not in walk order.
                        if (_options.WriteWelds && welded.Add(c))
                        {
                            PipePort p = Port(c.A, c.PortA), q = Port(c.B, c.PortB);
                            WriteWeld(p, q, WeldType(p, q));
                        }
                        if (!visited.Contains(other)) ahead.Add(_net.Find(other));
                    }
                    // Pushed in reverse, so the first link is the one that comes out next.
                    for (int i = ahead.Count - 1; i >= 0; i--) stack.Push(ahead[i]);
                }
            }
        }

        /// <summary>
        /// A null or empty connected name counts as a free end.
        /// </summary>
        private static bool HasFreeEnd(PipeComponent p)
            => p.Ports.Any(x => string.IsNullOrEmpty(x.ConnectedName));

        /// <summary>
        /// First requires the part to have a port with that index.
        /// </summary>
        private PipePort Port(string id, int index) => _net.Find(id).Ports.First(p => p.Index == index);

        private void WritePart(PipeComponent p, List<PipeTap> taps)
        {
            // A portless part writes nothing at all, including no remote-drawing joints.
            if (!p.HasPorts) return;
            switch (p.Kind)
            {
                case PipeKind.Pipe: WritePipe(p, taps); break;
                case PipeKind.BentPipe: WriteBent(p, taps); break;
                case PipeKind.Elbow: WriteElbow(p); break;
                case PipeKind.Tee: WriteTee(p); break;
                // A valve's second end takes the first end's bore; see WriteTwoEnds.
                case PipeKind.Valve: WriteTwoEnds(p, "VALVE", bw: false, sameBore: true); break;
                case PipeKind.Reducer: WriteTwoEnds(p, "REDUCER-CONCENTRIC", bw: true, sameBore: false); break;
                case PipeKind.Flange:
                    // A flange is written as blind when its stock name contains "BLIND", in any
                    // case.
                    WriteTwoEnds(p, p.StockName.ToUpperInvariant().Contains("BLIND") ? "FLANGE-BLIND" : "FLANGE",
                        bw: false, sameBore: false);
                    break;
                case PipeKind.Coupling: WriteTwoEnds(p, "COUPLING", bw: true, sameBore: false); break;
                case PipeKind.Sleeve: WriteSleeve(p); break;
                case PipeKind.Union: WriteTwoEnds(p, "UNION", bw: false, sameBore: false); break;
                // Equipment is written as a CAP record.
                case PipeKind.Equipment: WriteTwoEnds(p, "CAP", bw: false, sameBore: false); break;
                // Other kinds write no record of their own, but still reach the remote-drawing
                // step below.
                default: break;
            }
            // Runs after every part with ports, so any END-CONNECTION for a remote drawing follows
            // the part's own record.
            WriteOtherDrawingJoints(p);
        }

        /// <summary>
        /// A joint to a part that lies on another drawing, so nothing here connects to it:
        /// written as an END-CONNECTION-PIPELINE naming that drawing.
        /// </summary>
        private void WriteOtherDrawingJoints(PipeComponent p)
        {
            // Only ports 1 and 2 that name a connected part are checked.
            foreach (PipePort port in p.Ports.Where(x => x.Index <= 2 && x.ConnectedName is not null))
            {
                // The property is keyed by port index, for example "End 2 - Conn. 1 Remote Dwg"
                // for port 2.
                string key = $"End {port.Index} - Conn. 1 Remote Dwg";
                // A connected part found in the network is not on another drawing, so it is
                // skipped, as is a port with no such property.
                if (!p.Properties.ContainsKey(key) || _net.Find(port.ConnectedName) is not null) continue;
                string dwg = Prop(p, key);
                // Only the name after the last backslash or slash is kept, so "dwgs\P-101.dwg"
                // gives "P-101.dwg"; an empty property falls back to the connected part's name.
                string other = dwg.Length > 0 ? dwg[(Math.Max(dwg.LastIndexOf('\\'), dwg.LastIndexOf('/')) + 1)..]
                                              : port.ConnectedName;
                var r = Rec("END-CONNECTION-PIPELINE");
                r.Lines.Add(new("    ", "CO-ORDS", _iso ? "  " : "          ",
                    _iso ? Point(port.Point) : Point(port.Point).Replace("  ", "    ")));
                r.Lines.Add(new("    ", "PIPELINE-REFERENCE", "    ", other));
            }
        }

        private static (PipePort A, PipePort B) Ends(PipeComponent p)
        {
            PipePort a = p.Ports.First(x => x.Index == 1);
            // Port 1 must exist. A part with no port 2 uses port 1 for both ends, so both end
            // points fall at the same place.
            return (a, p.Ports.FirstOrDefault(x => x.Index == 2) ?? a);
        }

        private void Item(PipeComponent p, PcfRecord r)
        {
            // Both lines carry the stock name, and an empty stock name drops both of them.
            Line(r, "ITEM-CODE", p.StockName);
            Line(r, "ITEM-DESCRIPTION", p.StockName);
            Flag(r, "FABRICATION-ITEM");
            LegacyEmpty(r, "PIPING-SPEC");
        }

        private void Bom(PipeComponent p, PcfRecord r, bool cutLength, bool finishes = true, string pipeType = null)
        {
            // The prefix keeps each value non-empty, so these columns are written in both styles
            // even when the property is blank, for example "BOMCOLUMN_Material_".
            Line(r, "COMPONENT-ATTRIBUTE1", "BOMCOLUMN_Material_" + Material(p), G3, keepWhenEmpty: true);
            Line(r, "COMPONENT-ATTRIBUTE2", "BOMCOLUMN_WallThickness_" + Wall(p), G3, keepWhenEmpty: true);
            if (cutLength)
                Line(r, "COMPONENT-ATTRIBUTE3", "BOMCOLUMN_CutLength_" + CutLength(p), G3, keepWhenEmpty: true);
            // A part with no centre of gravity writes zeros, "0.0000".
            Vec3 cg = p.CenterOfGravity ?? Vec3.Zero;
            Line(r, "COMPONENT-ATTRIBUTE4", "BOMCOLUMN_CGx_" + N4(cg.X), G3, keepWhenEmpty: true);
            Line(r, "COMPONENT-ATTRIBUTE5", "BOMCOLUMN_CGy_" + N4(cg.Y), G3, keepWhenEmpty: true);
            Line(r, "COMPONENT-ATTRIBUTE6", "BOMCOLUMN_CGz_" + N4(cg.Z), G3, keepWhenEmpty: true);
            // This BOM column is in grams, while WEIGHT lines are in kilograms.
            Line(r, "COMPONENT-ATTRIBUTE7", "BOMCOLUMN_Weight1_" + N2(Grams(p)), G3, keepWhenEmpty: true);
            if (finishes) Line(r, "COMPONENT-ATTRIBUTE8", "BOMCOLUMN_Finishes_" + Finishes(p), G3, keepWhenEmpty: true);
            // An empty pipeType still writes the column with nothing after the prefix; null leaves
            // the column out.
            if (pipeType is not null) Line(r, "COMPONENT-ATTRIBUTE10", "BOMCOLUMN_PipeType_" + pipeType, G3, keepWhenEmpty: true);
        }

        /// <summary>Each end left open, as an END-POSITION-NULL record.</summary>
        private void FreeEnds(PipeComponent p)
        {
            // Open ends among ports 1 and 2 are written as separate records, after the part's own
            // record, using the plain point in both styles.
            foreach (PipePort port in p.Ports.Where(x => x.Index <= 2 && string.IsNullOrEmpty(x.ConnectedName)))
                Rec("END-POSITION-NULL").Lines.Add(new("    ", "CO-ORDS", "  ", Point(port.Point)));
        }

        private void WritePipe(PipeComponent p, List<PipeTap> taps)
        {
            (PipePort a, PipePort b) = Ends(p);
            var r = Rec("PIPE");
            Line(r, "END-POINT", EndPoint(a, a.Point));
            Line(r, "END-POINT", EndPoint(b, b.Point));
            Item(p, r);
            // A straight pipe carries a cut length and an empty pipe-type column.
            Bom(p, r, cutLength: true, pipeType: "");
            // Kilograms per metre, not the part's total weight.
            Line(r, "WEIGHT", PipeWeightPerMetre(p), keepWhenEmpty: false);
            List<PipeTap> mine = TapsOn(p, taps, a.Point, b.Point);
            // Tap lines go inside the pipe record. The open ends and then the stubs follow as
            // their own records, in that order.
            AddTapLines(r, mine);
            FreeEnds(p);
            WriteStubs(mine);
        }

        /// <summary>
        /// The weight of a straight run, kilograms a metre.
        /// </summary>
        private static string PipeWeightPerMetre(PipeComponent p, double? straightMm = null)
        {
            double kg = p.WeightKg ?? 0, mm = straightMm ?? LengthMm(p);
            // kg / mm × 1000, so 12 kg over 6000 mm gives "2.00". No weight or no positive length
            // gives "0.0000", with four decimals.
            return kg == 0 || mm <= 0 ? "0.0000" : N2(kg / mm * 1000);
        }

        /// <summary>
        /// Taps are listed from the segment's start, nearest first.
        /// </summary>
        private static List<PipeTap> TapsOn(PipeComponent host, List<PipeTap> taps, Vec3 from, Vec3 to)
            => taps.Where(t => t.Host == host.Id && OnSegment(t.Point, from, to))
                .OrderBy(t => t.Point.DistanceTo(from)).ToList();

        /// <summary>A tap is written as a co-ordinate in the pipe it stands on, and a stub run out of it.</summary>
        private void AddTapLines(PcfRecord pipe, List<PipeTap> mine)
        {
            foreach (PipeTap t in mine)
            {
                // Each tap adds a bare TAP-CONNECTION flag, followed by its CO-ORDS line.
                Flag(pipe, "TAP-CONNECTION");
                pipe.Lines.Add(new("    ", "CO-ORDS", "  ", Point(t.Point)));
            }
        }

        /// <summary>Each tap's stub, as a TEE-STUB record.</summary>
        private void WriteStubs(List<PipeTap> mine)
        {
            foreach (PipeTap t in mine)
            {
                // A missing branch part or branch port leaves the port null.
                PipePort port = _net.Find(t.Branch)?.Ports.FirstOrDefault(x => x.Index == t.BranchPort);
                // The bore is added only in ISOGEN mode, and only when it is known.
                string bore = _iso && BoreOf(port) is { } b ? $"  {b}" : "";
                string pt = _iso ? "  BW" : "";
                var r = Rec("TEE-STUB");
                Line(r, "END-POINT", Point(t.Point) + bore + pt);
                // The stub runs from the tap to the branch port; without that port both ends sit
                // at the tap point.
                Line(r, "END-POINT", Point(port?.Point ?? t.Point) + bore + pt);
                // The legacy style writes a fixed "TSBW" SKEY.
                Line(r, "SKEY", _iso ? _options.Skeys.TeeStub : "TSBW");
                Flag(r, "FABRICATION-ITEM");
                LegacyEmpty(r, "PIPING-SPEC");
            }
        }

        /// <summary>Whether a point lies on a run, far enough along and close enough to it.</summary>
        private static bool OnSegment(Vec3 p, Vec3 a, Vec3 b)
        {
            Vec3 d = b - a;
            double len = d.Dot(d);
            // For a segment of near-zero length, only the distance to its start is tested.
            if (len < 1e-9) return p.DistanceTo(a) < 1.5;
            // The projection is clamped to the segment. With a=(0,0,0), b=(1000,0,0) and
            // p=(500,1,0), t is 0.5 and the distance is 1, under the 1.5 tolerance, so p is on the
            // segment. A point at (1001,0,0) also counts, because t clamps to 1.
            double t = Math.Clamp((p - a).Dot(d) / len, 0, 1);
            return p.DistanceTo(a + d * t) < 1.5;
        }

        private void WriteSleeve(PipeComponent p)
        {
            (PipePort a, PipePort b) = Ends(p);
            // A sleeve is written as a COUPLING record, with "SLEEVE" in its pipe-type column.
            PcfRecord r = Rec("COUPLING");
            Line(r, "END-POINT", EndPoint(a, a.Point));
            Line(r, "END-POINT", EndPoint(b, b.Point));
            Item(p, r);
            // Here the SKEY line comes before the item lines.
            Line(r, "SKEY", SkeyOf(p, a), keepWhenEmpty: true);
            Bom(p, r, cutLength: true, pipeType: "SLEEVE");
            // WEIGHT is the part's total kilograms, not a per-metre figure as for pipes.
            Line(r, "WEIGHT", N2(p.WeightKg ?? 0));
            FreeEnds(p);
        }

        /// <summary>A part written by its two ends; with sameBore the second end takes the first end's bore.</summary>
        private void WriteTwoEnds(PipeComponent p, string keyword, bool bw, bool sameBore = false)
        {
            (PipePort a, PipePort b) = Ends(p);
            PcfRecord r = Rec(keyword);
            Line(r, "END-POINT", EndPoint(a, a.Point, legacyBw: bw));
            // With sameBore, the second end takes the first port's bore and end code but keeps its
            // own point.
            Line(r, "END-POINT", EndPoint(sameBore ? a : b, b.Point, legacyBw: bw));
            Line(r, "SKEY", SkeyOf(p, a), keepWhenEmpty: true);
            Item(p, r);
            // Valves and equipment carry no cut-length column.
            Bom(p, r, cutLength: p.Kind != PipeKind.Valve && p.Kind != PipeKind.Equipment);
            Line(r, "WEIGHT", N2(p.WeightKg ?? 0));
            if (p.Kind == PipeKind.Valve)
            {
                // The spindle is always written as pointing up; the legacy style adds DIRECTION UP
                // as well.
                Line(r, "SPINDLE-DIRECTION", "UP");
                if (!_iso) Line(r, "DIRECTION", "UP");
            }
            FreeEnds(p);
        }

        private void WriteElbow(PipeComponent p)
        {
            (PipePort a, PipePort b) = Ends(p);
            // The net angle comes from PipeGeometry and drives both the ISOGEN angle and the
            // centre point.
            double angle = PipeGeometry.NetAngleDeg(p);
            // The path angle is the part's AngleDeg, then the Angle property through ValueParser,
            // then 90.
            double pathAngle = p.AngleDeg ?? ValueParser.Degrees(Prop(p, "Angle")) ?? 90;
            // With a path angle of 90 and a net angle of 88.5, the turn is 1.5 and the legacy
            // ANGLE is "150".
            double turn = pathAngle - angle;
            var r = Rec("ELBOW");
            Line(r, "END-POINT", EndPoint(a, a.Point));
            Line(r, "END-POINT", EndPoint(b, b.Point));
            Line(r, "SKEY", SkeyOf(p, a), keepWhenEmpty: true);
            Item(p, r);
            if (_iso)
            {
                // One angle, the turn in degrees times a hundred, which is what ISOGEN keys bends by.
                Line(r, "ANGLE", N0(angle * 100));
            }
            else
            {
                Line(r, "PATHANGLE", N0(pathAngle)); // the part's own angle along the path
                Line(r, "ANGLE", N0(turn * 100)); // written as the turn, degrees times a hundred
            }
            // The legacy style passes end points rounded to the two decimals they are printed
            // with. A null centre leaves out the CENTRE-POINT line.
            if (ElbowCentre(p, _iso ? a.Point : R(a.Point), _iso ? b.Point : R(b.Point), angle) is { } c)
                Line(r, "CENTRE-POINT", Point(c));
            // Elbows carry no cut-length column.
            Bom(p, r, cutLength: false);
            Line(r, "WEIGHT", N2(p.WeightKg ?? 0));
            FreeEnds(p);

            static Vec3 R(Vec3 v) => new(Math.Round(v.X, 2), Math.Round(v.Y, 2), Math.Round(v.Z, 2));
        }

        /// <summary>
        /// The centre point an elbow is drawn by, from its two ends, its centre of gravity and its turn.
        /// </summary>
        private static Vec3? ElbowCentre(PipeComponent p, Vec3 a, Vec3 b, double netAngleDeg)
            => PipeGeometry.ElbowCentre(a, b, p.CenterOfGravity, netAngleDeg);

        private void WriteTee(PipeComponent p)
        {
            // When PipeGeometry finds no run and branch ends, no TEE record is written.
            if (PipeGeometry.TeeEnds(p) is not (var a, var b, var branch)) return;
            var r = Rec("TEE");
            // All three ends add "BW" in the legacy style.
            Line(r, "END-POINT", EndPoint(a, a.Point, legacyBw: true), keepWhenEmpty: false);
            Line(r, "END-POINT", EndPoint(b, b.Point, legacyBw: true), keepWhenEmpty: false);
            // The centre comes from the same three ends that are written.
            Line(r, "CENTRE-POINT", Point(PipeGeometry.TeeCentre((a, b, branch))));
            Line(r, "BRANCH1-POINT", EndPoint(branch, branch.Point, legacyBw: true), keepWhenEmpty: false);
            Line(r, "SKEY", SkeyOf(p, a), keepWhenEmpty: true);
            Item(p, r);
            Bom(p, r, cutLength: true);
            Line(r, "WEIGHT", N2(p.WeightKg ?? 0));
        }

        private void WriteBent(PipeComponent p, List<PipeTap> taps)
        {
            IReadOnlyList<BendNode> nodes = p.BendNodes;
            // A bent pipe with no bend nodes or fewer than two ports writes nothing.
            if (nodes.Count == 0 || p.Ports.Count < 2) return;
            (PipePort start, PipePort end) = Ends(p);

            // The two ports are taken in the order the bends run.
            PipePort from = start, to = end;
            Vec3 a = start.Point, b = end.Point;
            // With one node, the ends are swapped when the end port is nearer that node than the
            // start port is. With several nodes, they are swapped when the end port is nearer the
            // first node than the last, so a runs toward the first bend.
            if (nodes.Count < 2
                ? end.Point.DistanceTo(nodes[0].Point) < start.Point.DistanceTo(nodes[0].Point)
                : end.Point.DistanceTo(nodes[0].Point) < end.Point.DistanceTo(nodes[^1].Point))
            {
                (a, b) = (b, a);
                (from, to) = (to, from);
            }

            // The arc length of each bend is 2πR·θ/360, so R = 100 mm and θ = 90° give about
            // 157.08 mm.
            double arc = nodes.Sum(n => 2 * Math.PI * (n.RadiusMm ?? 0) * (n.AngleDeg ?? 0) / 360);
            // The weight per metre is taken over the straight length only: 10 kg over 2000 mm with
            // one such arc gives 10 / 1842.92 × 1000, so "5.43". The same figure is shared by
            // every straight piece.
            string weight = PipeWeightPerMetre(p, LengthMm(p) - arc);

            Vec3 at = a;
            for (int i = 0; i < nodes.Count; i++)
            {
                BendNode n = nodes[i];
                Vec3 before = i == 0 ? a : nodes[i - 1].Point;
                Vec3 after = i == nodes.Count - 1 ? b : nodes[i + 1].Point;
                double angle = n.AngleDeg ?? 0, radius = n.RadiusMm ?? 0;
                // The tangent length is R·tan(θ/2), so a 90° bend of radius 100 gives 100 mm.
                double tangent = Math.Tan(angle / 2 * Math.PI / 180) * radius;
                // The tangent points lie on the lines toward the previous and next points: a node
                // at the origin with the previous point at (-500,0,0) and a tangent of 100 gives
                // tanIn (-100,0,0).
                Vec3 tanIn = n.Point + (before - n.Point).Normalized() * tangent;
                Vec3 tanOut = n.Point + (after - n.Point).Normalized() * tangent;

                // Each node writes the straight up to its tangent-in point and then the bend, and
                // the next straight starts at tanOut. n nodes give n + 1 PIPE records and n BEND
                // records.
                WriteBentPipe(p, at, tanIn, from, to, weight, taps);
                WriteBend(p, tanIn, tanOut, n.Point, angle, radius, to);
                at = tanOut;
            }
            // The last straight runs from the final tangent-out point to the far port.
            WriteBentPipe(p, at, b, from, to, weight, taps);
        }

        private void WriteBentPipe(PipeComponent p, Vec3 from, Vec3 to,
            PipePort startPort, PipePort endPort, string weight, List<PipeTap> taps)
        {
            PcfRecord r = Rec("PIPE");
            // Every straight piece takes its bore and end codes from the run's own two ports, even
            // between two bends.
            Line(r, "END-POINT", EndPoint(startPort, from));
            Line(r, "END-POINT", EndPoint(endPort, to));
            Item(p, r);
            // The finishes column appears only in ISOGEN mode.
            Bom(p, r, cutLength: true, finishes: _iso);
            Line(r, "WEIGHT", weight);
            // Taps are matched against this straight piece alone, so a tap on a bend's arc may
            // match no piece.
            List<PipeTap> mine = TapsOn(p, taps, from, to);
            AddTapLines(r, mine);
            WriteStubs(mine);
        }

        private void WriteBend(PipeComponent p, Vec3 tanStart, Vec3 tanEnd, Vec3 centre,
            double angle, double radius, PipePort bore)
        {
            PcfRecord r = Rec("BEND");
            // Both bend ends use the port passed as bore, for both bore and end code.
            Line(r, "END-POINT", EndPoint(bore, tanStart));
            Line(r, "END-POINT", EndPoint(bore, tanEnd));
            Line(r, "CENTRE-POINT", Point(centre));
            // The legacy style writes a fixed "PBPL" SKEY.
            Line(r, "SKEY", _iso ? _options.Skeys.For(p, EndCode(bore)) : "PBPL");
            Line(r, "ITEM-CODE", p.StockName);
            Line(r, "ITEM-DESCRIPTION", p.StockName);
            Flag(r, "FABRICATION-ITEM");
            if (_iso) Line(r, "ANGLE", N0(angle * 100)); // one angle, the turn in degrees times a hundred
            else Line(r, "PATHANGLE", N2(angle));
            // The radius is written to two decimals in both styles.
            Line(r, "BEND-RADIUS", N2(radius));
            LegacyEmpty(r, "PIPING-SPEC");
            // Bends carry only the material and wall-thickness BOM columns.
            Line(r, "COMPONENT-ATTRIBUTE1", "BOMCOLUMN_Material_" + Material(p), G3, keepWhenEmpty: true);
            Line(r, "COMPONENT-ATTRIBUTE2", "BOMCOLUMN_WallThickness_" + Wall(p), G3, keepWhenEmpty: true);
        }
    }
}
