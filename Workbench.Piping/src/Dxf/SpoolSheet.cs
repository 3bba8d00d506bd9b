using Workbench.Drawing;
using Workbench.Drawing.Sheets;
using Workbench.Piping.Isometric;
using Workbench.Piping.Model;
using Workbench.Piping.Spools;

namespace Workbench.Piping.Dxf;

/// <summary>One spool's isometric sheet, from the network to the composed sheet: the skeleton laid
/// out and drawn (<see cref="IsoSkeleton"/>, <see cref="IsoLayout"/>, <see cref="IsoDrawer"/>), its
/// annotations (<see cref="IsoSheetContent"/>) and the template round it (<see cref="SheetComposer"/>).</summary>
public static class SpoolSheet
{
    /// <summary>Draws <paramref name="spool"/> and composes its sheet. A null <paramref name="view"/>
    /// is the best one: the view whose runs cross least (the first of them on a tie). The picture
    /// is asked for the view drawn; edits are the spool's by its name.</summary>
    public static (IsoResult Drawing, ComposedSheet Sheet) Compose(
        PipeNetwork network, SpoolSummary spool, SheetTemplate template, IsoView? view, IsoMode mode,
        IReadOnlyDictionary<string, double>? runFactors, bool balloons, bool weldNumbers, bool dimensions,
        bool endPositions, bool slopes, SheetProject? project, ShipGrid? grid, ShipReferences? references,
        Func<IsoView, View3D?>? picture, SheetEdits? edits, FitLock? fitLock, Pt drawingOffset)
    {
        var factors = runFactors ?? new Dictionary<string, double>();
        var gaps = spool.Parts.Select(p => (p.Id, Gap: IsoFlange.Gap(network, p)))
            .Where(g => g.Gap is not null).ToDictionary(g => g.Id, g => g.Gap!.Value);
        IsoResult Draw(IsoView v)
        {
            // The layout places the skeleton's nodes, so each view gets a skeleton of its own.
            var sk = IsoSkeleton.Build(network, spool);
            var options = new IsoOptions();
            var children = IsoLayout.Place(sk, v, mode, options.SchematicRunLength, factors);
            return IsoDrawer.Draw(spool, sk, v, mode, options, children, factors, gaps);
        }
        var drawing = view is { } chosen ? Draw(chosen)
            : Enum.GetValues(typeof(IsoView)).Cast<IsoView>().Select(Draw).OrderBy(d => d.Stats.Crossings).First();

        var content = IsoSheetContent.Build(spool, drawing, project ?? new SheetProject(), fit: fitLock,
            picture: picture?.Invoke(drawing.View), balloons: balloons, weldNumbers: weldNumbers,
            dimensions: dimensions, endPositions: endPositions, grid: grid, references: references, slopes: slopes);
        content.DrawingOffset = drawingOffset;
        var key = spool.DisplayName;
        if (edits is not null)
        {
            edits.ApplyFields(content, key);
            content.BalloonOffsets = edits.BalloonsFor(key);
            content.DimensionOffsets = edits.DimensionsFor(key);
            content.LabelOffsets = edits.LabelsFor(key);
        }
        var sheet = SheetComposer.Compose(template, content);
        edits?.AddTexts(sheet.Sheet, key);
        return (drawing, sheet);
    }
}
