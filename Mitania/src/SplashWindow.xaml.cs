/*
 * Sizes a square splash window to the screen's work area and lets callers update its status line.
 * Once the window has loaded, it fills the logo by trying several image sources in turn. Each
 * loader returns null on failure so that the chain moves on, and if every source fails the image
 * is collapsed.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Mitania;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        FitSplashToWorkArea();
        Loaded += (_, _) => LoadSplashLogo();
    }

    private void FitSplashToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }

        // Example: a 1920×1040 work area gives maxSide 1040, availableSide 1016, minSide 280 and
        // preferredSide min(560, 748.8) = 560, so the side is 560. A height of 300 gives
        // availableSide 276 and minSide 276, which lifts the preferred 216 to 276. minSide never
        // exceeds availableSide, so the Clamp bounds stay ordered.
        var maxSide = Math.Min(workArea.Width, workArea.Height);
        var availableSide = Math.Max(1, maxSide - 24);
        var minSide = Math.Min(280, availableSide);
        var preferredSide = Math.Min(560, maxSide * 0.72);
        var side = Math.Clamp(preferredSide, minSide, availableSide);

        Width = side;
        Height = side;
    }

    private void LoadSplashLogo()
    {
        // Sources are tried in this order: the application resource, the pack URI for the
        // Vectorforge assembly, a file beside the executable, and then the same relative path in
        // parent folders.
        var bitmap = TryLoadWpfResourceImage()
            ?? TryLoadPackComponentImage()
            ?? TryLoadContentImageNearExecutable()
            ?? TryLoadContentImageNearProject();

        if (bitmap == null)
        {
            SplashLogoImage.Visibility = Visibility.Collapsed;
            return;
        }

        SplashLogoImage.Source = bitmap;
        SplashLogoImage.Visibility = Visibility.Visible;
    }

    public void SetStatus(string? message)
    {
        if (StatusTextBlock == null)
        {
            return;
        }

        // A blank message shows the default startup text; any other message passes through Loc.T.
        StatusTextBlock.Text = string.IsNullOrWhiteSpace(message) ? Loc.T("Avvio Vectorforge...") : Loc.T(message);
    }

    private static BitmapImage? TryLoadWpfResourceImage()
    {
        try
        {
            var resource = Application.GetResourceStream(new Uri("/Assets/Branding/VectorforgeSplash.png", UriKind.Relative));
            if (resource?.Stream == null)
            {
                return null;
            }

            using var stream = resource.Stream;
            return CreateBitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? TryLoadPackComponentImage()
    {
        try
        {
            return CreateBitmap(new Uri("pack://application:,,,/Vectorforge;component/Assets/Branding/VectorforgeSplash.png", UriKind.Absolute));
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? TryLoadContentImageNearExecutable()
    {
        try
        {
            return TryLoadFile(Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "VectorforgeSplash.png"));
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? TryLoadContentImageNearProject()
    {
        try
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Starts at the base directory itself and climbs at most eight levels, stopping early
            // at the drive root.
            for (var depth = 0; depth < 8 && directory != null; depth++)
            {
                var imagePath = Path.Combine(directory.FullName, "Assets", "Branding", "VectorforgeSplash.png");
                var bitmap = TryLoadFile(imagePath);
                if (bitmap != null)
                {
                    return bitmap;
                }

                directory = directory.Parent;
            }
        }
        catch
        {
        }

        return null;
    }

    private static BitmapImage? TryLoadFile(string imagePath)
    {
        if (!File.Exists(imagePath))
        {
            return null;
        }

        return CreateBitmap(new Uri(imagePath, UriKind.Absolute));
    }

    private static BitmapImage? CreateBitmap(Stream stream)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the caller's using can dispose the
        // stream right away. Freeze makes the bitmap immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // IgnoreImageCache makes WPF read the current file instead of reusing an image cached for
        // the same URI.
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static BitmapImage? CreateBitmap(Uri uri)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.UriSource = uri;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
