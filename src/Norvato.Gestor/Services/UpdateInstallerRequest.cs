namespace Norvato.Gestor.Services;

/// <summary>
/// Pedido de instalação montado pela aplicação e lido pelo instalador.
/// </summary>
public sealed class UpdateInstallerRequest
{
    /// <summary>Nome do arquivo do pacote.</summary>
    public string PackageFileName { get; set; } = string.Empty;
    /// <summary>Versão informada no pacote.</summary>
    public string TargetVersion { get; set; } = string.Empty;
    /// <summary>Versão atual no momento da solicitação.</summary>
    public string PreviousVersion { get; set; } = string.Empty;
    /// <summary>Hash do pacote.</summary>
    public string Hash { get; set; } = string.Empty;
    /// <summary>Backup feito antes da aplicação.</summary>
    public string SafetyBackupFileName { get; set; } = string.Empty;
    /// <summary>Identificador do responsável pela solicitação.</summary>
    public string RequestedByUserId { get; set; } = string.Empty;
    /// <summary>Nome do responsável para auditoria.</summary>
    public string RequestedByUserName { get; set; } = string.Empty;
    /// <summary>Início da solicitação em UTC.</summary>
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
}
