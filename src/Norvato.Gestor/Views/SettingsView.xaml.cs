/*
 * Code-behind that only loads the settings view's XAML markup.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
