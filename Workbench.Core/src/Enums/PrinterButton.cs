/*
 * Buttons that can be pressed, as passed to IWorkbenchPrinter.PressButton.
 */
namespace Workbench.Core.Enums
{
    public enum PrinterButton
    {
        Left,
        Middle,
        Right,
        Up,
        Down,
        Cancel
    }
}
