/*
 * Immutable record pairing a success flag with a message about a catalog operation.
 */
namespace Norvato.Gestor.Services;

public sealed record CatalogOperationResult(bool Succeeded, string Message);
