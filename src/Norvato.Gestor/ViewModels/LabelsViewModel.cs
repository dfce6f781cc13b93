/*
 * Drives a label screen. Products are loaded from LabelService into Source using the current
 * search text, and one is selected. A request built from that product, the quantity, the price
 * flag and the template is sent back to the service to fill Labels. Printing is not done here:
 * PrintCommand hands a copy of Labels and the chosen template to whoever subscribes to
 * PrintRequested. IsBusy, SelectedSource, Quantity and the label count gate the commands, and each
 * setter or method that changes one of them re-raises the affected command's can-execute state.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class LabelsViewModel : ViewModelBase
{
    private readonly LabelService labelService;
    private StockItem? selectedSource;
    /// <summary>
    /// Starts at the enum's default value; TemplateOptions only lists choices and selects none.
    /// </summary>
    private LabelTemplateKind template;

    public LabelsViewModel(LabelService labelService)
    {
        this.labelService = labelService;
        TemplateOptions =
        [
            new LabelTemplateOption(LabelTemplateKind.Simple, "Padrão"),
            new LabelTemplateOption(LabelTemplateKind.Thermal, "Térmica"),
            new LabelTemplateOption(LabelTemplateKind.A4, "A4")
        ];
        RefreshCommand = new AsyncRelayCommand(LoadSourceAsync, () => !IsBusy);
        // A quantity of zero or less, or no selected product, keeps generation disabled; the
        // Quantity and SelectedSource setters re-evaluate this.
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => !IsBusy && SelectedSource is not null && Quantity > 0);
        // Changes to Labels do not re-run this predicate, so GenerateAsync and ClearLabels raise
        // it themselves after altering the list.
        PrintCommand = new RelayCommand(_ => PrintRequested?.Invoke(Labels.ToArray(), Template), _ => Labels.Count > 0);
        ClearCommand = new RelayCommand(_ => ClearLabels());
    }

    public override string Title => "Etiquetas";

    public ObservableCollection<StockItem> Source { get; } = [];

    public ObservableCollection<LabelItem> Labels { get; } = [];

    public IReadOnlyList<LabelTemplateOption> TemplateOptions { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand GenerateCommand { get; }

    public RelayCommand PrintCommand { get; }

    public RelayCommand ClearCommand { get; }

    public event Action<IReadOnlyList<LabelItem>, LabelTemplateKind>? PrintRequested;

    public StockItem? SelectedSource
    {
        get => selectedSource;
        set
        {
            if (SetProperty(ref selectedSource, value))
            {
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string searchText = string.Empty;
    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    private int quantity = 1;
    public int Quantity
    {
        get => quantity;
        set
        {
            if (SetProperty(ref quantity, value))
            {
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool showPrice = true;
    public bool ShowPrice
    {
        get => showPrice;
        set => SetProperty(ref showPrice, value);
    }

    public LabelTemplateKind Template
    {
        get => template;
        set => SetProperty(ref template, value);
    }

    private bool isBusy;
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string statusMessage = string.Empty;
    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    private bool hasError;
    public bool HasError
    {
        get => hasError;
        private set => SetProperty(ref hasError, value);
    }

    public async Task LoadSourceAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            // SearchText is read only here, so edits to it take effect on the next refresh. If the
            // service throws, Source keeps its previous items.
            var items = await labelService.GetSourceAsync(SearchText);
            Source.Clear();
            foreach (var item in items) Source.Add(item);
            // Picks the first product, or null for an empty result, which disables generation
            // through the SelectedSource setter.
            SelectedSource = Source.FirstOrDefault();
            StatusMessage = "Produtos carregados para etiquetas.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os produtos.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task GenerateAsync()
    {
        // Guards against a direct call while nothing is selected; the command predicate already
        // blocks this through the command.
        if (SelectedSource is null) return;
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var result = await labelService.GenerateAsync(new LabelRequest
            {
                VariantId = SelectedSource.VariantId,
                Quantity = Quantity,
                ShowPrice = ShowPrice,
                Template = Template
            });
            // Labels is replaced even when the result reports failure, and HasError and the
            // service's message then describe why. An exception leaves the previous labels in
            // place.
            Labels.Clear();
            foreach (var label in result.Labels) Labels.Add(label);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            PrintCommand.RaiseCanExecuteChanged();
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível gerar as etiquetas.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearLabels()
    {
        Labels.Clear();
        PrintCommand.RaiseCanExecuteChanged();
        StatusMessage = string.Empty;
    }
}

/// <summary>
/// Pairs a template kind with the text shown for it in TemplateOptions.
/// </summary>
public sealed record LabelTemplateOption(LabelTemplateKind Kind, string Label);
