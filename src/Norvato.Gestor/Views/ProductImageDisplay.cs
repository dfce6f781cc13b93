using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Norvato.Gestor.Views;

/// <summary>
/// Loads product images fully into memory (OnLoad), so the file is not locked and can be deleted
/// or replaced while the preview shows it.
/// </summary>
public static class ProductImageDisplay
{
    public static bool TryLoad(string path, out ImageSource? image, out string? error)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            image = bitmap;
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            image = null;
            error = "O arquivo selecionado não pôde ser lido como imagem: " + ex.Message;
            return false;
        }
    }

    public static ImageSource? LoadOrNull(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) && TryLoad(path, out var image, out _) ? image : null;
}
