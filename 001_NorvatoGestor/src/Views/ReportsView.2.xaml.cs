using System.Windows.Controls;

namespace Norvato.Gestor.Views;

/// <summary>
/// Lógica de interacción para ReportsView.xaml
/// </summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        // InitializeComponent loads the XAML layout; without it the control renders empty.
        InitializeComponent();
    }
}
