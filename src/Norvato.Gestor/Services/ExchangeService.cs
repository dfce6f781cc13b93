/*
 * Finds completed sales and their lines for an exchange screen, lists past exchanges, offers
 * active variants as replacements, and registers a new exchange. CreateAsync runs registration
 * inside one database transaction. It checks permission and the draft, then reloads the sale
 * through GetSaleAsync to get each line's paid share and already returned quantity. It builds
 * return and replacement items, derives the signed difference, and moves stock through
 * ApplyStockMovement before numbering the exchange with BuildExchangeNumberAsync. A refusal found
 * inside the transaction rolls back and clears the change tracker. Computed money values pass
 * through RoundMoney to two decimals.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Reads sales and past exchanges for the exchange screen and registers exchanges, with the
/// helpers for numbering, stock movement, validation and rounding.
/// </summary>
public sealed class ExchangeService
{
    /// <summary>
    /// Used by every query and by the writes CreateAsync makes inside its transaction;
    /// ApplyStockMovement queues its movements on this same context, so one SaveChanges persists
    /// them all.
    /// </summary>
    private readonly AppDbContext context;
    /// <summary>
    /// Supplies the current user's id and name stamped on exchanges, stock and cash movements, and
    /// records the audit entry after a successful save.
    /// </summary>
    private readonly AuditService auditService;

    public ExchangeService(AppDbContext context, AuditService auditService)
    {
        this.context = context;
        this.auditService = auditService;
    }

    public async Task<IReadOnlyList<ExchangeSaleListItem>> GetSalesAsync(
        string? search,
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default)
    {
        // Only completed sales can be exchanged.
        IQueryable<Sale> query = context.Sales
            .AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.Items)
            .Where(item => item.Status == "COMPLETED");

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term is matched as a substring against the sale number, the customer
            // name, or any line's name, code, barcode or variant code; one matching line is enough
            // to list the whole sale.
            string term = search.Trim();
            query = query.Where(item =>
                (item.SaleNumber != null && item.SaleNumber.Contains(term))
                || (item.Customer != null && item.Customer.Name.Contains(term))
                || item.Items.Any(saleItem =>
                    saleItem.ProductName.Contains(term)
                    || saleItem.ProductCode.Contains(term)
                    || (saleItem.Barcode != null && saleItem.Barcode.Contains(term))
                    || saleItem.VariantCode.Contains(term)));
        }

        if (fromUtc.HasValue)
        {
            DateTime from = fromUtc.Value;
            // Both date bounds are inclusive and filter on CreatedAtUtc, even though the list
            // shows the completion date when there is one.
            query = query.Where(item => item.CreatedAtUtc >= from);
        }

        if (toUtc.HasValue)
        {
            DateTime to = toUtc.Value;
            query = query.Where(item => item.CreatedAtUtc <= to);
        }

        // Filters run in the database before the limit, so the 200 rows are the newest matches and
        // not just the newest sales.
        Sale[] sales = await query
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(200)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // Mapping runs in memory after ToArrayAsync. When a sale has no number, the label is
        // "Venda " plus the first 12 hex digits of its id, 18 characters in all. ItemCount sums
        // quantities, so lines of 3 and 1 units give 4. ToLocalTime uses the machine's time zone.
        return sales.Select(sale => new ExchangeSaleListItem
        {
            Id = sale.Id,
            SaleNumber = sale.SaleNumber ?? $"Venda {sale.Id:N}".Substring(0, 18),
            CustomerName = sale.Customer?.Name ?? "Consumidor não identificado",
            DateText = (sale.CompletedAtUtc ?? sale.CreatedAtUtc).ToLocalTime().ToString("dd/MM/yyyy"),
            Total = sale.Total,
            ItemCount = sale.Items.Sum(item => item.Quantity)
        }).ToArray();
    }

    /// <summary>
    /// Returns null for a sale that exists but is not completed, so callers treat it like a missing
    /// one. CreateAsync also calls this inside its transaction to get line shares and returned
    /// quantities.
    /// </summary>
    public async Task<ExchangeSaleDetails?> GetSaleAsync(Guid saleId, CancellationToken cancellationToken = default)
    {
        Sale? sale = await context.Sales
            .AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.Items)
            .Include(item => item.Exchanges)
                .ThenInclude(item => item.ReturnItems)
            .SingleOrDefaultAsync(item => item.Id == saleId && item.Status == "COMPLETED", cancellationToken)
            .ConfigureAwait(false);

        if (sale is null)
        {
            return null;
        }

        // Keyed by sale item id; lines never returned are absent and read as 0 through
        // GetValueOrDefault.
        var returnedBySaleItem = new Dictionary<Guid, int>();
        // Only completed exchanges count toward the returned quantity; exchanges in any other
        // status are ignored.
        foreach (Exchange exchange in sale.Exchanges.Where(item => item.Status == "COMPLETED"))
        {
            foreach (ExchangeReturnItem returnItem in exchange.ReturnItems)
            {
                // Adds up returns across every completed exchange of the sale, so a line returned
                // 1 unit in one exchange and 2 in another shows 3.
                returnedBySaleItem[returnItem.SaleItemId] = returnedBySaleItem.GetValueOrDefault(returnItem.SaleItemId) + returnItem.Quantity;
            }
        }

        // Unlike GetSalesAsync, a missing sale number comes back empty here. For the line Total, a
        // sale with Subtotal 200 and Total 180 turns a line of 100 into 90.
        return new ExchangeSaleDetails
        {
            SaleId = sale.Id,
            SaleNumber = sale.SaleNumber ?? string.Empty,
            CustomerName = sale.Customer?.Name ?? "Consumidor não identificado",
            CompletedAtUtc = sale.CompletedAtUtc ?? sale.CreatedAtUtc,
            Total = sale.Total,
            Items = sale.Items
                .OrderBy(item => item.ProductName)
                .ThenBy(item => item.VariantCode)
                .Select(item => new ExchangeSaleItemOption
                {
                    SaleItemId = item.Id,
                    ProductId = item.ProductId,
                    ProductVariantId = item.ProductVariantId,
                    ProductCode = item.ProductCode,
                    ProductName = item.ProductName,
                    VariantCode = item.VariantCode,
                    SizeName = item.SizeName,
                    ColorName = item.ColorName,
                    Barcode = item.Barcode,
                    Quantity = item.Quantity,
                    ReturnedQuantity = returnedBySaleItem.GetValueOrDefault(item.Id),
                    UnitPrice = item.UnitPrice,
                    Discount = item.Discount,
                    // The line's share of what was paid: the sale's discount spreads over its lines.
                    Total = item.Total * sale.Total / sale.Subtotal
                })
                .ToArray()
        };
    }

    /// <summary>
    /// Lists the 200 newest exchanges of any status, optionally only those of one sale; the sale
    /// and its customer are included to fill the sale number and customer name.
    /// </summary>
    public async Task<IReadOnlyList<ExchangeListItem>> GetAsync(
        Guid? saleId,
        CancellationToken cancellationToken = default)
    {
        IQueryable<Exchange> query = context.Exchanges
            .AsNoTracking()
            .Include(item => item.OriginalSale)
                .ThenInclude(item => item.Customer);

        if (saleId.HasValue)
        {
            query = query.Where(item => item.OriginalSaleId == saleId.Value);
        }

        // DateText shows local time to the minute, while the sale list shows only the date.
        return (await query
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(200)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .Select(item => new ExchangeListItem
            {
                Id = item.Id,
                ExchangeNumber = item.ExchangeNumber,
                SaleNumber = item.OriginalSale.SaleNumber ?? string.Empty,
                CustomerName = item.OriginalSale.Customer?.Name ?? "Consumidor não identificado",
                DateText = item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                ReturnedAmount = item.ReturnedAmount,
                ReplacementAmount = item.ReplacementAmount,
                DifferenceAmount = item.DifferenceAmount
            })
            .ToArray();
    }

    /// <summary>
    /// Results are ordered by product name then variant code and cut at 100, so a broad or empty
    /// search returns only the first 100 alphabetically. Price uses the variant's own sale price
    /// and falls back to the product's, the same rule CreateAsync uses to price replacements.
    /// </summary>
    public async Task<IReadOnlyList<PosProductItem>> GetReplacementProductsAsync(
        string? search,
        CancellationToken cancellationToken = default)
    {
        // Only active variants whose product is also active can be offered as replacements.
        IQueryable<ProductVariant> query = context.ProductVariants
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Size)
            .Include(item => item.Color)
            .Where(item => item.IsActive && item.Product.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            string term = search.Trim();
            query = query.Where(item =>
                item.Product.Name.Contains(term)
                || item.Product.InternalCode.Contains(term)
                || item.VariantCode.Contains(term)
                || (item.Barcode != null && item.Barcode.Contains(term)));
        }

        return (await query
            .OrderBy(item => item.Product.Name)
            .ThenBy(item => item.VariantCode)
            .Take(100)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .Select(variant => new PosProductItem
            {
                ProductId = variant.ProductId,
                VariantId = variant.Id,
                ProductCode = variant.Product.InternalCode,
                ProductName = variant.Product.Name,
                VariantCode = variant.VariantCode,
                SizeName = variant.Size?.Name ?? string.Empty,
                ColorName = variant.Color?.Name ?? string.Empty,
                Barcode = variant.Barcode,
                Price = variant.SalePrice ?? variant.Product.SalePrice,
                StockQuantity = variant.StockQuantity
            })
            .ToArray();
    }

    /// <summary>
    /// Expected refusals come back as a failed result with a message; only unexpected errors throw.
    /// Permission and draft shape are checked before the transaction opens.
    /// </summary>
    public async Task<ExchangeOperationResult> CreateAsync(
        ExchangeDraft draft,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "exchanges.manage", cancellationToken)
            .ConfigureAwait(false))
        {
            return new ExchangeOperationResult(false, "Você não tem permissão para registrar trocas.");
        }

        (bool valid, string message) = ValidateDraft(draft);
        if (!valid)
        {
            return new ExchangeOperationResult(false, message);
        }

        // One transaction spans the reads, the stock changes, the save and the audit entry; await
        // using disposes it on every path, including the early return after a rollback.
        await using var transaction = await context.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // The screen keeps the session it loaded, so it is checked here to be still open.
            CashSession? session = await context.CashSessions
                .AsNoTracking()
                .SingleOrDefaultAsync(item => item.Id == draft.CashSessionId && item.Status == "OPEN", cancellationToken)
                .ConfigureAwait(false);
            // Reusing GetSaleAsync means return prices come from each line's share of the paid
            // total, and availability subtracts what earlier completed exchanges returned.
            ExchangeSaleDetails? sale = await GetSaleAsync(draft.SaleId, cancellationToken).ConfigureAwait(false);
            // A missing session takes precedence over a missing sale. From here on, a non-null
            // refusal turns each later loop into an empty one and skips the later checks, so only
            // the first reason is reported.
            string? refusal = session is null ? "Abra um caixa antes de registrar uma troca."
                : sale is null ? "A venda não foi encontrada ou não está concluída."
                : null;

            // Gathers the variants of the replacements and of the sale's lines, so one tracked
            // instance per variant serves both stock movements; a variant on both sides gets its
            // return added before its replacement is taken.
            List<Guid> variantIds = draft.Replacements.Select(item => item.ProductVariantId)
                .Concat(sale?.Items.Where(item => item.ProductVariantId.HasValue).Select(item => item.ProductVariantId!.Value) ?? [])
                .Distinct()
                .ToList();
            // Loaded with tracking because ApplyStockMovement edits these entities;
            // Product.Variants is included because the product total is recomputed from it.
            Dictionary<Guid, ProductVariant> variants = await context.ProductVariants
                .Include(item => item.Product)
                .ThenInclude(item => item.Variants)
                .Include(item => item.Size)
                .Include(item => item.Color)
                .Where(item => variantIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, cancellationToken)
                .ConfigureAwait(false);

            // Built in memory and added to the context only after every check passes.
            var exchange = new Exchange
            {
                Id = Guid.NewGuid(),
                OriginalSaleId = draft.SaleId,
                CashSessionId = draft.CashSessionId,
                UserId = auditService.CurrentUserId,
                UserName = auditService.CurrentUserName,
                Notes = draft.Notes.Trim()
            };

            // A line can be returned up to what was sold less what earlier exchanges took back,
            // at its share of what was paid over its quantity.
            foreach (ExchangeReturnDraft item in refusal is null ? draft.Returns : [])
            {
                ExchangeSaleItemOption? saleItem = sale!.Items.FirstOrDefault(line => line.SaleItemId == item.SaleItemId);
                // Example: with 3 sold and 1 already returned, a request for 3 fails while 2
                // passes. A sale item id that is not on this sale also fails here.
                if (saleItem is null || item.Quantity > saleItem.Quantity - saleItem.ReturnedQuantity)
                {
                    refusal = "A quantidade devolvida excede a quantidade disponível para troca.";
                    break;
                }

                // A line whose share is 100.00 over 3 units, returning 2, gets UnitPrice 33.33 and
                // Total 66.67, because Total is computed from the share directly rather than as
                // unit price times quantity.
                exchange.ReturnItems.Add(new ExchangeReturnItem
                {
                    SaleItemId = saleItem.SaleItemId,
                    ProductId = saleItem.ProductId,
                    ProductVariantId = saleItem.ProductVariantId,
                    ProductCode = saleItem.ProductCode,
                    ProductName = saleItem.ProductName,
                    VariantCode = saleItem.VariantCode,
                    SizeName = saleItem.SizeName,
                    ColorName = saleItem.ColorName,
                    Barcode = saleItem.Barcode,
                    Quantity = item.Quantity,
                    UnitPrice = RoundMoney(saleItem.Total / saleItem.Quantity),
                    Total = RoundMoney(saleItem.Total * item.Quantity / saleItem.Quantity)
                });
            }

            foreach (ExchangeReplacementDraft item in refusal is null ? draft.Replacements : [])
            {
                // The list the screen offered was read earlier, so activity is checked again on
                // the tracked entities; a variant that was not loaded also lands here.
                if (!variants.TryGetValue(item.ProductVariantId, out ProductVariant? variant) || !variant.IsActive || !variant.Product.IsActive)
                {
                    refusal = "Um produto de reposição não está disponível.";
                    break;
                }

                // The price is read from the catalog now, not from the draft.
                decimal price = variant.SalePrice ?? variant.Product.SalePrice;
                exchange.ReplacementItems.Add(new ExchangeReplacementItem
                {
                    ProductId = variant.ProductId,
                    ProductVariantId = variant.Id,
                    ProductCode = variant.Product.InternalCode,
                    ProductName = variant.Product.Name,
                    VariantCode = variant.VariantCode,
                    SizeName = variant.Size?.Name ?? string.Empty,
                    ColorName = variant.Color?.Name ?? string.Empty,
                    Barcode = variant.Barcode,
                    Quantity = item.Quantity,
                    UnitPrice = price,
                    Total = RoundMoney(price * item.Quantity)
                });
            }

            // Example: returns of 66.67 and replacements of 89.90 give a difference of 23.23, a
            // CHARGE settled for 23.23; swapped, it is -23.23, a REFUND of 23.23. These values are
            // only used when refusal stays null.
            exchange.ReturnedAmount = RoundMoney(exchange.ReturnItems.Sum(item => item.Total));
            exchange.ReplacementAmount = RoundMoney(exchange.ReplacementItems.Sum(item => item.Total));
            exchange.DifferenceAmount = RoundMoney(exchange.ReplacementAmount - exchange.ReturnedAmount);
            exchange.SettlementAmount = Math.Abs(exchange.DifferenceAmount);
            exchange.SettlementType = exchange.DifferenceAmount > 0 ? "CHARGE" : exchange.DifferenceAmount < 0 ? "REFUND" : "NONE";
            // With no difference the chosen method is dropped, so an even exchange stores no
            // payment method and needs none.
            exchange.PosPaymentMethodId = exchange.DifferenceAmount == 0 ? null : draft.PosPaymentMethodId;

            // A difference is charged or refunded on an active payment method.
            if (refusal is null && exchange.DifferenceAmount != 0 && (exchange.PosPaymentMethodId is not Guid methodId
                || !await context.PosPaymentMethods.AnyAsync(item => item.Id == methodId && item.IsActive, cancellationToken).ConfigureAwait(false)))
            {
                // Reached when no method was chosen, or when the chosen one does not exist or is
                // inactive.
                refusal = "Selecione a forma de pagamento da diferença.";
            }

            if (refusal is null)
            {
                // refusal is null only when both the session and the sale were found. The number
                // carries the session's terminal code.
                exchange.ExchangeNumber = await BuildExchangeNumberAsync(session!.TerminalCode, cancellationToken).ConfigureAwait(false);
                string reason = $"Troca {exchange.ExchangeNumber}";
                // Return lines without a variant record the return but move no stock.
                foreach (ExchangeReturnItem item in exchange.ReturnItems.Where(item => item.ProductVariantId.HasValue))
                {
                    if (variants.TryGetValue(item.ProductVariantId!.Value, out ProductVariant? variant))
                    {
                        ApplyStockMovement(variant, "EXCHANGE_IN", item.Quantity, reason, sale!.SaleNumber, exchange.Id);
                    }
                }

                foreach (ExchangeReplacementItem item in exchange.ReplacementItems)
                {
                    ProductVariant variant = variants[item.ProductVariantId];
                    // Checked after the returns are applied, so returning a unit of the same
                    // variant makes it available as a replacement. A shortage stops here after
                    // earlier movements were already applied in memory; the rollback below
                    // discards them.
                    if (variant.StockQuantity < item.Quantity)
                    {
                        refusal = $"Estoque insuficiente para {item.ProductName}.";
                        break;
                    }

                    ApplyStockMovement(variant, "EXCHANGE_OUT", item.Quantity, reason, sale!.SaleNumber, exchange.Id);
                }
            }

            if (refusal is not null)
            {
                // Stock edits and queued movements live only in the change tracker; clearing it
                // keeps a later SaveChanges on this context from writing them.
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                context.ChangeTracker.Clear();
                return new ExchangeOperationResult(false, refusal);
            }

            // The single SaveChangesAsync below writes the exchange with its items, the edited
            // variants and products, the stock movements and the cash movement together.
            context.Exchanges.Add(exchange);
            // The difference enters the cash signed: a charge adds, a refund takes out.
            if (exchange.DifferenceAmount != 0)
            {
                // Amount keeps the sign of DifferenceAmount, while the exchange's SettlementAmount
                // holds its absolute value.
                context.CashMovements.Add(new CashMovement
                {
                    CashSessionId = exchange.CashSessionId,
                    MovementType = exchange.DifferenceAmount > 0 ? "EXCHANGE_CHARGE" : "EXCHANGE_REFUND",
                    PosPaymentMethodId = exchange.PosPaymentMethodId,
                    Amount = exchange.DifferenceAmount,
                    Reason = $"Troca {exchange.ExchangeNumber}",
                    Reference = sale!.SaleNumber,
                    ExchangeId = exchange.Id,
                    UserId = auditService.CurrentUserId
                });
            }

            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The audit entry is written before commit, so if it throws, the catch rolls back the
            // already saved exchange too.
            await auditService.RecordAsync(
                auditService.CurrentUserId,
                auditService.CurrentUserName,
                "EXCHANGE_CREATED",
                nameof(Exchange),
                exchange.Id.ToString(),
                exchange.ExchangeNumber,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // A successful result carries the new exchange's id.
            return new ExchangeOperationResult(true, $"Troca {exchange.ExchangeNumber} registrada com sucesso.", exchange.Id);
        }
        catch
        {
            // Rolled back without the caller's token, which may be the one already cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Clearing here too keeps a failed attempt's tracked changes out of the next call on
            // the same context.
            context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Changes the tracked variant and its product in memory and queues a stock movement; nothing
    /// reaches the database until the caller saves. Example: 5 on hand with "EXCHANGE_OUT" of 2
    /// gives a delta of -2 and 3 new, stored as Quantity -2 with 5 and 3 as previous and new.
    /// </summary>
    private void ApplyStockMovement(
        ProductVariant variant,
        string movementType,
        int quantity,
        string reason,
        string reference,
        Guid exchangeId)
    {
        int previousQuantity = variant.StockQuantity;
        // Only "EXCHANGE_IN" adds stock; every other movement type subtracts. The quantity is
        // expected to be positive, and the movement stores the signed delta.
        int stockDelta = movementType == "EXCHANGE_IN" ? quantity : -quantity;
        int newQuantity = previousQuantity + stockDelta;

        variant.StockQuantity = newQuantity;
        variant.UpdatedAtUtc = DateTime.UtcNow;
        context.StockMovements.Add(new StockMovement
        {
            ProductId = variant.ProductId,
            ProductVariantId = variant.Id,
            MovementType = movementType,
            Quantity = stockDelta,
            PreviousQuantity = previousQuantity,
            NewQuantity = newQuantity,
            Reason = reason,
            Reference = reference,
            UserId = auditService.CurrentUserId,
            ExchangeId = exchangeId
        });

        // Example: the moved variant now at 3 beside a sibling at 4 sets the product total to 7.
        Product product = variant.Product;
        // The product total is the sum of its variants. The moved variant contributes newQuantity
        // explicitly, so the total does not depend on product.Variants holding this same instance.
        // This needs variant.Product and its Variants loaded.
        product.StockQuantity = product.Variants.Sum(item => item.Id == variant.Id ? newQuantity : item.StockQuantity);
        product.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Reads every exchange number into memory and parses it there. With no exchanges yet, the
    /// maximum defaults to 0, so the first number ends in 000001.
    /// </summary>
    private async Task<string> BuildExchangeNumberAsync(string terminalCode, CancellationToken cancellationToken)
    {
        // Takes the highest number after the last dash across all exchanges of every terminal, so
        // the sequence is shared, not per terminal. A tail that does not parse counts as 0. For
        // example, "TRC-01-000041" gives 41.
        int lastSequence = (await context.Exchanges
            .AsNoTracking()
            .Select(item => item.ExchangeNumber)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .Select(number => int.TryParse(number.Split('-').Last(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sequence) ? sequence : 0)
            .DefaultIfEmpty(0)
            .Max();

        // The number is padded to six digits, so 42 becomes "TRC-01-000042". Values above 999999
        // just grow wider.
        return $"TRC-{terminalCode}-{lastSequence + 1:000000}";
    }

    /// <summary>
    /// Checks only the draft's shape, with no database access; the first failing check decides the
    /// message, in the order sale, session, emptiness, returns, replacements.
    /// </summary>
    private static (bool Success, string ErrorMessage) ValidateDraft(ExchangeDraft draft)
    {
        if (draft.SaleId == Guid.Empty)
        {
            return (false, "Selecione a venda que deseja trocar.");
        }

        if (draft.CashSessionId == Guid.Empty)
        {
            return (false, "Abra um caixa antes de registrar uma troca.");
        }

        // A draft may hold only returns or only replacements, but not neither.
        if (draft.Returns.Count == 0 && draft.Replacements.Count == 0)
        {
            return (false, "Informe ao menos um item devolvido ou um item de reposição.");
        }

        // Bad ids and quantities are rejected before the duplicate check, so grouping only sees
        // real sale items.
        if (draft.Returns.Any(item => item.SaleItemId == Guid.Empty || item.Quantity <= 0))
        {
            return (false, "Revise as quantidades devolvidas.");
        }

        // Two entries for the same sale item are refused rather than merged, so CreateAsync can
        // compare each entry alone with the available quantity.
        if (draft.Returns.GroupBy(item => item.SaleItemId).Any(group => group.Count() > 1))
        {
            return (false, "Não é possível repetir o mesmo item devolvido.");
        }

        if (draft.Replacements.Any(item => item.ProductVariantId == Guid.Empty || item.Quantity <= 0))
        {
            return (false, "Revise as quantidades de reposição.");
        }

        // Quantities are already known positive here, so any variant that appears twice is
        // rejected.
        if (draft.Replacements.GroupBy(item => item.ProductVariantId)
            .Any(group => group.Sum(item => item.Quantity) > 0 && group.Count() > 1))
        {
            return (false, "Não é possível repetir a mesma variação de reposição.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Used for every money amount CreateAsync computes, including the difference, which can be
    /// negative: -2.345 becomes -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value)
    {
        // Midpoints round away from zero, so 2.345 becomes 2.35 rather than 2.34.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
