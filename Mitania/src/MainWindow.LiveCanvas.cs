/*
 * Runs the phone remote. A button starts a LiveCanvasServer on a LiveCanvasSession whose callbacks
 * expose workspace state, job preview, camera JPEGs, laser start and stop, and remote commands,
 * and then shows a pairing window. The session, server and window fields are set together once the
 * server has started. StopLiveCanvasSessionAsync clears them together when the pairing window or
 * the main window closes. Camera frames come from a JPEG cache guarded by _liveCanvasJpegSync, and
 * runtime state is read on the UI thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OpenCvSharp;
using Mitania.Licensing;
using Mitania.LiveCanvas;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// A flag ensures the push-to-talk setup and the Closed handler are registered only once,
    /// however often this is called.
    /// </summary>
    private void InitializeLiveCanvasIntegration()
    {
        if (_liveCanvasIntegrationInitialized)
        {
            return;
        }

        _liveCanvasIntegrationInitialized = true;
        InitializeRemoteVoiceKeyboardPushToTalk();

        if (LiveCanvasMenuItem is not null)
        {
            LiveCanvasMenuItem.Header = Loc.T("Mitania Remote...");
            LiveCanvasMenuItem.ToolTip = Loc.T("Apre la pulsantiera completa e sincronizzata di Mitania sul telefono tramite QR.");
        }

        if (LiveCanvasToolbarButton is not null)
        {
            LiveCanvasToolbarButton.ToolTip = Loc.T("Mitania Remote: comandi sincronizzati sul telefono e microfono push-to-talk da tastiera.");
        }

        Closed += async (_, _) => await StopLiveCanvasSessionAsync(closeWindow: true);
    }

    /// <summary>
    /// A second click reuses the running session: the existing window is restored or shown again
    /// for pairing, and no new server is started.
    /// </summary>
    private async void OpenLiveCanvas_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFeatureAvailable(ProductFeature.Remote, "Mitania Remote")) return;
        if (_liveCanvasWindow is not null)
        {
            if (_liveCanvasWindow.IsVisible)
            {
                if (_liveCanvasWindow.WindowState == WindowState.Minimized)
                {
                    _liveCanvasWindow.WindowState = WindowState.Normal;
                }

                _liveCanvasWindow.Activate();
            }
            else
            {
                _liveCanvasWindow.ShowForPairing();
            }
            return;
        }

        _appConfig.Normalize();

        LiveCanvasSession? session = null;
        LiveCanvasServer? server = null;
        try
        {
            PrepareLiveCanvasCameraBridge();

            session = new LiveCanvasSession(new LiveCanvasSessionCallbacks
            {
                GetRuntimeState = GetLiveCanvasRuntimeStateThreadSafe,
                GetJobPreview = GetLiveCanvasJobPreviewThreadSafe,
                GetCameraJpeg = GetLiveCanvasCameraJpeg,
                RequestLaserStart = QueueLiveCanvasLaserStart,
                RequestLaserStop = QueueLiveCanvasLaserStop,
                GetRemoteCommands = GetMobileRemoteCommandsThreadSafe,
                GetWorkspaceControlState = GetMobileRemoteWorkspaceControlStateThreadSafe,
                ExecuteRemoteCommandAsync = ExecuteMobileRemoteCommandAsync
            });

            server = new LiveCanvasServer(session);
            await server.StartAsync(preferredPort: 48736);

            // The fields are set only after the server has started. A failure earlier leaves them
            // null, and the catch disposes only the local objects and clears the camera cache.
            _liveCanvasSession = session;
            _liveCanvasServer = server;
            _liveCanvasWindow = new LiveCanvasWindow(session, _uiPreferences.Theme == ThemeMode.Light)
            {
                Owner = this
            };
            _liveCanvasWindow.Closed += LiveCanvasWindow_Closed;
            _liveCanvasWindow.ShowForPairing();

            if (LiveCanvasToolbarButton is not null)
            {
                // Full opacity marks the remote as active, and StopLiveCanvasSessionAsync dims it
                // back to 0.76.
                LiveCanvasToolbarButton.Opacity = 1.0;
            }

            UpdateStatus("Mitania Remote attivo: scansiona il QR con lo smartphone.");
        }
        catch (Exception ex)
        {
            if (server is not null)
            {
                await server.DisposeAsync();
            }
            session?.Dispose();
            StopLiveCanvasCameraBridge();

            Mitania.Localization.LocalizedMessageBox.Show(
                this,
                "Mitania Remote non è stato avviato.\n\n" + ex.Message + "\n\nSe Windows mostra una richiesta firewall, consenti Mitania sulle reti private.",
                "Mitania Remote",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs when the pairing window itself closes, so closeWindow is false because the window is
    /// already closing.
    /// </summary>
    private async void LiveCanvasWindow_Closed(object? sender, EventArgs e)
    {
        await StopLiveCanvasSessionAsync(closeWindow: false);
    }

    /// <summary>
    /// The fields are copied and nulled before any await, so a repeated or overlapping call finds
    /// nothing left to stop. The Closed handler is detached before Close so closing here does not
    /// trigger a second stop. Push-to-talk is switched off while the session is still alive.
    /// </summary>
    private async Task StopLiveCanvasSessionAsync(bool closeWindow)
    {
        var window = _liveCanvasWindow;
        var server = _liveCanvasServer;
        var session = _liveCanvasSession;

        if (session is not null)
        {
            session.SetVoicePushToTalk(false, out _);
        }

        _liveCanvasWindow = null;
        _liveCanvasServer = null;
        _liveCanvasSession = null;

        if (closeWindow && window is not null)
        {
            window.Closed -= LiveCanvasWindow_Closed;
            window.Close();
        }

        if (server is not null)
        {
            await server.DisposeAsync();
        }

        session?.Dispose();
        StopLiveCanvasCameraBridge();

        if (LiveCanvasToolbarButton is not null)
        {
            LiveCanvasToolbarButton.Opacity = 0.76;
        }

        UpdateStatus("Sessione Mitania Remote terminata.");
    }

    /// <summary>
    /// Records the message shown on the phone when no camera frame or overlay source is available.
    /// An empty string means the camera is ready.
    /// </summary>
    private void PrepareLiveCanvasCameraBridge()
    {
        _liveCanvasCameraError = HasLatestCameraWorkspaceFrame() && _cameraOverlayFrameSource is not null
            ? string.Empty
            : "Webcam non attiva. Per visualizzarla sul telefono, attiva prima Overlay camera in Mitania.";
    }

    private void StopLiveCanvasCameraBridge()
    {
        lock (_liveCanvasJpegSync)
        {
            _liveCanvasCachedJpeg = null;
            _liveCanvasCachedJpegUtc = DateTime.MinValue;
        }

        _liveCanvasCameraError = string.Empty;
    }

    /// <summary>
    /// Encodes the latest camera frame as JPEG at most about once per 95 ms and reuses the cached
    /// bytes in between. When no frame is available it returns the last cached bytes, which may be
    /// null. The lock stops concurrent callers from encoding twice or reading a half-updated cache.
    /// </summary>
    private byte[]? GetLiveCanvasCameraJpeg()
    {
        lock (_liveCanvasJpegSync)
        {
            if (_liveCanvasCachedJpeg is not null && DateTime.UtcNow - _liveCanvasCachedJpegUtc < TimeSpan.FromMilliseconds(95.0))
            {
                return _liveCanvasCachedJpeg;
            }

            using var frame = GetLiveCanvasCameraFrame();
            if (frame is null || frame.Empty())
            {
                return _liveCanvasCachedJpeg;
            }

            Mat? scaled = null;
            try
            {
                var outputFrame = frame;
                var maxSide = Math.Max(frame.Width, frame.Height);
                // Frames whose longer side exceeds 1100 pixels are shrunk with area interpolation,
                // keeping the aspect ratio. For example, 1920x1080 gets a scale of 0.5729 and
                // becomes 1100x619.
                if (maxSide > 1100)
                {
                    var scale = 1100.0 / maxSide;
                    scaled = new Mat();
                    Cv2.Resize(
                        frame,
                        scaled,
                        new OpenCvSharp.Size(
                            Math.Max(1, (int)Math.Round(frame.Width * scale)),
                            Math.Max(1, (int)Math.Round(frame.Height * scale))),
                        0,
                        0,
                        InterpolationFlags.Area);
                    outputFrame = scaled;
                }

                Cv2.ImEncode(".jpg", outputFrame, out var bytes, new[]
                {
                    new ImageEncodingParam(ImwriteFlags.JpegQuality, 74)
                });
                _liveCanvasCachedJpeg = bytes;
            }
            finally
            {
                scaled?.Dispose();
            }

            // The timestamp is set only after a successful encode. A missing frame returns before
            // this point, so the next call tries for a fresh frame again.
            _liveCanvasCachedJpegUtc = DateTime.UtcNow;
            return _liveCanvasCachedJpeg;
        }
    }

    private Mat? GetLiveCanvasCameraFrame()
    {
        return CloneLatestCameraWorkspaceFrame();
    }

    /// <summary>
    /// When called from another thread, it re-enters itself through Dispatcher.Invoke and blocks
    /// until the UI thread has read the controls and fields. Missing controls fall back to
    /// defaults, and the zoom is rounded, so a scale of 1.254 reports 125 percent.
    /// </summary>
    private LiveCanvasRuntimeState GetLiveCanvasRuntimeStateThreadSafe()
    {
        if (!Dispatcher.CheckAccess())
        {
            return Dispatcher.Invoke(GetLiveCanvasRuntimeStateThreadSafe);
        }

        var (machineWidth, machineHeight) = GetConfiguredMachineArea();
        var cameraReady = HasLatestCameraWorkspaceFrame() && _cameraOverlayFrameSource is not null;
        return new LiveCanvasRuntimeState
        {
            MachineName = Environment.MachineName,
            MachineProfile = _appConfig.Machine.ProfileName,
            MachineWidth = machineWidth,
            MachineHeight = machineHeight,
            CameraReady = cameraReady,
            CameraMessage = cameraReady ? Loc.T("Webcam calibrata attiva.") : string.IsNullOrWhiteSpace(_liveCanvasCameraError) ? Loc.T("Webcam non attiva. Attiva prima Overlay camera in Mitania.") : _liveCanvasCameraError,
            LaserRunning = _mainLaserJobRunning,
            LaserProgress = MainJobProgressBar?.Value ?? 0.0,
            LaserPhase = MainJobPhaseTextBlock?.Text ?? (_mainLaserJobRunning ? "Lavorazione in corso" : "Pronto"),
            LaserTime = MainJobTimeTextBlock?.Text ?? string.Empty,
            ActiveToolId = GetMobileRemoteActiveToolId(),
            ActiveToolLabel = GetMobileRemoteActiveToolLabel(),
            SelectionCount = _selectedItems.Count,
            ObjectCount = _workspaceItems.Count,
            ZoomPercent = (int)Math.Round(ZoomScaleFromSliderValue(ZoomSlider?.Value ?? 0.0) * 100.0),
            SnapEnabled = SnapEnabledToggleButton?.IsChecked == true,
            CameraOverlayShown = _cameraOverlayShown,
            SelectedLayer = SelectedLayerNameTextBlock?.Text ?? string.Empty
        };
    }
}
