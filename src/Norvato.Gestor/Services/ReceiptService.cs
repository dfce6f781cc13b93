/*
 * Returns receipt document data for a completed sale or exchange. A stored snapshot is used when
 * one exists; otherwise one is built from the source records, saved, and converted. GetSaleAsync
 * and GetExchangeAsync fix the document type, and GetAsync tries LoadSnapshotAsync before the
 * matching build method. Each build method reads without tracking, gets settings and the snapshot
 * from ReceiptSnapshotFactory, and passes the snapshot to PersistAsync. If the save throws
 * DbUpdateException, PersistAsync accepts the failure when a snapshot for the same source can then
 * be loaded.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class ReceiptService
{
    /// <summary>
    /// Every read and the snapshot insert go through this one context, so clearing its change
    /// tracker affects all entities it tracks.
    /// </summary>
    private readonly AppDbContext _context;

    public ReceiptService(AppDbContext context)
    {
        _context = context;
    }

    public Task<ReceiptDocumentData?> GetSaleAsync(
        Guid saleId,
        CancellationToken cancellationToken = default)
    {
        return GetAsync(saleId, "SALE", cancellationToken);
    }

    public Task<ReceiptDocumentData?> GetExchangeAsync(
        Guid exchangeId,
        CancellationToken cancellationToken = default)
    {
        return GetAsync(exchangeId, "EXCHANGE", cancellationToken);
    }

    public async Task<ReceiptDocumentData?> GetAsync(
        Guid sourceId,
        string documentType,
        CancellationToken cancellationToken = default)
    {
        // Any other value, including null or a lowercase "exchange", is treated as "SALE".
        string normalizedType = documentType == "EXCHANGE" ? "EXCHANGE" : "SALE";

        ReceiptSnapshot? snapshot = await LoadSnapshotAsync(sourceId, normalizedType, cancellationToken)
            .ConfigureAwait(false);

        // A stored snapshot is returned as saved, and the sale or exchange is not read again.
        if (snapshot is not null)
        {
            return ReceiptSnapshotFactory.ToDocument(snapshot);
        }

        snapshot = normalizedType == "EXCHANGE"
            ? await BuildExchangeSnapshotAsync(sourceId, cancellationToken).ConfigureAwait(false)
            : await BuildSaleSnapshotAsync(sourceId, cancellationToken).ConfigureAwait(false);

        // The build methods return null when no record with that id has status "COMPLETED", and
        // nothing is stored in that case.
        if (snapshot is null)
        {
            return null;
        }

        // Clearing detaches every entity this context tracks, including the snapshot PersistAsync
        // added.
        _context.ChangeTracker.Clear();
        return ReceiptSnapshotFactory.ToDocument(snapshot);
    }

    private async Task<ReceiptSnapshot?> LoadSnapshotAsync(
        Guid sourceId,
        string documentType,
        CancellationToken cancellationToken)
    {
        IQueryable<ReceiptSnapshot> query = _context.ReceiptSnapshots.AsNoTracking();

        // SingleOrDefaultAsync returns null when no snapshot matches and throws if more than one
        // does.
        return documentType == "EXCHANGE"
            ? await query.SingleOrDefaultAsync(item => item.ExchangeId == sourceId, cancellationToken)
                .ConfigureAwait(false)
            : await query.SingleOrDefaultAsync(item => item.SaleId == sourceId, cancellationToken)
                .ConfigureAwait(false);
    }

    private async Task<ReceiptSnapshot?> BuildSaleSnapshotAsync(
        Guid saleId,
        CancellationToken cancellationToken)
    {
        // Items and payments are loaded with the sale so the factory can copy them into the
        // snapshot.
        Sale? sale = await _context.Sales
            .AsNoTracking()
            .Include(item => item.Items)
            .Include(item => item.Payments)
            .SingleOrDefaultAsync(
                item => item.Id == saleId && item.Status == "COMPLETED",
                cancellationToken)
            .ConfigureAwait(false);

        if (sale is null)
        {
            return null;
        }

        CompanySettings settings = await ReceiptSnapshotFactory.GetSettingsAsync(_context, cancellationToken)
            .ConfigureAwait(false);

        ReceiptSnapshot snapshot = ReceiptSnapshotFactory.CreateSaleSnapshot(
            sale,
            sale.Payments,
            settings,
            sale.CompletedAtUtc ?? sale.CreatedAtUtc);

        await PersistAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    private async Task<ReceiptSnapshot?> BuildExchangeSnapshotAsync(
        Guid exchangeId,
        CancellationToken cancellationToken)
    {
        Exchange? exchange = await _context.Exchanges
            .AsNoTracking()
            .Include(item => item.CashSession)
            .Include(item => item.PosPaymentMethod)
            .Include(item => item.ReturnItems)
            .Include(item => item.ReplacementItems)
            .SingleOrDefaultAsync(
                item => item.Id == exchangeId && item.Status == "COMPLETED",
                cancellationToken)
            .ConfigureAwait(false);

        if (exchange is null)
        {
            return null;
        }

        CompanySettings settings = await ReceiptSnapshotFactory.GetSettingsAsync(_context, cancellationToken)
            .ConfigureAwait(false);

        ReceiptSnapshot snapshot = ReceiptSnapshotFactory.CreateExchangeSnapshot(
            exchange,
            settings,
            exchange.CompletedAtUtc);

        await PersistAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    private async Task PersistAsync(
        ReceiptSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        try
        {
            _context.ReceiptSnapshots.Add(snapshot);
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            // The failed snapshot stays tracked as Added until cleared, so a later SaveChanges on
            // this context would try to insert it again.
            _context.ChangeTracker.Clear();

            // SaleId is checked first, so a sale snapshot is looked up by sale and an exchange
            // snapshot by exchange.
            Guid sourceId = snapshot.SaleId ?? snapshot.ExchangeId ?? Guid.Empty;

            ReceiptSnapshot? existing = await LoadSnapshotAsync(
                sourceId,
                snapshot.DocumentType,
                cancellationToken).ConfigureAwait(false);

            // The original exception is rethrown only when no stored snapshot is found. Otherwise
            // the method returns normally, and the caller goes on with its own unsaved snapshot
            // object rather than the stored one.
            if (existing is null)
            {
                throw;
            }
        }
    }
}
