namespace Norvato.Gestor.Services;

/// <summary>
/// EntryId carries the entry written or paid; SaveCategoryAsync puts the category's Id there.
/// </summary>
public sealed record FinancialOperationResult(bool Succeeded, string Message, Guid? EntryId = null);
