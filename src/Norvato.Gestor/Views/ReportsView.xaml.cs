/*
 * Code-behind for a control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
