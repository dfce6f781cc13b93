namespace Norvato.Gestor.Services;

/// <summary>
/// Outcomes of the sale, cash, exchange and payment-method operations. Ids stay null and amounts
/// stay zero unless the caller passes them.
/// </summary>
public sealed record SaleOperationResult(bool Succeeded, string Message, Guid? SaleId = null, decimal ChangeAmount = 0m);

public sealed record CashOperationResult(bool Succeeded, string Message, Guid? SessionId = null, decimal DifferenceAmount = 0m);

public sealed record ExchangeOperationResult(bool Succeeded, string Message, Guid? ExchangeId = null);

public sealed record PosPaymentMethodOperationResult(bool Succeeded, string Message, Models.PosPaymentMethod? Method = null);
