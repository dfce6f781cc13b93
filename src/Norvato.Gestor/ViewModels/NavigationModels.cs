/*
 * Supplies the observable pieces of the side navigation: groups with an expansion flag and child
 * items, items carrying a title, subtitle and the screen object they show, and a base class that
 * raises PropertyChanged only when a value actually changes.
 */
using System.Collections.ObjectModel;

namespace Norvato.Gestor.ViewModels;

public sealed class NavigationGroup(string title, string subtitle) : ObservableObject
{
    private bool isExpanded;

    public ObservableCollection<NavigationItem> Children { get; } = [];

    public string Title { get; } = title;

    public string Subtitle { get; } = subtitle;

    public bool IsExpanded
    {
        get => isExpanded;
        set => SetProperty(ref isExpanded, value);
    }

    /// <summary>
    /// Setting true raises PropertyChanged only when the group was collapsed.
    /// </summary>
    public void Expand() => IsExpanded = true;
}

public abstract class ViewModelBase : ObservableObject
{
    public abstract string Title { get; }
}

public sealed class NavigationItem(string title, string subtitle, object content) : ObservableObject
{
    private bool isSelected;

    public string Title { get; } = title;

    public string Subtitle { get; } = subtitle;

    public object Content { get; } = content;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the type's default equality comparer; on equal values it leaves the field
    /// alone, raises nothing and returns false, which callers use to skip follow-up work.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
