/*
 * Manages cash-register sessions per terminal: opening a session, recording signed supply and
 * withdrawal movements, and closing it by comparing counted amounts per payment method with the
 * sums of its movements. Read methods use no-tracking queries and return detached entities or list
 * items. Each write method follows the same order: permission check, input validation, then a
 * database transaction that loads and checks rows, saves, records an audit entry, and commits. Any
 * exception rolls the transaction back and clears the change tracker before rethrowing. Terminal
 * codes are normalized before every lookup and insert, so stored codes and queried codes match.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class CashService
{
    /// <summary>
    /// Shared by every method; the write paths clear its change tracker on failure so one failed
    /// operation leaves nothing staged for the next.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the current user's id and name, and records the audit entry that each write makes
    /// before committing.
    /// </summary>
    private readonly AuditService _auditService;

    public CashService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    /// <summary>Retorna o caixa atualmente aberto para o terminal informado.</summary>
    public async Task<CashSession?> GetCurrentSessionAsync(
        string terminalCode,
        CancellationToken cancellationToken = default)
    {
        // Normalizing here matches the form OpenSessionAsync stores, so " cx01 " finds a session
        // opened as "CX01".
        var normalizedTerminalCode = NormalizeTerminalCode(terminalCode);

        // SingleOrDefault throws if a terminal ever has two OPEN sessions; OpenSessionAsync
        // refuses to open a second one so that this lookup finds at most one.
        return await _context.CashSessions
            .AsNoTracking()
            .Include(item => item.OpenedBy)
            .Include(item => item.ClosedBy)
            .SingleOrDefaultAsync(
                item => item.TerminalCode == normalizedTerminalCode && item.Status == "OPEN",
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Localiza uma sessão pelo identificador.</summary>
    public Task<CashSession?> GetSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Returns the session whatever its status, with its closing counts and their payment
        // methods, which exist only after CloseSessionAsync.
        return _context.CashSessions
            .AsNoTracking()
            .Include(item => item.OpenedBy)
            .Include(item => item.ClosedBy)
            .Include(item => item.ClosingCounts)
            .ThenInclude(item => item.PosPaymentMethod)
            .SingleOrDefaultAsync(item => item.Id == sessionId, cancellationToken);
    }

    /// <summary>Localiza um caixa que ainda permite vendas.</summary>
    public Task<CashSession?> GetOpenSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Gives null for a closed session, so callers can use a non-null result as proof that
        // sales are still allowed.
        return _context.CashSessions
            .AsNoTracking()
            .Include(item => item.OpenedBy)
            .SingleOrDefaultAsync(
                item => item.Id == sessionId && item.Status == "OPEN",
                cancellationToken);
    }

    /// <summary>Lista os movimentos recentes de uma sessão.</summary>
    public async Task<IReadOnlyList<CashMovementListItem>> GetMovementsAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Newest first; a missing payment method or reference becomes an empty string, and the UTC
        // time is shown through ToLocalTime as day/month/year with 24-hour time.
        return await _context.CashMovements
            .AsNoTracking()
            .Include(item => item.PosPaymentMethod)
            .Where(item => item.CashSessionId == sessionId)
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item => new CashMovementListItem
            {
                Id = item.Id,
                MovementType = item.MovementType,
                PaymentName = item.PosPaymentMethod == null ? string.Empty : item.PosPaymentMethod.Name,
                Amount = item.Amount,
                Reason = item.Reason,
                Reference = item.Reference ?? string.Empty,
                DateText = item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Calcula o valor esperado por forma de pagamento.</summary>
    public async Task<Dictionary<Guid, decimal>> GetExpectedAmountsAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Movements without a payment method are left out. Amounts are stored signed, so for cash
        // an OPENING of 100, a SUPPLY of 50 and a WITHDRAWAL of 30 stored as -30 give 120. Methods
        // without movements are absent from the result.
        var movementAmounts = await _context.CashMovements
            .AsNoTracking()
            .Where(item => item.CashSessionId == sessionId && item.PosPaymentMethodId != null)
            .Select(item => new { PaymentMethodId = item.PosPaymentMethodId!.Value, item.Amount })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The grouping and summing run in memory on the rows loaded above.
        return movementAmounts
            .GroupBy(item => item.PaymentMethodId)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Amount));
    }

    /// <summary>Abre um novo caixa em um terminal.</summary>
    public async Task<CashOperationResult> OpenSessionAsync(
        string terminalCode,
        decimal openingAmount,
        string notes,
        CancellationToken cancellationToken = default)
    {
        // The permission check comes before any input is looked at, so an unauthorized caller only
        // ever gets this message.
        if (!await CanManageCashAsync(cancellationToken).ConfigureAwait(false))
        {
            return new CashOperationResult(false, "Você não tem permissão para gerenciar o caixa.");
        }

        var normalizedTerminalCode = NormalizeTerminalCode(terminalCode);
        // The length is taken after trimming, so "  A " becomes "A" and is rejected as too short.
        if (normalizedTerminalCode.Length is < 2 or > 40)
        {
            return new CashOperationResult(false, "Informe um terminal válido.");
        }

        // Negatives are rejected before rounding; rounding then turns 10.005 into 10.01.
        if (openingAmount < 0)
        {
            return new CashOperationResult(false, "O valor de abertura não pode ser negativo.");
        }

        openingAmount = RoundMoney(openingAmount);

        var actorId = _auditService.CurrentUserId;
        // The session is attributed to this user, so the id must belong to an existing active
        // user.
        if (actorId is null || !await _context.Users.AnyAsync(
            item => item.Id == actorId.Value && item.IsActive,
            cancellationToken).ConfigureAwait(false))
        {
            return new CashOperationResult(false, "Sessão de usuário inválida para abrir o caixa.");
        }

        // One transaction covers the open-session check, the inserts and the audit entry, so a
        // failure at any step stores none of them.
        await using var transaction = await _context.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            var hasOpenSession = await _context.CashSessions.AnyAsync(
                item => item.TerminalCode == normalizedTerminalCode && item.Status == "OPEN",
                cancellationToken).ConfigureAwait(false);

            // Rolled back explicitly before returning, since nothing has been staged yet and the
            // caller gets a plain failure result.
            if (hasOpenSession)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new CashOperationResult(false, "Este terminal já possui um caixa aberto.");
            }

            // An active method with code "CASH" is required even when the opening amount is zero;
            // SingleOrDefault throws if more than one active method has that code.
            var cashMethod = await _context.PosPaymentMethods.SingleOrDefaultAsync(
                item => item.Code == "CASH" && item.IsActive,
                cancellationToken).ConfigureAwait(false);

            if (cashMethod is null)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new CashOperationResult(false, "A forma de pagamento Dinheiro não está cadastrada.");
            }

            // NextSaleNumber continues the terminal's numbering across sessions rather than
            // restarting at 1.
            var session = new CashSession
            {
                TerminalCode = normalizedTerminalCode,
                Status = "OPEN",
                OpenedByUserId = actorId.Value,
                OpenedAtUtc = DateTime.UtcNow,
                Notes = notes.Trim(),
                NextSaleNumber = await GetNextSaleNumberAsync(normalizedTerminalCode, cancellationToken)
                    .ConfigureAwait(false)
            };

            _context.CashSessions.Add(session);

            // A zero opening amount creates no movement, so the session's expected cash starts out
            // absent rather than zero.
            if (openingAmount > 0)
            {
                // Linked through the navigation property rather than the id, so the session and
                // its opening movement are inserted together by the same SaveChanges.
                _context.CashMovements.Add(new CashMovement
                {
                    CashSession = session,
                    PosPaymentMethodId = cashMethod.Id,
                    MovementType = "OPENING",
                    Amount = openingAmount,
                    Reason = "Abertura de caixa",
                    UserId = actorId
                });
            }

            // Saved before the audit call, which uses session.Id; the commit still comes last, so
            // a failing audit rolls the new session back.
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await _auditService.RecordAsync(
                actorId,
                _auditService.CurrentUserName,
                "CASH_OPENED",
                "CashSession",
                session.Id.ToString(),
                normalizedTerminalCode,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new CashOperationResult(true, "Caixa aberto com sucesso.", session.Id);
        }
        catch
        {
            // Rolled back without the caller's token, which may be the one already cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Without clearing, the entities added above would stay tracked and be inserted by the
            // next SaveChanges on this context.
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>Registra suprimento ou sangria de caixa.</summary>
    public async Task<CashOperationResult> AddMovementAsync(
        CashMovementRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!await CanManageCashAsync(cancellationToken).ConfigureAwait(false))
        {
            return new CashOperationResult(false, "Você não tem permissão para gerenciar o caixa.");
        }

        // The request carries ids that may be unset; Guid.Empty stands for "nothing selected" and
        // is rejected before any query.
        if (request.CashSessionId == Guid.Empty || request.PosPaymentMethodId == Guid.Empty)
        {
            return new CashOperationResult(false, "Selecione o caixa e a forma de pagamento.");
        }

        if (request.Amount <= 0 || string.IsNullOrWhiteSpace(request.Reason))
        {
            return new CashOperationResult(false, "Informe valor e motivo do movimento.");
        }

        // Rounding can turn a positive value into zero, for example 0.004 becomes 0.00, which is
        // rejected by the next check.
        var amount = RoundMoney(request.Amount);
        if (amount <= 0)
        {
            return new CashOperationResult(false, "Informe valor e motivo do movimento.");
        }

        // Only these two types are accepted here; OPENING movements are created only by
        // OpenSessionAsync.
        if (request.MovementType is not ("WITHDRAWAL" or "SUPPLY"))
        {
            return new CashOperationResult(false, "Tipo de movimento inválido.");
        }

        var actorId = _auditService.CurrentUserId;
        if (actorId is null)
        {
            return new CashOperationResult(false, "Sessão de usuário inválida.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // Loaded with tracking inside the transaction and required to be OPEN, so no movement
            // is added to a closed session.
            var session = await _context.CashSessions.SingleOrDefaultAsync(
                item => item.Id == request.CashSessionId && item.Status == "OPEN",
                cancellationToken).ConfigureAwait(false);

            if (session is null)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new CashOperationResult(false, "Caixa não encontrado ou fechado.");
            }

            // Any active payment method is accepted, not only cash.
            var methodExists = await _context.PosPaymentMethods.AnyAsync(
                item => item.Id == request.PosPaymentMethodId && item.IsActive,
                cancellationToken).ConfigureAwait(false);

            if (!methodExists)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new CashOperationResult(false, "Forma de pagamento inválida.");
            }

            // Withdrawals are stored negative, so 25.50 withdrawn becomes -25.50 and
            // GetExpectedAmountsAsync subtracts it simply by summing.
            var signedAmount = request.MovementType == "WITHDRAWAL" ? -amount : amount;
            _context.CashMovements.Add(new CashMovement
            {
                CashSessionId = session.Id,
                PosPaymentMethodId = request.PosPaymentMethodId,
                MovementType = request.MovementType,
                Amount = signedAmount,
                Reason = request.Reason.Trim(),
                Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim(),
                UserId = actorId
            });

            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await _auditService.RecordAsync(
                actorId,
                _auditService.CurrentUserName,
                "CASH_MOVEMENT",
                "CashSession",
                session.Id.ToString(),
                request.MovementType,
                cancellationToken).ConfigureAwait(false);
            // Committed only after the audit entry, so the movement and its audit record are kept
            // or discarded together.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new CashOperationResult(true, "Movimentação registrada com sucesso.", session.Id);
        }
        catch
        {
            // Rolled back without the caller's token, which may be the one already cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>Fecha um caixa aberto com contagem única por forma de pagamento.</summary>
    public async Task<CashOperationResult> CloseSessionAsync(
        Guid sessionId,
        IReadOnlyCollection<CashClosingInput> countedAmounts,
        CancellationToken cancellationToken = default)
    {
        if (!await CanManageCashAsync(cancellationToken).ConfigureAwait(false))
        {
            return new CashOperationResult(false, "Você não tem permissão para gerenciar o caixa.");
        }

        var actorId = _auditService.CurrentUserId;
        if (actorId is null)
        {
            return new CashOperationResult(false, "Sessão de usuário inválida.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // Tracked, so the status change below is written by SaveChanges.
            var session = await _context.CashSessions.SingleOrDefaultAsync(
                item => item.Id == sessionId && item.Status == "OPEN",
                cancellationToken).ConfigureAwait(false);

            if (session is null)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new CashOperationResult(false, "Caixa não encontrado ou já fechado.");
            }

            // Expected sums include methods that are now inactive but have movements in this
            // session.
            var expectedAmounts = await GetExpectedAmountsAsync(sessionId, cancellationToken)
                .ConfigureAwait(false);
            var activeMethodIds = await _context.PosPaymentMethods
                .Where(item => item.IsActive)
                .Select(item => item.Id)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            // The methods to close are those with movements plus all active methods, so an active
            // method never used still gets a closing count with an expected amount of zero.
            var methodIds = expectedAmounts.Keys.Concat(activeMethodIds).Distinct().ToArray();

            foreach (var methodId in methodIds)
            {
                // TryAdd keeps existing sums and adds zero only for methods that had no movements.
                expectedAmounts.TryAdd(methodId, decimal.Zero);
            }

            // Grouped by method so that duplicate counts for the same method can be detected.
            var counts = countedAmounts
                .GroupBy(item => item.PaymentMethodId)
                .ToDictionary(group => group.Key, group => group.ToArray());

            // Rejects two counts for one method and counts for methods outside the set, such as an
            // inactive method with no movements; a method left out of the input is counted as
            // zero.
            if (counts.Any(item => item.Value.Length > 1) || counts.Keys.Any(methodId => !methodIds.Contains(methodId)))
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new CashOperationResult(false, "Informe uma contagem única para cada forma de pagamento.");
            }

            var closingCounts = new List<CashClosingCount>();
            var totalDifference = decimal.Zero;

            foreach (var methodId in methodIds)
            {
                // Worked example: expected 120.00 and counted 115.50 give a difference of -4.50;
                // the total adds up the differences of all methods, each rounded to cents.
                var expectedAmount = RoundMoney(expectedAmounts.GetValueOrDefault(methodId));
                var countedAmount = RoundMoney(
                    counts.TryGetValue(methodId, out var items) ? items[0].CountedAmount : decimal.Zero);

                // This check runs inside the loop, but nothing has been added to the context yet,
                // so the rollback leaves the session open and unchanged.
                if (countedAmount < 0)
                {
                    await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    return new CashOperationResult(false, "O valor contado não pode ser negativo.");
                }

                var differenceAmount = RoundMoney(countedAmount - expectedAmount);
                totalDifference = RoundMoney(totalDifference + differenceAmount);

                closingCounts.Add(new CashClosingCount
                {
                    CashSessionId = sessionId,
                    PosPaymentMethodId = methodId,
                    ExpectedAmount = expectedAmount,
                    CountedAmount = countedAmount,
                    DifferenceAmount = differenceAmount
                });
            }

            // The counts and the status change are saved together, so a closed session always has
            // its closing counts.
            _context.CashClosingCounts.AddRange(closingCounts);
            session.Status = "CLOSED";
            session.ClosedByUserId = actorId;
            session.ClosedAtUtc = DateTime.UtcNow;
            session.UpdatedAtUtc = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The total difference is logged with invariant two-decimal formatting, for example
            // -4.5 becomes "-4.50", whatever the current culture.
            await _auditService.RecordAsync(
                actorId,
                _auditService.CurrentUserName,
                "CASH_CLOSED",
                "CashSession",
                sessionId.ToString(),
                totalDifference.ToString("0.00", CultureInfo.InvariantCulture),
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The total difference is also returned, so the caller can show a shortage or surplus
            // without reloading the counts.
            return new CashOperationResult(true, "Caixa fechado com sucesso.", sessionId, totalDifference);
        }
        catch
        {
            // Rolled back without the caller's token, which may be the one already cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Clears the staged counts and the modified session, so the tracked entity does not
            // keep the CLOSED status after a failure.
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Loads every sale number of the terminal, parses the part after the last hyphen as an integer
    /// and returns the maximum plus one. Values that do not parse count as 0, and a terminal with
    /// no sales gets 1; for example, "A-41" and "A-7" give 42.
    /// </summary>
    private async Task<int> GetNextSaleNumberAsync(string terminalCode, CancellationToken cancellationToken)
    {
        var saleNumbers = await _context.Sales
            .AsNoTracking()
            .Where(item => item.TerminalCode == terminalCode && item.SaleNumber != null)
            .Select(item => item.SaleNumber!)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return saleNumbers
            .Select(number =>
            {
                // A number without a hyphen is parsed whole, because Split then returns the string
                // itself.
                var text = number.Split('-').Last();
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : 0;
            })
            .DefaultIfEmpty(0)
            .Max() + 1;
    }

    /// <summary>
    /// True only for an existing active user who holds, through any of their roles, a permission
    /// with code "cash.manage"; with no current user id it returns false without querying.
    /// </summary>
    private async Task<bool> CanManageCashAsync(CancellationToken cancellationToken)
    {
        var actorId = _auditService.CurrentUserId;
        return actorId.HasValue && await _context.Users
            .AnyAsync(user =>
                    user.Id == actorId.Value &&
                    user.IsActive &&
                    user.UserRoles.Any(userRole => userRole.Role.RolePermissions.Any(rolePermission =>
                        rolePermission.Permission.Code == "cash.manage")),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static decimal RoundMoney(decimal value)
    {
        // AwayFromZero rounds 2.345 to 2.35 and -2.345 to -2.35, whereas the default banker's
        // rounding would give 2.34 and -2.34.
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Public and static so that other code can normalize codes the same way before comparing them
    /// with stored ones; a null code throws NullReferenceException at the Trim call.
    /// </summary>
    public static string NormalizeTerminalCode(string terminalCode)
    {
        return terminalCode.Trim().ToUpperInvariant();
    }
}
