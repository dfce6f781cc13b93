/*
 * Only loads the users view's XAML; there is no other code.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }
}
