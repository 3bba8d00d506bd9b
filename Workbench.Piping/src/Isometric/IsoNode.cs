using System.Collections.Generic;
using Workbench.Drawing;
using Workbench.Piping.Model;

namespace Workbench.Piping.Isometric
{
    /// <summary>A node of the isometric graph -- a point the run centerline passes through.</summary>
    /// <remarks>
    /// The kind follows the fitting's own emission convention: the leg side of an E90/OL is emitted
    /// by Cadmatic with its rounded radial body on an *even* port ordinal, so the even side is a Rounded
    /// node (hole centred and square-on-pipe-axis built off it) while the odd side stays sharp.
    /// </remarks>
    public sealed class IsoNode
    {
        /// <summary>Identity of the node -- see IsoModel.PortKey / PipeKey.</summary>
        public string Key { get; internal set; }
        /// <summary>
        /// Elbow and Bend nodes both make the Rounded property true.
        /// </summary>
        public IsoNodeKind Kind { get; internal set; }
        /// <summary>World position in mm.</summary>
        public Vec3 Position { get; internal set; }
        /// <summary>The component this node belongs to (its leg, for a fitting leg node). Null for a site node.</summary>
        public PipeComponent? Owner { get; }
        /// <summary>
        /// Angular setback in mm from the weld/port point to the tangent point, measured along the pipe --
        /// the component's own Tangent21, or for a Rounded fitting node its Radius. Zero for a site node.
        /// </summary>
        public double TangentMm { get; internal set; }
        /// <summary>True for a hand-added site intermediate node -- it forces a joint not derived from the model.</summary>
        public bool Site { get; internal set; }
        /// <summary>The node's position on the drawing sheet, set by IsoLayout.</summary>
        public Pt P { get; internal set; }

        /// <summary>
        /// Tangent, Site and sheet position stay at their defaults (zero, false, default Pt) until
        /// set later; Owner is fixed here for the node's lifetime.
        /// </summary>
        public IsoNode(string key, IsoNodeKind kind, Vec3 position, PipeComponent? owner)
        {
            Key = key;
            Kind = kind;
            Position = position;
            Owner = owner;
        }

        /// <summary>True when this fitting leg node's centreline is set off the centre-to-centre line by the fitting's
        /// own body height, i.e. the centreline is set off the line.</summary>
        public bool Rounded => Kind is IsoNodeKind.Elbow or IsoNodeKind.Bend;

        /// <summary>Runs touching this node.</summary>
        public List<IsoRun> Runs { get; } = new();
    }
}
