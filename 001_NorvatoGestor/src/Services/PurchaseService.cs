using System.Threading;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class PurchaseService
{
    private readonly AppDbContext _context;
    private readonly AuditService _auditService;

    public PurchaseService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    public async Task<IReadOnlyList<PurchaseListItem>> GetAsync(
        string? search,
        CancellationToken cancellationToken = default)
    {
        IQueryable<Purchase> query = _context.Purchases
            .AsNoTracking()
            .Include(item => item.Supplier)
            .Include(item => item.Items);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term is matched against document number, trade name or legal name; a
            // null, empty or blank search returns every purchase.
            string term = search.Trim();
            query = query.Where(item =>
                item.DocumentNumber.Contains(term) ||
                item.Supplier.TradeName.Contains(term) ||
                item.Supplier.LegalName.Contains(term));
        }

        // Newest purchase date first; purchases on the same date fall back to creation time so the
        // order stays stable.
        return await query
            .OrderByDescending(item => item.PurchaseDateUtc)
            .ThenByDescending(item => item.CreatedAtUtc)
            .Select(item => new PurchaseListItem
            {
                Id = item.Id,
                SupplierName = item.Supplier.TradeName,
                DocumentNumber = item.DocumentNumber,
                DateText = item.PurchaseDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
                Total = item.Total,
                ItemCount = item.Items.Sum(purchaseItem => purchaseItem.Quantity),
                PaymentMethod = item.PaymentMethod
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
