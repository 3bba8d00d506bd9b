/*
 * Two panel layouts, TwoLine and FourLine, with implicit values zero and one.
 */
namespace Workbench.Core.Enums
{
    public enum PanelStyle
    {
        TwoLine,
        FourLine
    }
}
