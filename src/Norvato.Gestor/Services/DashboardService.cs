/*
 * Builds one dashboard snapshot from the database: sales totals and counts for today and the
 * current month, items sold, stock figures, a low-stock list, the month's best sellers, open cash
 * sessions and unpaid financial entries. All date windows come from local calendar boundaries
 * converted to UTC, computed once at the start of GetAsync and shared by every query. The queries
 * run one after another on the single injected context, each awaited before the next starts, and
 * GetAsync then combines their results in memory into a DashboardSnapshot. FormatMoney and
 * VariantText turn values into display text in the pt-BR style.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class DashboardService
{
    /// <summary>
    /// Cached pt-BR culture, read only by FormatMoney.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// One context serves every query in GetAsync; they are awaited in sequence because an EF Core
    /// context does not run operations concurrently.
    /// </summary>
    private readonly AppDbContext _context;

    public DashboardService(AppDbContext context) => _context = context;

    /// <summary>
    /// Dias de prazo para considerar vencimentos "próximos" na dashboard.
    /// </summary>
    public async Task<DashboardSnapshot> GetAsync(int dueDays = 7, int topCount = 5, CancellationToken cancellationToken = default)
    {
        // Day and month boundaries are local midnights, turned into UTC to compare with the
        // stored UTC columns.
        var localToday = DateTime.Today;
        // Day 1 of the current local month at local midnight, built with Kind Local so that
        // ToUniversalTime below converts it.
        var localMonthStart = new DateTime(localToday.Year, localToday.Month, 1, 0, 0, 0, DateTimeKind.Local);
        // In UTC-3, local midnight comes out as 03:00 UTC on the same date.
        var today = localToday.ToUniversalTime();
        var monthStart = localMonthStart.ToUniversalTime();
        // The end bound is the next local midnight, and the queries compare with < against it, so
        // each day is the half-open range [today, todayEnd).
        var todayEnd = localToday.AddDays(1).ToUniversalTime();
        // AddMonths(1) on day 1 rolls December over to January of the next year, so monthEnd is
        // always the next month's first local midnight.
        var monthEnd = localMonthStart.AddMonths(1).ToUniversalTime();
        // Zero or negative falls back to 7, and the result is held to 1..90 days; dueDays = 200
        // looks 90 days ahead of today's local midnight.
        var upcomingLimit = today.AddDays(Math.Clamp(dueDays <= 0 ? 7 : dueDays, 1, 90));

        // Grouping by the constant 1 returns the sum and the count in one query; with no matching
        // sales FirstOrDefaultAsync yields null, which the snapshot turns into zeros.
        var todaySales = await _context.Sales
            .AsNoTracking()
            .Where(item => item.Status == "COMPLETED"
                && item.CompletedAtUtc >= today
                && item.CompletedAtUtc < todayEnd)
            .GroupBy(item => 1)
            .Select(group => new { Total = group.Sum(item => item.Total), Count = group.Count() })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // The month window contains today, so the month totals already include today's sales.
        var monthSales = await _context.Sales
            .AsNoTracking()
            .Where(item => item.Status == "COMPLETED"
                && item.CompletedAtUtc >= monthStart
                && item.CompletedAtUtc < monthEnd)
            .GroupBy(item => 1)
            .Select(group => new { Total = group.Sum(item => item.Total), Count = group.Count() })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // Items are filtered through their parent sale's status and completion time, so an item
        // counts on the day its sale completed.
        var todayItemsSold = await _context.SaleItems
            .AsNoTracking()
            .Where(item => item.Sale.Status == "COMPLETED"
                && item.Sale.CompletedAtUtc >= today
                && item.Sale.CompletedAtUtc < todayEnd)
            .SumAsync(item => item.Quantity, cancellationToken)
            .ConfigureAwait(false);

        // Same item sum as above, over the month window instead of today's.
        var monthItemsSold = await _context.SaleItems
            .AsNoTracking()
            .Where(item => item.Sale.Status == "COMPLETED"
                && item.Sale.CompletedAtUtc >= monthStart
                && item.Sale.CompletedAtUtc < monthEnd)
            .SumAsync(item => item.Quantity, cancellationToken)
            .ConfigureAwait(false);

        // Estoque calculado em memória para manter a regra de MinimumStock no produto.
        var stockRows = await _context.ProductVariants
            .AsNoTracking()
            .Where(item => item.IsActive && item.Product.IsActive)
            .Select(item => new
            {
                item.StockQuantity,
                item.Product.MinimumStock,
                CostPrice = item.Product.CostPrice,
                SalePrice = item.SalePrice ?? item.Product.SalePrice
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // Uses the same "at or below MinimumStock" rule as LowStockCount, with no row cap; sorting
        // by quantity puts negative and zero stock first, and ties are broken by product name.
        var lowStockItems = await _context.ProductVariants
            .AsNoTracking()
            .Where(item => item.IsActive && item.Product.IsActive && item.StockQuantity <= item.Product.MinimumStock)
            .OrderBy(item => item.StockQuantity)
            .ThenBy(item => item.Product.Name)
            .Select(item => new
            {
                ProductName = item.Product.Name,
                item.VariantCode,
                SizeName = item.Size != null ? item.Size.Name : string.Empty,
                ColorName = item.Color != null ? item.Color.Name : string.Empty,
                item.StockQuantity,
                item.Product.MinimumStock
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // Groups by the product name and variant code stored on each sale item. Equal quantities
        // are ranked by revenue. A topCount of zero or less becomes 5, and anything else is held
        // to 1..20, so 50 returns 20 rows.
        var topProducts = await _context.SaleItems
            .AsNoTracking()
            .Where(item => item.Sale.Status == "COMPLETED"
                && item.Sale.CompletedAtUtc >= monthStart
                && item.Sale.CompletedAtUtc < monthEnd)
            .GroupBy(item => new { item.ProductName, item.VariantCode })
            .Select(group => new DashboardTopProductItem
            {
                ProductName = group.Key.ProductName,
                VariantDisplay = group.Key.VariantCode,
                QuantitySold = group.Sum(item => item.Quantity),
                TotalSold = group.Sum(item => item.Total)
            })
            .OrderByDescending(item => item.QuantitySold)
            .ThenByDescending(item => item.TotalSold)
            .Take(Math.Clamp(topCount <= 0 ? 5 : topCount, 1, 20))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The cast to decimal? makes the SQL sum over a session with no movements come back as
        // null, which ?? turns into 0.
        var openSessions = await _context.CashSessions
            .AsNoTracking()
            .Where(item => item.Status == "OPEN")
            .Select(item => new { item.Id, Amount = item.Movements.Sum(movement => (decimal?)movement.Amount) ?? 0m })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The window has no lower bound, so every unpaid, non-cancelled entry due before the limit
        // is loaded, however old; the split into overdue and upcoming happens in memory against
        // the start of today.
        var pendingEntries = await _context.FinancialEntries
            .AsNoTracking()
            .Include(item => item.Customer)
            .Include(item => item.Supplier)
            .Where(item => item.Status != "CANCELLED" && item.PaidAmount < item.Amount && item.DueDateUtc < upcomingLimit)
            .OrderBy(item => item.DueDateUtc)
            .Select(item => new
            {
                item.Description,
                item.EntryType,
                item.DueDateUtc,
                item.Amount,
                item.PaidAmount,
                CustomerName = item.Customer != null ? item.Customer.Name : string.Empty,
                SupplierName = item.Supplier != null ? item.Supplier.TradeName : string.Empty
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // An entry is overdue from the day after its due date: the split is at the start of today.
        // Overdue entries come first, then upcoming ones; both keep the due-date order from the
        // query, so the 20-row cap fills with overdue bills before any upcoming ones.
        var dueItems = pendingEntries
            .Where(item => item.DueDateUtc < today)
            .Concat(pendingEntries.Where(item => item.DueDateUtc >= today))
            .Take(20)
            .Select(item =>
            {
                // With Amount 100 and PaidAmount 40, remaining is 60.
                var remaining = Math.Max(0, item.Amount - item.PaidAmount);
                // Whole local calendar days: an entry due yesterday gives -1 and is flagged
                // overdue, one due today gives 0.
                var daysToDue = (DateTime.SpecifyKind(item.DueDateUtc, DateTimeKind.Utc).ToLocalTime().Date - localToday).Days;
                // The party is the customer name when there is one, otherwise the supplier trade
                // name, and empty when neither is linked. Every entry type other than PAYABLE is
                // shown as "Receber".
                return new DashboardDueItem
                {
                    Description = item.Description,
                    PartyName = item.CustomerName.Length > 0 ? item.CustomerName : item.SupplierName,
                    DueDateText = item.DueDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
                    DaysToDue = daysToDue,
                    RemainingAmount = remaining,
                    IsOverdue = daysToDue < 0,
                    TypeText = item.EntryType == "PAYABLE" ? "Pagar" : "Receber"
                };
            })
            .ToArray();

        // Averages are guarded against a zero count; 3 sales totalling 300 give 100. The overdue
        // and upcoming counts and amounts cover all of pendingEntries, not only the 20 rows in
        // UpcomingDue. Negative stock counts as out of stock and lowers the unit total and the
        // stock values.
        return new DashboardSnapshot
        {
            TodaySales = todaySales?.Total ?? 0,
            MonthSales = monthSales?.Total ?? 0,
            TodaySaleCount = todaySales?.Count ?? 0,
            MonthSaleCount = monthSales?.Count ?? 0,
            TodayAverageTicket = (todaySales?.Count ?? 0) == 0 ? 0 : (todaySales!.Total / todaySales.Count),
            MonthAverageTicket = (monthSales?.Count ?? 0) == 0 ? 0 : (monthSales!.Total / monthSales.Count),
            TodayItemsSold = todayItemsSold,
            MonthItemsSold = monthItemsSold,
            LowStockCount = stockRows.Count(item => item.StockQuantity <= item.MinimumStock),
            OutOfStockCount = stockRows.Count(item => item.StockQuantity <= 0),
            ActiveProductCount = stockRows.Length,
            TotalStockUnits = stockRows.Sum(item => item.StockQuantity),
            StockCostValue = stockRows.Sum(item => item.CostPrice * item.StockQuantity),
            StockSaleValue = stockRows.Sum(item => item.SalePrice * item.StockQuantity),
            OpenCashSessions = openSessions.Length,
            OpenCashAmount = openSessions.Sum(item => item.Amount),
            UpcomingDueCount = pendingEntries.Count(item => item.DueDateUtc >= today),
            UpcomingDueAmount = pendingEntries.Where(item => item.DueDateUtc >= today).Sum(item => Math.Max(0, item.Amount - item.PaidAmount)),
            OverdueCount = pendingEntries.Count(item => item.DueDateUtc < today),
            OverdueAmount = pendingEntries.Where(item => item.DueDateUtc < today).Sum(item => Math.Max(0, item.Amount - item.PaidAmount)),
            UpcomingDue = dueItems,
            LowStockItems = lowStockItems.Select(item => new DashboardLowStockItem
            {
                ProductName = item.ProductName,
                VariantDisplay = VariantText(item.VariantCode, item.SizeName, item.ColorName),
                Quantity = item.StockQuantity,
                MinimumStock = item.MinimumStock
            }).ToArray(),
            TopProducts = topProducts
        };
    }

    /// <summary>
    /// Two-decimal currency text in pt-BR, so 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    public string FormatMoney(decimal value) => value.ToString("C2", Culture);

    /// <summary>
    /// Builds a variant label from the code, the size and the color, leaving out whichever parts
    /// are blank.
    /// </summary>
    private static string VariantText(string variantCode, string size, string color)
    {
        // Without size or color the label is just the code, or "-" when the code is blank too.
        if (string.IsNullOrWhiteSpace(size) && string.IsNullOrWhiteSpace(color))
        {
            return string.IsNullOrWhiteSpace(variantCode) ? "-" : variantCode;
        }

        // Trimming the slashes drops the separator when one side is empty: size "M" with an empty
        // color gives "M", and an empty size with color "Azul" gives "Azul".
        var attributes = $"{size}/{color}".Trim('/');
        // Code "ABC" with size "M" and color "Azul" gives "ABC · M/Azul".
        return string.IsNullOrWhiteSpace(variantCode) ? attributes : $"{variantCode} · {attributes}";
    }
}
