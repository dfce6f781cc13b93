/*
 * Portuguese display texts for a restore step's state: pending, running, done or failed.
 */
namespace Norvato.Gestor.ViewModels;

public static class RestoreStepStates
{
    public const string Pending = "Pendente";
    public const string Running = "Em andamento";
    public const string Done = "Concluído";
    public const string Failed = "Falhou";
}
