/*
 * Carries whether a user operation succeeded, plus the message to show.
 */
namespace Norvato.Gestor.Services;

public sealed record UserOperationResult(bool Succeeded, string Message);
