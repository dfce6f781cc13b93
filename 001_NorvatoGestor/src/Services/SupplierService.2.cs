using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Supplier list and save operations; writes require the "suppliers.manage" permission and each
/// successful write is followed by an audit record.
/// </summary>
public sealed class SupplierService
{
    private readonly AppDbContext context;
    private readonly AuditService auditService;

    public SupplierService(AppDbContext context, AuditService auditService)
    {
        this.context = context;
        this.auditService = auditService;
    }

    public async Task<IReadOnlyList<SupplierListItem>> GetAsync(string? search, bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        // No tracking because the list is read-only and projected into SupplierListItem.
        var query = context.Suppliers.AsNoTracking().AsQueryable();

        if (!includeInactive)
            query = query.Where(item => item.IsActive);

        // Blank or whitespace-only search applies no filter, so the full (optionally active-only)
        // list is returned.
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed so surrounding spaces in the box do not block matches; the term is matched
            // against the stored text, not the normalized document.
            var term = search.Trim();
            query = query.Where(item => item.LegalName.Contains(term) || item.TradeName.Contains(term) || item.Document.Contains(term) || item.Phone.Contains(term) || item.Email.Contains(term));
        }

        return await query
            .OrderBy(item => item.TradeName)
            .ThenBy(item => item.LegalName)
            .Select(item => new SupplierListItem
            {
                Id = item.Id,
                LegalName = item.LegalName,
                TradeName = item.TradeName,
                Document = item.Document,
                Phone = item.Phone,
                IsActive = item.IsActive
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a detached copy; edits to it are not saved by this context.
    /// </summary>
    public Task<Supplier?> GetEntityAsync(Guid id, CancellationToken cancellationToken = default) =>
        context.Suppliers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id, cancellationToken);

    /// <summary>
    /// A null id creates a supplier; a value edits an existing one. Checks run in order:
    /// permission, names, document format, existence, duplicate document.
    /// </summary>
    public async Task<SupplierOperationResult> SaveAsync(Guid? id, string legalName, string tradeName, string document, string phone, string whatsapp, string email, string address, string observations, bool isActive, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "suppliers.manage", cancellationToken).ConfigureAwait(false))
            return new SupplierOperationResult(false, "Você não tem permissão para gerenciar fornecedores.");

        if (string.IsNullOrWhiteSpace(legalName) || string.IsNullOrWhiteSpace(tradeName))
            return new SupplierOperationResult(false, "Informe a razão social e o nome fantasia.");

        // An empty document is accepted here, per the message shown to the user.
        if (!IsValidDocument(document))
            return new SupplierOperationResult(false, "Informe um CNPJ ou CPF válido, ou deixe em branco.");

        var normalizedDocument = CustomerService.NormalizeDocument(document);
        // Loaded with tracking so the field assignments below are persisted by SaveChangesAsync.
        var entity = id.HasValue ? await context.Suppliers.SingleOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false) : null;

        if (id.HasValue && entity is null)
            return new SupplierOperationResult(false, "Fornecedor não encontrado.");

        // Duplicate check uses the normalized form, so the same number typed with different
        // punctuation still collides. Blank documents skip it, allowing many suppliers without
        // one. Comparing with the own id excludes the record being edited; on create id is null
        // and nothing is excluded.
        if (!string.IsNullOrEmpty(normalizedDocument) && await context.Suppliers.AnyAsync(item => item.NormalizedDocument == normalizedDocument && item.Id != id, cancellationToken).ConfigureAwait(false))
            return new SupplierOperationResult(false, "Já existe um fornecedor com esse documento.");

        entity ??= new Supplier();
        entity.LegalName = legalName.Trim();
        entity.TradeName = tradeName.Trim();
        // The typed form is kept for display while NormalizedDocument drives uniqueness.
        entity.Document = document.Trim();
        entity.NormalizedDocument = normalizedDocument;
        entity.Phone = phone.Trim();
        entity.WhatsApp = whatsapp.Trim();
        entity.Email = email.Trim();
        entity.Address = address.Trim();
        entity.Observations = observations.Trim();
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;

        // Only a new entity has the default value, so edits keep the original creation time.
        if (entity.CreatedAtUtc == default)
            entity.CreatedAtUtc = DateTime.UtcNow;

        if (!id.HasValue)
            context.Suppliers.Add(entity);

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Auditing runs after the save so entity.Id is final and nothing is logged for a failed
        // save.
        await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName, id.HasValue ? "SUPPLIER_UPDATED" : "SUPPLIER_CREATED", nameof(Supplier), entity.Id.ToString(), entity.TradeName, cancellationToken).ConfigureAwait(false);
        return new SupplierOperationResult(true, id.HasValue ? "Fornecedor atualizado com sucesso." : "Fornecedor cadastrado com sucesso.");
    }

    public async Task<SupplierOperationResult> SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "suppliers.manage", cancellationToken).ConfigureAwait(false))
            return new SupplierOperationResult(false, "Você não tem permissão para gerenciar fornecedores.");

        // FindAsync returns a tracked entity, so setting IsActive below is saved.
        var entity = await context.Suppliers.FindAsync([id], cancellationToken).ConfigureAwait(false);
        if (entity is null)
            return new SupplierOperationResult(false, "Fornecedor não encontrado.");

        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName, "SUPPLIER_STATUS_CHANGED", nameof(Supplier), id.ToString(), isActive ? "Ativado" : "Inativado", cancellationToken).ConfigureAwait(false);
        return new SupplierOperationResult(true, isActive ? "Fornecedor ativado." : "Fornecedor inativado.");
    }

    private static bool IsValidDocument(string document) => DocumentValidator.IsValid(document);
}
