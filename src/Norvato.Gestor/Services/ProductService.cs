/*
 * Manages the product catalogue on top of an Entity Framework context: it lists, loads and saves
 * products with their size/colour variants, and builds a read-only product sheet. SaveAsync first
 * checks the draft, then either builds a new product or loads the tracked one with its variants.
 * It then rebuilds the variant set, records opening stock for new products and writes everything
 * in one transaction. Image files live in the directory beside the database file, and the image
 * members resolve paths there through ProductImages. The context is shared across calls, so
 * SaveAsync clears its change tracker whenever it refuses or fails after changing tracked
 * entities.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class ProductService
{
    /// <summary>
    /// Shared unit of work; entities SaveAsync loads stay tracked here until saved or cleared.
    /// </summary>
    private readonly AppDbContext context;
    /// <summary>
    /// Supplies the current user id for the permission check and for the opening-stock movements.
    /// </summary>
    private readonly AuditService auditService;

    public ProductService(AppDbContext context, AuditService auditService)
    {
        this.context = context;
        this.auditService = auditService;
    }

    /// <summary>
    /// Inactive products are left out unless includeInactive is set. A non-blank search, trimmed,
    /// matches the name, the internal code or any variant barcode, and results are sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<ProductListItem>> GetAsync(string? search, bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        var query = context.Products
            .AsNoTracking()
            .Include(item => item.Brand)
            .Include(item => item.Category)
            .Include(item => item.Variants)
            .AsQueryable();

        if (!includeInactive)
        {
            query = query.Where(item => item.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(item => item.Name.Contains(term)
                                        || item.InternalCode.Contains(term)
                                        || item.Variants.Any(variant => variant.Barcode != null && variant.Barcode.Contains(term)));
        }

        // The projection runs in the query, so a missing brand or category becomes an empty string
        // and VariantCount is counted rather than loaded.
        return await query
            .OrderBy(item => item.Name)
            .Select(item => new ProductListItem
            {
                Id = item.Id,
                InternalCode = item.InternalCode,
                Name = item.Name,
                BrandName = item.Brand == null ? string.Empty : item.Brand.Name,
                CategoryName = item.Category == null ? string.Empty : item.Category.Name,
                SalePrice = item.SalePrice,
                StockQuantity = item.StockQuantity,
                VariantCount = item.Variants.Count,
                IsActive = item.IsActive
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise it returns an untracked editable copy, so changing
    /// the draft never touches the context.
    /// </summary>
    public async Task<ProductDraft?> GetDraftAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var product = await context.Products
            .AsNoTracking()
            .Include(item => item.Variants)
            .SingleOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);

        return product is null
            ? null
            : new ProductDraft
            {
                Id = product.Id,
                InternalCode = product.InternalCode,
                Name = product.Name,
                Description = product.Description,
                BrandId = product.BrandId,
                CategoryId = product.CategoryId,
                Unit = product.Unit,
                CostPrice = product.CostPrice,
                SalePrice = product.SalePrice,
                MinimumStock = product.MinimumStock,
                StockQuantity = product.StockQuantity,
                IsActive = product.IsActive,
                Observations = product.Observations,
                ImageFileName = product.ImageFileName,
                Variants = product.Variants.Select(variant => new ProductVariantDraft
                {
                    Id = variant.Id,
                    SizeId = variant.SizeId,
                    ColorId = variant.ColorId,
                    VariantCode = variant.VariantCode,
                    Barcode = variant.Barcode,
                    SalePrice = variant.SalePrice,
                    StockQuantity = variant.StockQuantity,
                    IsActive = variant.IsActive
                }).ToList()
            };
    }

    /// <summary>
    /// Returns a failed result with a message for validation errors and for a duplicate internal
    /// code. A missing product throws InvalidOperationException, and database errors other than the
    /// duplicate code are rethrown.
    /// </summary>
    public async Task<ProductOperationResult> SaveAsync(ProductDraft draft, CancellationToken cancellationToken = default)
    {
        // The code is trimmed and upper-cased before every check and before it is stored, so "
        // abc1 " is saved as "ABC1".
        var code = draft.InternalCode.Trim().ToUpperInvariant();
        var barcodes = new List<string>();
        if (string.IsNullOrEmpty(code))
        {
            return new ProductOperationResult(false, "O código interno é obrigatório.");
        }
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            return new ProductOperationResult(false, "O nome do produto é obrigatório.");
        }
        // A single combined message covers a blank unit and any negative price or stock, including
        // those on variants.
        if (string.IsNullOrWhiteSpace(draft.Unit)
            || draft.CostPrice < 0
            || draft.SalePrice < 0
            || draft.MinimumStock < 0
            || draft.StockQuantity < 0
            || draft.Variants.Any(item => item.StockQuantity < 0 || item.SalePrice < 0))
        {
            return new ProductOperationResult(false, "Confira unidade, preços e estoques.");
        }

        var isNew = draft.Id is null;
        // Blank barcodes are skipped; each non-blank one is trimmed and must pass the EAN-13 check
        // digit.
        foreach (var item in draft.Variants)
        {
            var barcode = item.Barcode?.Trim();
            if (string.IsNullOrEmpty(barcode))
            {
                continue;
            }
            if (!IsValidEan13(barcode)) return new ProductOperationResult(false, "Informe um EAN-13 válido.");
            barcodes.Add(barcode);
        }
        // Duplicates are only compared within this draft, after trimming.
        if (barcodes.Count != barcodes.Distinct().Count())
        {
            return new ProductOperationResult(false, "A mesma grade não pode usar o mesmo EAN em duas variantes.");
        }

        ProductVariant[] removedVariants;
        Product product;
        string? previousImageFileName;
        try
        {
        // A new product gets its id here and is added to the context only just before saving; an
        // existing one is loaded with its variants and tracked.
        product = isNew
            ? new Product
            {
                Id = Guid.NewGuid(),
                InternalCode = code,
                Name = draft.Name.Trim(),
                Description = NormalizeOptional(draft.Description),
                BrandId = draft.BrandId,
                CategoryId = draft.CategoryId,
                Unit = draft.Unit.Trim(),
                CostPrice = draft.CostPrice,
                SalePrice = draft.SalePrice,
                MinimumStock = draft.MinimumStock,
                StockQuantity = draft.StockQuantity,
                IsActive = draft.IsActive,
                Observations = NormalizeOptional(draft.Observations),
                ImageFileName = string.IsNullOrWhiteSpace(draft.ImageFileName) ? null : draft.ImageFileName,
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            }
            : await context.Products
                .Include(item => item.Variants)
                .SingleOrDefaultAsync(item => item.Id == draft.Id!.Value, cancellationToken)
                .ConfigureAwait(false) ?? throw new InvalidOperationException("Produto não encontrado.");

        // Captured before the overwrite below, so the file can be deleted after a successful save
        // if the draft cleared the image.
        previousImageFileName = product.ImageFileName;
        // These assignments repeat the new-product initialiser so both paths end with the same
        // values.
        product.InternalCode = code;
            product.Name = draft.Name.Trim();
            product.Description = NormalizeOptional(draft.Description);
            product.BrandId = draft.BrandId; product.CategoryId = draft.CategoryId; product.Unit = draft.Unit.Trim();
            product.CostPrice = draft.CostPrice; product.SalePrice = draft.SalePrice; product.MinimumStock = draft.MinimumStock;
            product.StockQuantity = draft.StockQuantity; product.IsActive = draft.IsActive;
            product.ImageFileName = string.IsNullOrWhiteSpace(draft.ImageFileName) ? null : draft.ImageFileName;
            product.Observations = NormalizeOptional(draft.Observations);
            product.UpdatedAtUtc = DateTime.UtcNow;

            var existingVariantIds = product.Variants.Select(item => item.Id).ToHashSet();
            // A variant counts as retained when any stock movement names it; retained variants are
            // never deleted here and must stay in the draft, otherwise the save is refused.
            var retainedIds = product.Variants.Where(variant => context.StockMovements.Any(item => item.ProductVariantId == variant.Id)).Select(item => item.Id).ToHashSet();
            // Stock is created through the editor only as the opening balance of a new product's
            // variants, by a user who manages stock; it is recorded below as a stock entry. Newly
            // added variants of an existing product start at zero and take their balance by a stock entry.
            var canManageStock = isNew && await CanManageStockAsync(cancellationToken).ConfigureAwait(false);
            // Without the stock permission, a new product's variants must all start at zero. For
            // an existing product, canManageStock is always false, so any draft variant with an id
            // that is missing or unknown and a positive quantity is refused.
            if (draft.Variants.Any(item => item.StockQuantity > 0 && !canManageStock && (isNew || item.Id is null || !existingVariantIds.Contains(item.Id.Value))))
            {
                return Refuse("Cadastre primeiro a variante e aplique o saldo inicial pelo fluxo de entrada de estoque.");
            }
            // Every retained id must appear among the draft's variant ids.
            if (retainedIds.Except(draft.Variants.Where(item => item.Id.HasValue).Select(item => item.Id!.Value)).Any())
            {
                return Refuse("Uma variante já possui movimentação e não pode ser removida fisicamente.");
            }
            // Every variant without movements is deleted, including ones the draft keeps; the loop
            // below adds them back as new rows.
            removedVariants = product.Variants.Where(item => !retainedIds.Contains(item.Id)).ToArray();
            context.RemoveRange(removedVariants);
            foreach (var variantDraft in draft.Variants)
            {
                var sizeId = variantDraft.SizeId;
                var colorId = variantDraft.ColorId;
                // Example: no size and a colour give "SEMTAMANHO|" followed by the colour id as 32
                // hex digits.
                var key = BuildVariantKey(sizeId, colorId);
                if (sizeId is null && colorId is null)
                    return Refuse("Cada variante deve possuir uma cor ou um tamanho.");
                // The first test catches Added variants of this product with the same key, that is
                // variants already added earlier in this loop for an existing product. The second
                // covers a new product's collection, or retained variants other than the one being
                // edited. Because && binds tighter than ||, isNew alone is enough to compare
                // against every variant already added.
                if (context.ChangeTracker.Entries().Any(item => item.Entity != product && item.State == EntityState.Added
                    && item.Entity is ProductVariant addedVariant && addedVariant.ProductId == product.Id && BuildVariantKey(addedVariant.SizeId, addedVariant.ColorId) == key)
                    || product.Variants.Any(item => (isNew || retainedIds.Contains(item.Id) && item.Id != variantDraft.Id) && BuildVariantKey(item.SizeId, item.ColorId) == key))
                    return Refuse("Esta combinação de cor e tamanho já foi informada.");
                var variantCode = string.IsNullOrWhiteSpace(variantDraft.VariantCode) ? null : variantDraft.VariantCode.Trim();
                if (isNew)
                {
                    // Without a variant code, a number is derived from the collection size: with
                    // code "ABC" and two variants already added, the code is "ABC-03".
                    product.Variants.Add(new ProductVariant { Id = Guid.NewGuid(), SizeId = sizeId, ColorId = colorId, VariantKey = key, VariantCode = variantCode ?? $"{code}-{product.Variants.Count + 1:00}", Barcode = string.IsNullOrWhiteSpace(variantDraft.Barcode) ? null : variantDraft.Barcode.Trim(), SalePrice = variantDraft.SalePrice, StockQuantity = variantDraft.StockQuantity, IsActive = variantDraft.IsActive });
                    continue;
                }
                // Removed variants are re-created; only retained ones are updated in place. A new
                // variant's key is left for EF to generate, so it is inserted, not updated.
                var variant = variantDraft.Id.HasValue ? product.Variants.SingleOrDefault(item => item.Id == variantDraft.Id.Value && retainedIds.Contains(item.Id)) : null;
                if (variant is null)
                {
                    // Variants added to an existing product always start at zero stock, whatever
                    // the draft says.
                    product.Variants.Add(new ProductVariant { SizeId = sizeId, ColorId = colorId, VariantKey = key, VariantCode = variantCode ?? $"{code}-{product.Variants.Count + 1:00}", Barcode = string.IsNullOrWhiteSpace(variantDraft.Barcode) ? null : variantDraft.Barcode.Trim(), SalePrice = variantDraft.SalePrice, StockQuantity = 0, IsActive = variantDraft.IsActive });
                    continue;
                }
                variant.SizeId = sizeId;
                variant.ColorId = colorId;
                variant.VariantKey = key;
                // The fallback number is the variant's current position in the collection plus
                // one.
                variant.VariantCode = variantCode ?? $"{code}-{product.Variants.ToList().IndexOf(variant) + 1:00}";
                variant.Barcode = string.IsNullOrWhiteSpace(variantDraft.Barcode) ? null : variantDraft.Barcode.Trim();
                variant.SalePrice = variantDraft.SalePrice;
                // Stored variant stock is kept; quantities change only through stock movements.
                variant.IsActive = variantDraft.IsActive;
            }
            // Only a new product's variants with a positive quantity get a movement, with Quantity
            // and NewQuantity both equal to that quantity.
            foreach (var opening in isNew ? product.Variants.Where(item => item.StockQuantity > 0) : [])
            {
                context.StockMovements.Add(new StockMovement { Product = product, ProductVariant = opening, MovementType = StockMovementTypes.Entry, Quantity = opening.StockQuantity, NewQuantity = opening.StockQuantity, Reason = "Saldo inicial", UserId = auditService.CurrentUserId });
            }

        // A transação formaliza a operação, inclusive substituindo as variantes
            // da aggregate em um único save e evitando estado parcial em falha.
            await using (var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // An existing product is already tracked, so only a new one needs adding.
                if (isNew) context.Products.Add(product);
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (DbUpdateException exception)
        {
            // Rolling back and clearing the tracker keeps the failed changes from being written by
            // a later save on the same context.
            if (context.Database.CurrentTransaction is not null)
            {
                await context.Database.CurrentTransaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            }
            context.ChangeTracker.Clear();
            // A duplicate code is detected only by the provider's inner message naming
            // Products.InternalCode; any other update error is rethrown.
            if (exception.InnerException?.Message.Contains("Products.InternalCode", StringComparison.OrdinalIgnoreCase) == true)
            {
                return new ProductOperationResult(false, "Já existe produto com esse código.");
            }

            throw;
        }

        // The previous file is deleted only once the save has committed. An IOException is
        // ignored, so the result is still success.
        if (string.IsNullOrWhiteSpace(draft.ImageFileName))
        {
            var oldImage = ProductImages.ResolvePath(GetDataDirectory(), previousImageFileName);
            if (File.Exists(oldImage))
            {
                try { File.Delete(oldImage); } catch (IOException) { }
            }
        }

        return new ProductOperationResult(true);

        // A refusal after the product was changed drops those changes, so a later save on the
        // shared context does not write them.
        ProductOperationResult Refuse(string message)
        {
            context.ChangeTracker.Clear();
            return new ProductOperationResult(false, message);
        }
    }

    /// <summary>
    /// Null or blank input becomes an empty string, never null.
    /// </summary>
    private static string NormalizeOptional(string? value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Falls back to DatabasePathProvider's default directory when the database path has no
    /// directory part.
    /// </summary>
    public string GetDataDirectory()
    {
        return Path.GetDirectoryName(DatabasePathProvider.GetDatabasePath(context))
               ?? DatabasePathProvider.GetDatabaseDirectory();
    }

    /// <summary>
    /// These three members resolve file names against the same directory that SaveAsync uses to
    /// delete old images.
    /// </summary>
    public string? GetImagePath(string? fileName) => ProductImages.ResolvePath(GetDataDirectory(), fileName);

    public ProductImageResult ImportImage(string sourcePath) => ProductImages.Import(GetDataDirectory(), sourcePath);

    public bool DeleteImage(string? fileName) => ProductImages.Delete(GetDataDirectory(), fileName);

    /// <summary>
    /// Returns null for an unknown id. Variants are loaded in a second query ordered by variant
    /// code, and each one without its own sale price uses the product's. Creation and update times
    /// show "—" when unset, otherwise local time as dd/MM/yyyy HH:mm.
    /// </summary>
    public async Task<ProductSheet?> GetSheetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var product = await context.Products
            .AsNoTracking()
            .Include(item => item.Brand)
            .Include(item => item.Category)
            .SingleOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);

        if (product is null)
        {
            return null;
        }

        var variants = await context.ProductVariants
            .AsNoTracking()
            .Include(item => item.Size)
            .Include(item => item.Color)
            .Where(item => item.ProductId == id)
            .OrderBy(item => item.VariantCode)
            .Select(item => new StockItem
            {
                ProductId = item.ProductId,
                VariantId = item.Id,
                ProductName = item.VariantCode,
                InternalCode = product.InternalCode,
                VariantCode = item.VariantCode,
                Barcode = item.Barcode,
                SizeName = item.Size == null ? string.Empty : item.Size.Name,
                ColorName = item.Color == null ? string.Empty : item.Color.Name,
                Quantity = item.StockQuantity,
                MinimumStock = product.MinimumStock,
                SalePrice = item.SalePrice ?? product.SalePrice,
                CostPrice = product.CostPrice
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return new ProductSheet
        {
            Id = product.Id,
            InternalCode = product.InternalCode,
            Name = product.Name,
            Description = product.Description,
            BrandName = product.Brand is null ? string.Empty : product.Brand.Name,
            CategoryName = product.Category is null ? string.Empty : product.Category.Name,
            Unit = product.Unit,
            CostPrice = product.CostPrice,
            SalePrice = product.SalePrice,
            MinimumStock = product.MinimumStock,
            StockQuantity = product.StockQuantity,
            IsActive = product.IsActive,
            Observations = product.Observations,
            ImageFileName = product.ImageFileName,
            CreatedAtText = product.CreatedAtUtc == default ? "—" : product.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            UpdatedAtText = product.UpdatedAtUtc == default ? "—" : product.UpdatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            Variants = variants.ToList()
        };
    }

    /// <summary>
    /// True only when a current user is set and one of that user's roles has a permission with code
    /// "stock.manage".
    /// </summary>
    private async Task<bool> CanManageStockAsync(CancellationToken cancellationToken)
    {
        var actorId = auditService.CurrentUserId;
        return actorId is not null && await context.UserRoles
            .AnyAsync(item => item.UserId == actorId.Value
                && item.Role.RolePermissions.Any(rolePermission => rolePermission.Permission.Code == "stock.manage"), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Needs exactly 13 digits. The first twelve are weighted 1,3,1,3…, and the check digit is (10
    /// − sum mod 10) mod 10. Example: 123456789012 sums to 92, giving 8, so 1234567890128 passes.
    /// </summary>
    private static bool IsValidEan13(string barcode)
    {
        if (barcode.Length != 13 || barcode.Any(character => !char.IsDigit(character))) return false;
        var sum = 0;
        for (var index = 0; index < 12; index++) sum += (barcode[index] - '0') * (index % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10 == barcode[12] - '0';
    }

    /// <summary>
    /// Both missing parts are replaced by fixed markers, so keys can be compared as strings even
    /// when an id is absent.
    /// </summary>
    private static string BuildVariantKey(Guid? sizeId, Guid? colorId) =>
        $"{sizeId?.ToString("N") ?? "SEMTAMANHO"}|{colorId?.ToString("N") ?? "SEMCOR"}";
}
