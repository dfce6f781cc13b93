namespace Norvato.Gestor.Models;

/// <summary>
/// One row of the customer list and of the customer picker at the point of sale.
/// </summary>
public sealed class CustomerListItem
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string TradeName { get; init; } = string.Empty;
    public string Document { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public string CreatedText { get; init; } = string.Empty;
}

/// <summary>
/// The editor's values handed to CustomerService.SaveAsync; a null Id creates a customer.
/// </summary>
public sealed class CustomerDraft
{
    public Guid? Id { get; init; }
    public string Name { get; init; } = string.Empty;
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
/// What the print window chose: one customer's sheet (CustomerId) or the list by Status
/// ("ACTIVE", "INACTIVE" or "ALL").
/// </summary>
public sealed class CustomerPrintSelection
{
    public Guid? CustomerId { get; init; }
    public string Status { get; init; } = "ALL";
}
