/*
 * Enumerates the four corners of a rectangular area by position.
 */
namespace Workbench.Drawing.Sheets;

public enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }
