namespace Workbench.Piping.Production;

/// <summary>How parts are grouped into stock items.</summary>
public enum StockGrouping
{
    /// <summary>
    /// Parts are grouped by stock name or by their dimensions.
    /// </summary>
    StockName,
    Dimensions
}
