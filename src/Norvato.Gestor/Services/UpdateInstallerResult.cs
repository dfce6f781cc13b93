namespace Norvato.Gestor.Services;

/// <summary>
/// Resultado da aplicação dos arquivos de um pacote.
/// </summary>
public sealed record UpdateInstallerResult(
    bool Succeeded,
    string Message,
    string? NewVersion = null,
    int ReplacedFiles = 0,
    int PreservedFiles = 0);

/// <summary>
/// Recibo de uma atualização aplicada.
/// </summary>
public sealed class UpdateAppliedReceipt
{
    /// <summary>Conversão legível do instante em que a atualização terminou.</summary>
    public string AppliedAtLocalText => AppliedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");

    /// <summary>Versão que estava instalada antes.</summary>
    public string PreviousVersion { get; set; } = string.Empty;

    /// <summary>Versão efetivamente instalada.</summary>
    public string NewVersion { get; set; } = string.Empty;

    /// <summary>Backup criado antes da atualização.</summary>
    public string SafetyBackupFileName { get; set; } = string.Empty;

    /// <summary>Responsável pela atualização.</summary>
    public string RequestedByUserName { get; set; } = string.Empty;

    /// <summary>Identificador do responsável pela atualização.</summary>
    public string RequestedByUserId { get; set; } = string.Empty;

    /// <summary>Instante em UTC da conclusão da atualização.</summary>
    public DateTime AppliedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Diagnóstico de uma tentativa de instalação que falhou.
/// </summary>
public sealed class UpdateFailureReceipt
{
    /// <summary>Motivo do erro no instalador.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Versão pretendida.</summary>
    public string TargetVersion { get; set; } = string.Empty;

    /// <summary>Instante da falha.</summary>
    public DateTime FailedAtUtc { get; set; } = DateTime.UtcNow;
}
