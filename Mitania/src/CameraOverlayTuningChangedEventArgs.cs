/*
 * Event payload for a change to the camera overlay tuning. It carries the fine X and Y workspace
 * offsets in millimetres and a quality mode string, all set in the constructor and read-only
 * afterwards.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Media;
using System.Windows;
using System.Windows.Controls;

using OpenCvSharp;

using SkiaSharp;
using SkiaSharp.Views.WPF;


namespace Mitania;

internal sealed class CameraOverlayTuningChangedEventArgs : EventArgs
{
    public CameraOverlayTuningChangedEventArgs(double offsetXmm, double offsetYmm, string qualityMode)
    {
        OffsetXmm = offsetXmm;
        OffsetYmm = offsetYmm;
        QualityMode = qualityMode;
    }

    public double OffsetXmm { get; }
    public double OffsetYmm { get; }
    public string QualityMode { get; }
}
