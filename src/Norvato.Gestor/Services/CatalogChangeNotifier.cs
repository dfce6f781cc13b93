/*
 * Broadcasts catalog changes through a static event whose sender is always null.
 */
namespace Norvato.Gestor.Services;

public static class CatalogChangeNotifier
{
    public static event EventHandler? Changed;

    public static void RaiseChanged()
    {
        // Does nothing when no handler is subscribed.
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
