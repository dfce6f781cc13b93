/*
 * Lists, loads, creates, updates, activates or deactivates, and deletes customer records through
 * the EF Core context. Expected failures come back as a CustomerOperationResult with a Portuguese
 * message rather than an exception. Each write method first checks the "customers.manage"
 * permission for the audit service's current user, then changes and saves the data. The audit
 * entry is recorded only after SaveChangesAsync returns, so a save that throws leaves no audit
 * row. Document validation and normalization go to DocumentValidator, and the normalized form is
 * what the duplicate check compares.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Outcome of a write: when Succeeded is false, Message holds the reason to show the user; when
/// true, it holds the confirmation text.
/// </summary>
public sealed record CustomerOperationResult(bool Succeeded, string Message);

public sealed class CustomerService
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the current user id and name, used both for permission checks and as the actor on
    /// audit entries.
    /// </summary>
    private readonly AuditService _auditService;

    public CustomerService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    public async Task<IReadOnlyList<CustomerListItem>> GetAsync(
        string? search,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        // Read-only listing, so entities are not tracked; the filters below are chained onto this
        // query before it runs.
        var query = _context.Customers.AsNoTracking().AsQueryable();

        // Inactive customers are hidden unless the caller asks for them; with includeInactive
        // true, both kinds are returned.
        if (!includeInactive)
        {
            query = query.Where(item => item.IsActive);
        }

        // A null, empty or whitespace search applies no text filter and returns every customer
        // that passed the active filter.
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A single trimmed term is matched against any of six fields. Names and cities are
            // stored upper-cased, so they are matched against the upper-cased term.
            var term = search.Trim();
            var upperTerm = TextNormalizer.ToUpperName(term);

            query = query.Where(item =>
                item.Name.Contains(upperTerm) ||
                item.TradeName.Contains(upperTerm) ||
                item.Document.Contains(term) ||
                item.Phone.Contains(term) ||
                item.Email.Contains(term) ||
                item.City.Contains(upperTerm));
        }

        // Trade name is the primary sort and Name breaks ties. Customers saved without a trade
        // name hold an empty string there, so they group together. CreatedText shows the stored
        // UTC creation time converted to local time as day/month/year.
        return await query
            .OrderBy(item => item.TradeName)
            .ThenBy(item => item.Name)
            .Select(item => new CustomerListItem
            {
                Id = item.Id,
                Name = item.Name,
                TradeName = item.TradeName,
                Document = item.Document,
                Phone = item.Phone,
                Email = item.Email,
                City = item.City,
                State = item.State,
                IsActive = item.IsActive,
                CreatedText = item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy")
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a detached copy or null when the id is unknown. Changing it has no effect until a
    /// draft is passed to SaveAsync, which reloads the row by id.
    /// </summary>
    public Task<Customer?> GetEntityAsync(
        Guid id,
        CancellationToken cancellationToken = default) =>
        _context.Customers
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == id, cancellationToken);

    /// <summary>
    /// Creates a customer when draft.Id is null and updates the matching row otherwise. Checks run
    /// in a fixed order (permission, name, document, e-mail, state), and the first failure is
    /// returned without touching the database.
    /// </summary>
    public async Task<CustomerOperationResult> SaveAsync(
        CustomerDraft draft,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(_context, _auditService.CurrentUserId, "customers.manage", cancellationToken).ConfigureAwait(false))
        {
            return new CustomerOperationResult(false, "Você não tem permissão para gerenciar clientes.");
        }

        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            return new CustomerOperationResult(false, "Informe o nome do cliente.");
        }

        if (!IsValidDocument(draft.Document))
        {
            return new CustomerOperationResult(false, "Informe um CPF ou CNPJ válido, ou deixe em branco.");
        }

        // The only e-mail check is the presence of '@'; a blank e-mail is accepted.
        if (!string.IsNullOrWhiteSpace(draft.Email) && !draft.Email.Contains('@'))
        {
            return new CustomerOperationResult(false, "Informe um e-mail válido ou deixe em branco.");
        }

        // Length is measured after trimming, so " sp " passes and is stored as "SP" below; the
        // characters themselves are not checked to be letters.
        if (!string.IsNullOrWhiteSpace(draft.State) && draft.State.Trim().Length != 2)
        {
            return new CustomerOperationResult(false, "A UF deve ter 2 letras.");
        }

        var normalizedDocument = NormalizeDocument(draft.Document);

        // Loaded with tracking, so the property assignments below are written by SaveChangesAsync
        // without an explicit Update call.
        var entity = draft.Id.HasValue
            ? await _context.Customers
                .SingleOrDefaultAsync(item => item.Id == draft.Id, cancellationToken)
                .ConfigureAwait(false)
            : null;

        // An id that matches no row is rejected instead of silently creating a new customer.
        if (draft.Id.HasValue && entity is null)
        {
            return new CustomerOperationResult(false, "Cliente não encontrado.");
        }

        // Duplicates are compared on the normalized document, and the customer being edited is
        // excluded. An empty normalized document skips the check, so any number of customers can
        // have no document.
        if (!string.IsNullOrEmpty(normalizedDocument) &&
            await _context.Customers.AnyAsync(
                    item => item.NormalizedDocument == normalizedDocument &&
                            item.Id != draft.Id,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return new CustomerOperationResult(
                false,
                "Já existe um cliente com esse documento.");
        }

        var city = draft.City.Trim();
        var state = draft.State.Trim().ToUpperInvariant();

        // Creating: a fresh entity is filled in by the same assignments used for updates.
        entity ??= new Customer();
        entity.Name = draft.Name.Trim();
        // A blank trade name is stored as an empty string.
        entity.TradeName = string.IsNullOrWhiteSpace(draft.TradeName) ? string.Empty : draft.TradeName.Trim();
        entity.Document = draft.Document.Trim();
        entity.NormalizedDocument = normalizedDocument;
        entity.StateRegistration = draft.StateRegistration.Trim();
        entity.Phone = draft.Phone.Trim();
        entity.WhatsApp = draft.WhatsApp.Trim();
        entity.Email = draft.Email.Trim();
        entity.Cep = draft.Cep.Trim();
        entity.Street = draft.Street.Trim();
        entity.Number = draft.Number.Trim();
        entity.Complement = draft.Complement.Trim();
        entity.Neighborhood = draft.Neighborhood.Trim();
        entity.City = city;
        entity.State = state;
        // Must run after the address parts are assigned, because it combines the already trimmed
        // and upper-cased entity values.
        entity.Address = CnpjLookupService.BuildAddress(entity.Street, entity.Number, entity.Complement, entity.Neighborhood, entity.City, entity.State, entity.Cep);
        entity.Observations = draft.Observations.Trim();
        entity.IsActive = draft.IsActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;

        // Only a new entity still has the default creation time, so updates keep the original
        // value.
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = DateTime.UtcNow;
        }

        // Only new entities are added; an updated entity is already tracked from the load above.
        if (draft.Id is null)
        {
            _context.Customers.Add(entity);
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Runs after the save so the audit entry refers to the stored row's Id, and the action
        // name follows whether this call created or updated the customer.
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            draft.Id is null ? "CUSTOMER_CREATED" : "CUSTOMER_UPDATED",
            nameof(Customer),
            entity.Id.ToString(),
            entity.Name,
            cancellationToken)
            .ConfigureAwait(false);

        return new CustomerOperationResult(
            true,
            draft.Id is null
                ? "Cliente cadastrado com sucesso."
                : "Cliente atualizado com sucesso.");
    }

    public async Task<CustomerOperationResult> SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(_context, _auditService.CurrentUserId, "customers.manage", cancellationToken).ConfigureAwait(false))
        {
            return new CustomerOperationResult(false, "Você não tem permissão para gerenciar clientes.");
        }

        // FindAsync returns a tracked entity, so the changes below are saved.
        var entity = await _context.Customers.FindAsync(new object[] { id }, cancellationToken).ConfigureAwait(false);

        if (entity is null)
        {
            return new CustomerOperationResult(false, "Cliente não encontrado.");
        }

        // No check is made against the current status, so repeating the same value still updates
        // UpdatedAtUtc and writes an audit entry.
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "CUSTOMER_STATUS_CHANGED",
            nameof(Customer),
            id.ToString(),
            isActive ? "Ativado" : "Inativado",
            cancellationToken).ConfigureAwait(false);

        return new CustomerOperationResult(true, isActive ? "Cliente ativado." : "Cliente inativado.");
    }

    public async Task<CustomerOperationResult> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(_context, _auditService.CurrentUserId, "customers.manage", cancellationToken).ConfigureAwait(false))
        {
            return new CustomerOperationResult(false, "Você não tem permissão para gerenciar clientes.");
        }

        var entity = await _context.Customers.FindAsync(new object[] { id }, cancellationToken).ConfigureAwait(false);

        if (entity is null)
        {
            return new CustomerOperationResult(false, "Cliente não encontrado.");
        }

        // A customer referenced by any financial entry cannot be deleted; the message points the
        // user to deactivation instead.
        var isReferenced = await _context.FinancialEntries
            .AnyAsync(item => item.CustomerId == id, cancellationToken)
            .ConfigureAwait(false);

        if (isReferenced)
        {
            return new CustomerOperationResult(false, "Este cliente já possui lançamentos financeiros e não pode ser excluído. Inative-o para que saia das listas.");
        }

        // Captured before Remove for the audit detail. The trade name is preferred and Name is the
        // fallback when it is blank.
        var name = string.IsNullOrWhiteSpace(entity.TradeName) ? entity.Name : entity.TradeName;

        _context.Customers.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "CUSTOMER_DELETED",
            nameof(Customer),
            id.ToString(),
            name,
            cancellationToken)
            .ConfigureAwait(false);

        return new CustomerOperationResult(true, "Cliente excluído.");
    }

    /// <summary>
    /// Public so other code can build the same normalized key that SaveAsync stores and checks for
    /// duplicates.
    /// </summary>
    public static string NormalizeDocument(string? document) => DocumentValidator.Normalize(document);

    private static bool IsValidDocument(string? document) => DocumentValidator.IsValid(document);
}
