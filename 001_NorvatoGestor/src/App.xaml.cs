using System.Windows;

namespace Norvato.Gestor;

/// <summary>
/// The program's start.
/// </summary>
public partial class App : Application
{
}
