namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Pairs a sale status filter code ("ALL" for none) with its display label.
/// </summary>
public sealed record SaleStatusOption(string Code, string Label);
