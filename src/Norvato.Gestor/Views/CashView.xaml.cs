/*
 * Code-behind for the cash view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class CashView : UserControl
{
    public CashView()
    {
        InitializeComponent();
    }
}
