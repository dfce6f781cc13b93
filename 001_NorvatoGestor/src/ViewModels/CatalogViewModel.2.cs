using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Catalog screen with one editable section per catalog kind. Refresh reloads all four.
/// </summary>
public sealed class CatalogViewModel : ViewModelBase
{
    private bool isBusy;
    private bool hasError;
    private string statusMessage = string.Empty;

    public CatalogViewModel(CatalogService catalogService)
    {
        Brands = new CatalogSectionViewModel(catalogService, CatalogKind.Brand, "Marcas");
        Categories = new CatalogSectionViewModel(catalogService, CatalogKind.Category, "Categorias");
        Sizes = new CatalogSectionViewModel(catalogService, CatalogKind.Size, "Tamanhos");
        Colors = new CatalogSectionViewModel(catalogService, CatalogKind.Color, "Cores");

        // Refresh is disabled while IsBusy is true. The IsBusy setter raises CanExecuteChanged, so
        // the button re-enables when loading ends.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public override string Title => "Catálogos";
    public CatalogSectionViewModel Brands { get; }
    public CatalogSectionViewModel Categories { get; }
    public CatalogSectionViewModel Sizes { get; }
    public CatalogSectionViewModel Colors { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value)) RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public bool HasError
    {
        get => hasError;
        private set => SetProperty(ref hasError, value);
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            // Sections load one after another. Each section's LoadAsync catches its own failure
            // and reports it on that section's HasError and StatusMessage.
            await Brands.LoadAsync();
            await Categories.LoadAsync();
            await Sizes.LoadAsync();
            await Colors.LoadAsync();
            StatusMessage = "Catálogos carregados com sucesso.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os catálogos.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// Edits one CatalogKind. A single form serves both new entries and edits. A selected item means
/// edit, and no selection means create.
/// </summary>
public sealed class CatalogSectionViewModel : ObservableObject
{
    private readonly CatalogService catalogService;
    private readonly CatalogKind kind;
    private CatalogListItem? selectedItem;
    private string name = string.Empty;
    private string description = string.Empty;
    private string hexCode = string.Empty;
    private int sortOrder;
    private bool isActive = true;
    private bool isEditing;
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;

    public CatalogSectionViewModel(CatalogService catalogService, CatalogKind kind, string title)
    {
        this.catalogService = catalogService;
        this.kind = kind;
        Title = title;

        // Save needs a non-blank Name. The Name setter raises CanExecuteChanged, so this check
        // runs again as the user types.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Name));
        // New and Cancel do the same thing: both clear the selection and the form.
        NewCommand = new RelayCommand(_ => ResetForm());
        CancelCommand = new RelayCommand(_ => ResetForm());
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        ToggleActiveCommand = new AsyncRelayCommand(ToggleActiveAsync, () => !IsBusy && SelectedItem is not null);
    }

    public string Title { get; }
    /// <summary>
    /// Only categories show a description, only colors show a hex code, and only sizes show a sort
    /// order. The hidden values are still passed to SaveAsync.
    /// </summary>
    public bool ShowsDescription => kind == CatalogKind.Category;
    public bool ShowsHexCode => kind == CatalogKind.Color;
    public bool ShowsSortOrder => kind == CatalogKind.Size;

    public ObservableCollection<CatalogListItem> Items { get; } = [];
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ToggleActiveCommand { get; }

    public CatalogListItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            // Selecting an item copies its fields into the form. Selecting null leaves the form
            // unchanged, so ResetForm clears the fields itself.
            if (SetProperty(ref selectedItem, value)) LoadSelected();
        }
    }

    public string Name
    {
        get => name;
        set
        {
            if (SetProperty(ref name, value)) SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string Description
    {
        get => description;
        set => SetProperty(ref description, value);
    }

    public string HexCode
    {
        get => hexCode;
        set => SetProperty(ref hexCode, value);
    }

    public int SortOrder
    {
        get => sortOrder;
        set => SetProperty(ref sortOrder, value);
    }

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }

    public bool IsEditing
    {
        get => isEditing;
        private set
        {
            if (SetProperty(ref isEditing, value)) OnPropertyChanged(nameof(FormTitle));
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                RefreshCommand.RaiseCanExecuteChanged();
                ToggleActiveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Title is lowercased, so "Cores" gives "Editar cores" or "Nova entrada em cores".
    /// </summary>
    public string FormTitle => IsEditing ? $"Editar {Title.ToLowerInvariant()}" : $"Nova entrada em {Title.ToLowerInvariant()}";

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public bool HasError
    {
        get => hasError;
        private set => SetProperty(ref hasError, value);
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var items = await catalogService.GetAsync(kind, true);
            Items.Clear();
            foreach (var item in items) Items.Add(item);
            // After every load the first item is selected, so the form reopens in edit mode on
            // that item. It opens empty only when the list is empty.
            SelectedItem = Items.FirstOrDefault();
        }
        catch
        {
            HasError = true;
            StatusMessage = $"Não foi possível carregar {Title.ToLowerInvariant()}.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            // A null SelectedItem creates a new entry. Otherwise the selected item is updated.
            var result = await catalogService.SaveAsync(kind, SelectedItem?.Id, Name, Description, HexCode, SortOrder, IsActive);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            await LoadAsync();
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível salvar o item.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleActiveAsync()
    {
        if (SelectedItem is null) return;
        IsBusy = true;
        try
        {
            // Sends the opposite of the selected item's current IsActive.
            var result = await catalogService.SetActiveAsync(kind, SelectedItem.Id, !SelectedItem.IsActive);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            await LoadAsync();
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível alterar a situação do item.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void LoadSelected()
    {
        if (SelectedItem is null) return;
        IsEditing = true;
        Name = SelectedItem.Name;
        Description = SelectedItem.Description;
        HexCode = SelectedItem.HexCode ?? string.Empty;
        SortOrder = SelectedItem.SortOrder;
        IsActive = SelectedItem.IsActive;
    }

    private void ResetForm()
    {
        // Selection is cleared first so that the next save creates an entry instead of updating
        // one.
        SelectedItem = null;
        IsEditing = false;
        Name = string.Empty;
        Description = string.Empty;
        HexCode = string.Empty;
        // A new entry's sort order defaults to the current item count. For example, 5 loaded sizes
        // give 5.
        SortOrder = Items.Count;
        IsActive = true;
        StatusMessage = string.Empty;
        HasError = false;
    }
}
