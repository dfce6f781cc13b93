namespace Norvato.Gestor.Models;

/// <summary>
/// One brand, category, size or colour as the catalog lists show it; each kind fills only its own
/// extra field.
/// </summary>
public sealed class CatalogListItem
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? HexCode { get; init; }
    public int SortOrder { get; init; }
    public bool IsActive { get; init; }
}
