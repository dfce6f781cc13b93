/*
 * Backs the about screen. Fixed text comes from AppConstants and AppRuntimeInfo, and the version,
 * data folder and last-update text come from the injected UpdateService. The static parts are
 * recomputed on each read. DataDirectory and LastUpdateText are stored and raise change
 * notifications through SetProperty, so they stay empty until LoadAsync has run.
 */
using Norvato.Gestor.Constants;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// The "Sobre" screen: the product's identity, the installed version, the environment, where the
/// data is kept and what the last update left behind.
/// </summary>
public sealed class AboutViewModel(UpdateService updateService) : ViewModelBase
{
    private string dataDirectory = string.Empty;
    private string lastUpdateText = string.Empty;

    public override string Title => "Sobre";
    public string ProductName => AppConstants.ProductName;
    public string ProductSubtitle => AppConstants.ProductSubtitle;
    public string CompanyText => $"{AppConstants.CompanyName} • {AppConstants.CompanyWebsite}";
    public string VersionText => "Versão " + updateService.CurrentVersion;
    public string EnvironmentText => $"{AppRuntimeInfo.EnvironmentLabel} • compilação {AppRuntimeInfo.BuildConfiguration}";
    public string DataDirectory { get => dataDirectory; private set => SetProperty(ref dataDirectory, value); }
    public string LastUpdateText { get => lastUpdateText; private set => SetProperty(ref lastUpdateText, value); }

    /// <summary>
    /// Completes synchronously and hands back an already finished task.
    /// </summary>
    public Task LoadAsync()
    {
        DataDirectory = updateService.DataDirectory;
        var text = updateService.LastUpdateText;
        // A null or empty update text is replaced by a fixed notice, so the field is not blank
        // after loading.
        LastUpdateText = string.IsNullOrEmpty(text) ? "Nenhuma atualização foi instalada até agora." : text;
        return Task.CompletedTask;
    }
}
