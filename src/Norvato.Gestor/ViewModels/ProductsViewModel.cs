/*
 * View model for the product screen: a searchable product list beside an edit form, with size and
 * colour tick lists that become product variants. Catalogs load before products, and picking a
 * product loads its draft from ProductService into the form fields and ticks. Saving checks the
 * prices, builds one variant per ticked size and colour pair, reusing earlier variants matched by
 * size and colour Id, and then reloads the list. A picked image is imported at once and tracked as
 * unsaved, so it is deleted if it is replaced, removed or the form is reset before a save. IsBusy
 * gates the load and save commands, and catalog change events trigger a reload on the dispatcher.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class ProductsViewModel : ViewModelBase
{
    private readonly ProductService productService;
    private readonly CatalogService catalogService;
    /// <summary>
    /// The draft last loaded, or a fresh one for a new product. A null Id marks a new product, and
    /// its Variants are what BuildVariants matches and reuses. Its Observations are carried into
    /// each save unchanged.
    /// </summary>
    private ProductDraft currentDraft = new();

    private ProductListItem? selectedProduct;
    private CatalogListItem? selectedBrand;
    private CatalogListItem? selectedCategory;
    private CatalogListItem? selectedSize;
    private CatalogListItem? selectedColor;
    private string searchText = string.Empty;
    private string internalCode = string.Empty;
    private string name = string.Empty;
    private string description = string.Empty;
    /// <summary>
    /// These defaults are the same values ResetForm writes back.
    /// </summary>
    private string unit = "UN";
    private string costPriceText = "0";
    private string salePriceText = "0";
    private int minimumStock;
    private int variantStockQuantity;
    private string variantCode = string.Empty;
    private string variantBarcode = string.Empty;
    private string variantSalePriceText = string.Empty;
    private bool isActive = true;
    private bool isEditing;
    private bool isBusy;
    private bool hasError;
    private string statusMessage = string.Empty;
    /// <summary>
    /// The image file the form points to, sent with the draft on save, whether it was saved earlier
    /// or just imported.
    /// </summary>
    private string? imageFileName;
    /// <summary>
    /// An image imported during this edit and not yet saved. It is deleted when replaced, removed
    /// or reset, and cleared after a successful save so the saved file is kept.
    /// </summary>
    private string? unsavedImageFileName;
    private System.Windows.Media.ImageSource? imagePreview;
    private bool hasImage;

    public ProductsViewModel(
        ProductService productService,
        CatalogService catalogService,
        bool canEdit,
        bool canManageStock)
    {
        this.productService = productService;
        this.catalogService = catalogService;
        CanEdit = canEdit;
        CanManageStock = canManageStock;
        // Refresh and Search run the same load, which reads SearchText.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SearchCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new RelayCommand(_ => ResetForm(), _ => CanEdit);
        // The setters of InternalCode, Name and IsBusy raise CanExecuteChanged, because this check
        // reads them.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit && !IsBusy && !string.IsNullOrWhiteSpace(InternalCode) && !string.IsNullOrWhiteSpace(Name));
        CancelCommand = new RelayCommand(_ => ResetForm(), _ => CanEdit);
        SelectImageCommand = new RelayCommand(_ => SelectImage(), _ => CanEdit && !IsBusy);
        // imageFileName is a plain field, so every method that changes it raises CanExecuteChanged
        // on this command by hand.
        RemoveImageCommand = new RelayCommand(_ => RemoveImage(), _ => CanEdit && !IsBusy && !string.IsNullOrWhiteSpace(imageFileName));
        OpenSheetCommand = new AsyncRelayCommand(OpenSheetAsync, _ => !IsBusy);
        CatalogChangeNotifier.Changed += OnCatalogChanged;
        // Built once here so the default size grade shows before any catalog loads. Sizes and
        // Colors are still empty at this point, so ColorOptions starts empty.
        ApplySizeCatalog();
    }

    /// <summary>
    /// Sizes are listed as the default grade first, then any catalog size whose name is not in it,
    /// compared without case. Size options keep their ticks and stock by name, and colour ticks are
    /// carried over by Id, so a catalog change during an edit keeps the grade.
    /// </summary>
    private void ApplySizeCatalog()
    {
        // Names of the default grade. The OrdinalIgnoreCase comparer means a catalog size named
        // "p" counts as the grade's "P" and is not listed twice.
        var known = new HashSet<string>(
            SizeGradeFactory.CreateDefault().Select(item => item.Name),
            StringComparer.OrdinalIgnoreCase);
        var extra = Sizes
            .Select(item => item.Name)
            .Where(name => !known.Contains(name))
            .ToList();

        // Snapshot taken before the Clear below, since Keep looks up the old items in it.
        var previousSizes = SizeOptions.ToList();
        SizeSelectionItem Keep(SizeSelectionItem item) =>
            previousSizes.FirstOrDefault(old => string.Equals(old.Name, item.Name, StringComparison.OrdinalIgnoreCase)) ?? item;
        SizeOptions.Clear();
        foreach (var item in SizeGradeFactory.CreateDefault())
        {
            SizeOptions.Add(Keep(item));
        }

        foreach (var name in extra)
        {
            // Catalog-only sizes get a null Id here. ResolveSizeId later finds their Id by name in
            // Sizes.
            SizeOptions.Add(Keep(new SizeSelectionItem(null, name)));
        }

        // Ticked colour Ids are read before the Clear. Colours no longer in the catalog drop out.
        var selectedColorIds = ColorOptions
            .Where(item => item.IsSelected)
            .Select(item => item.Id)
            .ToHashSet();
        ColorOptions.Clear();
        foreach (var color in Colors)
        {
            // Colour items are rebuilt as new objects, unlike sizes, so only the tick carries
            // over.
            ColorOptions.Add(new ColorSelectionItem(color) { IsSelected = selectedColorIds.Contains(color.Id) });
        }

        // These four properties are computed on each read, so the view re-reads them only when
        // they are raised.
        OnPropertyChanged(nameof(HasSizeSelection));
        OnPropertyChanged(nameof(HasColorSelection));
        OnPropertyChanged(nameof(SizeSummary));
        OnPropertyChanged(nameof(ColorSummary));
    }

    private async void OnCatalogChanged(object? sender, EventArgs e)
    {
        // CatalogService raises the event off the UI thread; the lists are bound, so the reload
        // runs on the dispatcher.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running Application the handler runs inline. Off the UI thread it queues itself
        // on the dispatcher and returns.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(() => OnCatalogChanged(sender, e));
            return;
        }

        // A change that arrives while a load or save is running is skipped here.
        if (IsBusy)
        {
            return;
        }

        try
        {
            // The catch logs the failure so no exception leaves this async void handler.
            await LoadCatalogsAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// Raised by OpenSheetAsync with the sheet and its resolved image path.
    /// </summary>
    public event EventHandler<ProductSheetDocument>? SheetRequested;

    public override string Title => "Produtos";

    public bool CanEdit { get; }

    public bool CanManageStock { get; }

    /// <summary>
    /// Stock can be typed only for a new product. This matches BuildVariants, which keeps saved
    /// stock while editing.
    /// </summary>
    public bool CanEditStock => CanManageStock && !IsEditing;

    public ObservableCollection<ProductListItem> Products { get; } = [];

    public ObservableCollection<CatalogListItem> Brands { get; } = [];

    public ObservableCollection<CatalogListItem> Categories { get; } = [];

    /// <summary>
    /// Raw catalog rows. SizeOptions below is the tick list that ApplySizeCatalog builds from the
    /// default grade plus these rows.
    /// </summary>
    public ObservableCollection<CatalogListItem> Sizes { get; } = [];

    public ObservableCollection<CatalogListItem> Colors { get; } = [];

    public ObservableCollection<SizeSelectionItem> SizeOptions { get; } = [];

    public ObservableCollection<ColorSelectionItem> ColorOptions { get; } = [];

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand SearchCommand { get; }

    public RelayCommand NewCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public RelayCommand CancelCommand { get; }

    public RelayCommand SelectImageCommand { get; }

    public RelayCommand RemoveImageCommand { get; }

    public AsyncRelayCommand OpenSheetCommand { get; }

    public string ImageHintText =>
        $"Selecione uma imagem {ProductImages.DescribeSupportedFormats()} de até 12 MB.";

    public bool HasImage
    {
        get => hasImage;
        private set => SetProperty(ref hasImage, value);
    }

    public System.Windows.Media.ImageSource? ImagePreview
    {
        get => imagePreview;
        private set => SetProperty(ref imagePreview, value);
    }

    /// <summary>
    /// Tick changes on the items do not raise this. RefreshSelectionSummary and the load and reset
    /// paths raise it.
    /// </summary>
    public bool HasSizeSelection => SizeOptions.Any(item => item.IsSelected);

    public bool HasColorSelection => ColorOptions.Any(item => item.IsSelected);

    public string SizeSummary
    {
        get
        {
            var names = SizeOptions.Where(item => item.IsSelected).Select(item => item.Name).ToList();
            // Example: sizes 38 and 40 ticked give "38, 40".
            return names.Count == 0 ? "Nenhuma numeração marcada" : string.Join(", ", names);
        }
    }

    public string ColorSummary
    {
        get
        {
            var names = ColorOptions.Where(item => item.IsSelected).Select(item => item.Name).ToList();
            return names.Count switch
            {
                0 => "Nenhuma cor marcada",
                1 => names[0],
                _ => string.Join(", ", names)
            };
        }
    }

    public ProductListItem? SelectedProduct
    {
        get => selectedProduct;
        set
        {
            // The draft loads only when the selection changes to a product. Setting null, as
            // ResetForm does, loads nothing. The load's own catch reports its errors, so the task
            // is discarded.
            if (SetProperty(ref selectedProduct, value) && value is not null)
            {
                _ = LoadSelectedProductAsync(value.Id);
            }
        }
    }

    public CatalogListItem? SelectedBrand
    {
        get => selectedBrand;
        set => SetProperty(ref selectedBrand, value);
    }

    public CatalogListItem? SelectedCategory
    {
        get => selectedCategory;
        set => SetProperty(ref selectedCategory, value);
    }

    public CatalogListItem? SelectedSize
    {
        get => selectedSize;
        set => SetProperty(ref selectedSize, value);
    }

    public CatalogListItem? SelectedColor
    {
        get => selectedColor;
        set => SetProperty(ref selectedColor, value);
    }

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public string InternalCode
    {
        get => internalCode;
        set
        {
            if (SetProperty(ref internalCode, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Name
    {
        get => name;
        set
        {
            if (SetProperty(ref name, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Description
    {
        get => description;
        set => SetProperty(ref description, value);
    }

    public string Unit
    {
        get => unit;
        set => SetProperty(ref unit, value);
    }

    public string CostPriceText
    {
        get => costPriceText;
        set => SetProperty(ref costPriceText, value);
    }

    public string SalePriceText
    {
        get => salePriceText;
        set => SetProperty(ref salePriceText, value);
    }

    public int MinimumStock
    {
        get => minimumStock;
        set => SetProperty(ref minimumStock, value);
    }

    public int VariantStockQuantity
    {
        get => variantStockQuantity;
        set => SetProperty(ref variantStockQuantity, value);
    }

    public string VariantCode
    {
        get => variantCode;
        set => SetProperty(ref variantCode, value);
    }

    public string VariantBarcode
    {
        get => variantBarcode;
        set => SetProperty(ref variantBarcode, value);
    }

    public string VariantSalePriceText
    {
        get => variantSalePriceText;
        set => SetProperty(ref variantSalePriceText, value);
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
            // FormTitle and CanEditStock are derived from IsEditing, so they are raised with it.
            if (SetProperty(ref isEditing, value))
            {
                OnPropertyChanged(nameof(FormTitle));
                OnPropertyChanged(nameof(CanEditStock));
            }
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                SearchCommand.RaiseCanExecuteChanged();
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string FormTitle => IsEditing ? "Editar produto" : "Novo produto";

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
    /// Catalogs load before products, so the brand, category, size and colour lookups in the draft
    /// load can find their items.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            await LoadCatalogsAsync();
            var items = await productService.GetAsync(SearchText);
            Products.Clear();
            foreach (var item in items)
            {
                Products.Add(item);
            }

            // Through the setter, this starts loading the first product's draft whenever it
            // differs from the current selection.
            SelectedProduct = Products.FirstOrDefault();
            if (SelectedProduct is null)
            {
                // An empty result leaves the form blank for a new product.
                ResetForm();
            }
        }
        catch
        {
            // Every failure becomes this one message. The exception is not kept.
            HasError = true;
            StatusMessage = "Não foi possível carregar os produtos.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSelectedProductAsync(Guid id)
    {
        try
        {
            var draft = await productService.GetDraftAsync(id);
            if (draft is null)
            {
                // A product that is not found leaves the form as it was.
                return;
            }

            // Stored first: BuildVariants later matches variants against this draft.
            currentDraft = draft;
            IsEditing = true;
            InternalCode = draft.InternalCode;
            Name = draft.Name;
            Description = draft.Description;
            // A brand or category missing from the loaded catalog leaves the selection null.
            SelectedBrand = Brands.FirstOrDefault(item => item.Id == draft.BrandId);
            SelectedCategory = Categories.FirstOrDefault(item => item.Id == draft.CategoryId);
            Unit = draft.Unit;
            CostPriceText = FormatMoney(draft.CostPrice);
            SalePriceText = FormatMoney(draft.SalePrice);
            MinimumStock = draft.MinimumStock;
            IsActive = draft.IsActive;
            imageFileName = draft.ImageFileName;
            unsavedImageFileName = null;
            RefreshImagePreview();
            LoadFirstVariant(draft);
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o produto.";
        }
    }

    private async Task SaveAsync()
    {
        // Checked before IsBusy is set, so a bad price returns without locking the commands.
        if (!TryParseMoney(CostPriceText, out var costPrice) || !TryParseMoney(SalePriceText, out var salePrice))
        {
            HasError = true;
            StatusMessage = "Informe preços válidos para o produto.";
            return;
        }

        // A blank variant price falls back to the product sale price. Example: sale "59,90" with a
        // blank variant price gives 59.90 on every variant.
        var variantPrice = salePrice;
        if (!string.IsNullOrWhiteSpace(VariantSalePriceText) && !TryParseMoney(VariantSalePriceText, out variantPrice))
        {
            HasError = true;
            StatusMessage = "Informe um preço válido para a variação.";
            return;
        }

        // Null means BuildVariants has already set the error. An empty list means no size is
        // ticked, and the product is saved with no variants.
        var variants = BuildVariants(variantPrice);
        if (variants is null)
        {
            return;
        }

        // Product stock is the sum over the variants. Example: two variants of 5 give 10. With no
        // variants it is 0.
        var stockQuantity = variants.Sum(item => item.StockQuantity);

        var draft = new ProductDraft
        {
            Id = currentDraft.Id,
            InternalCode = InternalCode,
            Name = Name,
            Description = Description,
            BrandId = SelectedBrand?.Id,
            CategoryId = SelectedCategory?.Id,
            Unit = Unit,
            CostPrice = costPrice,
            SalePrice = salePrice,
            MinimumStock = MinimumStock,
            StockQuantity = stockQuantity,
            IsActive = IsActive,
            Observations = currentDraft.Observations,
            ImageFileName = imageFileName,
            Variants = variants
        };

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            var result = await productService.SaveAsync(draft);
            if (result.Succeeded)
            {
                // Cleared so a later reset or new selection does not delete the file that is now
                // saved.
                unsavedImageFileName = null;
                // Reloaded first, since LoadAsync clears the message.
                await LoadAsync();
            }

            // Set after the reload, which would otherwise clear them.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível salvar o produto.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadCatalogsAsync()
    {
        // All four kinds are fetched before any list changes, so a failure part-way leaves the
        // previous lists in place.
        var brands = await catalogService.GetAsync(CatalogKind.Brand);
        var categories = await catalogService.GetAsync(CatalogKind.Category);
        var sizes = await catalogService.GetAsync(CatalogKind.Size);
        var colors = await catalogService.GetAsync(CatalogKind.Color);

        Replace(Brands, brands);
        Replace(Categories, categories);
        Replace(Sizes, sizes);
        Replace(Colors, colors);
        // Rebuilds the tick lists from the new Sizes and Colors and keeps the current ticks.
        ApplySizeCatalog();
    }

    private void LoadFirstVariant(ProductDraft draft)
    {
        // A draft with no variants fills the variant fields from an empty variant's defaults.
        var firstVariant = draft.Variants.FirstOrDefault() ?? new ProductVariantDraft();
        SelectedSize = Sizes.FirstOrDefault(item => item.Id == firstVariant.SizeId);
        SelectedColor = Colors.FirstOrDefault(item => item.Id == firstVariant.ColorId);
        VariantCode = firstVariant.VariantCode;
        VariantBarcode = firstVariant.Barcode ?? string.Empty;
        VariantSalePriceText = firstVariant.SalePrice.HasValue ? FormatMoney(firstVariant.SalePrice.Value) : string.Empty;
        VariantStockQuantity = firstVariant.StockQuantity;

        // All ticks and size stock are cleared first, so nothing from the previous product stays
        // ticked.
        foreach (var item in SizeOptions)
        {
            item.IsSelected = false;
            item.StockQuantity = 0;
        }

        foreach (var item in ColorOptions)
        {
            item.IsSelected = false;
        }

        decimal? sharedSalePrice = firstVariant.SalePrice;
        foreach (var variant in draft.Variants)
        {
            // A size is found by Id in the catalog and then by name among the options, because
            // default-grade options may have no Id. A size that is not in the catalog stays
            // unticked.
            var sizeName = Sizes.FirstOrDefault(candidate => candidate.Id == variant.SizeId)?.Name;
            var sizeOption = string.IsNullOrWhiteSpace(sizeName)
                ? null
                : SizeOptions.FirstOrDefault(candidate => string.Equals(candidate.Name, sizeName, StringComparison.OrdinalIgnoreCase));
            if (sizeOption is not null)
            {
                sizeOption.IsSelected = true;
                // Every colour of a size writes its stock here, so the last one wins. Stock is
                // copied per colour on creation, so they normally agree: 38/black 5 and 38/white 5
                // show 5.
                sizeOption.StockQuantity = variant.StockQuantity;
            }

            var colorOption = ColorOptions.FirstOrDefault(candidate => candidate.Id == variant.ColorId);
            if (colorOption is not null)
            {
                colorOption.IsSelected = true;
            }

            // Ends up as the first variant price that is set, since FormatMoney never returns an
            // empty string.
            if (!sharedSalePrice.HasValue)
            {
                sharedSalePrice = variant.SalePrice;
            }
        }

        // The field is empty only when the first variant had no price. The first price found on a
        // later variant then fills it.
        if (VariantSalePriceText.Length == 0 && sharedSalePrice.HasValue)
        {
            VariantSalePriceText = FormatMoney(sharedSalePrice.Value);
        }

        OnPropertyChanged(nameof(SizeSummary));
        OnPropertyChanged(nameof(ColorSummary));
        OnPropertyChanged(nameof(HasSizeSelection));
        OnPropertyChanged(nameof(HasColorSelection));
    }

    private List<ProductVariantDraft>? BuildVariants(decimal variantPrice)
    {
        var selectedSizes = SizeOptions.Where(item => item.IsSelected).ToList();
        if (selectedSizes.Count == 0)
        {
            // With no size ticked the colours are not checked, and the product has no variants.
            return [];
        }

        var selectedColors = ColorOptions.Where(item => item.IsSelected).ToList();
        // Once any size is ticked, at least one colour is needed to form pairs.
        if (selectedColors.Count == 0)
        {
            HasError = true;
            StatusMessage = "Marque pelo menos uma cor para montar as variações do produto.";
            return null;
        }

        var isNewProduct = currentDraft.Id is null;

        // Earlier variants keyed by size and colour Id. Duplicate keys keep the later variant.
        // Earlier variants whose pair is no longer ticked are left out of the result.
        var previousVariantByKey = new Dictionary<string, ProductVariantDraft>(StringComparer.OrdinalIgnoreCase);
        foreach (var variant in currentDraft.Variants)
        {
            previousVariantByKey[BuildVariantKey(variant.SizeId, variant.ColorId)] = variant;
        }

        // The variant the form shows, as LoadFirstVariant picked it. It is null for a product with
        // no variants.
        var shownVariant = currentDraft.Variants.FirstOrDefault();
        var variants = new List<ProductVariantDraft>();
        foreach (var size in selectedSizes)
        {
            // This can be null when the catalog has no size of that name. The key then starts with
            // "-".
            var sizeId = ResolveSizeId(size);

            foreach (var color in selectedColors)
            {
                var key = BuildVariantKey(sizeId, color.Id);
                // A matched variant is the same object as in currentDraft, so the changes below
                // also apply to it there.
                var variant = previousVariantByKey.TryGetValue(key, out var existing)
                    ? existing
                    : new ProductVariantDraft();

                variant.SizeId = sizeId;
                variant.ColorId = color.Id;
                // Example: code "ABC", size "38" and colour "Red" give "ABC-38-Red". The code is
                // rebuilt even for matched variants.
                variant.VariantCode = BuildVariantCode(InternalCode, size.Name, color.Name);
                // A matched variant keeps its barcode; the barcode field belongs to the variant
                // the form shows (the first one built for a new product).
                if (shownVariant is null ? variants.Count == 0 : ReferenceEquals(variant, shownVariant))
                {
                    variant.Barcode = string.IsNullOrWhiteSpace(VariantBarcode) ? null : VariantBarcode.Trim();
                }
                // Every variant gets the same price, either the variant field or the product sale
                // price.
                variant.SalePrice = variantPrice;
                // Stock already saved on an existing variant is kept when editing (a variant added
                // then starts at zero), and also whenever the user cannot manage stock. Otherwise
                // the stock typed on the size is used, and it is copied to every colour of that
                // size. Example: size 38 with 5 and two colours gives two variants of 5 each, so
                // the product total is 10.
                variant.StockQuantity = !CanManageStock || !isNewProduct
                    ? variant.StockQuantity
                    : size.StockQuantity;
                // Variants follow the product's active flag.
                variant.IsActive = IsActive;
                variants.Add(variant);
            }
        }

        if (variants.Count == 0)
        {
            HasError = true;
            StatusMessage = "Marque pelo menos uma numeração para montar as variações do produto.";
            return null;
        }

        return variants;
    }

    private Guid? ResolveSizeId(SizeSelectionItem size)
    {
        // An option's own Id wins. Otherwise the catalog size with the same name, compared without
        // case, supplies it, or null if there is none.
        if (size.Id is not null)
        {
            return size.Id;
        }

        var existing = Sizes.FirstOrDefault(item => string.Equals(item.Name, size.Name, StringComparison.OrdinalIgnoreCase));
        return existing?.Id;
    }

    /// <summary>
    /// Public so the view can call it after ticks or size stock change. The summary properties are
    /// computed and are not otherwise re-read.
    /// </summary>
    public void RefreshSelectionSummary()
    {
        foreach (var item in SizeOptions)
        {
            // Each size item rebuilds its label.
            item.RefreshLabel();
        }

        OnPropertyChanged(nameof(SizeSummary));
        OnPropertyChanged(nameof(ColorSummary));
        OnPropertyChanged(nameof(HasSizeSelection));
        OnPropertyChanged(nameof(HasColorSelection));
    }

    private void SelectImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Selecionar imagem do produto",
            Filter = "Imagens do produto (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp|Todos os arquivos (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The file is checked for decoding before it is imported, so an unreadable file leaves the
        // current image untouched.
        if (!Views.ProductImageDisplay.TryLoad(dialog.FileName, out _, out var loadError))
        {
            HasError = true;
            StatusMessage = loadError ?? "O arquivo selecionado não pôde ser lido como imagem.";
            return;
        }

        // The import must succeed and return a file name. The current image fields change only
        // after that.
        var result = productService.ImportImage(dialog.FileName);
        if (!result.Succeeded || string.IsNullOrWhiteSpace(result.FileName))
        {
            HasError = true;
            StatusMessage = result.Message;
            return;
        }

        // Only one unsaved import is kept at a time. A previously saved image file is never
        // deleted here.
        if (unsavedImageFileName is not null)
        {
            productService.DeleteImage(unsavedImageFileName);
        }

        imageFileName = result.FileName;
        // Both fields get the new name: the form shows it, and reset or replacement can delete it.
        unsavedImageFileName = result.FileName;
        RefreshImagePreview();
        RemoveImageCommand.RaiseCanExecuteChanged();
        HasError = false;
        StatusMessage = "Imagem selecionada. Salve o produto para vincular a imagem ao cadastro.";
    }

    private void RemoveImage()
    {
        // Only an unsaved import is deleted. A saved image file is just unlinked by clearing
        // imageFileName, which takes effect on save.
        if (unsavedImageFileName is not null)
        {
            productService.DeleteImage(unsavedImageFileName);
            unsavedImageFileName = null;
        }

        imageFileName = null;
        RefreshImagePreview();
        RemoveImageCommand.RaiseCanExecuteChanged();
        HasError = false;
        StatusMessage = "Imagem removida. Salve o produto para confirmar a alteração.";
    }

    private void RefreshImagePreview()
    {
        // With no file name the path is null, and LoadOrNull gets null.
        var path = string.IsNullOrWhiteSpace(imageFileName)
            ? null
            : productService.GetImagePath(imageFileName);
        ImagePreview = Views.ProductImageDisplay.LoadOrNull(path);
        // HasImage follows whether the preview loaded, not the field. A file name whose file fails
        // to load gives false.
        HasImage = ImagePreview is not null;
    }

    private async Task OpenSheetAsync(object? parameter)
    {
        // The command parameter, such as a list row, wins over the current selection.
        var product = parameter as ProductListItem ?? SelectedProduct;
        if (product is null)
        {
            return;
        }

        try
        {
            var sheet = await productService.GetSheetAsync(product.Id);
            if (sheet is null)
            {
                HasError = true;
                StatusMessage = "Produto não encontrado.";
                return;
            }

            // Nothing is shown when no handler is attached.
            SheetRequested?.Invoke(this, new ProductSheetDocument
            {
                Sheet = sheet,
                ImagePath = productService.GetImagePath(sheet.ImageFileName)
            });
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível abrir a ficha do produto.";
        }
    }

    private static string BuildVariantKey(Guid? sizeId, Guid? colorId)
    {
        // Example: a variant with no size and colour Id c gives "-|c". The map compares keys
        // without case.
        return $"{sizeId?.ToString() ?? "-"}|{colorId?.ToString() ?? "-"}";
    }

    private static string BuildVariantCode(string internalCode, string sizeName, string colorName)
    {
        return $"{internalCode}-{sizeName}-{colorName}";
    }

    private void ResetForm()
    {
        // The unsaved import is discarded, and the imageFileName reset below unlinks a saved one
        // from the form.
        if (unsavedImageFileName is not null)
        {
            productService.DeleteImage(unsavedImageFileName);
            unsavedImageFileName = null;
        }

        imageFileName = null;
        currentDraft = new ProductDraft();
        // Setting null through the setter loads no draft.
        SelectedProduct = null;
        // False makes FormTitle "Novo produto" and lets stock be typed.
        IsEditing = false;
        InternalCode = string.Empty;
        Name = string.Empty;
        Description = string.Empty;
        SelectedBrand = null;
        SelectedCategory = null;
        SelectedSize = null;
        SelectedColor = null;
        foreach (var item in ColorOptions)
        {
            item.IsSelected = false;
        }

        foreach (var item in SizeOptions)
        {
            item.IsSelected = false;
            item.StockQuantity = 0;
        }

        Unit = "UN";
        CostPriceText = "0";
        SalePriceText = "0";
        MinimumStock = 0;
        VariantStockQuantity = 0;
        VariantCode = string.Empty;
        VariantBarcode = string.Empty;
        VariantSalePriceText = string.Empty;
        IsActive = true;
        StatusMessage = string.Empty;
        HasError = false;
        RefreshImagePreview();
        RemoveImageCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(SizeSummary));
        OnPropertyChanged(nameof(ColorSummary));
        OnPropertyChanged(nameof(HasSizeSelection));
        OnPropertyChanged(nameof(HasColorSelection));
    }

    private static void Replace(ObservableCollection<CatalogListItem> target, IEnumerable<CatalogListItem> source)
    {
        // The same collection instance is refilled, so bindings to it keep working.
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    private static string FormatMoney(decimal value)
    {
        // Example: 1234.5 gives "1.234,50", which TryParseMoney reads back as 1234.5.
        return value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
    }

    /// <summary>
    /// NumberStyles.Number allows surrounding white space, a leading or trailing sign and thousands
    /// separators. Null input fails both parses. Example: "1.234" has three digits after the point,
    /// so pt-BR reads it as 1234.
    /// </summary>
    private static bool TryParseMoney(string value, out decimal result)
    {
        // pt-BR is tried first, so "1.234,56" becomes 1234.56. Invariant culture is tried only
        // when pt-BR rejects the text, or when a point followed by one or two digits, with no
        // comma, is the decimal mark ("10.50" is 10.5, not pt-BR's 1050).
        return !System.Text.RegularExpressions.Regex.IsMatch(value ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out result)
               || decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result);
    }
}
