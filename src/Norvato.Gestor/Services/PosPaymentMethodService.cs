/*
 * Reads and saves point-of-sale payment methods. Reads use no-tracking queries. GetByCodeAsync
 * matches only active rows and normalizes the code the same way SaveAsync stores it: trimmed and
 * upper-cased. SaveAsync checks the "settings.manage" permission, then validates code and name. It
 * rejects a code that is already in use, loads a tracked row for updates or creates a new one,
 * stamps the timestamps and saves.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class PosPaymentMethodService
{
    private readonly AppDbContext _context;
    private readonly AuditService _auditService;

    public PosPaymentMethodService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    /// <summary>
    /// Leaves inactive methods out unless includeInactive is set. Results are ordered by SortOrder,
    /// then by Name.
    /// </summary>
    public async Task<IReadOnlyList<PosPaymentMethod>> GetAsync(
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        var query = _context.PosPaymentMethods.AsNoTracking().AsQueryable();
        if (!includeInactive)
        {
            query = query.Where(item => item.IsActive);
        }

        return await query
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Name)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<PosPaymentMethod?> GetByCodeAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        var normalizedCode = code.Trim().ToUpperInvariant();
        // SingleOrDefaultAsync throws if more than one active row has the code. SaveAsync blocks
        // duplicate codes across all rows, which keeps this to at most one.
        return _context.PosPaymentMethods.AsNoTracking().SingleOrDefaultAsync(
            item => item.Code == normalizedCode && item.IsActive,
            cancellationToken);
    }

    public async Task<PosPaymentMethodOperationResult> SaveAsync(
        Guid? id,
        string code,
        string name,
        bool acceptsTenderedAmount,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        // The permission check runs before any input is read, so unauthorized callers get only the
        // permission message.
        if (!await ServiceAuthorization.HasPermissionAsync(
                _context,
                _auditService.CurrentUserId,
                "settings.manage",
                cancellationToken)
            .ConfigureAwait(false))
        {
            return new PosPaymentMethodOperationResult(
                false,
                "Você não tem permissão para configurar formas de pagamento.");
        }

        var normalizedCode = code.Trim().ToUpperInvariant();
        var normalizedName = name.Trim();
        // The code must be 2–30 characters, each a letter, digit, '-' or '_'. For example, " pix-1
        // " becomes "PIX-1" (5 characters) and passes, while "P" or "PIX 1" fails.
        if (normalizedCode.Length is < 2 or > 30 ||
            normalizedCode.Any(character =>
                !char.IsLetterOrDigit(character) && character is not ('-' or '_')))
        {
            return new PosPaymentMethodOperationResult(
                false,
                "Informe um código de pagamento válido.");
        }

        if (normalizedName.Length is < 2 or > 80)
        {
            return new PosPaymentMethodOperationResult(
                false,
                "Informe um nome de pagamento válido.");
        }

        // Matches on the normalized code and ignores the row being edited. When id is null, every
        // row counts, inactive ones included.
        var duplicateCode = await _context.PosPaymentMethods.AnyAsync(
                item => item.Code == normalizedCode && item.Id != id,
                cancellationToken)
            .ConfigureAwait(false);
        if (duplicateCode)
        {
            return new PosPaymentMethodOperationResult(
                false,
                "Já existe uma forma de pagamento com esse código.");
        }

        // This row is loaded with tracking, so the property changes below are saved without an Add
        // call.
        var method = id.HasValue
            ? await _context.PosPaymentMethods.SingleOrDefaultAsync(
                    item => item.Id == id,
                    cancellationToken)
                .ConfigureAwait(false)
            : null;
        if (id.HasValue && method is null)
        {
            return new PosPaymentMethodOperationResult(
                false,
                "Forma de pagamento não encontrada.");
        }

        method ??= new PosPaymentMethod();
        method.Code = normalizedCode;
        method.Name = normalizedName;
        method.AcceptsTenderedAmount = acceptsTenderedAmount;
        method.IsActive = isActive;
        method.UpdatedAtUtc = DateTime.UtcNow;
        // Only a row that has never been saved has a default CreatedAtUtc, so edits keep the
        // original creation time.
        if (method.CreatedAtUtc == default)
        {
            method.CreatedAtUtc = DateTime.UtcNow;
        }

        // Only new rows are attached. SortOrder is not set here and keeps its default value.
        if (!id.HasValue)
        {
            _context.PosPaymentMethods.Add(method);
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new PosPaymentMethodOperationResult(
            true,
            "Forma de pagamento salva com sucesso.",
            method);
    }
}
