using Norvato.Gestor.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public static class ReceiptSnapshotFactory
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON, and the same options both write and read
    /// the stored item and payment lists.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public static async Task<CompanySettings> GetSettingsAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // SingleOrDefault throws if more than one settings row exists; AsNoTracking keeps the row
        // detached from the context.
        var settings = await context.CompanySettings.AsNoTracking().SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // When no settings row exists, a default object with only a footer set is returned, so
        // receipts still build with blank company fields.
        return settings ?? new CompanySettings { FooterText = "Norvato | Gestor" };
    }

    public static ReceiptSnapshot CreateSaleSnapshot(
        Sale sale,
        IEnumerable<SalePayment> payments,
        CompanySettings settings,
        DateTime issuedAtUtc)
    {
        // Items are sorted by product name and then variant code, so the stored order is fixed no
        // matter how the sale loaded them.
        var itemSnapshots = sale.Items.OrderBy(item => item.ProductName).ThenBy(item => item.VariantCode)
            .Select(item => new ReceiptItemSnapshot
            {
                Kind = "SALE",
                ProductCode = item.ProductCode,
                ProductName = item.ProductName,
                VariantCode = item.VariantCode,
                SizeName = item.SizeName,
                ColorName = item.ColorName,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Discount = item.Discount,
                Total = item.Total
            }).ToArray();

        // Payments are listed in the order they were created.
        var paymentSnapshots = payments.OrderBy(item => item.CreatedAtUtc)
            .Select(payment => new ReceiptPaymentSnapshot
            {
                Name = payment.PaymentName,
                Reference = payment.Reference ?? string.Empty,
                Amount = payment.Amount,
                TenderedAmount = payment.TenderedAmount
            }).ToArray();

        // Company data is copied into the snapshot at issue time, so later settings changes do not
        // alter stored receipts.
        return new ReceiptSnapshot
        {
            SaleId = sale.Id,
            DocumentType = "SALE",
            DocumentNumber = sale.SaleNumber ?? string.Empty,
            IssuedAtUtc = issuedAtUtc,
            LegalName = settings.LegalName,
            TradeName = settings.TradeName,
            Cnpj = settings.Cnpj,
            StateRegistration = settings.StateRegistration,
            Phone = settings.Phone,
            Email = settings.Email,
            Address = BuildAddress(settings),
            LogoPath = settings.LogoPath,
            ShowLogoOnDocuments = settings.ShowLogoOnDocuments,
            SellerName = sale.SellerName,
            CashTerminal = sale.TerminalCode,
            Subtotal = sale.Subtotal,
            Discount = sale.Discount,
            Total = sale.Total,
            ChangeAmount = sale.ChangeAmount,
            ItemsJson = JsonSerializer.Serialize(itemSnapshots, SerializerOptions),
            PaymentsJson = JsonSerializer.Serialize(paymentSnapshots, SerializerOptions),
            FooterText = settings.FooterText
        };
    }

    public static ReceiptSnapshot CreateExchangeSnapshot(Exchange exchange, CompanySettings settings, DateTime issuedAtUtc)
    {
        var items = new List<ReceiptItemSnapshot>();
        // Return items go in first and replacements after, in their source order; Kind tells the
        // two apart, and neither carries a discount.
        items.AddRange(exchange.ReturnItems.Select(item => new ReceiptItemSnapshot
        {
            Kind = "RETURN",
            ProductCode = item.ProductCode,
            ProductName = item.ProductName,
            VariantCode = item.VariantCode,
            SizeName = item.SizeName,
            ColorName = item.ColorName,
            Quantity = item.Quantity,
            UnitPrice = item.UnitPrice,
            Total = item.Total
        }));
        items.AddRange(exchange.ReplacementItems.Select(item => new ReceiptItemSnapshot
        {
            Kind = "REPLACEMENT",
            ProductCode = item.ProductCode,
            ProductName = item.ProductName,
            VariantCode = item.VariantCode,
            SizeName = item.SizeName,
            ColorName = item.ColorName,
            Quantity = item.Quantity,
            UnitPrice = item.UnitPrice,
            Total = item.Total
        }));

        var payments = new List<ReceiptPaymentSnapshot>();
        // Only CHARGE and REFUND produce a payment line; any other settlement type leaves the
        // payments list empty.
        if (exchange.SettlementType == "CHARGE")
        {
            payments.Add(new ReceiptPaymentSnapshot { Name = "Cobrança da diferença", Reference = exchange.PosPaymentMethod?.Name ?? string.Empty, Amount = exchange.DifferenceAmount });
        }
        else if (exchange.SettlementType == "REFUND")
        {
            // A refund stores the difference as a positive amount, e.g. a difference of -25.00 is
            // printed as 25.00 under the refund label.
            payments.Add(new ReceiptPaymentSnapshot { Name = "Reembolso da diferença", Reference = exchange.PosPaymentMethod?.Name ?? string.Empty, Amount = Math.Abs(exchange.DifferenceAmount) });
        }

        return new ReceiptSnapshot
        {
            ExchangeId = exchange.Id,
            DocumentType = "EXCHANGE",
            DocumentNumber = exchange.ExchangeNumber,
            IssuedAtUtc = issuedAtUtc,
            LegalName = settings.LegalName,
            TradeName = settings.TradeName,
            Cnpj = settings.Cnpj,
            StateRegistration = settings.StateRegistration,
            Phone = settings.Phone,
            Email = settings.Email,
            Address = BuildAddress(settings),
            LogoPath = settings.LogoPath,
            ShowLogoOnDocuments = settings.ShowLogoOnDocuments,
            SellerName = exchange.UserName,
            CashTerminal = exchange.CashSession?.TerminalCode ?? string.Empty,
            Subtotal = exchange.ReturnedAmount,
            Discount = 0m,
            Total = exchange.ReplacementAmount,
            ChangeAmount = exchange.DifferenceAmount,
            ItemsJson = JsonSerializer.Serialize(items, SerializerOptions),
            PaymentsJson = JsonSerializer.Serialize(payments, SerializerOptions),
            FooterText = settings.FooterText
        };
    }

    public static ReceiptDocumentData ToDocument(ReceiptSnapshot snapshot)
    {
        // Source id falls back from the sale id to the exchange id and then to the snapshot's own
        // Id, so a snapshot linked to neither still gets an identifier.
        return new()
        {
            SourceId = snapshot.SaleId ?? snapshot.ExchangeId ?? snapshot.Id,
            DocumentType = snapshot.DocumentType,
            DocumentNumber = snapshot.DocumentNumber,
            IssuedAtUtc = snapshot.IssuedAtUtc,
            LegalName = snapshot.LegalName,
            TradeName = snapshot.TradeName,
            Cnpj = snapshot.Cnpj,
            StateRegistration = snapshot.StateRegistration,
            Phone = snapshot.Phone,
            Email = snapshot.Email,
            Address = snapshot.Address,
            LogoPath = snapshot.LogoPath,
            ShowLogoOnDocuments = snapshot.ShowLogoOnDocuments,
            SellerName = snapshot.SellerName,
            CashTerminal = snapshot.CashTerminal,
            Subtotal = snapshot.Subtotal,
            Discount = snapshot.Discount,
            Total = snapshot.Total,
            ChangeAmount = snapshot.ChangeAmount,
            Items = Deserialize<ReceiptItemSnapshot>(snapshot.ItemsJson),
            Payments = Deserialize<ReceiptPaymentSnapshot>(snapshot.PaymentsJson),
            FooterText = snapshot.FooterText
        };
    }

    public static string BuildAddress(CompanySettings settings)
    {
        // Street and number form "Rua A, 10"; the complement then follows after " - ".
        var street       = string.Join(", ", new[] { settings.Address, settings.Number }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var streetLine   = string.Join(" - ", new[] { street, settings.Complement }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Neighborhood, city and state are joined with commas, then a "CEP" part is added only
        // when a postal code exists, e.g. "Centro, Recife, PE - CEP 50000-000".
        var localityLine = string.Join(" - ", new[] { string.Join(", ", new[] { settings.Neighborhood, settings.City, settings.State }.Where(value => !string.IsNullOrWhiteSpace(value))), string.IsNullOrWhiteSpace(settings.Cep) ? string.Empty : $"CEP {settings.Cep}" }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Blank parts are dropped at every level, so no stray separators remain; an empty settings
        // record yields an empty string.
        return string.Join(" | ", new[] { streetLine, localityLine }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Stored JSON that is blank, the literal null or malformed becomes an empty list, so a damaged
    /// record still renders as a receipt with no lines instead of throwing.
    /// </summary>
    private static IReadOnlyList<T> Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            return JsonSerializer.Deserialize<List<T>>(json, SerializerOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
