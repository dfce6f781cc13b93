/*
 * Holds one numbered step of a restore list: number, title and description are fixed at
 * construction, while State and Detail raise change notifications so a bound view follows the
 * step's progress.
 */
namespace Norvato.Gestor.ViewModels;

public sealed class RestoreStepItem : ObservableObject
{
    private string state;
    private string detail;

    public RestoreStepItem(int number, string title, string description, string state, string detail)
    {
        Number = number;
        Title = title;
        Description = description;
        this.state = state;
        this.detail = detail;
    }

    public int Number { get; }
    public string Title { get; }
    public string Description { get; }
    public string State { get => state; set => SetProperty(ref state, value); }
    public string Detail { get => detail; set => SetProperty(ref detail, value); }
}
