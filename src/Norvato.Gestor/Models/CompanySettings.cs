/*
 * The shop's legal identity, contacts and address, plus the footer text and logo settings used
 * when documents are printed.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// The shop's own data printed on documents; there is a single row, with Id 1.
/// </summary>
public sealed class CompanySettings
{
    /// <summary>
    /// Id is an int, unlike the Guid keys of Brand, Customer and the other entities, and it is
    /// expected to stay 1.
    /// </summary>
    public int Id { get; set; }
    public string LegalName { get; set; } = string.Empty;
    public string TradeName { get; set; } = string.Empty;
    public string Cnpj { get; set; } = string.Empty;
    public string StateRegistration { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string Cep { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string Complement { get; set; } = string.Empty;
    public string Neighborhood { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string FooterText { get; set; } = string.Empty;
    /// <summary>
    /// The logo path and its visibility are separate, so a logo can stay stored while hidden; a new
    /// object shows it.
    /// </summary>
    public string LogoPath { get; set; } = string.Empty;
    public bool ShowLogoOnDocuments { get; set; } = true;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
