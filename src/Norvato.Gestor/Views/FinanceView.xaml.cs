/*
 * Code-behind for the finance screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class FinanceView : UserControl
{
    public FinanceView()
    {
        InitializeComponent();
    }
}
