/*
 * Reads and changes stock levels of product variants through an Entity Framework Core context.
 * GetItemsAsync and GetMovementsAsync are read-only, untracked queries that project variants and
 * movement history into list rows. ApplyMovementAsync first checks the user's permission and the
 * request. Inside one database transaction it then sets the variant's count, recomputes the
 * product total from its variants, adds a movement row, saves, records an audit entry and commits.
 * The audit service supplies the current user for the permission check, the movement row and the
 * audit entry.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class StockService
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the current user id and name; its RecordAsync is called after SaveChangesAsync and
    /// before CommitAsync.
    /// </summary>
    private readonly AuditService _auditService;

    public StockService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    public async Task<IReadOnlyList<StockItem>> GetItemsAsync(string? search = null, bool onlyLowStock = false, bool onlyOutOfStock = false, CancellationToken cancellationToken = default)
    {
        // Only active variants whose product is also active are listed.
        var query = _context.ProductVariants
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Size)
            .Include(item => item.Color)
            .Where(item => item.IsActive && item.Product.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed once and matched against name, internal code, variant code and
            // barcode; whether the match is case-sensitive depends on the database collation.
            var term = search.Trim();
            query = query.Where(item =>
                item.Product.Name.Contains(term) ||
                item.Product.InternalCode.Contains(term) ||
                item.VariantCode.Contains(term) ||
                (item.Barcode != null && item.Barcode.Contains(term)));
        }

        // A variant without its own sale price falls back to the product's price, and a missing
        // size or color becomes an empty string.
        var items = await query
            .OrderBy(item => item.Product.Name)
            .ThenBy(item => item.VariantCode)
            .Select(item => new StockItem
            {
                ProductId = item.ProductId,
                VariantId = item.Id,
                ProductName = item.Product.Name,
                InternalCode = item.Product.InternalCode,
                VariantCode = item.VariantCode,
                Barcode = item.Barcode,
                SizeName = item.Size == null ? string.Empty : item.Size.Name,
                ColorName = item.Color == null ? string.Empty : item.Color.Name,
                Quantity = item.StockQuantity,
                MinimumStock = item.Product.MinimumStock,
                SalePrice = item.SalePrice ?? item.Product.SalePrice,
                CostPrice = item.Product.CostPrice
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The stock flags are applied in memory on the projected rows after all matching rows are
        // loaded; with both flags set, a row must pass both.
        return items
            .Where(item => !onlyOutOfStock || item.IsOutOfStock)
            .Where(item => !onlyLowStock || item.IsLowStock)
            .ToArray();
    }

    public async Task<IReadOnlyList<StockMovementListItem>> GetMovementsAsync(Guid? variantId = null, CancellationToken cancellationToken = default)
    {
        var query = _context.StockMovements
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.ProductVariant)
                .ThenInclude(item => item!.Size)
            .Include(item => item.ProductVariant)
                .ThenInclude(item => item!.Color)
            .AsQueryable();

        if (variantId.HasValue)
        {
            query = query.Where(item => item.ProductVariantId == variantId.Value);
        }

        // Returns at most the 250 newest movements, and a movement without a variant is shown as
        // "Produto".
        return await query
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(250)
            .Select(item => new StockMovementListItem
            {
                Id = item.Id,
                ProductName = item.Product.Name,
                VariantText = item.ProductVariant == null ? "Produto" : item.ProductVariant.VariantCode,
                MovementType = item.MovementType,
                Quantity = item.Quantity,
                PreviousQuantity = item.PreviousQuantity,
                NewQuantity = item.NewQuantity,
                Reason = item.Reason,
                DateText = item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<StockOperationResult> ApplyMovementAsync(StockMovementRequest request, CancellationToken cancellationToken = default)
    {
        // Permission is checked before any input validation, so an unauthorized user gets the same
        // message whatever the request holds.
        if (!await ServiceAuthorization.HasPermissionAsync(_context, _auditService.CurrentUserId, "stock.manage", cancellationToken).ConfigureAwait(false))
        {
            return new StockOperationResult(false, "Você não tem permissão para gerenciar o estoque.");
        }

        if (request.VariantId == Guid.Empty)
        {
            return new StockOperationResult(false, "Selecione um produto para movimentar.");
        }

        if (request.Quantity == 0)
        {
            return new StockOperationResult(false, "Informe uma quantidade diferente de zero.");
        }

        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            return new StockOperationResult(false, "Informe o motivo da movimentação.");
        }

        // The sign is forced by type: ENTRY with -5 gives +5 and EXIT with 5 gives -5, while
        // ADJUSTMENT and INVENTORY keep the signed value. Quantity is already nonzero, so a zero
        // here can only mean an unknown type.
        var quantityDifference = request.MovementType switch
        {
            "ENTRY" => Math.Abs(request.Quantity),
            "EXIT" => -Math.Abs(request.Quantity),
            "ADJUSTMENT" or "INVENTORY" => request.Quantity,
            _ => 0
        };

        if (quantityDifference == 0)
        {
            return new StockOperationResult(false, "Tipo de movimentação inválido.");
        }

        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The variant is loaded tracked, with its product and all of that product's variants,
            // because the product total below is summed from them.
            var variant = await _context.ProductVariants
                .Include(item => item.Product)
                    .ThenInclude(item => item.Variants)
                .SingleOrDefaultAsync(item => item.Id == request.VariantId && item.IsActive, cancellationToken)
                .ConfigureAwait(false);

            if (variant is null)
            {
                // An open transaction is rolled back explicitly before each early return.
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new StockOperationResult(false, "Produto ou variação não encontrada.");
            }

            var previousQuantity = variant.StockQuantity;
            var newQuantity = previousQuantity + quantityDifference;
            // Applies to every type: with 3 in stock, EXIT 5 gives -2 and is refused, as is an
            // ADJUSTMENT of -4.
            if (newQuantity < 0)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new StockOperationResult(false, "A saída não pode deixar o estoque negativo.");
            }

            variant.StockQuantity = newQuantity;
            variant.UpdatedAtUtc = DateTime.UtcNow;
            // The changed variant counts with its new quantity and every other variant with its
            // stored one: variants holding 4 and 6, with +2 applied to the first, give 6 + 6 = 12.
            // Inactive variants are included in the sum.
            variant.Product.StockQuantity = variant.Product.Variants.Sum(item => item.Id == variant.Id ? newQuantity : item.StockQuantity);
            variant.Product.UpdatedAtUtc = DateTime.UtcNow;

            _context.StockMovements.Add(new StockMovement
            {
                ProductId = variant.ProductId,
                ProductVariantId = variant.Id,
                MovementType = request.MovementType,
                Quantity = quantityDifference,
                PreviousQuantity = previousQuantity,
                NewQuantity = newQuantity,
                Reason = request.Reason.Trim(),
                Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim(),
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
                UserId = _auditService.CurrentUserId
            });

            // The variant, product and movement changes are written in one save, before the audit
            // entry and the commit.
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await _auditService.RecordAsync(_auditService.CurrentUserId, _auditService.CurrentUserName, "STOCK_MOVEMENT", "ProductVariant", variant.Id.ToString(), $"{request.MovementType}: {previousQuantity} -> {newQuantity}", cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new StockOperationResult(true, "Movimentação registrada com sucesso.");
        }
        catch (Exception)
        {
            // Rolled back without the caller's token, which may be the one already cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Clearing the tracker drops the unsaved changes, so a later SaveChangesAsync on this
            // context does not try to write them again.
            _context.ChangeTracker.Clear();
            throw;
        }
    }
}
