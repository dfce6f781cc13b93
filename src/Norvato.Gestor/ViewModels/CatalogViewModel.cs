/*
 * Shows four catalogs, each in its own section of the same type, all backed by one CatalogService.
 * The parent's LoadAsync awaits the sections one after another and keeps its own status, apart
 * from theirs. Each section holds a list from the service and an edit form bound to the selected
 * item. Selecting an item copies it into the form. Saving or toggling calls the service, then
 * reloads the list, which reselects the first item. Command availability follows IsBusy, Name and
 * SelectedItem.
 */
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using System.Collections.ObjectModel;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Gerencia os cadastros auxiliares, exibindo cada catálogo em uma seção própria.
/// </summary>
public sealed class CatalogViewModel : ViewModelBase
{
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;

    /// <summary>
    /// The four sections share the one service and differ only in kind and title.
    /// </summary>
    public CatalogViewModel(CatalogService catalogService)
    {
        Brands = new CatalogSectionViewModel(catalogService, CatalogKind.Brand, "Marcas");
        Categories = new CatalogSectionViewModel(catalogService, CatalogKind.Category, "Categorias");
        Sizes = new CatalogSectionViewModel(catalogService, CatalogKind.Size, "Tamanhos");
        Colors = new CatalogSectionViewModel(catalogService, CatalogKind.Color, "Cores");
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
        // RefreshCommand's predicate reads IsBusy, so it is told to re-check whenever the flag
        // actually changes.
        private set { if (SetProperty(ref isBusy, value)) RefreshCommand.RaiseCanExecuteChanged(); }
    }

    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            // Sections load in sequence, not in parallel; each catches its own load errors and
            // reports them in its own StatusMessage and HasError.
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
/// Permite incluir, editar, ativar e desativar registros de um catálogo.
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
        // Save needs a non-blank Name, and Name's setter raises SaveCommand.RaiseCanExecuteChanged
        // so the button follows typing. New and Cancel both just reset the form.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Name));
        NewCommand = new RelayCommand(_ => ResetForm());
        CancelCommand = new RelayCommand(_ => ResetForm());
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        ToggleActiveCommand = new AsyncRelayCommand(ToggleActiveAsync, () => !IsBusy && SelectedItem is not null);
    }

    public string Title { get; }
    public ObservableCollection<CatalogListItem> Items { get; } = [];

    /// <summary>
    /// At most one optional field shows per kind: description for categories, hex code for colors,
    /// sort order for sizes, and none for brands.
    /// </summary>
    public bool ShowsDescription => kind == CatalogKind.Category;
    public bool ShowsHexCode => kind == CatalogKind.Color;
    public bool ShowsSortOrder => kind == CatalogKind.Size;

    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ToggleActiveCommand { get; }

    public CatalogListItem? SelectedItem
    {
        get => selectedItem;
        // Choosing an item copies its values into the form fields; setting null leaves the form as
        // it is.
        set { if (SetProperty(ref selectedItem, value)) LoadSelected(); }
    }

    public string Name { get => name; set { if (SetProperty(ref name, value)) SaveCommand.RaiseCanExecuteChanged(); } }
    public string Description { get => description; set => SetProperty(ref description, value); }
    public string HexCode { get => hexCode; set => SetProperty(ref hexCode, value); }
    public int SortOrder { get => sortOrder; set => SetProperty(ref sortOrder, value); }
    public bool IsActive { get => isActive; set => SetProperty(ref isActive, value); }
    /// <summary>
    /// FormTitle is computed from IsEditing, so its change must be announced here.
    /// </summary>
    public bool IsEditing { get => isEditing; private set { if (SetProperty(ref isEditing, value)) OnPropertyChanged(nameof(FormTitle)); } }

    public bool IsBusy
    {
        get => isBusy;
        // All three predicates read IsBusy, so each command is asked to re-check.
        private set { if (SetProperty(ref isBusy, value)) { SaveCommand.RaiseCanExecuteChanged(); RefreshCommand.RaiseCanExecuteChanged(); ToggleActiveCommand.RaiseCanExecuteChanged(); } }
    }

    /// <summary>
    /// With Title "Marcas" this reads "Editar marcas" while editing and "Nova entrada em marcas"
    /// otherwise.
    /// </summary>
    public string FormTitle => IsEditing ? $"Editar {Title.ToLowerInvariant()}" : $"Nova entrada em {Title.ToLowerInvariant()}";

    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var entries = await catalogService.GetAsync(kind, true);
            // Items is get-only, so it is cleared and refilled rather than replaced.
            Items.Clear();
            foreach (var entry in entries) Items.Add(entry);
            // Reselecting the first entry refills the form through LoadSelected; on an empty list
            // SelectedItem becomes null and the form keeps its previous values.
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
            // SelectedItem?.Id is null when nothing is selected, as after New or Cancel; every
            // field is sent whatever the kind, including the ones this section hides.
            var result = await catalogService.SaveAsync(kind, SelectedItem?.Id, Name, Description, HexCode, SortOrder, IsActive);
            // After a save the list is reloaded and the first item reselected, so the form follows
            // the refreshed data; a refused save keeps the form. The message is shown after it.
            if (result.Succeeded) await LoadAsync();
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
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
            // The requested state is the opposite of the selected item's current IsActive.
            var result = await catalogService.SetActiveAsync(kind, SelectedItem.Id, !SelectedItem.IsActive);
            // LoadAsync clears StatusMessage and HasError, so the result is written after it; the
            // reload also moves the selection back to the first item.
            await LoadAsync();
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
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
        // The item's HexCode may be null; the form keeps an empty string instead.
        HexCode = SelectedItem.HexCode ?? string.Empty;
        SortOrder = SelectedItem.SortOrder;
        IsActive = SelectedItem.IsActive;
    }

    private void ResetForm()
    {
        // Clearing the selection first makes a following save pass a null Id; LoadSelected returns
        // early on null, so it leaves the fields to the lines below.
        SelectedItem = null;
        IsEditing = false;
        Name = string.Empty;
        Description = string.Empty;
        HexCode = string.Empty;
        // A new entry's sort order defaults to the item count: with three items it starts at 3.
        SortOrder = Items.Count;
        IsActive = true;
        StatusMessage = string.Empty;
        HasError = false;
    }
}
