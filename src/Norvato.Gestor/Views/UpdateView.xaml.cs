/*
 * Only loads the update view's XAML; there is no other code.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class UpdateView : UserControl
{
    public UpdateView()
    {
        InitializeComponent();
    }
}
