using System;
using System.Collections.Generic;
using Workbench.Piping.Model;

namespace Workbench.Piping.Isometric
{
    /// <summary>One piece of pipe on a run, with the world position along the centreline where it starts and ends.</summary>
    public sealed class IsoRunItem
    {
        /// <summary>The model component drawn -- a pipe or a fitting.</summary>
        public PipeComponent Component { get; }
        /// <summary>
        /// The port this piece is entered through: 0 is port 1 and 1 is port 2. Only meaningful for a fitting
        /// -- on a pipe the two ports are the ends, and it does not matter which one the run came in through.
        /// </summary>
        /// <remarks>
        /// It is the port that tells a fitting's two ends apart: E90 port 1 header and port 2 leg are
        /// different points, but travelling through one port to the other does not change the tag.
        /// </remarks>
        public int EntryPort { get; }
        /// <summary>
        /// Run parameter where the piece is entered, measured from A at 0 towards B at 1, as
        /// returned by IsoRun.T.
        /// </summary>
        public double EntryT { get; internal set; }
        public double ExitT { get; internal set; }

        /// <summary>
        /// Lower end of the piece along A-B whichever way it was entered, so a piece entered from
        /// the B side still spans T0..T1 with T0 &lt;= T1.
        /// </summary>
        public double T0 => Math.Min(EntryT, ExitT);
        public double T1 => Math.Max(EntryT, ExitT);

        /// <summary>
        /// Copies the component reference, port and both parameters into a new item, so changing
        /// EntryT/ExitT on the copy leaves this item unchanged.
        /// </summary>
        internal IsoRunItem Clone() => new(Component, EntryPort, EntryT, ExitT);

        public IsoRunItem(PipeComponent component, int entryPort, double entryT, double exitT)
        {
            Component = component;
            EntryPort = entryPort;
            EntryT = entryT;
            ExitT = exitT;
        }
    }

    /// <summary>One run of centreline between two nodes -- PCF's term for a drawable segment of a pipeline.</summary>
    public sealed class IsoRun
    {
        public string Key { get; internal set; } = "";
        public IsoNode A { get; internal set; }
        public IsoNode B { get; internal set; }

        public List<IsoRunItem> Items { get; } = new();

        /// <summary>Joint positions on the centreline, 3D mm, ascending from A to B. Endpoints excluded.</summary>
        public List<Vec3> Joints { get; } = new();
        /// <summary>The run polyline in 3D mm inc. bends -- rebuilt by IsoModel.Recompute. The renderer walks this.</summary>
        internal List<Vec3> Path { get; } = new();

        /// <summary>
        /// Does not add itself to a.Runs or b.Runs; the caller links the nodes to the run.
        /// </summary>
        public IsoRun(IsoNode a, IsoNode b)
        {
            A = a;
            B = b;
        }

        /// <summary>The pipe or fitting the centreline runs geometrically GOES THROUGH at node A -- always, pax or leg.</summary>
        public PipeComponent? OwnerA { get; internal set; }
        /// <summary>The port (0/1) that OwnerA is touched at by the centreline.</summary>
        public int PortA { get; internal set; }
        /// <summary>The pipe or fitting the centreline runs geometrically GOES THROUGH at node B -- always, pax or leg.</summary>
        public PipeComponent? OwnerB { get; internal set; }
        /// <summary>
        /// The port (0/1) that OwnerB is touched at by the centreline.
        /// </summary>
        public int PortB { get; internal set; }
        /// <summary>
        /// The fitting whose tee-leg this run is: non-null on a leg run (the run from a fitting's leg node to
        /// the axis node it crosses). Null on every through-line run, so a line's OOP is assigned whole and a
        /// fitting's header end and leg end can never be given different OOPs.
        /// </summary>
        public PipeComponent? LegOwner { get; internal set; }

        /// <summary>
        /// Straight node-to-node distance, shorter than the bent Path when the run holds bends.
        /// </summary>
        public double Length3D => A.Position.DistanceTo(B.Position);

        /// <summary>
        /// Any node that is not A by reference yields A, including a node not on this run, so
        /// callers must pass A or B.
        /// </summary>
        public IsoNode Other(IsoNode n) => ReferenceEquals(n, A) ? B : A;

        /// <summary>Parameter 0..1 of point p projected onto A-B (A by definition at 0).</summary>
        internal double T(Vec3 p)
        {
            Vec3 d = B.Position - A.Position;
            double len2 = d.Dot(d);
            // A zero-length run (squared length under 1e-9 mm²) maps every point to A instead of
            // dividing by zero. Points beyond the ends give values outside 0..1, e.g. with A at 0,
            // B at 1000 along X, p at 1500 gives 1.5.
            return len2 < 1e-9 ? 0 : (p - A.Position).Dot(d) / len2;
        }
    }
}
