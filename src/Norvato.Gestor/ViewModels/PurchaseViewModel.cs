/*
 * Backs a purchase-entry screen. LoadAsync fills the supplier, stock-variant, purchase and
 * expense-category lists from their services and selects the first entry of each. The user then
 * builds a draft one variant at a time, and SaveAsync sends the supplier, the header fields and
 * the items to PurchaseService.CreateAsync. Quantity, cost and discount are kept as text and
 * parsed only when an item is added, so bad input sets an error message instead of throwing.
 * Setters raise CanExecuteChanged on the commands whose predicates read them. TotalText is
 * re-announced by hand after each change to the items or the purchase discount.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class PurchaseViewModel : ViewModelBase
{
    private readonly PurchaseService purchaseService;
    private readonly SupplierService supplierService;
    private readonly StockService stockService;
    private readonly FinancialService financialService;
    private SupplierListItem? selectedSupplier;
    private StockItem? selectedVariant;
    private PurchaseDraftItem? selectedItem;
    private DateTime purchaseDate = DateTime.Today;
    private string documentNumber = string.Empty;
    /// <summary>
    /// Matches the first entry of PaymentMethods and the value ResetForm restores.
    /// </summary>
    private string paymentMethod = "Dinheiro";
    private string notes = string.Empty;
    private string quantityText = "1";
    private string unitCostText = "0";
    private string itemDiscountText = "0";
    /// <summary>
    /// Held as a decimal and bound directly, unlike the per-item cost and discount, which arrive as
    /// text and go through TryParseMoney.
    /// </summary>
    private decimal purchaseDiscount;
    private string statusMessage = string.Empty;
    private bool isBusy;
    private bool hasError;
    private bool generatePayable;
    /// <summary>
    /// The default due date is 30 days from today, the same as ResetForm sets.
    /// </summary>
    private DateTime payableDueDate = DateTime.Today.AddDays(30);
    private FinancialCategoryListItem? selectedPayableCategory;

    public ObservableCollection<PurchaseListItem> Purchases { get; } = new();
    public ObservableCollection<SupplierListItem> Suppliers { get; } = new();
    public ObservableCollection<StockItem> Variants { get; } = new();
    public ObservableCollection<PurchaseDraftItem> Items { get; } = new();
    public ObservableCollection<FinancialCategoryListItem> PayableCategories { get; } = new();

    public PurchaseViewModel(PurchaseService purchaseService, SupplierService supplierService, StockService stockService, FinancialService financialService, bool canEdit, bool canGeneratePayable)
    {
        this.purchaseService = purchaseService;
        this.supplierService = supplierService;
        this.stockService = stockService;
        this.financialService = financialService;
        CanEdit = canEdit;
        CanGeneratePayable = canGeneratePayable;
        PaymentMethods = new[] { "Dinheiro", "PIX", "Cartão de débito", "Cartão de crédito", "Boleto", "Outro" };

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new RelayCommand(_ => ResetForm(), _ => CanEdit);
        // This only checks that the quantity text is non-blank; AddItem does the real numeric
        // checks and reports failures through StatusMessage.
        AddItemCommand = new RelayCommand(_ => AddItem(), _ => CanEdit && SelectedVariant != null && !string.IsNullOrWhiteSpace(QuantityText));
        RemoveItemCommand = new RelayCommand(_ => RemoveSelectedItem(), _ => CanEdit && SelectedItem != null);
        // A save needs a supplier and at least one item. IsBusy disables the command while a save
        // or load is in flight, which blocks a second concurrent CreateAsync.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit && !IsBusy && SelectedSupplier != null && Items.Count > 0);
    }

    public override string Title => "Compras";
    public bool CanEdit { get; }
    public bool CanGeneratePayable { get; }
    public IReadOnlyList<string> PaymentMethods { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand AddItemCommand { get; }
    public RelayCommand RemoveItemCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }

    public SupplierListItem? SelectedSupplier
    {
        get => selectedSupplier;
        set { if (SetProperty(ref selectedSupplier, value)) SaveCommand.RaiseCanExecuteChanged(); }
    }

    public StockItem? SelectedVariant
    {
        get => selectedVariant;
        set
        {
            // Picking a variant prefills its cost in pt-BR format, which TryParseMoney reads back
            // first.
            if (SetProperty(ref selectedVariant, value) && value is not null)
                UnitCostText = value.CostPrice.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
            // Raised even when the value is unchanged, because the AddItem predicate reads
            // SelectedVariant.
            AddItemCommand.RaiseCanExecuteChanged();
        }
    }

    public PurchaseDraftItem? SelectedItem
    {
        get => selectedItem;
        set { if (SetProperty(ref selectedItem, value)) RemoveItemCommand.RaiseCanExecuteChanged(); }
    }

    public DateTime PurchaseDate { get => purchaseDate; set => SetProperty(ref purchaseDate, value); }
    public string DocumentNumber { get => documentNumber; set => SetProperty(ref documentNumber, value); }
    public string PaymentMethod { get => paymentMethod; set => SetProperty(ref paymentMethod, value); }
    public string Notes { get => notes; set => SetProperty(ref notes, value); }

    public string QuantityText
    {
        get => quantityText;
        set { if (SetProperty(ref quantityText, value)) AddItemCommand.RaiseCanExecuteChanged(); }
    }

    public string UnitCostText { get => unitCostText; set => SetProperty(ref unitCostText, value); }
    public string ItemDiscountText { get => itemDiscountText; set => SetProperty(ref itemDiscountText, value); }

    public decimal PurchaseDiscount
    {
        get => purchaseDiscount;
        // TotalText is computed, so it has to be announced here for the displayed total to follow
        // the discount.
        set { if (SetProperty(ref purchaseDiscount, value)) OnPropertyChanged(nameof(TotalText)); }
    }

    /// <summary>
    /// Each line contributes quantity times unit cost minus its discount, and then the purchase
    /// discount is subtracted. Example: 3 × 10.00 − 2.00 = 28 and 1 × 5.00 − 0 = 5 give 33, minus a
    /// purchase discount of 3 gives 30, formatted as currency in the current culture.
    /// </summary>
    public string TotalText => (Items.Sum(item => item.Quantity * item.UnitCost - item.Discount) - PurchaseDiscount).ToString("C2");

    public bool IsBusy
    {
        get => isBusy;
        // Both Refresh and Save read IsBusy in their predicates, so each busy transition
        // re-evaluates them.
        private set { if (SetProperty(ref isBusy, value)) { RefreshCommand.RaiseCanExecuteChanged(); SaveCommand.RaiseCanExecuteChanged(); } }
    }

    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }

    public bool GeneratePayable
    {
        get => generatePayable;
        set
        {
            if (SetProperty(ref generatePayable, value))
            {
                OnPropertyChanged(nameof(ShowsPayableOptions));
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// CanGeneratePayable is fixed at construction, so only the GeneratePayable setter needs to
    /// announce this property.
    /// </summary>
    public bool ShowsPayableOptions => GeneratePayable && CanGeneratePayable;
    public DateTime PayableDueDate { get => payableDueDate; set => SetProperty(ref payableDueDate, value); }
    public FinancialCategoryListItem? SelectedPayableCategory { get => selectedPayableCategory; set => SetProperty(ref selectedPayableCategory, value); }

    /// <summary>
    /// The fetches run one after another. The lists are cleared only after every fetch has
    /// returned, so a failure leaves the previous contents in place. Without the payable
    /// permission, the category call is skipped and PayableCategories ends up empty.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var suppliers = await supplierService.GetAsync();
            var variants = await stockService.GetItemsAsync();
            var purchases = await purchaseService.GetAsync();
            var categories = CanGeneratePayable ? await financialService.GetCategoriesAsync("EXPENSE", false) : [];
            Suppliers.Clear();
            foreach (var item in suppliers) Suppliers.Add(item);
            PayableCategories.Clear();
            foreach (var item in categories) PayableCategories.Add(item);
            Variants.Clear();
            foreach (var item in variants) Variants.Add(item);
            Purchases.Clear();
            foreach (var item in purchases) Purchases.Add(item);
            // Selecting the first variant goes through the SelectedVariant setter, which prefills
            // UnitCostText with that variant's cost.
            SelectedSupplier = Suppliers.FirstOrDefault();
            SelectedVariant = Variants.FirstOrDefault();
            SelectedPayableCategory = PayableCategories.FirstOrDefault();
            StatusMessage = "Compras carregadas com sucesso.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as compras.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// pt-BR is tried first, as the prefilled cost is written ("12,50" gives 12.5); the invariant
    /// culture is only tried when pt-BR rejects the text, or when a point followed by one or two
    /// digits, with no comma, is the decimal mark ("12.50" gives 12.5, not pt-BR's 1250).
    /// </summary>
    private static bool TryParseMoney(string text, out decimal value) =>
        !Regex.IsMatch(text ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out value)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    private void AddItem()
    {
        // Quantity must parse as a positive integer. Cost and discount use TryParseMoney, and
        // thanks to short-circuiting each is only parsed if everything before it succeeded.
        if (SelectedVariant is null || !int.TryParse(QuantityText, out var quantity) || quantity <= 0 ||
            !TryParseMoney(UnitCostText, out var cost) || !TryParseMoney(ItemDiscountText, out var discount))
        {
            HasError = true;
            StatusMessage = "Informe quantidade, custo e desconto válidos.";
            return;
        }

        // Each variant may appear only once in the draft. To change a line, the user removes it
        // and adds it again.
        if (Items.Any(item => item.VariantId == SelectedVariant.VariantId))
        {
            HasError = true;
            StatusMessage = "Esta variação já está na compra.";
            return;
        }

        // Product name and variant code are copied onto the draft line so the item grid can show
        // them without looking the variant up again.
        Items.Add(new PurchaseDraftItem
        {
            VariantId = SelectedVariant.VariantId,
            ProductName = SelectedVariant.ProductName,
            VariantCode = SelectedVariant.VariantCode,
            Quantity = quantity,
            UnitCost = cost,
            Discount = discount
        });
        // Adding to Items does not notify the computed TotalText, and the Save predicate depends
        // on Items.Count.
        OnPropertyChanged(nameof(TotalText));
        SaveCommand.RaiseCanExecuteChanged();
        StatusMessage = "Item adicionado à compra.";
        HasError = false;
    }

    private void RemoveSelectedItem()
    {
        if (SelectedItem is null) return;
        // Removal is by reference. Clearing SelectedItem afterwards lets its setter disable
        // RemoveItemCommand.
        Items.Remove(SelectedItem);
        SelectedItem = null;
        OnPropertyChanged(nameof(TotalText));
        SaveCommand.RaiseCanExecuteChanged();
    }

    private async Task SaveAsync()
    {
        // Mirrors the command predicate so a direct call cannot dereference a null supplier.
        if (SelectedSupplier is null) return;
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            // PurchaseDate is local time, for example DateTime.Today at local midnight, and is
            // converted to its UTC instant. The payable fields are sent only when the user asked
            // for a payable and has permission. Items.ToList passes a separate list holding the
            // same draft objects.
            var result = await purchaseService.CreateAsync(new PurchaseDraft
            {
                SupplierId = SelectedSupplier.Id,
                PurchaseDateUtc = PurchaseDate.ToUniversalTime(),
                DocumentNumber = DocumentNumber,
                PaymentMethod = PaymentMethod,
                Discount = PurchaseDiscount,
                Notes = Notes,
                GeneratePayable = GeneratePayable && CanGeneratePayable,
                PayableDueDateUtc = GeneratePayable && CanGeneratePayable ? PayableDueDate.ToUniversalTime() : null,
                PayableCategoryId = GeneratePayable && CanGeneratePayable ? SelectedPayableCategory?.Id : null,
                Items = Items.ToList()
            });
            // On failure the form is left untouched so the user can correct it and try again.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // The form is reset before reloading so the cleared draft does not stay visible
                // while the lists refresh; the save's message is shown again after LoadAsync
                // replaces it.
                ResetForm();
                await LoadAsync();
                StatusMessage = result.Message;
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível salvar a compra.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Supplier, variant and payable-category selections are not cleared, so they carry over into
    /// the next purchase. StatusMessage is cleared here, which is why SaveAsync writes its message
    /// again afterwards.
    /// </summary>
    private void ResetForm()
    {
        Items.Clear();
        SelectedItem = null;
        DocumentNumber = string.Empty;
        PaymentMethod = "Dinheiro";
        Notes = string.Empty;
        PurchaseDate = DateTime.Today;
        PurchaseDiscount = 0;
        QuantityText = "1";
        UnitCostText = "0";
        ItemDiscountText = "0";
        // Going through the property also announces ShowsPayableOptions, which hides the payable
        // inputs.
        GeneratePayable = false;
        PayableDueDate = DateTime.Today.AddDays(30);
        StatusMessage = string.Empty;
        HasError = false;
        // Items.Clear does not notify the computed total, and the Save predicate reads
        // Items.Count.
        OnPropertyChanged(nameof(TotalText));
        SaveCommand.RaiseCanExecuteChanged();
    }
}
