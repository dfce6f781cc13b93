/*
 * String codes for finance entry kinds. Expense and Revenue share their strings with
 * FinancialCategoryTypes, and Payable and Receivable share theirs with FinancialEntryTypes.
 */
namespace Norvato.Gestor.ViewModels;

public static class FinanceEntryKinds
{
    public const string Expense = "EXPENSE";
    public const string Payable = "PAYABLE";
    public const string Revenue = "REVENUE";
    public const string Receivable = "RECEIVABLE";
    public const string PayableTab = "PAYABLE_TAB";
    public const string ReceivableTab = "RECEIVABLE_TAB";
}
