/*
 * Records a diagnostic trail of user actions through CrashReportService. It logs an entry at
 * initialization and a snapshot once the window loads, and it hooks preview mouse and key handlers
 * on the whole window. The mouse-down handler flushes pending zoom tracking first. It then
 * classifies the clicked element into an area, which may be skipped, and remembers the time, tool
 * and area of logged clicks. Finally it records the button, area, tool, canvas position and
 * selection counts. Exceptions in that handler are swallowed, so tracking failures do not disturb
 * input.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SkiaSharp;
using OpenCvSharp;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using IDataObject = System.Windows.IDataObject;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Application = System.Windows.Application;
using NumericTextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Path = System.Windows.Shapes.Path;
using Size = System.Windows.Size;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;
using Keyboard = System.Windows.Input.Keyboard;
using Drawing = System.Drawing;
using PixelFormat = System.Windows.Media.PixelFormat;
using Window = System.Windows.Window;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Preview events tunnel from the window before child controls see them, so input is logged
        /// even when a control later marks it handled.
        /// </summary>
        private void InitializeDiagnosticActionTracking()
        {
            CrashReportService.TrackAction("MainWindow inizializzata");
            Loaded += (_, _) => TrackDiagnosticSnapshot("Finestra principale caricata");
            PreviewMouseDown += MainWindow_DiagnosticPreviewMouseDown;
            PreviewMouseUp += MainWindow_DiagnosticPreviewMouseUp;
            PreviewMouseWheel += MainWindow_DiagnosticPreviewMouseWheel;
            PreviewKeyDown += MainWindow_DiagnosticPreviewKeyDown;
        }

        private void MainWindow_DiagnosticPreviewMouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The flush runs before the skip check, so it also happens for clicks that are not
                // logged.
                FlushPendingDiagnosticZoom();
                string area = DescribeDiagnosticArea(e.OriginalSource);
                if (ShouldSkipDiagnosticMouseAction(area))
                    return;

                // These fields are updated only for clicks that pass the skip check.
                _lastDiagnosticMouseActionUtc = DateTime.UtcNow;
                _lastDiagnosticMouseTool = _currentTool;
                _lastDiagnosticMouseArea = area;

                bool canInspectAsCanvas = IsDiagnosticCanvasArea(area);
                string canvasSuffix = string.Empty;
                if (canInspectAsCanvas)
                {
                    // Canvas coordinates are added only for canvas areas, formatted with up to two
                    // decimals, such as "canvas X 12.5, Y 3".
                    Point point = e.GetPosition(WorkspaceCanvas);
                    canvasSuffix = $" | canvas X {point.X:0.##}, Y {point.Y:0.##}";
                }

                CrashReportService.TrackAction(
                    $"Mouse down: {e.ChangedButton} | area {area} | tool {_currentTool}{canvasSuffix} | selezionati {_selectedItems.Count}/{_workspaceItems.Count}");
            }
            catch
            {
            }
        }
    }
}
