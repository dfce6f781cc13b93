/*
 * Holds a receipt in the form that the receipt window and printing read, with its lines and
 * payments, and picks the texts that differ between sale and exchange receipts. Every label
 * switches on IsExchange, which compares DocumentType with ReceiptDocumentTypes.Exchange. Any
 * other type, including an empty one, therefore gets the sale texts. ReceiptItemSnapshot turns its
 * Kind code into a Portuguese label, and ReceiptPaymentSnapshot carries one payment's name,
 * reference and amounts.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// A receipt as shown and printed, read from its ReceiptSnapshot.
/// </summary>
public sealed class ReceiptDocumentData
{
    public Guid SourceId { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime IssuedAtUtc { get; set; }
    public string LegalName { get; set; } = string.Empty;
    public string TradeName { get; set; } = string.Empty;
    public string Cnpj { get; set; } = string.Empty;
    public string StateRegistration { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false here but to true on ReceiptSnapshot.
    /// </summary>
    public bool ShowLogoOnDocuments { get; set; }
    public string SellerName { get; set; } = string.Empty;
    public string CashTerminal { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public decimal ChangeAmount { get; set; }
    /// <summary>
    /// Items and Payments start as empty arrays, so a receipt with no lines lists nothing instead
    /// of hitting null.
    /// </summary>
    public IReadOnlyList<ReceiptItemSnapshot> Items { get; set; } = [];
    public IReadOnlyList<ReceiptPaymentSnapshot> Payments { get; set; } = [];
    public string FooterText { get; set; } = string.Empty;

    /// <summary>
    /// String == is ordinal and case-sensitive, so a type that differs only in case reads as a
    /// sale.
    /// </summary>
    public bool IsExchange => DocumentType == ReceiptDocumentTypes.Exchange;
    public string DocumentTypeText => IsExchange ? "Comprovante de troca" : "Comprovante de venda";
    public string AddressText => Address;
    // For an exchange, Subtotal holds the returned amount, Total the replacements and
    // ChangeAmount the difference (see ReceiptSnapshotFactory).
    public string SubtotalLabel => IsExchange ? "Devolvido" : "Subtotal";
    public string TotalLabel => IsExchange ? "Reposição" : "Total";
    public string DifferenceLabel => IsExchange ? "Diferença" : "Troco";
}

/// <summary>A receipt line; Kind is SALE, RETURN or REPLACEMENT.</summary>
public sealed class ReceiptItemSnapshot
{
    public string Kind { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string VariantCode { get; set; } = string.Empty;
    public string SizeName { get; set; } = string.Empty;
    public string ColorName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }

    /// <summary>
    /// The match is exact and case-sensitive. SALE, an empty Kind and any unknown code all fall
    /// through to "Venda".
    /// </summary>
    public string KindText => Kind switch
    {
        "RETURN" => "Devolução",
        "REPLACEMENT" => "Reposição",
        _ => "Venda"
    };
}

public sealed class ReceiptPaymentSnapshot
{
    public string Name { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal TenderedAmount { get; set; }
}

/// <summary>A receipt layout (ReceiptLayoutKinds) offered in the receipt window.</summary>
public sealed record ReceiptLayoutOption(string Code, string Label);
