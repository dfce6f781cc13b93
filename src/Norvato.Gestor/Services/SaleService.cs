/*
 * Runs the point-of-sale side of the store: it lists sellable product variants and past sales, and
 * it suspends, resumes, cancels and completes sales against an open cash session. Each write
 * starts with CanUsePosAsync and, for drafts, ValidateDraft, then works inside one database
 * transaction. LoadSaleAsync either adds a new Sale or rewrites a suspended one through
 * SyncSaleItems, with amounts taken from CreateSale. Completing a sale also checks the payments
 * against that total, lowers variant stock, writes stock and cash movements and numbers the sale
 * from the session counter. Each write records an audit entry before it commits.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class SaleService
{
    /// <summary>
    /// Shared by every method of the service; the catch blocks clear its change tracker so a failed
    /// write leaves no tracked entities behind for a later call.
    /// </summary>
    private readonly Data.AppDbContext db;
    /// <summary>
    /// Besides recording audit entries, it supplies the current user id and name used for the
    /// permission check, the seller of a sale and the user on stock and cash movements.
    /// </summary>
    private readonly AuditService audit;

    public SaleService(Data.AppDbContext context, AuditService auditService)
    {
        db = context;
        audit = auditService;
    }

    /// <summary>
    /// Returns active variants of active products, searched by product name, internal code, variant
    /// code or barcode. The price is the variant's own SalePrice when set, else the product's; for
    /// example, a variant with no price under a product priced 59.90 is offered at 59.90.
    /// </summary>
    public async Task<IReadOnlyList<PosProductItem>> GetProductsAsync(
        string? search,
        CancellationToken cancellationToken = default)
    {
        IQueryable<ProductVariant> query = db.ProductVariants
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Size)
            .Include(item => item.Color)
            .Where(item => item.IsActive && item.Product.IsActive);

        // A null, empty or whitespace search skips the filter and returns every active variant.
        if (!string.IsNullOrWhiteSpace(search))
        {
            string term = search.Trim();
            query = query.Where(item =>
                item.Product.Name.Contains(term)
                || item.Product.InternalCode.Contains(term)
                || item.VariantCode.Contains(term)
                || (item.Barcode != null && item.Barcode.Contains(term)));
        }

        // The projection runs inside the query, so only the listed columns are read; a missing
        // size or color becomes an empty string rather than null.
        return await query
            .OrderBy(item => item.Product.Name)
            .ThenBy(item => item.VariantCode)
            .Select(item => new PosProductItem
            {
                ProductId = item.ProductId,
                VariantId = item.Id,
                ProductCode = item.Product.InternalCode,
                ProductName = item.Product.Name,
                VariantCode = item.VariantCode,
                SizeName = item.Size == null ? string.Empty : item.Size.Name,
                ColorName = item.Color == null ? string.Empty : item.Color.Name,
                Barcode = item.Barcode,
                Price = item.SalePrice ?? item.Product.SalePrice,
                StockQuantity = item.StockQuantity
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists at most 500 sales, newest first by creation time, optionally filtered by status and by
    /// a search on sale number, customer name or seller name.
    /// </summary>
    public async Task<IReadOnlyList<SaleListItem>> GetAsync(
        string? search,
        string? status = null,
        CancellationToken cancellationToken = default)
    {
        IQueryable<Sale> query = db.Sales
            .AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.Items)
            .Include(item => item.Payments);

        if (!string.IsNullOrWhiteSpace(status))
        {
            // The status is compared after trimming and upper-casing, so " suspended " matches
            // stored "SUSPENDED".
            string normalizedStatus = status.Trim().ToUpperInvariant();
            query = query.Where(item => item.Status == normalizedStatus);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            string term = search.Trim();
            query = query.Where(item =>
                (item.SaleNumber != null && item.SaleNumber.Contains(term))
                || (item.Customer != null && item.Customer.Name.Contains(term))
                || item.SellerName.Contains(term));
        }

        // Take is applied after the descending sort, so the 500 kept are the most recently
        // created.
        Sale[] sales = await query
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(500)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // Mapping happens in memory after the load. A sale with no number, such as a suspended
        // one, gets a placeholder built from its local creation time. DateText prefers the
        // completion time. ItemCount sums quantities, so lines of 2 and 3 units give 5.
        // PaymentText joins payment names with " / ".
        return sales.Select(item => new SaleListItem
        {
            Id = item.Id,
            SaleNumber = item.SaleNumber ?? $"Venda suspensa {item.CreatedAtUtc.ToLocalTime():dd/MM HH:mm}",
            Status = item.Status,
            CustomerName = item.Customer?.Name ?? "Consumidor não identificado",
            SellerName = item.SellerName,
            DateText = (item.CompletedAtUtc ?? item.CreatedAtUtc)
                .ToLocalTime()
                .ToString("dd/MM/yyyy HH:mm"),
            Total = item.Total,
            ItemCount = item.Items.Sum(saleItem => saleItem.Quantity),
            PaymentText = item.Payments.Count == 0
                ? string.Empty
                : string.Join(" / ", item.Payments.Select(payment => payment.PaymentName))
        }).ToArray();
    }

    /// <summary>
    /// Same listing as GetAsync limited to one customer's sales and capped at 100; a missing
    /// customer name shows as empty instead of the anonymous-customer text.
    /// </summary>
    public async Task<IReadOnlyList<SaleListItem>> GetForCustomerAsync(
        Guid customerId,
        string? status = null,
        CancellationToken cancellationToken = default)
    {
        IQueryable<Sale> query = db.Sales
            .AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.Items)
            .Include(item => item.Payments)
            .Where(item => item.CustomerId == customerId);

        if (!string.IsNullOrWhiteSpace(status))
        {
            string normalizedStatus = status.Trim().ToUpperInvariant();
            query = query.Where(item => item.Status == normalizedStatus);
        }

        Sale[] sales = await query
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(100)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return sales.Select(item => new SaleListItem
        {
            Id = item.Id,
            SaleNumber = item.SaleNumber ?? $"Venda suspensa {item.CreatedAtUtc.ToLocalTime():dd/MM HH:mm}",
            Status = item.Status,
            CustomerName = item.Customer?.Name ?? string.Empty,
            SellerName = item.SellerName,
            DateText = (item.CompletedAtUtc ?? item.CreatedAtUtc)
                .ToLocalTime()
                .ToString("dd/MM/yyyy HH:mm"),
            Total = item.Total,
            ItemCount = item.Items.Sum(saleItem => saleItem.Quantity),
            PaymentText = item.Payments.Count == 0
                ? string.Empty
                : string.Join(" / ", item.Payments.Select(payment => payment.PaymentName))
        }).ToArray();
    }

    /// <summary>
    /// Loads one sale with its customer, cash session and its opener, seller, items and payments.
    /// It returns null when the id is unknown; items are ordered by product name then variant code,
    /// and payments by creation time.
    /// </summary>
    public async Task<SaleDetails?> GetDetailsAsync(
        Guid saleId,
        CancellationToken cancellationToken = default)
    {
        Sale? sale = await db.Sales
            .AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.CashSession)
            .ThenInclude(item => item.OpenedBy)
            .Include(item => item.Seller)
            .Include(item => item.Items)
            .Include(item => item.Payments)
            .SingleOrDefaultAsync(item => item.Id == saleId, cancellationToken)
            .ConfigureAwait(false);

        if (sale is null)
            return null;

        return new SaleDetails
        {
            Sale = sale,
            Items = sale.Items.OrderBy(item => item.ProductName).ThenBy(item => item.VariantCode).ToArray(),
            Payments = sale.Payments.OrderBy(item => item.CreatedAtUtc).ToArray()
        };
    }

    /// <summary>
    /// Rebuilds an editable draft from a sale only while it is SUSPENDED; other statuses return
    /// null. The draft keeps the sale Id, so a later SuspendAsync or CompleteAsync takes the update
    /// path in LoadSaleAsync. Null product or variant ids on stored items become Guid.Empty.
    /// </summary>
    public async Task<SaleDraft?> GetDraftAsync(
        Guid saleId,
        CancellationToken cancellationToken = default)
    {
        Sale? sale = await db.Sales
            .AsNoTracking()
            .Include(item => item.Items)
            .SingleOrDefaultAsync(
                item => item.Id == saleId && item.Status == "SUSPENDED",
                cancellationToken)
            .ConfigureAwait(false);

        if (sale is null)
            return null;

        return new SaleDraft
        {
            Id = sale.Id,
            CustomerId = sale.CustomerId,
            CashSessionId = sale.CashSessionId,
            TerminalCode = sale.TerminalCode,
            Discount = sale.Discount,
            Notes = sale.Notes,
            Items = sale.Items.Select(item => new SaleDraftItem
            {
                ProductId = item.ProductId ?? Guid.Empty,
                VariantId = item.ProductVariantId ?? Guid.Empty,
                ProductCode = item.ProductCode,
                ProductName = item.ProductName,
                VariantCode = item.VariantCode,
                SizeName = item.SizeName,
                ColorName = item.ColorName,
                Barcode = item.Barcode,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Discount = item.Discount
            }).ToList()
        };
    }

    /// <summary>
    /// Only a suspended sale can be cancelled here; a completed or already cancelled sale is not
    /// found and a failure result is returned. Permission is checked before any transaction is
    /// opened.
    /// </summary>
    public async Task<SaleOperationResult> CancelAsync(
        Guid saleId,
        CancellationToken cancellationToken = default)
    {
        if (!await CanUsePosAsync(cancellationToken).ConfigureAwait(false))
            return new SaleOperationResult(false, "Você não tem permissão para cancelar vendas.");

        IDbContextTransaction transaction = await db.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        await using (transaction.ConfigureAwait(false))
        {
            try
            {
                // Loaded with tracking so the status and timestamp changes below are written by
                // SaveChangesAsync.
                Sale? sale = await db.Sales
                    .SingleOrDefaultAsync(
                        item => item.Id == saleId && item.Status == "SUSPENDED",
                        cancellationToken)
                    .ConfigureAwait(false);

                if (sale is null)
                {
                    await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    return new SaleOperationResult(false, "A venda suspensa não foi encontrada.");
                }

                sale.Status = "CANCELLED";
                sale.CancelledAtUtc = DateTime.UtcNow;
                sale.UpdatedAtUtc = DateTime.UtcNow;

                // The change is saved before the audit entry and the commit comes last, so a
                // failure in either step reaches the catch block and rolls the cancellation back.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await audit.RecordAsync(
                    audit.CurrentUserId,
                    audit.CurrentUserName,
                    "SALE_CANCELLED",
                    nameof(Sale),
                    sale.Id.ToString(), null, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

                return new SaleOperationResult(true, "Venda cancelada com sucesso.", sale.Id);
            }
            catch
            {
                // Rolled back without the caller's token, which may be the one already cancelled.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                // Drops the tracked sale so the modified entity is not saved by a later call on
                // the same context.
                db.ChangeTracker.Clear();
                throw;
            }
        }
    }

    /// <summary>
    /// Stores a draft as a suspended sale: a new draft is inserted, and a resumed draft overwrites
    /// its existing suspended sale. The draft is validated and permission checked before the
    /// transaction begins.
    /// </summary>
    public async Task<SaleOperationResult> SuspendAsync(
        SaleDraft draft,
        CancellationToken cancellationToken = default)
    {
        if (!await CanUsePosAsync(cancellationToken).ConfigureAwait(false))
            return new SaleOperationResult(false, "Você não tem permissão para usar o PDV.");

        (bool valid, string message) = ValidateDraft(draft);
        if (!valid)
            return new SaleOperationResult(false, message);

        IDbContextTransaction transaction = await db.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        await using (transaction.ConfigureAwait(false))
        {
            try
            {
                // The session must match the draft's id and still be OPEN; otherwise nothing is
                // written.
                CashSession? session = await db.CashSessions
                    .SingleOrDefaultAsync(item => item.Id == draft.CashSessionId && item.Status == "OPEN", cancellationToken)
                    .ConfigureAwait(false);
                // LoadSaleAsync runs only when the session was found, since it reads the terminal
                // code from it.
                Sale? sale = session is null ? null : await LoadSaleAsync(draft, session, "SUSPENDED", cancellationToken).ConfigureAwait(false);
                if (session is null || sale is null)
                {
                    await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    return new SaleOperationResult(false, session is null
                        ? "O caixa não está aberto."
                        : "A venda suspensa não foi encontrada.");
                }

                // CreateSale already stamps new suspended sales; this also refreshes the time on a
                // resumed sale, whose SuspendedAtUtc LoadSaleAsync does not copy.
                sale.SuspendedAtUtc = DateTime.UtcNow;
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await audit.RecordAsync(
                    audit.CurrentUserId,
                    audit.CurrentUserName,
                    "SALE_SUSPENDED",
                    nameof(Sale),
                    sale.Id.ToString(), null, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

                return new SaleOperationResult(true, "Venda suspensa com sucesso.", sale.Id);
            }
            catch
            {
                // Rolled back without the caller's token, which may be the one already cancelled.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                db.ChangeTracker.Clear();
                throw;
            }
        }
    }

    /// <summary>
    /// Finalizes a sale: it checks the payments, the session, the payment methods and stock before
    /// changing anything. It then assigns the sale number, lowers stock, records stock and cash
    /// movements and payments, and saves everything in one commit. The result carries the change to
    /// hand back.
    /// </summary>
    public async Task<SaleOperationResult> CompleteAsync(
        SaleDraft draft,
        IReadOnlyList<SalePaymentDraft> payments,
        CancellationToken cancellationToken = default)
    {
        if (!await CanUsePosAsync(cancellationToken).ConfigureAwait(false))
            return new SaleOperationResult(false, "Você não tem permissão para usar o PDV.");

        (bool valid, string message) = ValidateDraft(draft);
        if (!valid)
            return new SaleOperationResult(false, message);

        // The payments must add up to the sale total exactly, computed as CreateSale does.
        decimal total = CreateSale(draft, draft.TerminalCode, "COMPLETED").Total;
        // Each payment is rounded, then the sum is rounded and compared exactly. For example, with
        // a total of 100.00, payments of 60.004 and 40.00 round to 60.00 and 40.00 and pass. No
        // payments, or any zero or negative amount, refuses the sale.
        if (payments.Count == 0 || payments.Any(item => item.Amount <= 0)
            || RoundMoney(payments.Sum(item => RoundMoney(item.Amount))) != total)
            return new SaleOperationResult(false, "Os pagamentos não correspondem ao total da venda.");

        IDbContextTransaction transaction = await db.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        await using (transaction.ConfigureAwait(false))
        {
            try
            {
                // The PDV keeps the session it loaded, so it is checked here to be still open.
                CashSession? session = await db.CashSessions
                    .SingleOrDefaultAsync(item => item.Id == draft.CashSessionId && item.Status == "OPEN", cancellationToken)
                    .ConfigureAwait(false);
                // RefuseAsync rolls back with the caller's token and returns a failure result
                // without throwing.
                if (session is null)
                    return await RefuseAsync(transaction, "O caixa não está aberto.", cancellationToken).ConfigureAwait(false);

                // Repeated method ids collapse to one, so the count comparison below means every
                // id named a known, active method. Because the || stops at the count mismatch, the
                // dictionary lookups after it never see a missing key.
                List<Guid> methodIds = payments.Select(item => item.PaymentMethodId).Distinct().ToList();
                Dictionary<Guid, PosPaymentMethod> methods = await db.PosPaymentMethods
                    .AsNoTracking()
                    .Where(item => methodIds.Contains(item.Id) && item.IsActive)
                    .ToDictionaryAsync(item => item.Id, cancellationToken)
                    .ConfigureAwait(false);
                // A method that takes a tendered amount (cash) must be handed at least the amount.
                if (methods.Count != methodIds.Count || payments.Any(item =>
                    methods[item.PaymentMethodId].AcceptsTenderedAmount && item.TenderedAmount < item.Amount))
                    return await RefuseAsync(transaction, "Revise as formas de pagamento informadas.", cancellationToken).ConfigureAwait(false);

                // Variants are tracked so the stock changes below are saved. Each variant's
                // product and all of that product's variants are loaded for recomputing the
                // product total.
                List<Guid> variantIds = draft.Items.Select(item => item.VariantId).ToList();
                Dictionary<Guid, ProductVariant> variants = await db.ProductVariants
                    .Include(item => item.Product)
                    .ThenInclude(item => item.Variants)
                    .Where(item => variantIds.Contains(item.Id))
                    .ToDictionaryAsync(item => item.Id, cancellationToken)
                    .ConfigureAwait(false);
                // Picks the first item whose variant is unknown or short of stock; for example,
                // stock 3 with quantity 4 refuses the sale with that product's name. ValidateDraft
                // has already rejected repeated variants, so each variant is checked once.
                SaleDraftItem? missing = draft.Items.FirstOrDefault(item =>
                    !variants.TryGetValue(item.VariantId, out ProductVariant? variant) || variant.StockQuantity < item.Quantity);
                if (missing is not null)
                    return await RefuseAsync(transaction, $"Estoque insuficiente para {missing.ProductName}.", cancellationToken).ConfigureAwait(false);

                // Called only after every check has passed, so a refused sale is never added to
                // the context.
                Sale? sale = await LoadSaleAsync(draft, session, "COMPLETED", cancellationToken).ConfigureAwait(false);
                if (sale is null)
                    return await RefuseAsync(transaction, "A venda suspensa não foi encontrada.", cancellationToken).ConfigureAwait(false);

                // The session hands out the terminal's next number, e.g. "PDV-01-000042".
                sale.SaleNumber = $"{session.TerminalCode}-{session.NextSaleNumber:000000}";
                // The counter moves on after its current value is used, so the next completed sale
                // in this session gets the following number.
                session.NextSaleNumber++;
                session.UpdatedAtUtc = DateTime.UtcNow;
                sale.CompletedAtUtc = DateTime.UtcNow;

                // Stock is taken from the variants already loaded and checked. Each item gets an
                // EXIT movement with a negative quantity and the before and after stock.
                foreach (SaleDraftItem item in draft.Items)
                {
                    ProductVariant variant = variants[item.VariantId];
                    int previousQuantity = variant.StockQuantity;
                    variant.StockQuantity = previousQuantity - item.Quantity;
                    variant.UpdatedAtUtc = DateTime.UtcNow;
                    // The product total is recomputed from all its variants after this one
                    // changed. For example, variants holding 5 and 2 with one unit sold from the
                    // first give 4 + 2 = 6.
                    variant.Product.StockQuantity = variant.Product.Variants.Sum(other => other.StockQuantity);
                    variant.Product.UpdatedAtUtc = DateTime.UtcNow;
                    db.StockMovements.Add(new StockMovement
                    {
                        ProductId = variant.ProductId,
                        ProductVariantId = variant.Id,
                        MovementType = "EXIT",
                        Quantity = -item.Quantity,
                        PreviousQuantity = previousQuantity,
                        NewQuantity = variant.StockQuantity,
                        Reason = "Venda",
                        Reference = sale.SaleNumber,
                        UserId = audit.CurrentUserId
                    });
                }

                // Each payment goes into the cash session at its amount; the change handed back
                // from a cash payment is what was tendered beyond it.
                decimal change = 0m;
                // Methods without a tendered amount use the amount itself, so they add no change.
                // A cash payment of 50.00 with 70.00 tendered adds 20.00.
                foreach (SalePaymentDraft item in payments)
                {
                    PosPaymentMethod method = methods[item.PaymentMethodId];
                    decimal amount = RoundMoney(item.Amount);
                    decimal tendered = method.AcceptsTenderedAmount ? RoundMoney(item.TenderedAmount) : amount;
                    change += tendered - amount;
                    // The payment is linked to the sale by navigation, and the cash movement is
                    // linked to the payment the same way, so all keys are filled in when the
                    // context saves.
                    var payment = new SalePayment
                    {
                        Sale = sale,
                        PosPaymentMethodId = method.Id,
                        PaymentCode = method.Code,
                        PaymentName = method.Name,
                        Amount = amount,
                        TenderedAmount = tendered,
                        Reference = string.IsNullOrWhiteSpace(item.Reference) ? null : item.Reference.Trim()
                    };
                    sale.Payments.Add(payment);
                    db.CashMovements.Add(new CashMovement
                    {
                        CashSessionId = session.Id,
                        MovementType = "SALE",
                        PosPaymentMethodId = method.Id,
                        Amount = amount,
                        Reason = $"Venda {sale.SaleNumber}",
                        Reference = sale.SaleNumber,
                        SalePayment = payment,
                        UserId = audit.CurrentUserId
                    });
                }

                // Everything built above — sale, items, payments, stock and cash movements,
                // session counter — is written by the single SaveChangesAsync that follows.
                sale.ChangeAmount = RoundMoney(change);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await audit.RecordAsync(
                    audit.CurrentUserId,
                    audit.CurrentUserName,
                    "SALE_COMPLETED",
                    nameof(Sale),
                    sale.Id.ToString(), sale.SaleNumber, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

                return new SaleOperationResult(true, $"Venda {sale.SaleNumber} finalizada com sucesso.", sale.Id, sale.ChangeAmount);
            }
            catch
            {
                // Rolled back without the caller's token, which may be the one already cancelled.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                db.ChangeTracker.Clear();
                throw;
            }
        }
    }

    /// <summary>
    /// A new draft becomes a new sale; a resumed draft (Id set) updates its suspended sale, so it
    /// is never stored twice. Null when the suspended sale is gone.
    /// </summary>
    private async Task<Sale?> LoadSaleAsync(SaleDraft draft, CashSession session, string status, CancellationToken cancellationToken)
    {
        // The Sale is built even on the update path, because its computed subtotal, discount,
        // total and other values are copied onto the stored sale below.
        Sale values = CreateSale(draft, session.TerminalCode, status);
        // A draft without Id has never been stored, so a fresh sale with all its items is added to
        // the context.
        if (draft.Id is null)
        {
            AddSaleItems(values, draft.Items);
            db.Sales.Add(values);
            return values;
        }

        // Tracked and loaded with its items so SyncSaleItems can edit, remove or add lines. A
        // resumed sale that is no longer suspended yields null.
        Sale? sale = await db.Sales
            .Include(item => item.Items)
            .SingleOrDefaultAsync(item => item.Id == draft.Id && item.Status == "SUSPENDED", cancellationToken)
            .ConfigureAwait(false);
        if (sale is null)
            return null;

        // Setting the status here lets the same path serve both suspending again and completing.
        sale.Status = status;
        sale.TerminalCode = values.TerminalCode;
        sale.CustomerId = values.CustomerId;
        sale.CashSessionId = values.CashSessionId;
        sale.Subtotal = values.Subtotal;
        sale.Discount = values.Discount;
        sale.Total = values.Total;
        sale.Notes = values.Notes;
        sale.UpdatedAtUtc = DateTime.UtcNow;
        // Items are matched by variant rather than replaced wholesale, so unchanged lines keep
        // their rows.
        SyncSaleItems(sale, draft.Items);
        return sale;
    }

    /// <summary>
    /// Shared refusal path for CompleteAsync. Unlike the catch blocks, it rolls back with the
    /// caller's token and does not clear the change tracker.
    /// </summary>
    private static async Task<SaleOperationResult> RefuseAsync(
        IDbContextTransaction transaction,
        string message,
        CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        return new SaleOperationResult(false, message);
    }

    /// <summary>
    /// Checks run in order and the first failure's message is returned. Amounts are rounded as in
    /// CreateSale, so the limits match the stored values.
    /// </summary>
    private static (bool Valid, string Message) ValidateDraft(SaleDraft draft)
    {
        if (draft.CashSessionId == Guid.Empty || string.IsNullOrWhiteSpace(draft.TerminalCode))
            return (false, "Selecione um caixa aberto.");

        if (draft.Items.Count == 0)
            return (false, "Adicione ao menos um produto à venda.");

        // The same variant on two lines is refused, which keeps variant ids unique for stock
        // checks and for the item matching in SyncSaleItems.
        if (draft.Items.Select(item => item.VariantId).Distinct().Count() != draft.Items.Count)
            return (false, "Não é possível repetir a mesma variação na venda.");

        if (draft.Items.Any(item => item.Quantity <= 0 || item.UnitPrice < 0 || item.Discount < 0))
            return (false, "Revise as quantidades, preços e descontos dos itens.");

        // A line discount may not exceed the rounded line value; 2 × 9.99 = 19.98, so a discount
        // of 20.00 is refused and one of 19.98 is allowed.
        if (draft.Items.Any(item => item.Discount > RoundMoney(item.Quantity * item.UnitPrice)))
            return (false, "O desconto de um item não pode ultrapassar o valor da linha.");

        // Each line is rounded before summing, so the sum is already at two decimal places.
        decimal subtotal = draft.Items.Sum(item =>
            RoundMoney((item.Quantity * item.UnitPrice) - item.Discount));

        if (draft.Discount < 0 || draft.Discount > subtotal)
            return (false, "O desconto total da venda é inválido.");

        // A sale discounted to nothing is refused; a subtotal of 50.00 with a discount of 50.00
        // fails here although it passed the discount check above.
        if (RoundMoney(subtotal - draft.Discount) <= 0)
            return (false, "A venda precisa ter um total maior que zero.");

        return (true, string.Empty);
    }

    /// <summary>
    /// No current user returns false without a query. Otherwise the user must be active and hold,
    /// through any role, the "pos.use" permission.
    /// </summary>
    private async Task<bool> CanUsePosAsync(CancellationToken cancellationToken)
    {
        Guid? actorId = audit.CurrentUserId;
        return actorId is not null && await db.Users
            .AnyAsync(
                user => user.Id == actorId.Value
                    && user.IsActive
                    && user.UserRoles.Any(
                        userRole => userRole.Role.RolePermissions.Any(
                            rolePermission => rolePermission.Permission.Code == "pos.use")),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a detached Sale with the computed amounts. CompleteAsync also calls it only to read
    /// the expected total, and nothing is added to the context here. For example, 3 × 10.005 =
    /// 30.015 rounds to 30.02; with a sale discount of 0.02, the total is 30.00.
    /// </summary>
    private Sale CreateSale(SaleDraft draft, string terminalCode, string status)
    {
        decimal subtotal = RoundMoney(draft.Items.Sum(item =>
            RoundMoney((item.Quantity * item.UnitPrice) - item.Discount)));
        decimal total = RoundMoney(subtotal - draft.Discount);

        return new Sale
        {
            Status = status,
            TerminalCode = terminalCode,
            CustomerId = draft.CustomerId,
            CashSessionId = draft.CashSessionId,
            SellerUserId = audit.CurrentUserId,
            SellerName = audit.CurrentUserName,
            Subtotal = subtotal,
            Discount = RoundMoney(draft.Discount),
            Total = total,
            Notes = draft.Notes.Trim(),
            SuspendedAtUtc = status == "SUSPENDED" ? DateTime.UtcNow : null
        };
    }

    /// <summary>
    /// Items whose variant is not in the draft are removed. Stored items with a null variant id
    /// never match a draft item, so they are removed too. Matching items are overwritten field by
    /// field, and draft items with no match are added.
    /// </summary>
    private void SyncSaleItems(Sale sale, IEnumerable<SaleDraftItem> items)
    {
        List<SaleDraftItem> currentItems = items.ToList();
        List<SaleItem> existingItems = sale.Items.ToList();

        foreach (SaleItem removedItem in existingItems.Where(existingItem =>
            currentItems.All(item => item.VariantId != existingItem.ProductVariantId)))
        {
            db.SaleItems.Remove(removedItem);
        }

        foreach (SaleDraftItem item in currentItems)
        {
            SaleItem? saleItem = existingItems.FirstOrDefault(existingItem =>
                existingItem.ProductVariantId is Guid variantId && variantId == item.VariantId);

            if (saleItem is null)
            {
                sale.Items.Add(new SaleItem
                {
                    Sale = sale,
                    ProductId = item.ProductId,
                    ProductVariantId = item.VariantId,
                    ProductCode = item.ProductCode,
                    ProductName = item.ProductName,
                    VariantCode = item.VariantCode,
                    SizeName = item.SizeName,
                    ColorName = item.ColorName,
                    Barcode = item.Barcode,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    Discount = item.Discount,
                    Total = RoundMoney((item.Quantity * item.UnitPrice) - item.Discount)
                });
            }
            else
            {
                saleItem.ProductId = item.ProductId;
                saleItem.ProductCode = item.ProductCode;
                saleItem.ProductName = item.ProductName;
                saleItem.VariantCode = item.VariantCode;
                saleItem.SizeName = item.SizeName;
                saleItem.ColorName = item.ColorName;
                saleItem.Barcode = item.Barcode;
                saleItem.Quantity = item.Quantity;
                saleItem.UnitPrice = item.UnitPrice;
                saleItem.Discount = item.Discount;
                // The line total is recomputed with the same rounding as CreateSale, so the item
                // totals agree with the sale subtotal.
                saleItem.Total = RoundMoney((item.Quantity * item.UnitPrice) - item.Discount);
            }
        }
    }

    /// <summary>
    /// Used only for a sale that is not yet stored; each line total is rounded as in CreateSale.
    /// </summary>
    private static void AddSaleItems(Sale sale, IEnumerable<SaleDraftItem> items)
    {
        foreach (SaleDraftItem item in items)
        {
            sale.Items.Add(new SaleItem
            {
                Sale = sale,
                ProductId = item.ProductId,
                ProductVariantId = item.VariantId,
                ProductCode = item.ProductCode,
                ProductName = item.ProductName,
                VariantCode = item.VariantCode,
                SizeName = item.SizeName,
                ColorName = item.ColorName,
                Barcode = item.Barcode,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Discount = item.Discount,
                Total = RoundMoney((item.Quantity * item.UnitPrice) - item.Discount)
            });
        }
    }

    /// <summary>
    /// Two decimal places, with halves rounded away from zero: 2.345 becomes 2.35 and -2.345
    /// becomes -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
