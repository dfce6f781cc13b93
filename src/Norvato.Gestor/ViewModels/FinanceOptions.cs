/*
 * Declares three immutable records, each pairing a code string with its display label.
 */
namespace Norvato.Gestor.ViewModels;

public sealed record FinancialStatusOption(string Code, string Label);
public sealed record FinanceEntryKindOption(string Code, string Label);
public sealed record FinanceCategoryTypeOption(string Code, string Label);
