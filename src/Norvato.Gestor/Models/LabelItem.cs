namespace Norvato.Gestor.Models;

/// <summary>Bar and space widths in modules, starting with a bar, and the text printed under them.</summary>
public sealed record BarcodeData(string Text, IReadOnlyList<int> ModuleWidths);

/// <summary>One printed label of a variant.</summary>
public sealed class LabelItem
{
    public Guid ProductId { get; init; }
    public Guid VariantId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string InternalCode { get; init; } = string.Empty;
    public string SizeName { get; init; } = string.Empty;
    public string ColorName { get; init; } = string.Empty;
    public string BarcodeText { get; init; } = string.Empty;
    public decimal SalePrice { get; init; }
    public bool ShowPrice { get; init; }
    public required BarcodeData Barcode { get; init; }
}

public sealed class LabelRequest
{
    public Guid VariantId { get; init; }
    public int Quantity { get; init; }
    public bool ShowPrice { get; init; }
    public LabelTemplateKind Template { get; init; }
}
