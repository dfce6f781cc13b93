namespace Norvato.Gestor.Services;

public sealed record PurchaseOperationResult(bool Succeeded, string Message, Guid? PurchaseId = null);
