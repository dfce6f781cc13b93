using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// View model for the stock screen: lists items under the search and filter flags, shows the
/// selected item's movement history and records one movement at a time. Editing commands stay
/// disabled unless CanEdit was true at construction.
/// </summary>
public sealed class StockViewModel : ViewModelBase
{
    private readonly StockService stockService;
    private StockItem? selectedItem;
    private string searchText = string.Empty;
    private bool onlyLowStock;
    private bool onlyOutOfStock;
    /// <summary>
    /// Movement codes are the English strings sent to the service; MovementTypeOptions only maps
    /// them to the Portuguese labels shown on screen.
    /// </summary>
    private string movementType = "ENTRY";
    private string quantityText = "1";
    private string reason = string.Empty;
    private string reference = string.Empty;
    private string notes = string.Empty;
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;

    public StockViewModel(StockService stockService, bool canEdit)
    {
        this.stockService = stockService;
        CanEdit = canEdit;
        MovementTypeOptions =
        [
            new MovementTypeOption("ENTRY", "Entrada"),
            new MovementTypeOption("EXIT", "Saída"),
            new MovementTypeOption("ADJUSTMENT", "Ajuste"),
            new MovementTypeOption("INVENTORY", "Inventário")
        ];
        // Every async command is gated on IsBusy, so the IsBusy setter must raise
        // CanExecuteChanged on each of them or buttons stay stuck.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        ApplyCommand = new AsyncRelayCommand(
            ApplyMovementAsync,
            () => CanEdit && !IsBusy && SelectedItem is not null && !string.IsNullOrWhiteSpace(Reason));
        ClearMovementCommand = new RelayCommand(_ => ResetMovement());
        RefreshHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync, () => !IsBusy && SelectedItem is not null);
    }

    public override string Title => "Estoque";
    public bool CanEdit { get; }
    public ObservableCollection<StockItem> Items { get; } = [];
    public ObservableCollection<StockMovementListItem> Movements { get; } = [];
    public IReadOnlyList<MovementTypeOption> MovementTypeOptions { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand ClearMovementCommand { get; }
    public AsyncRelayCommand RefreshHistoryCommand { get; }

    public StockItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the same item
            // neither reloads history nor re-raises command state.
            if (!SetProperty(ref selectedItem, value))
            {
                return;
            }

            ApplyCommand.RaiseCanExecuteChanged();
            RefreshHistoryCommand.RaiseCanExecuteChanged();
            if (value is not null)
            {
                // Fire-and-forget: errors are caught inside LoadHistoryAsync, and this load does
                // not set IsBusy, so other commands stay enabled while it runs.
                _ = LoadHistoryAsync();
            }
        }
    }

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public bool OnlyLowStock
    {
        get => onlyLowStock;
        set => SetProperty(ref onlyLowStock, value);
    }

    public bool OnlyOutOfStock
    {
        get => onlyOutOfStock;
        set => SetProperty(ref onlyOutOfStock, value);
    }

    public string MovementType
    {
        get => movementType;
        set
        {
            if (SetProperty(ref movementType, value))
            {
                OnPropertyChanged(nameof(MovementTypeLabel));
            }
        }
    }

    /// <summary>
    /// Falls back to "Entrada" when MovementType holds a code not in MovementTypeOptions.
    /// </summary>
    public string MovementTypeLabel => MovementTypeOptions.FirstOrDefault(item => item.Code == MovementType)?.Label
                                       ?? "Entrada";

    public string QuantityText
    {
        get => quantityText;
        set => SetProperty(ref quantityText, value);
    }

    public string Reason
    {
        get => reason;
        set
        {
            // Apply is enabled only with a non-blank Reason, so each change must re-evaluate it.
            if (SetProperty(ref reason, value))
            {
                ApplyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Reference
    {
        get => reference;
        set => SetProperty(ref reference, value);
    }

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!SetProperty(ref isBusy, value))
            {
                return;
            }

            RefreshCommand.RaiseCanExecuteChanged();
            ApplyCommand.RaiseCanExecuteChanged();
            RefreshHistoryCommand.RaiseCanExecuteChanged();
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
            var results = await stockService.GetItemsAsync(SearchText, OnlyLowStock, OnlyOutOfStock);
            Items.Clear();
            foreach (var item in results)
            {
                Items.Add(item);
            }

            // Setting SelectedItem here already starts a history load through the setter, and the
            // awaited call below loads it again; both write into Movements.
            SelectedItem = Items.FirstOrDefault();
            if (SelectedItem is not null)
            {
                await LoadHistoryAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o estoque.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Leaves IsBusy alone, because LoadAsync calls it while already busy and clearing the flag
    /// here would unlock commands early.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        if (SelectedItem is null)
        {
            Movements.Clear();
            return;
        }

        try
        {
            var results = await stockService.GetMovementsAsync(SelectedItem.VariantId);
            Movements.Clear();
            foreach (var movement in results)
            {
                Movements.Add(movement);
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o histórico.";
        }
    }

    private async Task ApplyMovementAsync()
    {
        // Quantity is parsed with the invariant culture and accepts a leading sign, so "-3"
        // parses; sign and range rules for each movement type are left to StockService.
        if (SelectedItem is null
            || !int.TryParse(QuantityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantity))
        {
            HasError = true;
            StatusMessage = "Informe uma quantidade válida.";
            return;
        }

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            var result = await stockService.ApplyMovementAsync(new StockMovementRequest
            {
                VariantId = SelectedItem.VariantId,
                MovementType = MovementType,
                Quantity = quantity,
                Reason = Reason,
                Reference = Reference,
                Notes = Notes
            });

            // A rejected movement is not an exception: the service's message is shown and the form
            // keeps its input for correction.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // Reset before reloading so the cleared form is visible while the list refreshes;
                // LoadAsync then reselects the first item, not the one just moved.
                ResetMovement();
                await LoadAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível registrar a movimentação.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ResetMovement()
    {
        MovementType = "ENTRY";
        QuantityText = "1";
        Reason = string.Empty;
        Reference = string.Empty;
        Notes = string.Empty;
    }
}
