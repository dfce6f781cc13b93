/*
 * Wraps a catalog color's id, name and optional hex code, copied once at construction, with a
 * selection flag that raises change notification when toggled.
 */
namespace Norvato.Gestor.ViewModels;

public sealed class ColorSelectionItem : ObservableObject
{
    private bool isSelected;

    public ColorSelectionItem(Models.CatalogListItem color)
    {
        Id = color.Id;
        Name = color.Name;
        HexCode = color.HexCode;
    }

    public Guid Id { get; }

    public string Name { get; }

    public string? HexCode { get; }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
