using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;
public static class ReceiptSnapshotFactory
{
    /// <summary>
    /// Web defaults write camelCase names and read them without regard to case; changing these
    /// options could stop existing ItemsJson and PaymentsJson from reading back.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// SingleOrDefaultAsync throws if more than one settings row exists. With no row, a default
    /// object is returned that sets only the footer text, so the company fields keep their type
    /// defaults.
    /// </summary>
    public static async Task<CompanySettings> GetSettingsAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        return await context.CompanySettings.AsNoTracking().SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false) ?? new CompanySettings { FooterText = "Norvato | Gestor" };
    }

    public static ReceiptSnapshot CreateSaleSnapshot(Sale sale, IEnumerable<SalePayment> payments, CompanySettings settings, DateTime issuedAtUtc)
    {
        // Sale lines are ordered by product name and then variant code, so the printed order does
        // not depend on how the collection was loaded.
        var items = sale.Items.OrderBy(item => item.ProductName).ThenBy(item => item.VariantCode).Select(item => new ReceiptItemSnapshot
        {
            Kind = "SALE", ProductCode = item.ProductCode, ProductName = item.ProductName, VariantCode = item.VariantCode, SizeName = item.SizeName, ColorName = item.ColorName, Quantity = item.Quantity, UnitPrice = item.UnitPrice, Discount = item.Discount, Total = item.Total
        }).ToArray();

        // Payments print in the order they were created.
        var paymentSnapshots = payments.OrderBy(item => item.CreatedAtUtc).Select(payment => new ReceiptPaymentSnapshot
        {
            Name = payment.PaymentName, Reference = payment.Reference ?? string.Empty, Amount = payment.Amount, TenderedAmount = payment.TenderedAmount
        }).ToArray();

        // Sale numbers may be null; an empty string is stored in that case.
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
            ItemsJson = JsonSerializer.Serialize(items, SerializerOptions),
            PaymentsJson = JsonSerializer.Serialize(paymentSnapshots, SerializerOptions),
            FooterText = settings.FooterText
        };
    }

    public static ReceiptSnapshot CreateExchangeSnapshot(Exchange exchange, CompanySettings settings, DateTime issuedAtUtc)
    {
        var items = new List<ReceiptItemSnapshot>();
        // Exchange lines are not sorted: all returned items come first, followed by all
        // replacement items, and each line's Kind tells them apart.
        items.AddRange(exchange.ReturnItems.Select(item => new ReceiptItemSnapshot
        {
            Kind = "RETURN", ProductCode = item.ProductCode, ProductName = item.ProductName, VariantCode = item.VariantCode, SizeName = item.SizeName, ColorName = item.ColorName, Quantity = item.Quantity, UnitPrice = item.UnitPrice, Total = item.Total
        }));
        items.AddRange(exchange.ReplacementItems.Select(item => new ReceiptItemSnapshot
        {
            Kind = "REPLACEMENT", ProductCode = item.ProductCode, ProductName = item.ProductName, VariantCode = item.VariantCode, SizeName = item.SizeName, ColorName = item.ColorName, Quantity = item.Quantity, UnitPrice = item.UnitPrice, Total = item.Total
        }));

        var payments = new List<ReceiptPaymentSnapshot>();
        // Only CHARGE and REFUND add a payment line; any other settlement type leaves the payment
        // list empty.
        if (exchange.SettlementType == "CHARGE")
        {
            payments.Add(new ReceiptPaymentSnapshot { Name = "Cobrança da diferença", Reference = exchange.PosPaymentMethod?.Name ?? string.Empty, Amount = exchange.DifferenceAmount });
        }
        else if (exchange.SettlementType == "REFUND")
        {
            // The refund amount is stored as a positive value, so a difference of -30 prints as
            // 30, while ChangeAmount below keeps the signed difference.
            payments.Add(new ReceiptPaymentSnapshot { Name = "Reembolso da diferença", Reference = exchange.PosPaymentMethod?.Name ?? string.Empty, Amount = Math.Abs(exchange.DifferenceAmount) });
        }

        // For exchanges the sale total fields are reused: Subtotal holds the returned value, Total
        // holds the replacement value and ChangeAmount holds the signed difference.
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
            Discount = 0,
            Total = exchange.ReplacementAmount,
            ChangeAmount = exchange.DifferenceAmount,
            ItemsJson = JsonSerializer.Serialize(items, SerializerOptions),
            PaymentsJson = JsonSerializer.Serialize(payments, SerializerOptions),
            FooterText = settings.FooterText
        };
    }

    public static ReceiptDocumentData ToDocument(ReceiptSnapshot snapshot)
    {
        // SourceId takes the sale id if it is present, then the exchange id, and otherwise the
        // snapshot's own id.
        return new ReceiptDocumentData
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

    /// <summary>
    /// Blank parts and their separators are dropped at every level.
    /// </summary>
    public static string BuildAddress(CompanySettings settings)
    {
        // For example, street "Rua A", number "10" and a blank complement give line1 "Rua A, 10".
        // With neighborhood "Centro", city "X", state "SP" and CEP "01000-000", line2 is "Centro,
        // X, SP - CEP 01000-000", and the two lines are joined with " | ".
        var street = string.Join(", ", new[] { settings.Address, settings.Number }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var line1 = string.Join(" - ", new[] { street, settings.Complement }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var line2 = string.Join(" - ", new[]
        {
            string.Join(", ", new[] { settings.Neighborhood, settings.City, settings.State }.Where(value => !string.IsNullOrWhiteSpace(value))),
            string.IsNullOrWhiteSpace(settings.Cep) ? string.Empty : "CEP " + settings.Cep
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // If every part is blank, the result is an empty string.
        return string.Join(" | ", new[] { line1, line2 }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Never throws for blank or malformed JSON; both yield an empty list, so a damaged snapshot
    /// still renders, just without those lines.
    /// </summary>
    private static IReadOnlyList<T> Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<T>();
        }

        try
        {
            // The JSON literal null deserializes to null and is replaced by an empty list.
            return JsonSerializer.Deserialize<List<T>>(json, SerializerOptions) ?? new List<T>();
        }
        catch (JsonException)
        {
            return Array.Empty<T>();
        }
    }
}
