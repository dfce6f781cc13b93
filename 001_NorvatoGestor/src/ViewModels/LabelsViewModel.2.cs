using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// View model for the labels screen. Labels are produced by LabelService and handed to the view for
/// printing through PrintRequested.
/// </summary>
public sealed class LabelsViewModel : ViewModelBase
{
    private readonly LabelService labelService;
    private StockItem? selectedSource;
    private string searchText = string.Empty;
    private int quantity = 1;
    private bool showPrice = true;
    private LabelTemplateKind template;
    private bool isBusy;
    private bool hasError;
    private string statusMessage = string.Empty;

    public LabelsViewModel(LabelService labelService)
    {
        this.labelService = labelService;
        TemplateOptions = new[]
        {
            new LabelTemplateOption(LabelTemplateKind.Simple, "Padrão"),
            new LabelTemplateOption(LabelTemplateKind.Thermal, "Térmica"),
            new LabelTemplateOption(LabelTemplateKind.A4, "A4")
        };

        RefreshCommand = new AsyncRelayCommand(LoadSourceAsync, () => !IsBusy);
        // GenerateCommand's CanExecute depends on IsBusy, SelectedSource and Quantity, so each of
        // those setters raises RaiseCanExecuteChanged.
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => !IsBusy && SelectedSource is not null && Quantity > 0);
        // Labels are copied to an array, so a later Clear or Generate does not change what the
        // print handler received.
        PrintCommand = new RelayCommand(_ => PrintRequested?.Invoke(Labels.ToArray(), Template), _ => Labels.Count > 0);
        ClearCommand = new RelayCommand(_ => ClearLabels());
    }

    public event Action<IReadOnlyList<LabelItem>, LabelTemplateKind>? PrintRequested;

    public override string Title => "Etiquetas";
    public ObservableCollection<StockItem> Source { get; } = new();
    public ObservableCollection<LabelItem> Labels { get; } = new();
    public IReadOnlyList<LabelTemplateOption> TemplateOptions { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand GenerateCommand { get; }
    public RelayCommand PrintCommand { get; }
    public RelayCommand ClearCommand { get; }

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

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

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

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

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
            var result = await labelService.GetSourceAsync(SearchText);
            Source.Clear();
            foreach (var item in result)
            {
                Source.Add(item);
            }

            // Selects the first product found, or null when the search returns nothing, which
            // disables GenerateCommand.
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
        if (SelectedSource is null)
        {
            return;
        }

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
            // The previous labels are replaced, never appended. On an exception they are left as
            // they were.
            Labels.Clear();
            foreach (var label in result.Labels)
            {
                Labels.Add(label);
            }

            // A result that did not succeed still fills Labels with whatever it returned, and its
            // message is shown as an error.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            // Labels.Count is the only input to PrintCommand's CanExecute, so this is raised after
            // every change to Labels.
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

    /// <summary>
    /// Leaves HasError as it is and clears only the message.
    /// </summary>
    private void ClearLabels()
    {
        Labels.Clear();
        PrintCommand.RaiseCanExecuteChanged();
        StatusMessage = string.Empty;
    }
}
