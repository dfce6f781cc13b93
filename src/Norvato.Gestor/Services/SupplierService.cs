/*
 * Lists, loads, creates, updates, activates and deletes supplier records through an EF Core
 * context. Each write method checks the "suppliers.manage" permission first. Expected failures
 * come back as a SupplierOperationResult carrying a Portuguese message rather than as exceptions.
 * Writes commit with SaveChangesAsync before the audit entry is recorded, so a save that throws
 * leaves no audit record. Deletion is refused while purchases or financial entries reference the
 * supplier, which leaves deactivation as the way to hide one.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Succeeded is false on every path that returns before SaveChangesAsync, so a failed result means
/// nothing was persisted; Message is user-facing text in both cases.
/// </summary>
public sealed record SupplierOperationResult(bool Succeeded, string Message);

/// <summary>
/// One context and AuditService are shared by all methods; auditService supplies the current user
/// both to the permission checks and to the audit entries.
/// </summary>
public sealed class SupplierService(AppDbContext context, AuditService auditService)
{
    public async Task<IReadOnlyList<SupplierListItem>> GetAsync(
        string? search = null,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        // No tracking is needed because rows are only projected into list items and never saved
        // back.
        var query = context.Suppliers.AsNoTracking().AsQueryable();

        if (!includeInactive)
        {
            query = query.Where(item => item.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Document, phone and e-mail are compared with the trimmed term as typed, so a
            // document search must use the same punctuation as the stored Document, not its
            // normalized form.
            var term = search.Trim();
            // Names and cities are stored upper-cased, so they are matched against the
            // upper-cased term.
            var upperTerm = TextNormalizer.ToUpperName(term);
            query = query.Where(item =>
                item.LegalName.Contains(upperTerm)
                || item.TradeName.Contains(upperTerm)
                || item.Document.Contains(term)
                || item.Phone.Contains(term)
                || item.Email.Contains(term)
                || item.City.Contains(upperTerm));
        }

        // Suppliers sharing a trade name are ordered by legal name; the projection keeps only the
        // list columns, so Email can be searched but is not returned.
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
                City = item.City,
                State = item.State,
                IsActive = item.IsActive
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The entity comes back untracked, so editing it and calling SaveChangesAsync on this context
    /// persists nothing; SaveAsync reloads by Id for updates.
    /// </summary>
    public Task<Supplier?> GetEntityAsync(Guid id, CancellationToken cancellationToken = default) =>
        context.Suppliers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id, cancellationToken);

    public async Task<SupplierOperationResult> SaveAsync(SupplierDraft draft, CancellationToken cancellationToken = default)
    {
        // Permission is checked before any validation, so a user without it gets the permission
        // message whatever the draft contains.
        var canManage = await ServiceAuthorization
            .HasPermissionAsync(context, auditService.CurrentUserId, "suppliers.manage", cancellationToken)
            .ConfigureAwait(false);
        if (!canManage)
        {
            return new SupplierOperationResult(false, "Você não tem permissão para gerenciar fornecedores.");
        }

        if (string.IsNullOrWhiteSpace(draft.LegalName))
        {
            return new SupplierOperationResult(false, "Informe a razão social do fornecedor.");
        }

        if (!IsValidDocument(draft.Document))
        {
            return new SupplierOperationResult(false, "Informe um CNPJ ou CPF válido, ou deixe em branco.");
        }

        // A blank e-mail is accepted; otherwise the value only has to contain '@'.
        if (!string.IsNullOrWhiteSpace(draft.Email) && !draft.Email.Contains('@'))
        {
            return new SupplierOperationResult(false, "Informe um e-mail válido ou deixe em branco.");
        }

        // A blank state is accepted; otherwise the trimmed value must be exactly two characters,
        // e.g. " sp " passes and is stored as "SP" further down.
        if (!string.IsNullOrWhiteSpace(draft.State) && draft.State.Trim().Length != 2)
        {
            return new SupplierOperationResult(false, "A UF deve ter 2 letras.");
        }

        var normalizedDocument = CustomerService.NormalizeDocument(draft.Document);
        // An update loads a tracked entity so the assignments below are saved by SaveChangesAsync;
        // a non-null Id matching no row is rejected rather than creating a new supplier.
        var entity = draft.Id is null
            ? null
            : await context.Suppliers.SingleOrDefaultAsync(item => item.Id == draft.Id, cancellationToken).ConfigureAwait(false);
        if (draft.Id is not null && entity is null)
        {
            return new SupplierOperationResult(false, "Fornecedor não encontrado.");
        }

        // For a new supplier draft.Id is null, so the Id comparison excludes no row and any match
        // blocks the save; on update the supplier's own row is excluded. An empty normalized
        // document skips the check, so several suppliers may have no document.
        if (!string.IsNullOrEmpty(normalizedDocument) && await context.Suppliers
                .AnyAsync(item => item.NormalizedDocument == normalizedDocument && item.Id != draft.Id, cancellationToken)
                .ConfigureAwait(false))
        {
            return new SupplierOperationResult(false, "Já existe um fornecedor com esse documento.");
        }

        var city = draft.City.Trim();
        var state = draft.State.Trim().ToUpperInvariant();

        entity ??= new Supplier();
        entity.LegalName = draft.LegalName.Trim();
        // Legal name was already required to be non-blank, so the trade name is never blank: e.g.
        // legal name "ACME LTDA " with a blank trade name stores "ACME LTDA" in both.
        entity.TradeName = string.IsNullOrWhiteSpace(draft.TradeName) ? draft.LegalName.Trim() : draft.TradeName.Trim();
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
        // Address is rebuilt from the already trimmed parts on every save, so it stays in step
        // with them.
        entity.Address = CnpjLookupService.BuildAddress(
            entity.Street,
            entity.Number,
            entity.Complement,
            entity.Neighborhood,
            entity.City,
            entity.State,
            entity.Cep);
        entity.Observations = draft.Observations.Trim();
        entity.IsActive = draft.IsActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        // CreatedAtUtc is only set while it is still default, so updates keep the original
        // creation time.
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = DateTime.UtcNow;
        }

        // Only a new entity is added; an existing one is already tracked from the lookup above.
        if (draft.Id is null)
        {
            context.Suppliers.Add(entity);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The action name depends on whether draft.Id was null, and the entity's Id and trade name
        // identify the record.
        await auditService.RecordAsync(
            auditService.CurrentUserId,
            auditService.CurrentUserName,
            draft.Id is null ? "SUPPLIER_CREATED" : "SUPPLIER_UPDATED",
            "Supplier",
            entity.Id.ToString(),
            entity.TradeName,
            cancellationToken).ConfigureAwait(false);

        return new SupplierOperationResult(true, draft.Id is null ? "Fornecedor cadastrado com sucesso." : "Fornecedor atualizado com sucesso.");
    }

    public async Task<SupplierOperationResult> SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "suppliers.manage", cancellationToken).ConfigureAwait(false))
        {
            return new SupplierOperationResult(false, "Você não tem permissão para gerenciar fornecedores.");
        }

        // FindAsync returns a tracked entity, so the property changes below are saved.
        var entity = await context.Suppliers.FindAsync([id], cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return new SupplierOperationResult(false, "Fornecedor não encontrado.");
        }

        // There is no comparison with the current value: setting the same status still updates
        // UpdatedAtUtc and writes an audit entry.
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(
            auditService.CurrentUserId,
            auditService.CurrentUserName,
            "SUPPLIER_STATUS_CHANGED",
            "Supplier",
            id.ToString(),
            isActive ? "Ativado" : "Inativado",
            cancellationToken).ConfigureAwait(false);
        return new SupplierOperationResult(true, isActive ? "Fornecedor ativado." : "Fornecedor inativado.");
    }

    public async Task<SupplierOperationResult> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "suppliers.manage", cancellationToken).ConfigureAwait(false))
        {
            return new SupplierOperationResult(false, "Você não tem permissão para gerenciar fornecedores.");
        }

        var entity = await context.Suppliers.FindAsync([id], cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return new SupplierOperationResult(false, "Fornecedor não encontrado.");
        }

        // Purchases are checked before financial entries, so a supplier linked to both gets the
        // purchase message.
        var linkedToPurchase = await context.Purchases.AnyAsync(item => item.SupplierId == id, cancellationToken).ConfigureAwait(false);
        if (linkedToPurchase)
        {
            return new SupplierOperationResult(false, "Este fornecedor já tem compras registradas e não pode ser excluído. Inative-o para que saia das listas.");
        }

        var linkedToFinancial = await context.FinancialEntries.AnyAsync(item => item.SupplierId == id, cancellationToken).ConfigureAwait(false);
        if (linkedToFinancial)
        {
            return new SupplierOperationResult(false, "Este fornecedor já possui lançamentos financeiros e não pode ser excluído. Inative-o para que saia das listas.");
        }

        var name = entity.TradeName;
        context.Suppliers.Remove(entity);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(
            auditService.CurrentUserId,
            auditService.CurrentUserName,
            "SUPPLIER_DELETED",
            "Supplier",
            id.ToString(),
            name,
            cancellationToken).ConfigureAwait(false);
        return new SupplierOperationResult(true, "Fornecedor excluído.");
    }

    private static bool IsValidDocument(string document) => DocumentValidator.IsValid(document);
}
