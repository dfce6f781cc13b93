namespace Norvato.Gestor.Models;

/// <summary>
/// A receipt as issued, for a sale or an exchange: the company data and the lines are frozen so a
/// reprint shows what was printed. ItemsJson and PaymentsJson hold camelCase JSON arrays.
/// </summary>
public sealed class ReceiptSnapshot
{
    public Guid Id { get; set; }
    public Guid? SaleId { get; set; }
    public Guid? ExchangeId { get; set; }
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
    public bool ShowLogoOnDocuments { get; set; } = true;
    public string SellerName { get; set; } = string.Empty;
    public string CashTerminal { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public decimal ChangeAmount { get; set; }
    public string ItemsJson { get; set; } = "[]";
    public string PaymentsJson { get; set; } = "[]";
    public string FooterText { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
