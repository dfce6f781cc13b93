/*
 * Code-behind for the dashboard screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
