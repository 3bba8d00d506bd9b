namespace Workbench.App;

/// <summary>The dark palette of the menus, shared with the dialogs and the title bar.</summary>
internal static class MenuColors
{
    public static Color Text { get; } = ColorTranslator.FromHtml("#e6e6e6");
    public static Color Border { get; } = ColorTranslator.FromHtml("#4a4b4e");
    public static Color Bar { get; } = ColorTranslator.FromHtml("#1e1f22");

    /// <summary>Draws the menu bar and its drop-downs in the palette: bars in Bar, the item under the mouse and the frames in Border.</summary>
    public static ToolStripRenderer Renderer() => new ToolStripProfessionalRenderer(new Table());

    private sealed class Table : ProfessionalColorTable
    {
        public override Color MenuStripGradientBegin => Bar;
        public override Color MenuStripGradientEnd => Bar;
        public override Color ToolStripDropDownBackground => Bar;
        public override Color ImageMarginGradientBegin => Bar;
        public override Color ImageMarginGradientMiddle => Bar;
        public override Color ImageMarginGradientEnd => Bar;
        public override Color MenuItemPressedGradientBegin => Bar;
        public override Color MenuItemPressedGradientEnd => Bar;
        public override Color MenuItemSelected => Border;
        public override Color MenuItemSelectedGradientBegin => Border;
        public override Color MenuItemSelectedGradientEnd => Border;
        public override Color MenuItemBorder => Border;
        public override Color MenuBorder => Border;
        public override Color SeparatorDark => Border;
    }
}
