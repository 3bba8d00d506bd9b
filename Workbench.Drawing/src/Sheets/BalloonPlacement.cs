namespace Workbench.Drawing.Sheets;

/// <summary>Where one balloon is placed: its centre, the anchor it points at, and its radius.</summary>
public sealed record BalloonPlacement(string Key, string Item, Pt Centre, Pt Anchor, double Radius);
