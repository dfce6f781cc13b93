/*
 * Code-behind for the backup view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }
}
