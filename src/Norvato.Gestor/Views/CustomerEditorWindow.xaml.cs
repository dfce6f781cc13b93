/*
 * Shows a customer editor bound to the view model it is given, loads the editor's data once the
 * window appears, and keeps the window centred in the screen work area as its size changes. The
 * view model's Saved event closes the dialog with true, and its CloseRequested event closes the
 * window. Cancel asks before discarding once a name has been typed. On close, the handlers are
 * detached from the view model.
 */
using Norvato.Gestor.ViewModels;
using System.Windows;

namespace Norvato.Gestor.Views;

/// <summary>
/// Tela própria do cadastro de cliente: abre centralizada na área útil da tela.
/// </summary>
public partial class CustomerEditorWindow : Window
{
    /// <summary>
    /// Kept so Cancel can read Name and OnClosed can detach the handlers; it stays null when the
    /// parameterless constructor is used.
    /// </summary>
    private CustomerEditorViewModel? viewModel;

    public CustomerEditorWindow()
    {
        InitializeComponent();
    }

    public CustomerEditorWindow(CustomerEditorViewModel editorViewModel)
        : this()
    {
        viewModel = editorViewModel;
        DataContext = editorViewModel;
        editorViewModel.Saved += EditorOnSaved;
        editorViewModel.CloseRequested += EditorOnCloseRequested;
        Loaded += async (_, _) => await editorViewModel.LoadAsync();

        // Recentraliza sempre que o tamanho da janela mudar e quando o conteúdo for desenhado.
        SizeChanged += (_, _) => CenterInWorkArea();
        ContentRendered += (_, _) => CenterInWorkArea();
    }

    private void CenterInWorkArea()
    {
        // ActualWidth is 0 before layout, so the set Width is used instead; if Width is Auto
        // (NaN), no move is made.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
        {
            return;
        }

        // Se a janela ainda for maior que a área útil, começa afixada no canto superior esquerdo.
        var workArea = SystemParameters.WorkArea;

        // Example: work area 1920 wide at Left 0 with an 800-wide window gives Left = (1920 - 800)
        // / 2 = 560.
        Left = width >= workArea.Width
            ? workArea.Left
            : workArea.Left + (workArea.Width - width) / 2;
        Top = height >= workArea.Height
            ? workArea.Top
            : workArea.Top + (workArea.Height - height) / 2;
    }

    private void EditorOnSaved(object? sender, CustomerEditorResult result)
    {
        // Setting DialogResult on a modal window closes it and returns true to the caller.
        DialogResult = true;
    }

    private void EditorOnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    private void CancelButtonOnClick(object sender, RoutedEventArgs e)
    {
        // A blank Name closes without asking; a typed name needs the discard confirmation, and
        // declining keeps the editor open.
        if (viewModel is { } editor
            && !string.IsNullOrWhiteSpace(editor.Name)
            && !ConfirmDiscard())
            return;

        DialogResult = false;
    }

    private bool ConfirmDiscard()
    {
        return ConfirmWindow.Ask(
            this,
            "Descartar alterações?",
            "As informações digitadas neste cliente serão perdidas.",
            "Descartar");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaches the handlers so a view model that outlives the window no longer refers to it or
        // closes it.
        if (viewModel is { } editor)
        {
            editor.Saved -= EditorOnSaved;
            editor.CloseRequested -= EditorOnCloseRequested;
        }

        base.OnClosed(e);
    }
}
