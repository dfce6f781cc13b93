/*
 * Lists purchases for display and records new ones. GetAsync reads purchases without tracking,
 * optionally filters them by a search term and projects each one into a list row. CreateAsync
 * first checks permission and the draft, returning a failed result at the first problem. It then
 * opens one database transaction in which it writes the purchase and its items, raises stock,
 * saves, and optionally creates the payable through FinancialService on the same context before
 * the audit entry and the commit. Every failure after the transaction opens rolls back and clears
 * the change tracker, so the shared context keeps no half-applied entities.
 */
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class PurchaseService
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the current user id and name that go into the permission check, CreatedByUserId,
    /// each stock movement's UserId and the audit entry.
    /// </summary>
    private readonly AuditService _auditService;

    public PurchaseService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    public async Task<IReadOnlyList<PurchaseListItem>> GetAsync(
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        // Results are only projected for display, so no entities need tracking.
        IQueryable<Purchase> query = _context.Purchases
            .AsNoTracking()
            .Include(item => item.Supplier)
            .Include(item => item.Items);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term is matched against document number, trade name or legal name; a
            // null, empty or blank search returns every purchase.
            string term = search.Trim();
            query = query.Where(item =>
                item.DocumentNumber.Contains(term) ||
                item.Supplier.TradeName.Contains(term) ||
                item.Supplier.LegalName.Contains(term));
        }

        // Newest purchase date first; purchases on the same date fall back to creation time so the
        // order stays stable.
        return await query
            .OrderByDescending(item => item.PurchaseDateUtc)
            .ThenByDescending(item => item.CreatedAtUtc)
            .Select(item => new PurchaseListItem
            {
                Id = item.Id,
                SupplierName = item.Supplier.TradeName,
                DocumentNumber = item.DocumentNumber,
                DateText = item.PurchaseDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
                Total = item.Total,
                ItemCount = item.Items.Sum(purchaseItem => purchaseItem.Quantity),
                PaymentMethod = item.PaymentMethod
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the purchase and its items, enters each item into stock as StockService does for an
    /// ENTRY and, when asked, creates the payable through FinancialService; all of it commits or
    /// rolls back together.
    /// </summary>
    public async Task<PurchaseOperationResult> CreateAsync(PurchaseDraft draft, CancellationToken cancellationToken = default)
    {
        // Runs before any other check, so a user without this permission gets this message
        // whatever the draft holds.
        if (!await ServiceAuthorization.HasPermissionAsync(_context, _auditService.CurrentUserId, "purchases.manage", cancellationToken).ConfigureAwait(false))
        {
            return new PurchaseOperationResult(false, "Você não tem permissão para registrar compras.");
        }

        // An empty id fails without a query, and an inactive supplier counts the same as a missing
        // one.
        if (draft.SupplierId == Guid.Empty ||
            !await _context.Suppliers.AnyAsync(item => item.Id == draft.SupplierId && item.IsActive, cancellationToken).ConfigureAwait(false))
        {
            return new PurchaseOperationResult(false, "Selecione um fornecedor ativo.");
        }

        if (draft.Items.Count == 0)
        {
            return new PurchaseOperationResult(false, "Adicione ao menos um item à compra.");
        }

        // The checks run in order and only the first failure's message is returned.
        if (draft.Items.Any(item => item.Quantity <= 0))
        {
            return new PurchaseOperationResult(false, "Informe quantidades maiores que zero.");
        }

        if (draft.Items.Any(item => item.UnitCost < 0 || item.Discount < 0) || draft.Discount < 0)
        {
            return new PurchaseOperationResult(false, "Custos e descontos não podem ser negativos.");
        }

        // Each line is quantity times unit cost minus its discount, e.g. 4 × 2.50 − 1 = 9; with a
        // second line of 6 and a draft discount of 5, the total is 10.
        var lineTotals = draft.Items.Select(item => item.Quantity * item.UnitCost - item.Discount).ToArray();
        var total = lineTotals.Sum() - draft.Discount;
        // A single line whose discount exceeds its own value fails even when the other lines would
        // cover it.
        if (lineTotals.Any(item => item < 0) || total < 0)
        {
            return new PurchaseOperationResult(false, "Os descontos não podem superar o valor da compra.");
        }

        if (draft.GeneratePayable && draft.PayableDueDateUtc is null)
        {
            return new PurchaseOperationResult(false, "Informe o vencimento da conta a pagar.");
        }

        // Repeated variants are looked up once, so the count check below compares distinct ids;
        // each line still adds its own quantity to stock.
        var variantIds = draft.Items.Select(item => item.VariantId).Distinct().ToArray();
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The product and all its variants are loaded so that the product total can be
            // recomputed in memory; only active variants are matched.
            var variants = await _context.ProductVariants
                .Include(item => item.Product)
                    .ThenInclude(item => item.Variants)
                .Where(item => variantIds.Contains(item.Id) && item.IsActive)
                .ToDictionaryAsync(item => item.Id, cancellationToken)
                .ConfigureAwait(false);
            // A lower count means at least one id is missing or inactive.
            if (variants.Count != variantIds.Length)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                // Discards the entities loaded above so later work on this context does not see
                // them.
                _context.ChangeTracker.Clear();
                return new PurchaseOperationResult(false, "Produto ou variação não encontrada.");
            }

            // Trimmed once and reused for the purchase, each movement reference and the audit
            // detail.
            var documentNumber = draft.DocumentNumber.Trim();
            var purchase = new Purchase
            {
                Id = Guid.NewGuid(),
                SupplierId = draft.SupplierId,
                PurchaseDateUtc = draft.PurchaseDateUtc,
                DocumentNumber = documentNumber,
                PaymentMethod = draft.PaymentMethod.Trim(),
                Discount = draft.Discount,
                Total = total,
                Notes = draft.Notes.Trim(),
                CreatedByUserId = _auditService.CurrentUserId
            };
            _context.Purchases.Add(purchase);

            for (var index = 0; index < draft.Items.Count; index++)
            {
                var line = draft.Items[index];
                // Cannot miss, because every distinct id was found above.
                var variant = variants[line.VariantId];
                purchase.Items.Add(new PurchaseItem
                {
                    Id = Guid.NewGuid(),
                    ProductVariantId = variant.Id,
                    Quantity = line.Quantity,
                    UnitCost = line.UnitCost,
                    Discount = line.Discount,
                    Total = lineTotals[index]
                });

                // The same stock entry as StockService.ApplyMovementAsync with ENTRY: variant and
                // product totals, and a movement that points at the purchase's document.
                var previousQuantity = variant.StockQuantity;
                // Two lines for the same variant hit the same tracked object, so the second line's
                // previous quantity is the first line's new quantity.
                variant.StockQuantity = previousQuantity + line.Quantity;
                variant.UpdatedAtUtc = DateTime.UtcNow;
                // Sums every loaded variant of the product, including the one just raised: a
                // variant going from 5 to 8 beside a sibling with 2 gives 10.
                variant.Product.StockQuantity = variant.Product.Variants.Sum(item => item.StockQuantity);
                variant.Product.UpdatedAtUtc = DateTime.UtcNow;
                _context.StockMovements.Add(new StockMovement
                {
                    ProductId = variant.ProductId,
                    ProductVariantId = variant.Id,
                    MovementType = "ENTRY",
                    Quantity = line.Quantity,
                    PreviousQuantity = previousQuantity,
                    NewQuantity = variant.StockQuantity,
                    Reason = "Entrada por compra",
                    Reference = documentNumber.Length > 0 ? documentNumber : purchase.Id.ToString(),
                    UserId = _auditService.CurrentUserId
                });
            }

            // Purchase, items, stock and movements are written inside the open transaction and
            // stay uncommitted until CommitAsync.
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            if (draft.GeneratePayable)
            {
                // Built over this same context, so the payable is written within the same
                // transaction. The null-forgiving value is guaranteed by the due-date check before
                // the transaction.
                var payable = await new FinancialService(_context, _auditService)
                    .CreateFromPurchaseAsync(purchase.Id, draft.PayableDueDateUtc!.Value, draft.PayableCategoryId, cancellationToken)
                    .ConfigureAwait(false);
                if (!payable.Succeeded)
                {
                    // A failed payable also undoes the purchase and every stock change.
                    await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    _context.ChangeTracker.Clear();
                    return new PurchaseOperationResult(false, payable.Message);
                }
            }

            // The detail counts lines, not units, and formats the total with a decimal point, e.g.
            // "NF-1 | 2 item(ns) | 10.00".
            await _auditService.RecordAsync(_auditService.CurrentUserId, _auditService.CurrentUserName, "PURCHASE_CREATED", "Purchase", purchase.Id.ToString(), $"{documentNumber} | {draft.Items.Count} item(ns) | {total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}", cancellationToken).ConfigureAwait(false);
            // Commits only after the audit entry has been recorded.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new PurchaseOperationResult(
                true,
                draft.GeneratePayable ? "Compra registrada com conta a pagar." : "Compra registrada com sucesso.",
                purchase.Id);
        }
        catch (Exception)
        {
            // Rolled back without the caller's token, which may be the one already cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _context.ChangeTracker.Clear();
            // The original exception reaches the caller after the rollback and the clear.
            throw;
        }
    }
}
