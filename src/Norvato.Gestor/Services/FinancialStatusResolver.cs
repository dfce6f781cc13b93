namespace Norvato.Gestor.Services;

public readonly record struct FinancialEntryStatusValues(bool IsCancelled, bool IsSettled, bool IsPartial, bool IsOverdue);

/// <summary>
/// Derives an entry's state from its amounts and due date, as the list filters do. Due dates are
/// compared as local calendar days, so an entry due today is not yet overdue.
/// </summary>
public static class FinancialStatusResolver
{
    public static FinancialEntryStatusValues Resolve(string status, decimal amount, decimal paidAmount, DateTime dueDateUtc, DateTime todayUtc)
    {
        var isCancelled = status == "CANCELLED";
        var isSettled = !isCancelled && paidAmount >= amount;
        return new FinancialEntryStatusValues(
            isCancelled,
            isSettled,
            !isCancelled && !isSettled && paidAmount > 0,
            !isCancelled && !isSettled && LocalDate(dueDateUtc) < LocalDate(todayUtc));
    }

    // Stored dates come back with an unspecified kind; they are UTC.
    private static DateTime LocalDate(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().Date;
}

public static class FinancialText
{
    public static string StatusText(FinancialEntryStatusValues status) =>
        status.IsCancelled ? "Cancelada"
        : status.IsSettled ? "Quitada"
        : status.IsOverdue ? "Vencida"
        : status.IsPartial ? "Parcial"
        : "Em aberto";

    public static string CategoryTypeText(string type) => type == "REVENUE" ? "Receita" : "Despesa";
}
