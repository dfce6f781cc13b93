/*
 * Code-behind for the About view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
