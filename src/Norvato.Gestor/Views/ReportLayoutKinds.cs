/*
 * String codes for the report print layouts: A4 landscape, A4 portrait and thermal.
 */
namespace Norvato.Gestor.Views;

public static class ReportLayoutKinds
{
    public const string Landscape = "A4_LANDSCAPE";
    public const string Portrait = "A4_PORTRAIT";
    public const string Thermal = "THERMAL_80";
}
