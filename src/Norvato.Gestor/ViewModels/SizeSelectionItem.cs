/*
 * Holds selectable size entries that carry a stock count, and builds a fixed numeric grade of them
 * from 33 to 44. A selected entry's label shows its stock beside the name. The factory can
 * pre-select the entries whose names appear in a given list.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Norvato.Gestor.ViewModels;

public sealed class SizeSelectionItem : ObservableObject
{
    private bool isSelected;
    private int stockQuantity;

    public SizeSelectionItem(Guid? id, string name, bool isSelected = false, int stockQuantity = 0)
    {
        Id = id;
        Name = name;
        this.isSelected = isSelected;
        this.stockQuantity = stockQuantity;
    }

    public Guid? Id { get; }

    public string Name { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (SetProperty(ref isSelected, value))
            {
                OnPropertyChanged(nameof(Label));
            }
        }
    }

    public int StockQuantity
    {
        get => stockQuantity;
        set
        {
            // Negative stock is clamped to zero, e.g. -3 is stored as 0.
            if (value < 0)
            {
                value = 0;
            }

            SetProperty(ref stockQuantity, value);
        }
    }

    /// <summary>
    /// Example: name "38" with stock 5 reads "38  (5)" when selected and "38" otherwise; stock
    /// changes alone do not re-announce Label, RefreshLabel does.
    /// </summary>
    public string Label => IsSelected ? $"{Name}  ({StockQuantity})" : Name;

    public void RefreshLabel() => OnPropertyChanged(nameof(Label));
}

public static class SizeGradeFactory
{
    public const int MinimumNumber = 33;

    public const int MaximumNumber = 44;

    public static ObservableCollection<SizeSelectionItem> CreateDefault()
    {
        var items = new ObservableCollection<SizeSelectionItem>();

        for (var number = MinimumNumber; number <= MaximumNumber; number++)
        {
            items.Add(new SizeSelectionItem(null, number.ToString(CultureInfo.InvariantCulture), false));
        }

        return items;
    }

    public static ObservableCollection<SizeSelectionItem> CreateFromNames(IEnumerable<string> names)
    {
        var items = CreateDefault();
        // Matching ignores case, a null sequence selects nothing, and names outside 33–44 are
        // simply dropped.
        var selected = new HashSet<string>(names ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            item.IsSelected = selected.Contains(item.Name);
        }

        return items;
    }

    public static bool IsNumber(string value)
    {
        // Trims first, then accepts one to three digits: " 38 " passes, "1000" and "3a" fail.
        return !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value.Trim(), @"^\d{1,3}$");
    }
}
