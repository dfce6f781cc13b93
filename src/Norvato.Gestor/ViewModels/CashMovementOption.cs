/*
 * Pairs a code with its display label as an immutable record.
 */
namespace Norvato.Gestor.ViewModels;

public sealed record CashMovementOption(string Code, string Label);
