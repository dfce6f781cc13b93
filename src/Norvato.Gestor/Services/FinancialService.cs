/*
 * Reads and writes payable and receivable entries, their payments and their categories through the
 * EF Core context, and records an audit event after each successful save. Every read first checks
 * for view or manage permission. Writes need manage permission, checked directly or through
 * ValidateAsync. Read methods build filtered no-tracking queries and map the rows to list or
 * detail items, with overdue, settled and cancelled flags worked out by FinancialStatusResolver
 * against a reference time. PayAsync, ReverseAsync and UpdateAsync each change an entry's
 * PaidAmount or Amount and then recompute its stored Status from the two. Rejections come back as
 * a FinancialOperationResult carrying a message; one missing-category path in SaveCategoryAsync
 * throws instead.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Holds one context and one audit service for its whole life. Entities loaded with tracking in one
/// method are saved by that method's own SaveChangesAsync call.
/// </summary>
public sealed class FinancialService
{
    /// <summary>
    /// Fixed Brazilian culture for the "C2" currency strings in audit details and the balance
    /// message, so 1234.5 formats like "R$ 1.234,50" whatever the thread culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private readonly AppDbContext _context;
    /// <summary>
    /// Source of CurrentUserId and CurrentUserName, which feed the permission checks, the
    /// CreatedByUserId and ReversedByUserId fields and every audit record.
    /// </summary>
    private readonly AuditService _auditService;

    public FinancialService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    /// <summary>
    /// Lists entries of one type, narrowed by a status filter, free-text search, party name and an
    /// inclusive due-date range; all filters combine with AND.
    /// </summary>
    public async Task<IReadOnlyList<FinancialEntryListItem>> GetEntriesAsync(
        string entryType,
        string statusFilter,
        string search,
        DateTime? dueFromUtc,
        DateTime? dueToUtc,
        string partyName,
        CancellationToken cancellationToken = default)
    {
        // A caller without permission gets an empty list rather than an error, so it looks the
        // same as a filter that matched nothing.
        if (!await CanViewAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        // Any value other than "RECEIVABLE", including null or a typo, selects payables.
        var normalizedType = entryType == "RECEIVABLE"
            ? "RECEIVABLE"
            : "PAYABLE";
        // One timestamp, the start of the local day, is shared by the query filters and ToListItem,
        // so the overdue flag on each row agrees with the filter that selected it and an entry due
        // today is still open.
        var todayUtc = DateTime.Today.ToUniversalTime();
        // The navigations are included because the search, the party filter and ToListItem read
        // category, customer and supplier names. AsNoTracking fits because the rows are only
        // mapped and never saved.
        IQueryable<FinancialEntry> query = _context.FinancialEntries
            .AsNoTracking()
            .Include(item => item.Category)
            .Include(item => item.Customer)
            .Include(item => item.Supplier)
            .Where(item => item.EntryType == normalizedType);
        // A blank filter means "ALL". An unknown string also reaches the default arm and filters
        // nothing.
        var resolvedStatus = string.IsNullOrWhiteSpace(statusFilter) ? "ALL" : statusFilter;

        // Apart from "CANCELLED", these arms look at amounts and dates rather than the stored
        // Status, so the sets can overlap. For example, Amount 100, PaidAmount 40, due yesterday
        // matches both PARTIAL and OVERDUE. PaidAmount 0 due yesterday is OVERDUE but not OPEN,
        // while the same entry due today is OPEN.
        query = resolvedStatus switch
        {
            "OPEN" => query.Where(item =>
                item.Status != "CANCELLED" &&
                item.PaidAmount <= 0 &&
                item.DueDateUtc >= todayUtc),
            "PARTIAL" => query.Where(item =>
                item.Status != "CANCELLED" &&
                item.PaidAmount > 0 &&
                item.PaidAmount < item.Amount),
            "OVERDUE" => query.Where(item =>
                item.Status != "CANCELLED" &&
                item.PaidAmount < item.Amount &&
                item.DueDateUtc < todayUtc),
            "SETTLED" => query.Where(item =>
                item.Status != "CANCELLED" &&
                item.PaidAmount >= item.Amount),
            "CANCELLED"
                => query.Where(item => item.Status == "CANCELLED"),
            _ => query
        };

        // The trimmed term is matched against description, reference, category name and party
        // names, with a null check before each optional navigation. Whether the match ignores case
        // depends on the database collation, since Contains is translated to SQL.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(item =>
                item.Description.Contains(term) ||
                item.Reference.Contains(term) ||
                (item.Category != null && item.Category.Name.Contains(term)) ||
                (item.Customer != null && item.Customer.Name.Contains(term)) ||
                (item.Supplier != null &&
                 (item.Supplier.TradeName.Contains(term) || item.Supplier.LegalName.Contains(term))));
        }

        // Unlike the search, this filter matches only customer names and supplier trade or legal
        // names. It is ANDed with the search when both are given.
        if (!string.IsNullOrWhiteSpace(partyName))
        {
            var party = partyName.Trim();
            query = query.Where(item =>
                (item.Customer != null && item.Customer.Name.Contains(party)) ||
                (item.Supplier != null &&
                 (item.Supplier.TradeName.Contains(party) || item.Supplier.LegalName.Contains(party))));
        }

        // Both due-date bounds are inclusive and are compared against the stored UTC value as
        // passed in.
        if (dueFromUtc.HasValue)
        {
            query = query.Where(item => item.DueDateUtc >= dueFromUtc.Value);
        }

        if (dueToUtc.HasValue)
        {
            query = query.Where(item => item.DueDateUtc <= dueToUtc.Value);
        }

        // Earliest due date comes first, and among equal due dates the most recently created comes
        // first. The rows are materialized before mapping, so the status resolution in ToListItem
        // runs in memory.
        var entries = await query
            .OrderBy(item => item.DueDateUtc)
            .ThenByDescending(item => item.CreatedAtUtc)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return entries.Select(item => ToListItem(item, todayUtc)).ToArray();
    }

    /// <summary>
    /// Returns null both when the caller lacks permission and when no entry has the id, so callers
    /// cannot tell the two cases apart.
    /// </summary>
    public async Task<FinancialEntryDetails?> GetEntryAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!await CanViewAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // Each payment's method and creating user are included because ToPaymentListItem reads
        // their names.
        FinancialEntry? entry = await _context.FinancialEntries
            .AsNoTracking()
            .Include(item => item.Category)
            .Include(item => item.Customer)
            .Include(item => item.Supplier)
            .Include(item => item.Payments)
                .ThenInclude(item => item.PosPaymentMethod)
            .Include(item => item.Payments)
                .ThenInclude(item => item.CreatedByUser)
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            return null;
        }

        // Status here is resolved against the current UTC instant, while GetEntriesAsync uses the
        // start of the local day.
        DateTime todayUtc = DateTime.UtcNow;
        FinancialEntryStatusValues statusValues = FinancialStatusResolver.Resolve(
            entry.Status,
            entry.Amount,
            entry.PaidAmount,
            entry.DueDateUtc,
            todayUtc);

        // Dates are converted to local time and shown as dd/MM/yyyy. Payments appear newest
        // payment date first, with ties broken by creation time.
        return new FinancialEntryDetails
        {
            Id = entry.Id,
            EntryType = entry.EntryType,
            PartyType = entry.PartyType,
            Description = entry.Description,
            CategoryId = entry.CategoryId,
            CategoryName = entry.Category?.Name ?? string.Empty,
            CustomerId = entry.CustomerId,
            SupplierId = entry.SupplierId,
            PartyName = GetPartyName(entry),
            Reference = entry.Reference,
            Notes = entry.Notes,
            Origin = entry.Origin,
            Amount = entry.Amount,
            PaidAmount = entry.PaidAmount,
            IssueDateUtc = entry.IssueDateUtc,
            DueDateUtc = entry.DueDateUtc,
            IssueDateText = entry.IssueDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
            DueDateText = entry.DueDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
            Status = entry.Status,
            IsCancelled = statusValues.IsCancelled,
            IsSettled = statusValues.IsSettled,
            StatusText = FinancialText.StatusText(statusValues),
            Payments = entry.Payments
                .OrderByDescending(item => item.PaymentDateUtc)
                .ThenByDescending(item => item.CreatedAtUtc)
                .Select(ToPaymentListItem)
                .ToArray()
        };
    }

    /// <summary>
    /// Lists payments of one entry type, optionally including reversed ones, narrowed by search and
    /// an inclusive payment-date range.
    /// </summary>
    public async Task<IReadOnlyList<FinancialPaymentListItem>> GetPaymentsAsync(
        string entryType,
        string search,
        DateTime? fromUtc,
        DateTime? toUtc,
        bool includeReversed,
        CancellationToken cancellationToken = default)
    {
        if (!await CanViewAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        // Here entryType is compared as given, with no normalization. A value other than the
        // stored type strings returns no rows rather than falling back to payables.
        IQueryable<FinancialPayment> query = _context.FinancialPayments
            .AsNoTracking()
            .Include(item => item.Entry)
            .Include(item => item.PosPaymentMethod)
            .Include(item => item.CreatedByUser)
            .Where(item => item.Entry.EntryType == entryType);

        // Reversed payments stay in the table, so they are hidden unless the caller asks for them.
        if (!includeReversed)
        {
            query = query.Where(item => !item.IsReversed);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The search covers only the parent entry's description and the payment's own notes,
            // not party or category names.
            query = query.Where(item =>
                item.Entry.Description.Contains(term) ||
                item.Notes.Contains(term));
        }

        // Both payment-date bounds are inclusive.
        if (fromUtc.HasValue)
        {
            query = query.Where(item => item.PaymentDateUtc >= fromUtc.Value);
        }

        if (toUtc.HasValue)
        {
            query = query.Where(item => item.PaymentDateUtc <= toUtc.Value);
        }

        // Newest payment first, then newest created, matching the order in the entry details.
        FinancialPayment[] payments = await query
            .OrderByDescending(item => item.PaymentDateUtc)
            .ThenByDescending(item => item.CreatedAtUtc)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return payments.Select(ToPaymentListItem).ToArray();
    }

    /// <summary>
    /// Lists categories for the pickers and the category screen. A blank type means all types;
    /// inactive categories are left out unless requested.
    /// </summary>
    public async Task<IReadOnlyList<FinancialCategoryListItem>> GetCategoriesAsync(
        string? type,
        bool includeInactive,
        CancellationToken cancellationToken = default)
    {
        if (!await CanViewAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        IQueryable<FinancialCategory> query = _context.FinancialCategories.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(type))
        {
            query = query.Where(item => item.Type == type);
        }

        if (!includeInactive)
        {
            query = query.Where(item => item.IsActive);
        }

        // The projection runs in the database, so EntryCount is computed there. It counts every
        // linked entry, including cancelled ones.
        return await query
            .OrderBy(item => item.Name)
            .Select(item => new FinancialCategoryListItem
            {
                Id = item.Id,
                Name = item.Name,
                Type = item.Type,
                Description = item.Description,
                IsActive = item.IsActive,
                EntryCount = item.Entries.Count
            })
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only active customers, by name, for choosing a party.
    /// </summary>
    public async Task<IReadOnlyList<Customer>> GetCustomersAsync(CancellationToken cancellationToken = default)
    {
        if (!await CanViewAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        return await _context.Customers
            .AsNoTracking()
            .Where(item => item.IsActive)
            .OrderBy(item => item.Name)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only active suppliers, ordered by trade name rather than legal name.
    /// </summary>
    public async Task<IReadOnlyList<Supplier>> GetSuppliersAsync(CancellationToken cancellationToken = default)
    {
        if (!await CanViewAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        return await _context.Suppliers
            .AsNoTracking()
            .Where(item => item.IsActive)
            .OrderBy(item => item.TradeName)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a manual entry. ValidateAsync also performs the manage-permission check, so no
    /// separate check is needed here.
    /// </summary>
    public async Task<FinancialOperationResult> CreateAsync(
        FinancialEntryDraft draft,
        CancellationToken cancellationToken = default)
    {
        FinancialOperationResult validation = await ValidateAsync(draft, cancellationToken).ConfigureAwait(false);
        if (!validation.Succeeded)
        {
            // The validation result is rewrapped without an entity id, keeping only its message.
            return new FinancialOperationResult(false, validation.Message);
        }

        // Only the id that matches the party type is stored. With PartyType "NONE", both
        // CustomerId and SupplierId are cleared even if the draft sent them. PaidAmount is left at
        // its default, hence Status "OPEN".
        var entry = new FinancialEntry
        {
            EntryType = draft.EntryType,
            PartyType = draft.PartyType,
            CustomerId = draft.PartyType == "CUSTOMER" ? draft.CustomerId : null,
            SupplierId = draft.PartyType == "SUPPLIER" ? draft.SupplierId : null,
            CategoryId = draft.CategoryId,
            Description = draft.Description.Trim(),
            Reference = draft.Reference.Trim(),
            Amount = draft.Amount,
            IssueDateUtc = draft.IssueDateUtc,
            DueDateUtc = draft.DueDateUtc,
            Notes = draft.Notes.Trim(),
            Origin = "MANUAL",
            Status = "OPEN",
            CreatedByUserId = _auditService.CurrentUserId
        };

        _context.FinancialEntries.Add(entry);
        // The entry is saved before the audit record is written. If auditing fails, the entry is
        // already persisted.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "FINANCIAL_ENTRY_CREATED",
            "FinancialEntry",
            entry.Id.ToString(),
            entry.Description + " | " + entry.Amount.ToString("C2", Culture),
            cancellationToken).ConfigureAwait(false);

        // The new entry's id is returned so the caller can open it.
        return new FinancialOperationResult(true, "Lançamento registrado com sucesso.", entry.Id);
    }

    /// <summary>
    /// Loads the entry with tracking, so the property changes below are written by the single
    /// SaveChangesAsync. Existence, cancellation and payment checks run before ValidateAsync, so
    /// their messages come first.
    /// </summary>
    public async Task<FinancialOperationResult> UpdateAsync(
        Guid id,
        FinancialEntryDraft draft,
        CancellationToken cancellationToken = default)
    {
        FinancialEntry? entry = await _context.FinancialEntries
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            return new FinancialOperationResult(false, "Lançamento não encontrado.");
        }

        if (entry.Status == "CANCELLED")
        {
            return new FinancialOperationResult(false, "Lançamento cancelado não pode ser editado.");
        }

        // Amount may not drop below what has been paid. With PaidAmount 60, a new Amount of 50 is
        // rejected, and 60 is accepted and becomes SETTLED below.
        if (draft.Amount < entry.PaidAmount)
        {
            return new FinancialOperationResult(
                false,
                "O valor não pode ser menor que o total já recebido ou pago.");
        }

        // Once any amount is paid, the type and both party ids are frozen, so existing payments
        // keep pointing at the same party and direction. Description, dates, category and Amount
        // (not below PaidAmount) may still change.
        if (entry.PaidAmount > 0 &&
            (entry.EntryType != draft.EntryType ||
             entry.CustomerId != draft.CustomerId ||
             entry.SupplierId != draft.SupplierId))
        {
            return new FinancialOperationResult(
                false,
                "Estornos as baixas antes de trocar o tipo ou a origem do lançamento.");
        }

        // Validation runs last so the draft is checked for permission, party, dates and category
        // before any field is copied.
        FinancialOperationResult validation = await ValidateAsync(draft, cancellationToken).ConfigureAwait(false);
        if (!validation.Succeeded)
        {
            return new FinancialOperationResult(false, validation.Message);
        }

        entry.EntryType = draft.EntryType;
        entry.PartyType = draft.PartyType;
        // Same party-id clearing as in CreateAsync, keyed on the draft's PartyType.
        entry.CustomerId = draft.PartyType == "CUSTOMER" ? draft.CustomerId : null;
        entry.SupplierId = draft.PartyType == "SUPPLIER" ? draft.SupplierId : null;
        entry.CategoryId = draft.CategoryId;
        entry.Description = draft.Description.Trim();
        entry.Reference = draft.Reference.Trim();
        entry.Amount = draft.Amount;
        entry.IssueDateUtc = draft.IssueDateUtc;
        entry.DueDateUtc = draft.DueDateUtc;
        entry.Notes = draft.Notes.Trim();
        // Status is rebuilt from the amounts alone. With Amount 100: PaidAmount 0 gives OPEN, 40
        // gives PARTIAL and 100 gives SETTLED. Overdue is never stored; readers derive it from the
        // due date.
        entry.Status = entry.PaidAmount >= entry.Amount
            ? "SETTLED"
            : entry.PaidAmount > 0 ? "PARTIAL" : "OPEN";
        entry.UpdatedAtUtc = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "FINANCIAL_ENTRY_UPDATED",
            "FinancialEntry",
            entry.Id.ToString(),
            entry.Description,
            cancellationToken).ConfigureAwait(false);

        return new FinancialOperationResult(true, "Lançamento atualizado com sucesso.", entry.Id);
    }

    /// <summary>
    /// Cancels only entries with nothing paid, so payments must be reversed first. A cancelled
    /// entry is rejected by UpdateAsync and PayAsync afterwards.
    /// </summary>
    public async Task<FinancialOperationResult> CancelAsync(
        Guid id,
        string reason,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "finance.manage",
                cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Você não tem permissão para gerenciar o financeiro.");
        }

        FinancialEntry? entry = await _context.FinancialEntries
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            return new FinancialOperationResult(false, "Lançamento não encontrado.");
        }

        if (entry.Status == "CANCELLED")
        {
            return new FinancialOperationResult(false, "Este lançamento já está cancelado.");
        }

        // Any positive PaidAmount blocks cancellation, even a partial one.
        if (entry.PaidAmount > 0)
        {
            return new FinancialOperationResult(
                false,
                "Estorne as baixas registradas antes de cancelar o lançamento.");
        }

        entry.Status = "CANCELLED";
        // A blank reason leaves Notes unchanged. Otherwise the trimmed reason is appended: Notes
        // "x" with reason " late " becomes "x | Cancelamento: late". The audit record below
        // receives the untrimmed reason.
        entry.Notes = string.IsNullOrWhiteSpace(reason) ? entry.Notes : entry.Notes + " | Cancelamento: " + reason.Trim();
        entry.UpdatedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "FINANCIAL_ENTRY_CANCELLED",
            "FinancialEntry",
            entry.Id.ToString(),
            reason,
            cancellationToken).ConfigureAwait(false);

        return new FinancialOperationResult(true, "Lançamento cancelado.");
    }

    /// <summary>
    /// Records a payment against an entry. The checks run in order: permission, a positive amount,
    /// entry found, not cancelled, balance left, amount within balance, then the payment method.
    /// </summary>
    public async Task<FinancialOperationResult> PayAsync(
        Guid entryId,
        FinancialPaymentRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "finance.manage",
                cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Você não tem permissão para gerenciar o financeiro.");
        }

        if (request.Amount <= 0)
        {
            return new FinancialOperationResult(false, "Informe um valor de baixa maior que zero.");
        }

        FinancialEntry? entry = await _context.FinancialEntries
            .FirstOrDefaultAsync(item => item.Id == entryId, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            return new FinancialOperationResult(false, "Lançamento não encontrado.");
        }

        if (entry.Status == "CANCELLED")
        {
            return new FinancialOperationResult(false, "Não é possível baixar um lançamento cancelado.");
        }

        // Balance is the unpaid part. With Amount 100 and PaidAmount 70 the balance is 30: a
        // request of 40 is rejected, 10 leaves PaidAmount 80 as PARTIAL, and 30 makes it SETTLED.
        decimal balance = entry.Amount - entry.PaidAmount;
        if (balance <= 0)
        {
            return new FinancialOperationResult(false, "Este lançamento já está quitado.");
        }

        if (request.Amount > balance)
        {
            return new FinancialOperationResult(
                false,
                "O valor da baixa não pode ultrapassar o saldo de " + balance.ToString("C2", Culture) + ".");
        }

        // The payment method is optional. When one is given, it must exist and be active.
        if (request.PosPaymentMethodId.HasValue &&
            !await _context.PosPaymentMethods.AnyAsync(
                    item => item.Id == request.PosPaymentMethodId.Value && item.IsActive,
                    cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Forma de pagamento não encontrada ou inativa.");
        }

        var payment = new FinancialPayment
        {
            EntryId = entry.Id,
            PaymentDateUtc = request.PaymentDateUtc,
            Amount = request.Amount,
            PosPaymentMethodId = request.PosPaymentMethodId,
            Notes = request.Notes.Trim(),
            CreatedByUserId = _auditService.CurrentUserId
        };

        // The entry's total and status change in memory together with the new payment row, and one
        // SaveChangesAsync writes both, so PaidAmount and the payment list are saved together.
        entry.PaidAmount += request.Amount;
        entry.Status = entry.PaidAmount >= entry.Amount ? "SETTLED" : "PARTIAL";
        entry.UpdatedAtUtc = DateTime.UtcNow;
        _context.FinancialPayments.Add(payment);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The audit action name depends on direction: receipts for receivables, payments for
        // everything else.
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            entry.EntryType == "RECEIVABLE" ? "FINANCIAL_RECEIPT_REGISTERED" : "FINANCIAL_PAYMENT_REGISTERED",
            "FinancialPayment",
            payment.Id.ToString(),
            entry.Description + " | " + request.Amount.ToString("C2", Culture),
            cancellationToken).ConfigureAwait(false);

        // The parent entry's id is returned, not the new payment's, so the caller can reopen the
        // entry.
        return new FinancialOperationResult(true, "Baixa registrada com sucesso.", entry.Id);
    }

    /// <summary>
    /// Undoes a payment by flagging it reversed rather than deleting it, so it can still be listed
    /// with includeReversed.
    /// </summary>
    public async Task<FinancialOperationResult> ReverseAsync(
        Guid paymentId,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "finance.manage",
                cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Você não tem permissão para gerenciar o financeiro.");
        }

        // The parent entry is included and tracked because its PaidAmount and Status are changed
        // and saved in the same call.
        FinancialPayment? payment = await _context.FinancialPayments
            .Include(item => item.Entry)
            .FirstOrDefaultAsync(item => item.Id == paymentId, cancellationToken).ConfigureAwait(false);
        if (payment is null)
        {
            return new FinancialOperationResult(false, "Baixa não encontrada.");
        }

        if (payment.IsReversed)
        {
            return new FinancialOperationResult(false, "Esta baixa já foi estornada.");
        }

        payment.IsReversed = true;
        payment.ReversedAtUtc = DateTime.UtcNow;
        payment.ReversedByUserId = _auditService.CurrentUserId;
        // The reversed amount is taken off the entry's paid total and clamped at zero. With Amount
        // 100 and payments of 50 and 30 (PaidAmount 80), reversing the 50 leaves 30, so the entry
        // becomes PARTIAL; reversing the 30 as well gives 0 and OPEN.
        payment.Entry.PaidAmount -= payment.Amount;
        if (payment.Entry.PaidAmount < 0)
        {
            payment.Entry.PaidAmount = 0;
        }

        // Same three-way rule as UpdateAsync, so a settled entry returns to PARTIAL or OPEN.
        payment.Entry.Status = payment.Entry.PaidAmount >= payment.Entry.Amount
            ? "SETTLED"
            : payment.Entry.PaidAmount > 0 ? "PARTIAL" : "OPEN";
        payment.Entry.UpdatedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "FINANCIAL_PAYMENT_REVERSED",
            "FinancialPayment",
            payment.Id.ToString(),
            payment.Entry.Description,
            cancellationToken).ConfigureAwait(false);

        // Returns the parent entry id so the caller can refresh that entry.
        return new FinancialOperationResult(true, "Baixa estornada.", payment.EntryId);
    }

    /// <summary>
    /// Creates one payable for a purchase, for the purchase's full total. The purchase is only
    /// read, so it is loaded without tracking.
    /// </summary>
    public async Task<FinancialOperationResult> CreateFromPurchaseAsync(
        Guid purchaseId,
        DateTime dueDateUtc,
        Guid? categoryId,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "finance.manage",
                cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Você não tem permissão para gerenciar o financeiro.");
        }

        Purchase? purchase = await _context.Purchases
            .AsNoTracking()
            .Include(item => item.Supplier)
            .FirstOrDefaultAsync(item => item.Id == purchaseId, cancellationToken).ConfigureAwait(false);
        if (purchase is null)
        {
            return new FinancialOperationResult(false, "Compra não encontrada.");
        }

        // An entry already carrying this SourcePurchaseId blocks a second one, whatever its
        // status, including cancelled.
        if (await _context.FinancialEntries.AnyAsync(item => item.SourcePurchaseId == purchaseId, cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Esta compra já possui uma conta a pagar.");
        }

        // With no category id, the first active expense category by name is used. A given id must
        // be an active expense category.
        FinancialCategory? category = await ResolveCategoryAsync(
            categoryId,
            "EXPENSE",
            cancellationToken).ConfigureAwait(false);
        if (category is null)
        {
            return new FinancialOperationResult(false, "Selecione uma categoria de despesa válida.");
        }

        // The issue date comes from the purchase date and the due date from the caller. Notes is
        // not set, and Origin "PURCHASE" marks where the entry came from.
        var entry = new FinancialEntry
        {
            EntryType = "PAYABLE",
            PartyType = "SUPPLIER",
            SupplierId = purchase.SupplierId,
            CategoryId = category.Id,
            Description = "Compra " + purchase.DocumentNumber,
            Reference = purchase.DocumentNumber,
            Amount = purchase.Total,
            IssueDateUtc = purchase.PurchaseDateUtc,
            DueDateUtc = dueDateUtc,
            Origin = "PURCHASE",
            SourcePurchaseId = purchase.Id,
            Status = "OPEN",
            CreatedByUserId = _auditService.CurrentUserId
        };
        _context.FinancialEntries.Add(entry);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "FINANCIAL_ENTRY_CREATED_FROM_PURCHASE",
            "FinancialEntry",
            entry.Id.ToString(),
            entry.Description,
            cancellationToken).ConfigureAwait(false);

        return new FinancialOperationResult(true, "Conta a pagar gerada pela compra.", entry.Id);
    }

    /// <summary>
    /// Creates one receivable for a sale. The sale must be completed and tied to a customer, since
    /// a receivable is always linked to a customer here.
    /// </summary>
    public async Task<FinancialOperationResult> CreateFromSaleAsync(
        Guid saleId,
        DateTime dueDateUtc,
        Guid? categoryId,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "finance.manage",
                cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Você não tem permissão para gerenciar o financeiro.");
        }

        Sale? sale = await _context.Sales
            .AsNoTracking()
            .Include(item => item.Customer)
            .FirstOrDefaultAsync(item => item.Id == saleId, cancellationToken).ConfigureAwait(false);
        if (sale is null || sale.Status != "COMPLETED")
        {
            return new FinancialOperationResult(false, "Venda não encontrada ou não concluída.");
        }

        if (sale.CustomerId is null)
        {
            return new FinancialOperationResult(false, "A venda não possui cliente vinculado.");
        }

        // As with purchases, any existing entry with this SourceSaleId, cancelled or not, prevents
        // another.
        if (await _context.FinancialEntries.AnyAsync(item => item.SourceSaleId == saleId, cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Esta venda já possui uma conta a receber.");
        }

        FinancialCategory? category = await ResolveCategoryAsync(
            categoryId,
            "REVENUE",
            cancellationToken).ConfigureAwait(false);
        if (category is null)
        {
            return new FinancialOperationResult(false, "Selecione uma categoria de receita válida.");
        }

        // A null SaleNumber gives Description "Venda " and an empty Reference. The issue date
        // falls back to the sale's creation time when CompletedAtUtc is missing.
        var entry = new FinancialEntry
        {
            EntryType = "RECEIVABLE",
            PartyType = "CUSTOMER",
            CustomerId = sale.CustomerId,
            CategoryId = category.Id,
            Description = "Venda " + sale.SaleNumber,
            Reference = sale.SaleNumber ?? string.Empty,
            Amount = sale.Total,
            IssueDateUtc = sale.CompletedAtUtc ?? sale.CreatedAtUtc,
            DueDateUtc = dueDateUtc,
            Origin = "SALE",
            SourceSaleId = sale.Id,
            Status = "OPEN",
            CreatedByUserId = _auditService.CurrentUserId
        };
        _context.FinancialEntries.Add(entry);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "FINANCIAL_ENTRY_CREATED_FROM_SALE",
            "FinancialEntry",
            entry.Id.ToString(),
            entry.Description,
            cancellationToken).ConfigureAwait(false);

        return new FinancialOperationResult(true, "Conta a receber gerada pela venda.", entry.Id);
    }

    /// <summary>
    /// Creates a category when draft.Id is null and updates it otherwise. Any type other than
    /// "REVENUE" is stored as "EXPENSE".
    /// </summary>
    public async Task<FinancialOperationResult> SaveCategoryAsync(
        FinancialCategoryDraft draft,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "finance.manage",
                cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Você não tem permissão para gerenciar o financeiro.");
        }

        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            return new FinancialOperationResult(false, "Informe o nome da categoria.");
        }

        var type = draft.Type == "REVENUE"
            ? "REVENUE"
            : "EXPENSE";
        // Names are compared by trimmed upper-case form within one type, so "Rent " and "rent"
        // both normalize to "RENT" and clash. The same name may exist once as revenue and once as
        // expense.
        var normalizedName = draft.Name.Trim().ToUpperInvariant();
        // The category being edited is excluded from the duplicate search so that it can be saved
        // under its own name.
        var duplicate = await _context.FinancialCategories.AnyAsync(
            item => item.NormalizedName == normalizedName &&
                    item.Type == type &&
                    item.Id != (draft.Id ?? Guid.Empty),
            cancellationToken).ConfigureAwait(false);
        if (duplicate)
        {
            return new FinancialOperationResult(false, "Já existe uma categoria com esse nome.");
        }

        FinancialCategory category;
        if (draft.Id.HasValue)
        {
            // An unknown id throws instead of returning a failed result like the other paths.
            category = await _context.FinancialCategories
                .FirstOrDefaultAsync(item => item.Id == draft.Id.Value, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Categoria não encontrada.");
            // Changing the type is refused only when entries already use the category, since their
            // entry type depends on the category type.
            if (category.Type != type &&
                await _context.FinancialEntries.AnyAsync(item => item.CategoryId == category.Id, cancellationToken).ConfigureAwait(false))
            {
                return new FinancialOperationResult(false, "Esta categoria já possui lançamentos e não pode trocar de tipo.");
            }

            category.Name = draft.Name.Trim();
            category.NormalizedName = normalizedName;
            category.Type = type;
            category.Description = draft.Description.Trim();
            category.IsActive = draft.IsActive;
            category.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            // New categories take IsActive from the draft, so one can be created already inactive.
            category = new FinancialCategory
            {
                Name = draft.Name.Trim(),
                NormalizedName = normalizedName,
                Type = type,
                Description = draft.Description.Trim(),
                IsActive = draft.IsActive
            };
            _context.FinancialCategories.Add(category);
        }

        // The audit record uses the category id after saving, for both the insert and the update
        // branch.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "FINANCIAL_CATEGORY_SAVED",
            "FinancialCategory",
            category.Id.ToString(),
            category.Name,
            cancellationToken).ConfigureAwait(false);

        return new FinancialOperationResult(true, "Categoria salva com sucesso.", category.Id);
    }

    /// <summary>
    /// Viewing needs either "finance.view" or "finance.manage", so manage implies view. The second
    /// lookup runs only when the first returns false.
    /// </summary>
    private async Task<bool> CanViewAsync(CancellationToken cancellationToken)
    {
        return await ServiceAuthorization.HasPermissionAsync(
                   _context,
                   _auditService.CurrentUserId,
                   "finance.view",
                   cancellationToken).ConfigureAwait(false) ||
               await ServiceAuthorization.HasPermissionAsync(
                   _context,
                   _auditService.CurrentUserId,
                   "finance.manage",
                   cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared checks for creating and updating entries, including the manage-permission check. It
    /// returns the first failure found, or success with an empty message.
    /// </summary>
    private async Task<FinancialOperationResult> ValidateAsync(
        FinancialEntryDraft draft,
        CancellationToken cancellationToken)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "finance.manage",
                cancellationToken).ConfigureAwait(false))
        {
            return new FinancialOperationResult(false, "Você não tem permissão para gerenciar o financeiro.");
        }

        if (string.IsNullOrWhiteSpace(draft.Description))
        {
            return new FinancialOperationResult(false, "Informe a descrição do lançamento.");
        }

        if (draft.Amount <= 0)
        {
            return new FinancialOperationResult(false, "Informe um valor maior que zero.");
        }

        // Types are normalized only for these rules. Unknown entry types are treated as payable
        // and unknown party types as "NONE", which needs no customer or supplier.
        var entryType = draft.EntryType == "RECEIVABLE"
            ? "RECEIVABLE"
            : "PAYABLE";
        var partyType = draft.PartyType switch
        {
            "CUSTOMER" => "CUSTOMER",
            "SUPPLIER" => "SUPPLIER",
            _ => "NONE"
        };

        if (partyType == "CUSTOMER" && entryType != "RECEIVABLE")
        {
            return new FinancialOperationResult(false, "Clientes devem ser vinculados a contas a receber.");
        }

        if (partyType == "SUPPLIER" && entryType != "PAYABLE")
        {
            return new FinancialOperationResult(false, "Fornecedores devem ser vinculados a contas a pagar.");
        }

        // Only the calendar dates are compared, so a due date on the issue day is allowed at any
        // time of day.
        if (draft.DueDateUtc.Date < draft.IssueDateUtc.Date)
        {
            return new FinancialOperationResult(false, "O vencimento não pode ser anterior à emissão.");
        }

        // Receivables need a revenue category and payables an expense category.
        var expectedCategoryType = entryType == "RECEIVABLE"
            ? "REVENUE"
            : "EXPENSE";
        // The category must exist and be active. An inactive category is rejected even on an
        // update where the entry already uses it.
        FinancialCategory? category = await _context.FinancialCategories
            .FirstOrDefaultAsync(item => item.Id == draft.CategoryId, cancellationToken).ConfigureAwait(false);
        if (category is null || !category.IsActive)
        {
            return new FinancialOperationResult(false, "Selecione uma categoria ativa.");
        }

        if (category.Type != expectedCategoryType)
        {
            return new FinancialOperationResult(
                false,
                "A categoria selecionada não é de " + FinancialText.CategoryTypeText(expectedCategoryType).ToLowerInvariant() + ".");
        }

        // A customer party needs an id that points to an active customer. A null id fails before
        // any query runs.
        if (partyType == "CUSTOMER" &&
            (draft.CustomerId is null ||
             !await _context.Customers.AnyAsync(item => item.Id == draft.CustomerId.Value && item.IsActive, cancellationToken).ConfigureAwait(false)))
        {
            return new FinancialOperationResult(false, "Selecione um cliente ativo.");
        }

        // Same rule for suppliers, checked against active suppliers.
        if (partyType == "SUPPLIER" &&
            (draft.SupplierId is null ||
             !await _context.Suppliers.AnyAsync(item => item.Id == draft.SupplierId.Value && item.IsActive, cancellationToken).ConfigureAwait(false)))
        {
            return new FinancialOperationResult(false, "Selecione um fornecedor ativo.");
        }

        return new FinancialOperationResult(true, string.Empty);
    }

    /// <summary>
    /// Finds the category used by the purchase and sale generators. An explicit id must match an
    /// active category of the requested type, or the result is null. Without an id, the
    /// alphabetically first active category of that type is used, or null when none exists.
    /// </summary>
    private async Task<FinancialCategory?> ResolveCategoryAsync(
        Guid? categoryId,
        string categoryType,
        CancellationToken cancellationToken)
    {
        if (categoryId.HasValue)
        {
            return await _context.FinancialCategories.FirstOrDefaultAsync(
                item => item.Id == categoryId.Value &&
                        item.IsActive &&
                        item.Type == categoryType,
                cancellationToken).ConfigureAwait(false);
        }

        return await _context.FinancialCategories
            .Where(item => item.IsActive && item.Type == categoryType)
            .OrderBy(item => item.Name)
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps an entry to a list row. The caller passes the reference time, so every row in one
    /// listing is judged against the same moment as its filter.
    /// </summary>
    private static FinancialEntryListItem ToListItem(FinancialEntry entry, DateTime todayUtc)
    {
        FinancialEntryStatusValues status = FinancialStatusResolver.Resolve(
            entry.Status,
            entry.Amount,
            entry.PaidAmount,
            entry.DueDateUtc,
            todayUtc);

        return new FinancialEntryListItem
        {
            Id = entry.Id,
            EntryType = entry.EntryType,
            PartyType = entry.PartyType,
            Description = entry.Description,
            CategoryName = entry.Category?.Name ?? string.Empty,
            PartyName = GetPartyName(entry),
            Reference = entry.Reference,
            Origin = entry.Origin,
            Amount = entry.Amount,
            PaidAmount = entry.PaidAmount,
            DueDateUtc = entry.DueDateUtc,
            IssueDateUtc = entry.IssueDateUtc,
            DueDateText = entry.DueDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
            IssueDateText = entry.IssueDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
            Status = entry.Status,
            IsOverdue = status.IsOverdue,
            IsSettled = status.IsSettled,
            IsCancelled = status.IsCancelled,
            StatusText = FinancialText.StatusText(status)
        };
    }

    /// <summary>
    /// Maps a payment to a row. A null Entry defaults to an empty description, type "PAYABLE" and
    /// amount 0; a missing method or user gives an empty name. The payment date keeps its time of
    /// day.
    /// </summary>
    private static FinancialPaymentListItem ToPaymentListItem(FinancialPayment payment)
    {
        return new FinancialPaymentListItem
        {
            Id = payment.Id,
            EntryId = payment.EntryId,
            EntryDescription = payment.Entry?.Description ?? string.Empty,
            EntryType = payment.Entry?.EntryType ?? "PAYABLE",
            EntryAmount = payment.Entry?.Amount ?? 0,
            PaymentDateUtc = payment.PaymentDateUtc,
            PaymentDateText = payment.PaymentDateUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            Amount = payment.Amount,
            PaymentMethodName = payment.PosPaymentMethod?.Name ?? string.Empty,
            Notes = payment.Notes,
            UserName = payment.CreatedByUser?.Username ?? string.Empty,
            IsReversed = payment.IsReversed
        };
    }

    /// <summary>
    /// Uses the customer's name when the customer was loaded, otherwise the supplier's trade name,
    /// or its legal name when the trade name is blank, and an empty string when neither party is
    /// loaded.
    /// </summary>
    private static string GetPartyName(FinancialEntry entry)
    {
        if (entry.Customer is not null)
        {
            return entry.Customer.Name;
        }

        if (entry.Supplier is not null)
        {
            return string.IsNullOrWhiteSpace(entry.Supplier.TradeName)
                ? entry.Supplier.LegalName
                : entry.Supplier.TradeName;
        }

        return string.Empty;
    }
}
