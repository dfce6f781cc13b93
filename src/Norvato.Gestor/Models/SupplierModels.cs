namespace Norvato.Gestor.Models;

/// <summary>
/// One row of the supplier list and of the supplier picker on a purchase.
/// </summary>
public sealed class SupplierListItem
{
    public Guid Id { get; init; }
    public string LegalName { get; init; } = string.Empty;
    public string TradeName { get; init; } = string.Empty;
    public string Document { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public bool IsActive { get; init; }
}

/// <summary>
/// The editor's values handed to SupplierService.SaveAsync; a null Id creates a supplier.
/// </summary>
public sealed class SupplierDraft
{
    public Guid? Id { get; init; }
    public string LegalName { get; init; } = string.Empty;
    public string TradeName { get; init; } = string.Empty;
    public string Document { get; init; } = string.Empty;
    public string StateRegistration { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string WhatsApp { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Cep { get; init; } = string.Empty;
    public string Street { get; init; } = string.Empty;
    public string Number { get; init; } = string.Empty;
    public string Complement { get; init; } = string.Empty;
    public string Neighborhood { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string Observations { get; init; } = string.Empty;
    public bool IsActive { get; init; } = true;
}

/// <summary>
/// What the print window chose: one supplier's sheet (SupplierId) or the list by Status
/// ("ACTIVE", "INACTIVE" or "ALL").
/// </summary>
public sealed class SupplierPrintSelection
{
    public Guid? SupplierId { get; init; }
    public string Status { get; init; } = "ALL";
}
