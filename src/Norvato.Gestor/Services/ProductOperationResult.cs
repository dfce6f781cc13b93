namespace Norvato.Gestor.Services;

public sealed record ProductOperationResult(bool Succeeded, string Message = "");
