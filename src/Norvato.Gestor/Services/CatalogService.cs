/*
 * Manages four catalog kinds (brands, product categories, sizes and colors) through one EF Core
 * context. Reads project each table into CatalogListItem rows without change tracking. Writes
 * follow a fixed order: a "catalog.manage" permission check, input validation, a per-kind helper
 * that loads, checks, edits and saves the entity, and then an audit entry and
 * CatalogChangeNotifier.RaiseChanged, which run only when the helper succeeded. Rejections come
 * back as CatalogOperationResult messages rather than exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class CatalogService
{
    /// <summary>
    /// Shared by the reads, the writes and the permission lookup; each write helper commits its own
    /// changes with SaveChangesAsync before SaveAsync or SetActiveAsync writes the audit entry.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the current user id for the permission check and the user id and name for every
    /// audit entry.
    /// </summary>
    private readonly AuditService _auditService;

    public CatalogService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    /// <summary>
    /// With includeInactive true every row is returned; with false only active rows are returned.
    /// Each kind fills only its own extra field (Description, SortOrder or HexCode), and the others
    /// keep their defaults. Sizes sort by SortOrder and then by Name, so sizes "M"(1), "G"(1) and
    /// "P"(2) come back as G, M, P. A kind that is not listed yields an empty array instead of
    /// throwing.
    /// </summary>
    public async Task<IReadOnlyList<CatalogListItem>> GetAsync(CatalogKind kind, bool includeInactive = true, CancellationToken cancellationToken = default)
    {
        return kind switch
        {
            CatalogKind.Brand => await _context.Brands.AsNoTracking()
                .OrderBy(item => item.Name)
                .Where(item => includeInactive || item.IsActive)
                .Select(item => new CatalogListItem
                {
                    Id = item.Id,
                    Name = item.Name,
                    IsActive = item.IsActive
                })
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false),
            CatalogKind.Category => await _context.ProductCategories.AsNoTracking()
                .OrderBy(item => item.Name)
                .Where(item => includeInactive || item.IsActive)
                .Select(item => new CatalogListItem
                {
                    Id = item.Id,
                    Name = item.Name,
                    Description = item.Description,
                    IsActive = item.IsActive
                })
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false),
            CatalogKind.Size => await _context.Sizes.AsNoTracking()
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.Name)
                .Where(item => includeInactive || item.IsActive)
                .Select(item => new CatalogListItem
                {
                    Id = item.Id,
                    Name = item.Name,
                    SortOrder = item.SortOrder,
                    IsActive = item.IsActive
                })
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false),
            CatalogKind.Color => await _context.Colors.AsNoTracking()
                .OrderBy(item => item.Name)
                .Where(item => includeInactive || item.IsActive)
                .Select(item => new CatalogListItem
                {
                    Id = item.Id,
                    Name = item.Name,
                    HexCode = item.HexCode,
                    IsActive = item.IsActive
                })
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false),
            _ => Array.Empty<CatalogListItem>()
        };
    }

    /// <summary>
    /// A null id means create and a value means update. Every rejection (permission, name length,
    /// hex format, not found, duplicate name, unknown kind) returns a failed result, and no audit
    /// entry or notification is produced for it.
    /// </summary>
    public async Task<CatalogOperationResult> SaveAsync(
        CatalogKind kind,
        Guid? id,
        string name,
        string description,
        string? hexCode,
        int sortOrder,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        var hasPermission = await ServiceAuthorization
            .HasPermissionAsync(_context, _auditService.CurrentUserId, "catalog.manage", cancellationToken)
            .ConfigureAwait(false);
        if (!hasPermission)
        {
            return new CatalogOperationResult(false, "Você não tem permissão para gerenciar catálogos.");
        }

        // The trimmed, upper-cased name drives both the length rule and the duplicate lookup,
        // while the stored Name keeps the caller's casing after trimming. For example "  camisa "
        // becomes "CAMISA", which has 6 characters and passes; "a " becomes "A", which has 1
        // character and is rejected. Both bounds are inclusive.
        var normalizedName = name.Trim().ToUpperInvariant();
        if (normalizedName.Length is < 2 or > 120)
        {
            return new CatalogOperationResult(false, "Informe um nome com entre 2 e 120 caracteres.");
        }

        // The hex code is checked only for colors and only when it is not blank, because a blank
        // code is stored as null. The check runs on the value as given, before any trimming.
        if (kind == CatalogKind.Color && !string.IsNullOrWhiteSpace(hexCode) && !IsValidHexColor(hexCode))
        {
            return new CatalogOperationResult(false, "A cor deve usar um código hexadecimal no formato #RRGGBB.");
        }

        // Each helper saves its own changes, so by the time result is returned the entity is
        // already persisted and the audit write below is a separate step.
        var result = kind switch
        {
            CatalogKind.Brand => await SaveBrandAsync(id, name, normalizedName, isActive, cancellationToken).ConfigureAwait(false),
            CatalogKind.Category => await SaveCategoryAsync(id, name, normalizedName, description, isActive, cancellationToken).ConfigureAwait(false),
            CatalogKind.Size => await SaveSizeAsync(id, name, normalizedName, sortOrder, isActive, cancellationToken).ConfigureAwait(false),
            CatalogKind.Color => await SaveColorAsync(id, name, normalizedName, hexCode, isActive, cancellationToken).ConfigureAwait(false),
            _ => new CatalogOperationResult(false, "Tipo de catálogo inválido.")
        };

        if (result.Succeeded)
        {
            // For example, a Brand with an id produces "BRAND_UPDATED" and a Brand without one
            // produces "BRAND_CREATED". On a create id is null, so the audit entry gets a null
            // entity id.
            var action = (id.HasValue ? kind.ToString().ToUpperInvariant() + "_UPDATED" : kind.ToString().ToUpperInvariant() + "_CREATED");
            await _auditService.RecordAsync(
                _auditService.CurrentUserId,
                _auditService.CurrentUserName,
                action,
                kind.ToString(),
                id?.ToString(),
                name.Trim(),
                cancellationToken).ConfigureAwait(false);
            // This is called only after the audit write completes, so an exception from
            // RecordAsync also skips the notification.
            CatalogChangeNotifier.RaiseChanged();
        }

        return result;
    }

    /// <summary>
    /// Applies the same permission gate as SaveAsync, but it changes only IsActive and
    /// UpdatedAtUtc. No name or duplicate checks run here.
    /// </summary>
    public async Task<CatalogOperationResult> SetActiveAsync(
        CatalogKind kind,
        Guid id,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        var hasPermission = await ServiceAuthorization
            .HasPermissionAsync(_context, _auditService.CurrentUserId, "catalog.manage", cancellationToken)
            .ConfigureAwait(false);
        if (!hasPermission)
        {
            return new CatalogOperationResult(false, "Você não tem permissão para gerenciar catálogos.");
        }

        var result = kind switch
        {
            CatalogKind.Brand => await SetBrandActiveAsync(id, isActive, cancellationToken).ConfigureAwait(false),
            CatalogKind.Category => await SetCategoryActiveAsync(id, isActive, cancellationToken).ConfigureAwait(false),
            CatalogKind.Size => await SetSizeActiveAsync(id, isActive, cancellationToken).ConfigureAwait(false),
            CatalogKind.Color => await SetColorActiveAsync(id, isActive, cancellationToken).ConfigureAwait(false),
            _ => new CatalogOperationResult(false, "Tipo de catálogo inválido.")
        };

        if (result.Succeeded)
        {
            // The action is "<KIND>_STATUS_CHANGED", for example "COLOR_STATUS_CHANGED", and the
            // detail is "Ativado" or "Inativado".
            await _auditService.RecordAsync(
                _auditService.CurrentUserId,
                _auditService.CurrentUserName,
                kind.ToString().ToUpperInvariant() + "_STATUS_CHANGED",
                kind.ToString(),
                id.ToString(),
                isActive ? "Ativado" : "Inativado",
                cancellationToken).ConfigureAwait(false);
            CatalogChangeNotifier.RaiseChanged();
        }

        return result;
    }

    /// <summary>
    /// The entity is loaded with tracking (no AsNoTracking), so the edits below on an existing
    /// brand are picked up by SaveChangesAsync without calling Update. The category, size and color
    /// helpers follow this same shape.
    /// </summary>
    private async Task<CatalogOperationResult> SaveBrandAsync(Guid? id, string name, string normalizedName, bool isActive, CancellationToken cancellationToken)
    {
        var entity = id.HasValue
            ? await _context.Brands.SingleOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false)
            : null;
        if (id.HasValue && entity is null)
        {
            return new CatalogOperationResult(false, "Marca não encontrada.");
        }

        // The row being edited is excluded by id, so renaming a brand only in case ("nike" to
        // "Nike") finds no duplicate. When creating, id is null and every row with the same
        // normalized name counts as a duplicate.
        var duplicate = await _context.Brands.AnyAsync(item => item.NormalizedName == normalizedName && item.Id != id, cancellationToken).ConfigureAwait(false);
        if (duplicate)
        {
            return new CatalogOperationResult(false, "Já existe uma marca com esse nome.");
        }

        // Only reached for a create, because for an update a null entity has already returned "not
        // found".
        entity ??= new Brand();
        entity.Name = name.Trim();
        entity.NormalizedName = normalizedName;
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        // CreatedAtUtc is still default only on a new entity, so updates keep the original
        // creation time. The two UtcNow reads are separate, so the two timestamps can differ
        // slightly.
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = DateTime.UtcNow;
        }
        // Only new entities are added; an existing entity is already tracked from the lookup
        // above.
        if (!id.HasValue)
        {
            _context.Brands.Add(entity);
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new CatalogOperationResult(true, id.HasValue ? "Marca atualizada com sucesso." : "Marca cadastrada com sucesso.");
    }

    private async Task<CatalogOperationResult> SaveCategoryAsync(Guid? id, string name, string normalizedName, string description, bool isActive, CancellationToken cancellationToken)
    {
        var entity = id.HasValue
            ? await _context.ProductCategories.SingleOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false)
            : null;
        if (id.HasValue && entity is null)
        {
            return new CatalogOperationResult(false, "Categoria não encontrada.");
        }

        var duplicate = await _context.ProductCategories.AnyAsync(item => item.NormalizedName == normalizedName && item.Id != id, cancellationToken).ConfigureAwait(false);
        if (duplicate)
        {
            return new CatalogOperationResult(false, "Já existe uma categoria com esse nome.");
        }

        entity ??= new ProductCategory();
        entity.Name = name.Trim();
        entity.NormalizedName = normalizedName;
        // A blank description is stored as an empty string, not null, unlike a color's hex code.
        entity.Description = description.Trim();
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = DateTime.UtcNow;
        }
        if (!id.HasValue)
        {
            _context.ProductCategories.Add(entity);
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new CatalogOperationResult(true, id.HasValue ? "Categoria atualizada com sucesso." : "Categoria cadastrada com sucesso.");
    }

    /// <summary>
    /// The sort order is stored as given, with no range check, and duplicates are checked by name
    /// only. Two sizes can therefore share a SortOrder, and GetAsync then orders them by name.
    /// </summary>
    private async Task<CatalogOperationResult> SaveSizeAsync(Guid? id, string name, string normalizedName, int sortOrder, bool isActive, CancellationToken cancellationToken)
    {
        var entity = id.HasValue
            ? await _context.Sizes.SingleOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false)
            : null;
        if (id.HasValue && entity is null)
        {
            return new CatalogOperationResult(false, "Tamanho não encontrado.");
        }

        var duplicate = await _context.Sizes.AnyAsync(item => item.NormalizedName == normalizedName && item.Id != id, cancellationToken).ConfigureAwait(false);
        if (duplicate)
        {
            return new CatalogOperationResult(false, "Já existe um tamanho com esse nome.");
        }

        entity ??= new Size();
        entity.Name = name.Trim();
        entity.NormalizedName = normalizedName;
        entity.SortOrder = sortOrder;
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = DateTime.UtcNow;
        }
        if (!id.HasValue)
        {
            _context.Sizes.Add(entity);
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new CatalogOperationResult(true, id.HasValue ? "Tamanho atualizado com sucesso." : "Tamanho cadastrado com sucesso.");
    }

    private async Task<CatalogOperationResult> SaveColorAsync(Guid? id, string name, string normalizedName, string? hexCode, bool isActive, CancellationToken cancellationToken)
    {
        var entity = id.HasValue
            ? await _context.Colors.SingleOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false)
            : null;
        if (id.HasValue && entity is null)
        {
            return new CatalogOperationResult(false, "Cor não encontrada.");
        }

        var duplicate = await _context.Colors.AnyAsync(item => item.NormalizedName == normalizedName && item.Id != id, cancellationToken).ConfigureAwait(false);
        if (duplicate)
        {
            return new CatalogOperationResult(false, "Já existe uma cor com esse nome.");
        }

        entity ??= new Color();
        entity.Name = name.Trim();
        entity.NormalizedName = normalizedName;
        // A blank code is stored as null. Otherwise the code is trimmed and upper-cased, so
        // "#ff8800" is saved as "#FF8800".
        entity.HexCode = string.IsNullOrWhiteSpace(hexCode) ? null : hexCode.Trim().ToUpperInvariant();
        entity.IsActive = isActive;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = DateTime.UtcNow;
        }
        if (!id.HasValue)
        {
            _context.Colors.Add(entity);
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new CatalogOperationResult(true, id.HasValue ? "Cor atualizada com sucesso." : "Cor cadastrada com sucesso.");
    }

    /// <summary>
    /// FindAsync first looks among entities the context already tracks and queries the database
    /// only if none is found. The entity it returns is tracked, so SaveActiveAsync can just set
    /// properties and save.
    /// </summary>
    private async Task<CatalogOperationResult> SetBrandActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken)
    {
        var entity = await _context.Brands.FindAsync([id], cancellationToken).ConfigureAwait(false);
        return entity is null
            ? new CatalogOperationResult(false, "Marca não encontrada.")
            : await SaveActiveAsync(entity, isActive, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CatalogOperationResult> SetCategoryActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken)
    {
        var entity = await _context.ProductCategories.FindAsync([id], cancellationToken).ConfigureAwait(false);
        return entity is null
            ? new CatalogOperationResult(false, "Categoria não encontrada.")
            : await SaveActiveAsync(entity, isActive, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CatalogOperationResult> SetSizeActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken)
    {
        var entity = await _context.Sizes.FindAsync([id], cancellationToken).ConfigureAwait(false);
        return entity is null
            ? new CatalogOperationResult(false, "Tamanho não encontrado.")
            : await SaveActiveAsync(entity, isActive, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CatalogOperationResult> SetColorActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken)
    {
        var entity = await _context.Colors.FindAsync([id], cancellationToken).ConfigureAwait(false);
        return entity is null
            ? new CatalogOperationResult(false, "Cor não encontrada.")
            : await SaveActiveAsync(entity, isActive, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Switches on the runtime type to reach IsActive and UpdatedAtUtc, because the four entity
    /// types are handled separately here rather than through a shared type. The four
    /// Set*ActiveAsync callers pass exactly these four types.
    /// </summary>
    private async Task<CatalogOperationResult> SaveActiveAsync<T>(T entity, bool isActive, CancellationToken cancellationToken) where T : class
    {
        switch (entity)
        {
            case Brand brand:
                brand.IsActive = isActive;
                brand.UpdatedAtUtc = DateTime.UtcNow;
                break;
            case ProductCategory category:
                category.IsActive = isActive;
                category.UpdatedAtUtc = DateTime.UtcNow;
                break;
            case Size size:
                size.IsActive = isActive;
                size.UpdatedAtUtc = DateTime.UtcNow;
                break;
            case Color color:
                color.IsActive = isActive;
                color.UpdatedAtUtc = DateTime.UtcNow;
                break;
        }

        // This commits the tracked property changes made in the matching case above.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new CatalogOperationResult(true, isActive ? "Item ativado com sucesso." : "Item inativado com sucesso.");
    }

    /// <summary>
    /// Requires exactly 7 characters: a leading '#' followed by six hex digits in either case. For
    /// example "#1a2B3c" passes, "#FFF" fails on length, and "FF8800A" fails because it has no
    /// leading '#'.
    /// </summary>
    private static bool IsValidHexColor(string value)
    {
        return value.Length == 7
               && value[0] == '#'
               && value[1..].All(Uri.IsHexDigit);
    }
}
