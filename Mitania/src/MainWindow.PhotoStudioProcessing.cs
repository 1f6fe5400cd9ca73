/*
 * Turns a photo into an adjusted grayscale image, and builds the WPF controls for the Photo Studio
 * panel. ProcessPhotoStudioBitmap converts the source to BGRA, computes one weighted luminance per
 * pixel, and passes that buffer to ApplyPhotoStudioPreprocessing. That method runs the stages in
 * order: box denoise, tiled histogram equalization, levels, a per-pixel tone chain, then local
 * contrast, clarity and sharpening, then white clipping. The box filters share
 * BuildPhotoStudioIntegral, which returns a pooled summed-area table that each caller must give
 * back. Pixels with alpha below 8 count as transparent: they are left out of the statistics and
 * forced to white.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Microsoft.Win32;
using SkiaSharp;
using OpenCvSharp;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinFormsPoint = System.Drawing.Point;

using Rectangle      = System.Windows.Shapes.Rectangle;
using WpfPoint       = System.Windows.Point;
using Line           = System.Windows.Shapes.Line;
using PointF         = System.Windows.Point;
using PointCollection = System.Windows.Media.PointCollection;
using Path           = System.Windows.Shapes.Path;
using Point          = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow
    {
        // ═══════════════ Photo Studio Pre-processing ═══════════════
        private static CheckBox CreatePhotoStudioCheckBox(string text, bool value)
        {
            return new CheckBox
            {
                Content = Loc.T(text),
                IsChecked = value,
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 2, 0, 6)
            };
        }

        /// <summary>
        /// Primary buttons get a blue fill and border, the others dark gray; the height is fixed at
        /// 30 and only the width varies.
        /// </summary>
        private static Button CreatePhotoStudioButton(string text, double width, bool primary)
        {
            return new Button
            {
                Content = Loc.T(text),
                Width = width,
                Height = 30,
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(primary
                    ? System.Windows.Media.Color.FromRgb(31, 110, 178)
                    : System.Windows.Media.Color.FromRgb(64, 64, 64)),
                BorderBrush = new SolidColorBrush(primary
                    ? System.Windows.Media.Color.FromRgb(55, 147, 220)
                    : System.Windows.Media.Color.FromRgb(95, 95, 95)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2)
            };
        }

        /// <summary>
        /// Adds one labelled slider row to the panel and returns the row, slider and readout so the
        /// caller can wire further handlers or read the value.
        /// </summary>
        private static (Grid Row, Slider Slider, TextBlock Display) AddPhotoStudioSlider(
            Panel panel,
            string label,
            double minimum,
            double maximum,
            double value,
            string format,
            string suffix)
        {
            // The three columns are a 145-pixel label, a star-sized slider that takes the
            // remaining width, and a 64-pixel numeric readout.
            Grid row = new Grid { Margin = new Thickness(0, 3, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

            TextBlock labelText = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 11.5
            };

            // The initial value is clamped into range before assignment. The tag marks this slider
            // so EnumeratePhotoStudioSliders can find it later.
            Slider slider = new Slider
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Clamp(value, minimum, maximum),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 6, 0),
                Tag = "PhotoStudioSlider"
            };

            TextBlock display = new TextBlock
            {
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 230, 238)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11.5
            };

            // Refreshes the readout from the slider's current value rather than from the event
            // arguments, so it can also be called with default arguments.
            void Update(object? sender, RoutedPropertyChangedEventArgs<double> e)
            {
                display.Text = slider.Value.ToString(format) + suffix;
            }

            slider.ValueChanged += Update;
            // Fills the readout once right away, because ValueChanged does not fire for the value
            // set in the initializer.
            Update(slider, default);

            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(slider, 1);
            Grid.SetColumn(display, 2);
            row.Children.Add(labelText);
            row.Children.Add(slider);
            row.Children.Add(display);
            panel.Children.Add(row);

            return (row, slider, display);
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily yields every slider tagged
        /// "PhotoStudioSlider". The tag comparison is ordinal and exact, and a missing tag never
        /// matches.
        /// </summary>
        private static IEnumerable<Slider> EnumeratePhotoStudioSliders(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is Slider slider
                    && string.Equals(slider.Tag?.ToString(), "PhotoStudioSlider", StringComparison.Ordinal))
                {
                    yield return slider;
                }

                // Recurses into every child, matched sliders included, so tagged sliders nested at
                // any depth are found.
                foreach (Slider nested in EnumeratePhotoStudioSliders(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Returns a new frozen BGRA bitmap of the same size and DPI in which B, G and R all hold
        /// the processed gray value and the original alpha is kept. The token is checked per row
        /// and inside the stages, so cancellation surfaces as OperationCanceledException.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource ProcessPhotoStudioBitmap(
            System.Windows.Media.Imaging.BitmapSource source,
            PhotoStudioSettings settings,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Working in Bgra32 fixes the byte layout at B, G, R, A, which the index arithmetic
            // below relies on. Sources already in that format are used as they are.
            System.Windows.Media.Imaging.BitmapSource bgra = source.Format == System.Windows.Media.PixelFormats.Bgra32
                ? source
                : new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Freezing makes the bitmap readable from threads other than the one that created it.
            if (!bgra.IsFrozen && bgra.CanFreeze)
            {
                bgra.Freeze();
            }

            int width = bgra.PixelWidth;
            int height = bgra.PixelHeight;
            // The checked products throw OverflowException for dimensions whose byte count exceeds
            // int, before any buffer is rented.
            int stride = checked(width * 4);
            int pixelByteCount = checked(stride * height);
            int pixelCount = checked(width * height);
            // Rented arrays may be longer than requested. Every loop here bounds itself by
            // pixelCount or pixelByteCount, so the extra tail is never read as image data.
            byte[] pixels = System.Buffers.ArrayPool<byte>.Shared.Rent(pixelByteCount);
            double[] values = System.Buffers.ArrayPool<double>.Shared.Rent(pixelCount);
            byte[] alpha = System.Buffers.ArrayPool<byte>.Shared.Rent(pixelCount);
            byte[] output = new byte[pixelByteCount];

            try
            {
                bgra.CopyPixels(pixels, stride, 0);
                for (int y = 0; y < height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int row = y * stride;
                    int valueRow = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        int index = row + x * 4;
                        int valueIndex = valueRow + x;
                        byte pixelAlpha = pixels[index + 3];
                        alpha[valueIndex] = pixelAlpha;
                        // Nearly transparent pixels start as white (255) instead of their
                        // meaningless color. Every other pixel gets its mix-weighted luminance.
                        values[valueIndex] = pixelAlpha < 8
                            ? 255
                            : ComputePhotoStudioLuminance(pixels[index + 2], pixels[index + 1], pixels[index], settings);
                    }
                }

                // preserveTransparency is true here, so every stage skips or whitens the
                // alpha-below-8 pixels.
                ApplyPhotoStudioPreprocessing(values, alpha, width, height, settings, true, cancellationToken);

                for (int y = 0; y < height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int row = y * stride;
                    int valueRow = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        int index = row + x * 4;
                        int valueIndex = valueRow + x;
                        byte pixelAlpha = alpha[valueIndex];
                        // Values are rounded and clamped to 0..255 before they are narrowed to a
                        // byte. Transparent pixels are forced to 255 again, whatever the stages
                        // did to them.
                        byte value = pixelAlpha < 8
                            ? (byte)255
                            : (byte)Math.Clamp((int)Math.Round(values[valueIndex]), 0, 255);
                        output[index] = value;
                        output[index + 1] = value;
                        output[index + 2] = value;
                        output[index + 3] = pixelAlpha;
                    }
                }

                // The output buffer is laid out exactly like the input: same stride, four bytes
                // per pixel.
                System.Windows.Media.Imaging.BitmapSource result = System.Windows.Media.Imaging.BitmapSource.Create(
                    width,
                    height,
                    source.DpiX,
                    source.DpiY,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    output,
                    stride);
                result.Freeze();
                return result;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(pixels);
                System.Buffers.ArrayPool<double>.Shared.Return(values);
                System.Buffers.ArrayPool<byte>.Shared.Return(alpha);
            }
        }

        /// <summary>
        /// Computes a luminance from the BT.709 weights, each scaled by its channel mix percentage.
        /// Dividing by the summed weights keeps neutral gray unchanged: (255, 255, 255) always
        /// yields 255. Example: RedMix 200, GreenMix 100, BlueMix 0 gives weights 0.4252, 0.7152
        /// and 0, total 1.1404. Pure red 255 then maps to 108.43 / 1.1404 ≈ 95.1.
        /// </summary>
        private static double ComputePhotoStudioLuminance(byte r, byte g, byte b, PhotoStudioSettings settings)
        {
            PhotoStudioSettings p = settings ?? PhotoStudioSettings.CreateDefault();
            double red = 0.2126 * Math.Max(0, p.RedMix / 100.0);
            double green = 0.7152 * Math.Max(0, p.GreenMix / 100.0);
            double blue = 0.0722 * Math.Max(0, p.BlueMix / 100.0);
            double total = red + green + blue;
            // When every mix is zero or negative, the weights fall back to plain BT.709 so the
            // division stays defined.
            if (total <= 0.000001)
            {
                red = 0.2126;
                green = 0.7152;
                blue = 0.0722;
                total = 1.0;
            }

            return (red * r + green * g + blue * b) / total;
        }

        /// <summary>
        /// Modifies values in place, and the order of the stages matters. The levels percentiles
        /// are measured after denoise and equalization, and the detail filters act on the
        /// tone-mapped result. A null settings object falls back to the defaults, and a disabled
        /// settings object leaves values untouched.
        /// </summary>
        private static void ApplyPhotoStudioPreprocessing(
            double[] values,
            byte[] alpha,
            int width,
            int height,
            PhotoStudioSettings settings,
            bool preserveTransparency,
            CancellationToken cancellationToken)
        {
            PhotoStudioSettings p = settings ?? PhotoStudioSettings.CreateDefault();
            if (!p.Enabled || width <= 0 || height <= 0)
            {
                return;
            }

            int pixelCount = checked(width * height);
            if (p.Denoise > 0.1)
            {
                // Denoise sets both the window and the mix. At 50, the radius is round(2.79) = 3
                // and the blend is 0.5. At 100, the radius is 5 and the blend is capped at 0.85,
                // so at least 15% of the original pixel always remains.
                int radius = Math.Clamp((int)Math.Round(1.0 + p.Denoise / 28.0), 1, 5);
                double blend = Math.Clamp(p.Denoise / 100.0, 0, 0.85);
                ApplyPhotoStudioBoxBlend(values, alpha, width, height, radius, blend, preserveTransparency, cancellationToken);
            }

            if (p.AutoRefineStrength > 0.1)
            {
                // The tile count is limited to 4..24 and the clip limit to 0.5..8. Strength is a
                // 0..1 fraction blending the equalized value with the current one.
                ApplyPhotoStudioClahe(
                    values,
                    alpha,
                    width,
                    height,
                    Math.Clamp((int)Math.Round(p.AutoRefineTiles), 4, 24),
                    Math.Clamp(p.AutoRefineClipLimit, 0.5, 8.0),
                    Math.Clamp(p.AutoRefineStrength / 100.0, 0, 1),
                    preserveTransparency,
                    cancellationToken);
            }

            double black = p.InputBlack;
            double white = p.InputWhite;
            if (p.AutoLevels)
            {
                // With auto levels on, the measured 0.5%/99.5% percentiles can only be tightened
                // by the manual inputs. Example: measured 20/230 with manual 0/255 gives 20/230.
                // Manual 40/200 gives 40/200.
                FindPhotoStudioPercentileLevels(values, alpha, pixelCount, preserveTransparency, out black, out white);
                black = Math.Max(black, Math.Clamp(p.InputBlack, 0, 254));
                white = Math.Min(white, Math.Clamp(p.InputWhite, black + 1, 255));
            }
            else
            {
                black = Math.Clamp(p.InputBlack, 0, 254);
                white = Math.Clamp(p.InputWhite, black + 1, 255);
            }

            // The output range is kept at least one level wide. Black 20 and white 235 map the
            // normalized 0..1 onto 20..235 at the end of the loop.
            double outBlack = Math.Clamp(p.OutputBlack, 0, 254);
            double outWhite = Math.Clamp(p.OutputWhite, outBlack + 1, 255);
            double outputBlack01 = outBlack / 255.0;
            double outputWhite01 = outWhite / 255.0;
            // Exposure is given in stops: +1 doubles the normalized value and -1 halves it, before
            // the result is clamped.
            double exposure = Math.Pow(2.0, Math.Clamp(p.ExposureStops, -3.0, 3.0));
            double brightness = Math.Clamp(p.BrightnessPercent / 100.0, -1.0, 1.0);
            double contrast = Math.Clamp(p.ContrastPercent / 100.0, -1.0, 1.0);
            double gamma = Math.Clamp(p.MidtoneGamma, 0.25, 4.0);
            double shadows = Math.Clamp(p.Shadows / 100.0, -1.0, 1.0);
            double highlights = Math.Clamp(p.Highlights / 100.0, -1.0, 1.0);
            double midtoneLift = Math.Clamp(p.MidtoneLift / 100.0, -1.0, 1.0);
            double filmContrast = Math.Clamp(p.FilmContrast / 100.0, -0.8, 1.2);
            double toneMidpoint = Math.Clamp(p.ToneMapMidpoint / 100.0, 0.05, 0.95);
            double toneStrength = Math.Clamp(p.ToneMapStrength / 100.0, 0, 1);
            double highlightProtection = Math.Clamp(p.HighlightProtection / 100.0, 0, 1);
            double whiteProtection = Math.Clamp(p.WhiteProtection / 100.0, 0, 0.25);
            // The level span is kept at least 1, so the division stays finite even when white does
            // not exceed black.
            double denominator = Math.Max(1.0, white - black);

            for (int i = 0; i < pixelCount; i++)
            {
                // Cancellation is polled once every 16384 pixels rather than per pixel.
                if ((i & 0x3FFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (preserveTransparency && alpha[i] < 8)
                {
                    values[i] = 255;
                    continue;
                }

                // Levels normalize the value to 0..1. With black 20 and white 230, an input of 125
                // becomes 105 / 210 = 0.5.
                double value = Math.Clamp((values[i] - black) / denominator, 0, 1);
                value = Math.Clamp(value * exposure + brightness, 0, 1);
                if (Math.Abs(contrast) > 0.0001)
                {
                    // Positive contrast is amplified by 1.6 and negative contrast applies
                    // directly. At +0.5 the factor is 1.8, so 0.7 becomes 0.86. At -0.5 the factor
                    // is 0.5, so 0.7 becomes 0.6.
                    double factor = contrast >= 0 ? 1.0 + contrast * 1.6 : 1.0 + contrast;
                    value = Math.Clamp((value - 0.5) * factor + 0.5, 0, 1);
                }

                // The squared masks confine the shadow and highlight shifts to their ends of the
                // range. At a value of 0.2 with shadows +1, the dark mask is 0.64 and the value
                // rises by 0.243, while highlights barely move it.
                double darkMask = Math.Pow(1.0 - value, 2.0);
                double lightMask = Math.Pow(value, 2.0);
                value += shadows * darkMask * 0.38;
                value += highlights * lightMask * 0.38;
                value = Math.Clamp(value, 0, 1);

                // Gamma above 1 brightens the midtones: with gamma 2, 0.25 becomes 0.5. The lift
                // term 4v(1-v) peaks at 1 when v is 0.5, so the midtone lift moves values by at
                // most 0.22.
                value = Math.Pow(value, 1.0 / gamma);
                value += midtoneLift * (4.0 * value * (1.0 - value)) * 0.22;
                value = Math.Clamp(value, 0, 1);

                if (Math.Abs(filmContrast) > 0.0001)
                {
                    double factor = 1.0 + filmContrast;
                    value = (value - 0.5) * factor + 0.5;
                    value = Math.Clamp(value, 0, 1);
                }

                if (toneStrength > 0)
                {
                    // This piecewise-linear curve sends the chosen midpoint to 0.5 and keeps 0 and
                    // 1 fixed. With a midpoint of 0.3, the value 0.15 maps to 0.25 and 0.65 maps
                    // to 0.75. Strength blends the curve with the unshaped value.
                    double shaped = value <= toneMidpoint
                        ? 0.5 * (value / toneMidpoint)
                        : 0.5 + 0.5 * ((value - toneMidpoint) / (1.0 - toneMidpoint));
                    value = Math.Clamp(value * (1.0 - toneStrength) + shaped * toneStrength, 0, 1);
                }

                // Above the 0.68 knee, the value is replaced by an exponential ease-out that keeps
                // 0.68 and 1.0 fixed. At 0.84 the mask is 0.5 and the curve gives 0.68 + 0.32 ×
                // 0.750 ≈ 0.92. The protection amount blends that with the unprotected value.
                if (highlightProtection > 0 && value > 0.68)
                {
                    const double knee = 0.68;
                    double mask = Math.Clamp((value - knee) / 0.32, 0, 1);
                    double protected01 = knee + 0.32 * (1.0 - Math.Exp(-2.2 * mask)) / (1.0 - Math.Exp(-2.2));
                    value = value * (1.0 - highlightProtection) + protected01 * highlightProtection;
                }

                value = outputBlack01 + value * (outputWhite01 - outputBlack01);
                // Results are stored back on the 0..255 scale, which the later filters and the
                // caller expect.
                values[i] = Math.Clamp(value * 255.0, 0, 255);
            }

            if (Math.Abs(p.LocalContrast) > 0.1)
            {
                // Local contrast, clarity and sharpening all use the same unsharp-style filter
                // with different radius ranges and gains. LocalContrast 100 becomes a gain of 0.72
                // and Clarity 100 becomes 0.62. Only the sharpening pass uses a threshold, so
                // low-amplitude detail is left alone.
                int radius = Math.Clamp((int)Math.Round(p.LocalContrastRadius), 2, 40);
                double amount = Math.Clamp(p.LocalContrast / 100.0, -1.0, 1.5) * 0.72;
                ApplyPhotoStudioLocalContrast(values, alpha, width, height, radius, amount, 0, preserveTransparency, cancellationToken);
            }

            if (Math.Abs(p.Clarity) > 0.1)
            {
                int radius = Math.Clamp((int)Math.Round(p.ClarityRadius), 1, 20);
                double amount = Math.Clamp(p.Clarity / 100.0, -1, 1) * 0.62;
                ApplyPhotoStudioLocalContrast(values, alpha, width, height, radius, amount, 0, preserveTransparency, cancellationToken);
            }

            if (p.SharpenAmount > 0.1)
            {
                int radius = Math.Clamp((int)Math.Round(p.SharpenRadius), 1, 20);
                // A sharpen amount of 150 gives a gain of 1.5. With a threshold of 10, a pixel 20
                // above its local mean moves up 30, while one only 5 above is left unchanged.
                double amount = Math.Clamp(p.SharpenAmount / 100.0, 0, 3.0);
                double threshold = Math.Clamp(p.SharpenThreshold, 0, 80);
                ApplyPhotoStudioLocalContrast(values, alpha, width, height, radius, amount, threshold, preserveTransparency, cancellationToken);
            }

            // The white cutoff is at most 25% below full white. Protection 0.1 snaps everything at
            // or above 229.5 to pure 255. Transparent pixels are also re-whitened here, after the
            // detail filters.
            if (whiteProtection > 0)
            {
                double cutoff = 255.0 * (1.0 - whiteProtection);
                for (int i = 0; i < pixelCount; i++)
                {
                    if ((i & 0x3FFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    if (preserveTransparency && alpha[i] < 8)
                    {
                        values[i] = 255;
                    }
                    else if (values[i] >= cutoff)
                    {
                        values[i] = 255;
                    }
                }
            }
        }

        /// <summary>
        /// Applies contrast-limited adaptive histogram equalization on the 0..255 scale. It builds
        /// one clipped lookup table per tile, then bilinearly blends the four nearest tile tables
        /// for each pixel. Images one pixel wide or tall, and near-zero strength, are returned
        /// unchanged.
        /// </summary>
        private static void ApplyPhotoStudioClahe(
            double[] values,
            byte[] alpha,
            int width,
            int height,
            int tileCount,
            double clipLimit,
            double strength,
            bool preserveTransparency,
            CancellationToken cancellationToken)
        {
            if (width <= 1 || height <= 1 || strength <= 0.0001)
            {
                return;
            }

            // Each axis gets between 2 and 32 tiles but never more tiles than pixels, except that
            // 2 is the floor. A width of 3 with 8 tiles requested gives 3 tiles across.
            int tilesX = Math.Clamp(tileCount, 2, Math.Max(2, Math.Min(32, width)));
            int tilesY = Math.Clamp(tileCount, 2, Math.Max(2, Math.Min(32, height)));
            byte[] maps = new byte[checked(tilesX * tilesY * 256)];

            for (int ty = 0; ty < tilesY; ty++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Integer division spreads the remainder pixels over the tiles and keeps each tile
                // at least one pixel. A height of 100 with 8 tiles gives rows 0..11 for the first
                // tile and 87..99 for the last.
                int y0 = ty * height / tilesY;
                int y1 = Math.Max(y0 + 1, (ty + 1) * height / tilesY);
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int x0 = tx * width / tilesX;
                    int x1 = Math.Max(x0 + 1, (tx + 1) * width / tilesX);
                    int[] histogram = new int[256];
                    int samples = 0;
                    for (int y = y0; y < y1; y++)
                    {
                        int row = y * width;
                        for (int x = x0; x < x1; x++)
                        {
                            int i = row + x;
                            if (preserveTransparency && alpha[i] < 8)
                            {
                                continue;
                            }

                            histogram[Math.Clamp((int)Math.Round(values[i]), 0, 255)]++;
                            samples++;
                        }
                    }

                    int mapOffset = (ty * tilesX + tx) * 256;
                    // A tile with at most one opaque sample gets an identity table, so its pixels
                    // keep their value in the blend.
                    if (samples <= 1)
                    {
                        for (int i = 0; i < 256; i++)
                        {
                            maps[mapOffset + i] = (byte)i;
                        }
                        continue;
                    }

                    // The clip is a multiple of the tile's mean bin count. With 4096 samples and a
                    // limit of 2, each bin is capped at 32 and the overflow is counted as excess.
                    int localClip = Math.Max(1, (int)Math.Round(clipLimit * samples / 256.0));
                    int excess = 0;
                    for (int i = 0; i < 256; i++)
                    {
                        if (histogram[i] > localClip)
                        {
                            excess += histogram[i] - localClip;
                            histogram[i] = localClip;
                        }
                    }

                    // The clipped excess is spread back so the total count is preserved. For an
                    // excess of 300, every bin gets 1 and the other 44 units go one each to bins
                    // spaced about 5.8 apart (0, 5, 11, ...).
                    int uniform = excess / 256;
                    int remainder = excess % 256;
                    if (uniform > 0)
                    {
                        for (int i = 0; i < 256; i++)
                        {
                            histogram[i] += uniform;
                        }
                    }

                    if (remainder > 0)
                    {
                        double step = 256.0 / remainder;
                        for (int i = 0; i < remainder; i++)
                        {
                            int bin = Math.Min(255, (int)Math.Floor(i * step));
                            histogram[bin]++;
                        }
                    }

                    // Subtracting the count up to the first occupied bin makes that bin map to 0,
                    // and the full cumulative total map to 255. If every sample lies in one bin,
                    // the table falls back to identity.
                    int cumulative = 0;
                    int firstNonZero = -1;
                    int total = histogram.Sum();
                    for (int i = 0; i < 256; i++)
                    {
                        cumulative += histogram[i];
                        if (firstNonZero < 0 && cumulative > 0)
                        {
                            firstNonZero = cumulative;
                        }

                        double mapped = total <= firstNonZero
                            ? i
                            : (cumulative - firstNonZero) / (double)(total - firstNonZero) * 255.0;
                        maps[mapOffset + i] = (byte)Math.Clamp((int)Math.Round(mapped), 0, 255);
                    }
                }
            }

            int pixelCount = checked(width * height);
            // A pooled copy preserves the pre-equalization values. The interpolation reads source,
            // so earlier writes to values never feed later pixels.
            double[] source = System.Buffers.ArrayPool<double>.Shared.Rent(pixelCount);
            Array.Copy(values, source, pixelCount);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Tile centers sit at half-tile offsets. With a height of 100 and 8 tiles, row
                    // 50 gives 3.54: it lies between tiles 3 and 4, with weight 0.54 toward 4. Row
                    // 0 gives a negative position, which clamps to tile 0 with weight 0.
                    double tyFloat = ((y + 0.5) * tilesY / height) - 0.5;
                    int ty0 = Math.Clamp((int)Math.Floor(tyFloat), 0, tilesY - 1);
                    int ty1 = Math.Min(tilesY - 1, ty0 + 1);
                    double wy = Math.Clamp(tyFloat - ty0, 0, 1);
                    // At the last tile the two neighbours coincide, so the weight is zeroed and
                    // the edge pixels use that single table.
                    if (ty0 == ty1)
                    {
                        wy = 0;
                    }

                    for (int x = 0; x < width; x++)
                    {
                        int i = y * width + x;
                        if (preserveTransparency && alpha[i] < 8)
                        {
                            continue;
                        }

                        double txFloat = ((x + 0.5) * tilesX / width) - 0.5;
                        int tx0 = Math.Clamp((int)Math.Floor(txFloat), 0, tilesX - 1);
                        int tx1 = Math.Min(tilesX - 1, tx0 + 1);
                        double wx = Math.Clamp(txFloat - tx0, 0, 1);
                        if (tx0 == tx1)
                        {
                            wx = 0;
                        }

                        // The lookup uses the pixel's rounded original level in all four tables,
                        // and the blend by position avoids visible seams at tile borders.
                        int bin = Math.Clamp((int)Math.Round(source[i]), 0, 255);
                        double m00 = maps[(ty0 * tilesX + tx0) * 256 + bin];
                        double m10 = maps[(ty0 * tilesX + tx1) * 256 + bin];
                        double m01 = maps[(ty1 * tilesX + tx0) * 256 + bin];
                        double m11 = maps[(ty1 * tilesX + tx1) * 256 + bin];
                        double top = m00 + (m10 - m00) * wx;
                        double bottom = m01 + (m11 - m01) * wx;
                        double equalized = top + (bottom - top) * wy;
                        values[i] = Math.Clamp(source[i] * (1.0 - strength) + equalized * strength, 0, 255);
                    }
                }
            }
            finally
            {
                System.Buffers.ArrayPool<double>.Shared.Return(source);
            }
        }

        /// <summary>
        /// Finds the 0.5th and 99.5th percentile levels among opaque pixels, for auto levels. With
        /// fewer than 10 samples, the result is the full range 0..255.
        /// </summary>
        private static void FindPhotoStudioPercentileLevels(
            double[] values,
            byte[] alpha,
            int count,
            bool preserveTransparency,
            out double black,
            out double white)
        {
            int[] histogram = new int[256];
            int samples = 0;
            for (int i = 0; i < count; i++)
            {
                if (preserveTransparency && alpha[i] < 8)
                {
                    continue;
                }

                histogram[Math.Clamp((int)Math.Round(values[i]), 0, 255)]++;
                samples++;
            }

            if (samples < 10)
            {
                black = 0;
                white = 255;
                return;
            }

            // With 10000 samples, black is the first level whose cumulative count reaches 50 and
            // white the first reaching 9950. Both targets are at least 1.
            int blackTarget = Math.Max(1, (int)Math.Round(samples * 0.005));
            int whiteTarget = Math.Max(1, (int)Math.Round(samples * 0.995));
            int cumulative = 0;
            int foundBlack = 0;
            int foundWhite = 255;

            for (int i = 0; i < 256; i++)
            {
                cumulative += histogram[i];
                if (cumulative >= blackTarget)
                {
                    foundBlack = i;
                    break;
                }
            }

            cumulative = 0;
            for (int i = 0; i < 256; i++)
            {
                cumulative += histogram[i];
                if (cumulative >= whiteTarget)
                {
                    foundWhite = i;
                    break;
                }
            }

            // A spread of 4 levels or less would stretch almost nothing into the full range, so
            // the result falls back to 0..255.
            if (foundWhite <= foundBlack + 4)
            {
                foundBlack = 0;
                foundWhite = 255;
            }

            black = foundBlack;
            white = foundWhite;
        }

        /// <summary>
        /// Blends each opaque pixel with the mean of its square window of side 2 × radius + 1.
        /// Windows are clipped at the image borders, and the mean is taken over the pixels actually
        /// covered. Averages come from an integral image built from a copy, so every pixel sees the
        /// unfiltered input.
        /// </summary>
        private static void ApplyPhotoStudioBoxBlend(
            double[] values,
            byte[] alpha,
            int width,
            int height,
            int radius,
            double blend,
            bool preserveTransparency,
            CancellationToken cancellationToken)
        {
            int pixelCount = checked(width * height);
            double[] source = System.Buffers.ArrayPool<double>.Shared.Rent(pixelCount);
            Array.Copy(values, source, pixelCount);
            try
            {
                double[] integral = BuildPhotoStudioIntegral(source, width, height, cancellationToken);
                try
                {
                    int stride = width + 1;
                    for (int y = 0; y < height; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int y0 = Math.Max(0, y - radius);
                        int y1 = Math.Min(height - 1, y + radius);
                        for (int x = 0; x < width; x++)
                        {
                            int i = y * width + x;
                            if (preserveTransparency && alpha[i] < 8)
                            {
                                continue;
                            }

                            int x0 = Math.Max(0, x - radius);
                            int x1 = Math.Min(width - 1, x + radius);
                            // At a corner with radius 3, the clipped window is 4 × 4, so n is 16
                            // rather than 49.
                            int n = (x1 - x0 + 1) * (y1 - y0 + 1);
                            // Four lookups give the window sum in constant time. The table is
                            // offset by one row and one column, so x0 and y0 index the sums just
                            // before the window.
                            double sum = integral[(y1 + 1) * stride + x1 + 1]
                                       - integral[y0 * stride + x1 + 1]
                                       - integral[(y1 + 1) * stride + x0]
                                       + integral[y0 * stride + x0];
                            double average = sum / Math.Max(1, n);
                            values[i] = Math.Clamp(source[i] * (1.0 - blend) + average * blend, 0, 255);
                        }
                    }
                }
                finally
                {
                    System.Buffers.ArrayPool<double>.Shared.Return(integral);
                }
            }
            finally
            {
                System.Buffers.ArrayPool<double>.Shared.Return(source);
            }
        }

        /// <summary>
        /// Adds amount times the difference between each pixel and its clipped local mean. A
        /// positive amount boosts detail and a negative amount flattens it. Differences smaller
        /// than threshold are skipped, and a threshold of 0 processes every pixel.
        /// </summary>
        private static void ApplyPhotoStudioLocalContrast(
            double[] values,
            byte[] alpha,
            int width,
            int height,
            int radius,
            double amount,
            double threshold,
            bool preserveTransparency,
            CancellationToken cancellationToken)
        {
            int pixelCount = checked(width * height);
            double[] source = System.Buffers.ArrayPool<double>.Shared.Rent(pixelCount);
            Array.Copy(values, source, pixelCount);
            try
            {
                double[] integral = BuildPhotoStudioIntegral(source, width, height, cancellationToken);
                try
                {
                    int stride = width + 1;
                    for (int y = 0; y < height; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int y0 = Math.Max(0, y - radius);
                        int y1 = Math.Min(height - 1, y + radius);
                        for (int x = 0; x < width; x++)
                        {
                            int i = y * width + x;
                            if (preserveTransparency && alpha[i] < 8)
                            {
                                continue;
                            }

                            int x0 = Math.Max(0, x - radius);
                            int x1 = Math.Min(width - 1, x + radius);
                            int n = (x1 - x0 + 1) * (y1 - y0 + 1);
                            double sum = integral[(y1 + 1) * stride + x1 + 1]
                                       - integral[y0 * stride + x1 + 1]
                                       - integral[(y1 + 1) * stride + x0]
                                       + integral[y0 * stride + x0];
                            double average = sum / Math.Max(1, n);
                            // For a source of 140 over a mean of 120, the detail is 20. With an
                            // amount of 0.72 the pixel becomes 154.4, still clamped to 0..255.
                            double detail = source[i] - average;
                            if (Math.Abs(detail) < threshold)
                            {
                                continue;
                            }

                            values[i] = Math.Clamp(source[i] + detail * amount, 0, 255);
                        }
                    }
                }
                finally
                {
                    System.Buffers.ArrayPool<double>.Shared.Return(integral);
                }
            }
            finally
            {
                System.Buffers.ArrayPool<double>.Shared.Return(source);
            }
        }

        /// <summary>
        /// Builds a summed-area table with one extra leading row and column of zeros. The entry at
        /// (y + 1) * (width + 1) + x + 1 holds the sum of all values in rows 0..y and columns 0..x.
        /// The array is rented from the shared pool and the caller must return it.
        /// </summary>
        private static double[] BuildPhotoStudioIntegral(
            double[] values,
            int width,
            int height,
            CancellationToken cancellationToken)
        {
            int stride = width + 1;
            int integralLength = checked(stride * (height + 1));
            double[] integral = System.Buffers.ArrayPool<double>.Shared.Rent(integralLength);
            // Rented arrays keep old contents, and the zero border row and column are read as
            // sums, so the used span is cleared first.
            Array.Clear(integral, 0, integralLength);
            for (int y = 0; y < height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double rowSum = 0;
                int source = y * width;
                int target = (y + 1) * stride;
                int previous = y * stride;
                for (int x = 0; x < width; x++)
                {
                    rowSum += values[source + x];
                    // Each entry is the one above plus the running sum of the current row, which
                    // yields the two-dimensional prefix sum in a single pass.
                    integral[target + x + 1] = integral[previous + x + 1] + rowSum;
                }
            }

            return integral;
        }
}
}
