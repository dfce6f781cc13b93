namespace Norvato.Gestor.Models;

/// <summary>
/// A payment method offered at the point of sale; Code is trimmed, upper case and unique
/// (see PosPaymentMethodCodes).
/// </summary>
public sealed class PosPaymentMethod
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool AcceptsTenderedAmount { get; set; }
    public int SortOrder { get; set; }
    public bool IsSystem { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
