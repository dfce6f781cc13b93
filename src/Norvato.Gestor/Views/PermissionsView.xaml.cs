/*
 * Code-behind for the permissions screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class PermissionsView : UserControl
{
    public PermissionsView()
    {
        InitializeComponent();
    }
}
