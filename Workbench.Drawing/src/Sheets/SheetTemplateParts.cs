namespace Workbench.Drawing.Sheets;

/// <summary>A title block field: its name, label, cell and value placement.</summary>
public sealed record FieldDef(string Name, string Label, Box Cell,
                       double ValueHeight = 3.2, Pt? ValueAt = null);

/// <summary>Table column: header, width and the key of its value.</summary>
public sealed record BomColumn(string Header, double Width, string Key, TextAnchor Anchor = TextAnchor.Left);

/// <summary>Where the BOM table is printed on the sheet plus its columns.</summary>
public sealed record BomTable(Box Area, IReadOnlyList<BomColumn> Columns, double HeaderHeight = 7, double RowHeight = 7);
