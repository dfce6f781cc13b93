using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class CustomerService(AppDbContext context, AuditService auditService)
{
    public async Task<IReadOnlyList<CustomerListItem>> GetAsync(string? search, bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        var query = context.Customers.AsNoTracking().AsQueryable();
        if (!includeInactive) query = query.Where(item => item.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The trimmed term is matched as a substring in name, document, phone or email; the
            // document is matched as stored, not normalized.
            query = query.Where(item => item.Name.Contains(term) || item.Document.Contains(term) || item.Phone.Contains(term) || item.Email.Contains(term));
        }

        return await query.OrderBy(item => item.Name).Select(item => new CustomerListItem
        {
            Id = item.Id,
            Name = item.Name,
            Document = item.Document,
            Phone = item.Phone,
            Email = item.Email,
            IsActive = item.IsActive,
            CreatedText = item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy")
        }).ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returned untracked, so edits to the result are not saved by this context; SaveAsync loads
    /// its own tracked copy.
    /// </summary>
    public Task<Customer?> GetEntityAsync(Guid id, CancellationToken cancellationToken = default) => context.Customers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id, cancellationToken);

    public async Task<CustomerOperationResult> SaveAsync(Guid? id, string name, string document, string phone, string whatsapp, string email, string address, string observations, bool isActive, CancellationToken cancellationToken = default)
    {
        // Permission is checked before any validation, so an unauthorized user learns nothing
        // about the data.
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "customers.manage", cancellationToken).ConfigureAwait(false)) return new(false, "Você não tem permissão para gerenciar clientes.");
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 180) return new(false, "Informe o nome do cliente.");
        if (!IsValidDocument(document)) return new(false, "Informe um CPF ou CNPJ válido, ou deixe em branco.");

        // A null id means create; a non-null id must match an existing row, otherwise the save
        // stops here rather than silently inserting a new customer.
        var entity = id is null ? null : await context.Customers.SingleOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (id is not null && entity is null) return new(false, "Cliente não encontrado.");

        var normalizedDocument = NormalizeDocument(document);
        var hasDocument = !string.IsNullOrEmpty(normalizedDocument);
        // Duplicates are checked on the normalized form, so the same document typed with or
        // without punctuation still collides. Comparing against id excludes the record being
        // edited; when id is null every row is compared. Blank documents skip the check, so many
        // customers may have none.
        if (hasDocument && await context.Customers.AnyAsync(item => item.NormalizedDocument == normalizedDocument && item.Id != id, cancellationToken).ConfigureAwait(false))
            return new(false, "Já existe um cliente com esse documento.");

        entity ??= new Customer();
        entity.Name = name.Trim();
        entity.Document = document.Trim();
        entity.NormalizedDocument = normalizedDocument;
        entity.Phone = phone.Trim();
        entity.WhatsApp = whatsapp.Trim();
        entity.Email = email.Trim();
        entity.Address = address.Trim();
        entity.Observations = observations.Trim();
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        // Only a new entity still has the default timestamp, so an edit keeps its original
        // creation date.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = DateTime.UtcNow;
        if (id is null) context.Customers.Add(entity);

        // The audit entry is written only after the change is saved, so a failed save leaves no
        // log entry, and the new entity's Id is read after saving.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName, id is null ? "CUSTOMER_CREATED" : "CUSTOMER_UPDATED", nameof(Customer), entity.Id.ToString(), entity.Name, cancellationToken).ConfigureAwait(false);
        return new(true, id is null ? "Cliente cadastrado com sucesso." : "Cliente atualizado com sucesso.");
    }

    public async Task<CustomerOperationResult> SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "customers.manage", cancellationToken).ConfigureAwait(false)) return new(false, "Você não tem permissão para gerenciar clientes.");
        // Unlike the list queries, this entity is tracked, so setting its fields is enough for
        // SaveChangesAsync.
        var entity = await context.Customers.FindAsync([id], cancellationToken).ConfigureAwait(false);
        if (entity is null) return new(false, "Cliente não encontrado.");
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName, "CUSTOMER_STATUS_CHANGED", nameof(Customer), id.ToString(), isActive ? "Ativado" : "Inativado", cancellationToken).ConfigureAwait(false);
        return new(true, isActive ? "Cliente ativado." : "Cliente inativado.");
    }

    public static string NormalizeDocument(string document) => DocumentValidator.Normalize(document);
    private static bool IsValidDocument(string document) => DocumentValidator.IsValid(document);
}
