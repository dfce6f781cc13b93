namespace Norvato.Gestor.Services;

/// <summary>
/// Outcome of a stock operation: whether it succeeded and the message to show.
/// </summary>
public sealed record StockOperationResult(bool Succeeded, string Message);
