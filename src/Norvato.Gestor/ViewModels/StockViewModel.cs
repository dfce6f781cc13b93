/*
 * Drives a stock screen. LoadAsync asks StockService for items matching the search text and the
 * two stock flags, fills Items, selects the first one and loads its movement history into
 * Movements. Choosing another item reloads that history, and clearing the selection empties it.
 * ApplyMovementAsync builds a movement for the selected variant from the form fields and, on
 * success, resets the form and reloads everything. IsBusy gates all three async commands, and each
 * settable property used in a command's condition re-raises that command's state when it changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class StockViewModel : ViewModelBase
{
    private readonly StockService stockService;
    private StockItem? selectedItem;
    private string searchText = string.Empty;
    private bool onlyLowStock;
    private bool onlyOutOfStock;
    /// <summary>
    /// Movement code sent to the service. It starts as ENTRY, the first code in
    /// MovementTypeOptions, and ResetMovement sets it back to ENTRY.
    /// </summary>
    private string movementType = "ENTRY";
    /// <summary>
    /// Kept as text so the view can bind any input. ApplyMovementAsync parses it to an int only
    /// when a movement is applied.
    /// </summary>
    private string quantityText = "1";
    private string reason = string.Empty;
    private string reference = string.Empty;
    private string notes = string.Empty;
    private bool isBusy;
    private bool hasError;
    private string statusMessage = string.Empty;

    public StockViewModel(StockService stockService, bool canEdit)
    {
        this.stockService = stockService;
        CanEdit = canEdit;

        // Pairs each code sent to StockService with the Portuguese label shown to the user.
        // MovementTypeLabel looks up labels here by code.
        MovementTypeOptions =
        [
            new MovementTypeOption("ENTRY", "Entrada"),
            new MovementTypeOption("EXIT", "Saída"),
            new MovementTypeOption("ADJUSTMENT", "Ajuste"),
            new MovementTypeOption("INVENTORY", "Inventário")
        ];

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // Applying needs edit rights, no running operation, a selected item and a non-blank
        // reason. The quantity is not checked here; it is validated when the command runs.
        ApplyCommand = new AsyncRelayCommand(
            ApplyMovementAsync,
            () => CanEdit && !IsBusy && SelectedItem is not null && !string.IsNullOrWhiteSpace(Reason));
        ClearMovementCommand = new RelayCommand(_ => ResetMovement());
        RefreshHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync, () => !IsBusy && SelectedItem is not null);
    }

    public ObservableCollection<StockItem> Items { get; } = [];

    public ObservableCollection<StockMovementListItem> Movements { get; } = [];

    public override string Title => "Estoque";

    public bool CanEdit { get; }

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
            // After a real change, this re-evaluates the two commands that depend on a selection.
            // It then starts loading the new item's history without awaiting it, so failures
            // surface only through the HasError and StatusMessage values set inside
            // LoadHistoryAsync.
            if (SetProperty(ref selectedItem, value))
            {
                ApplyCommand.RaiseCanExecuteChanged();
                RefreshHistoryCommand.RaiseCanExecuteChanged();
                if (value is not null)
                {
                    _ = LoadHistoryAsync();
                }
                else
                {
                    // No item, no history: the previous item's movements are not left on screen.
                    Movements.Clear();
                }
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
    /// Falls back to the ENTRY label when MovementType holds a code that is not listed in
    /// MovementTypeOptions.
    /// </summary>
    public string MovementTypeLabel =>
        MovementTypeOptions.FirstOrDefault(item => item.Code == MovementType)?.Label ?? "Entrada";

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
            // Reason is part of ApplyCommand's condition, so each change re-checks whether the
            // command is enabled.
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
            // All three async commands test IsBusy, so each one is re-evaluated whenever the flag
            // flips.
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                ApplyCommand.RaiseCanExecuteChanged();
                RefreshHistoryCommand.RaiseCanExecuteChanged();
            }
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

    /// <summary>
    /// Carrega o estoque, aplica os filtros atuais e seleciona a primeira variante.
    /// </summary>
    public async Task LoadAsync()
    {
        // Clears the previous error before loading so a stale message is not shown next to fresh
        // data.
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            var items = await stockService
                .GetItemsAsync(SearchText, OnlyLowStock, OnlyOutOfStock)
                .ConfigureAwait(true);

            // Items is refilled in place because the property is get-only, so bound views keep the
            // same collection instance.
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }

            // Selects the first result. When the filters match nothing this is null, and the
            // setter then clears Movements.
            SelectedItem = Items.FirstOrDefault();
            if (SelectedItem is not null)
            {
                await LoadHistoryAsync().ConfigureAwait(true);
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
    /// Does not touch IsBusy, so it can run while LoadAsync holds the flag or on its own after a
    /// selection change. A failure only sets the error flag and message.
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
            var movements = await stockService
                .GetMovementsAsync(SelectedItem.VariantId)
                .ConfigureAwait(true);

            Movements.Clear();
            foreach (var movement in movements)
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
        // Rejects text that is not a plain integer under the invariant culture, e.g. "2,5" or
        // "abc". NumberStyles.Integer allows a leading sign, so "-3" parses to -3 and is sent as
        // it is.
        if (SelectedItem is null || !int.TryParse(
                QuantityText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var quantity))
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
            // Sends the selected variant's id and the current form values. The returned result
            // carries a message whether the movement was accepted or not.
            var result = await stockService.ApplyMovementAsync(new StockMovementRequest
            {
                VariantId = SelectedItem.VariantId,
                MovementType = MovementType,
                Quantity = quantity,
                Reason = Reason,
                Reference = Reference,
                Notes = Notes
            }).ConfigureAwait(true);

            // On success, the form is reset and the list is reloaded so the shown items reflect
            // the new movement.
            if (result.Succeeded)
            {
                ResetMovement();
                await LoadAsync().ConfigureAwait(true);
            }

            // Set after the reload, so the service message is what remains on screen, for success
            // and failure alike.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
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

    /// <summary>
    /// Restores the form defaults: ENTRY, quantity 1 and blank text fields. Blanking Reason also
    /// disables ApplyCommand until a new reason is typed.
    /// </summary>
    private void ResetMovement()
    {
        MovementType = "ENTRY";
        QuantityText = "1";
        Reason = string.Empty;
        Reference = string.Empty;
        Notes = string.Empty;
    }
}

/// <summary>
/// Code is the value sent in a movement request; Label is the text the view shows.
/// </summary>
public sealed record MovementTypeOption(string Code, string Label);
