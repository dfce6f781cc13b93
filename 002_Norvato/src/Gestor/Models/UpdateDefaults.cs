namespace Norvato.Gestor.Models;

/// <summary>
/// Padrões compartilhados do mecanismo de atualização online. Ficam em um
/// lugar só para o servidor, o intervalo e os limites de intervalo não divergirem.
/// </summary>
public static class UpdateDefaults
{
    /// <summary>URL base padrão do servidor oficial de atualizações (HTTPS).</summary>
    public const string ServerUrl = "https://updates.example/gestor/";

    /// <summary>Intervalo padrão entre verificações periódicas, em horas.</summary>
    public const int CheckIntervalHours = 24;

    /// <summary>Menor intervalo aceito, em horas.</summary>
    public const int MinimumCheckIntervalHours = 1;

    /// <summary>Maior intervalo aceito, em horas.</summary>
    public const int MaximumCheckIntervalHours = 24 * 30;
}
