/*
 * Carries the outcome, message, optional report data and table rows.
 */
using System.Collections.Generic;

namespace Norvato.Gestor.Services;

public sealed record ReportResult(bool Succeeded, string Message, Norvato.Gestor.Models.ReportData? Data = null, IReadOnlyList<string[]>? Rows = null);
