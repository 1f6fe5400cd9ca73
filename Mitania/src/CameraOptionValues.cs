using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using OpenCvSharp;

namespace Mitania;

internal static class CameraOverlayQualityModes
{
    /// <summary>
    /// These lowercase strings are compared as values, so changing their text changes what matches.
    /// </summary>
    public const string Fast = "fast";
    public const string Balanced = "balanced";
    public const string Sharp = "sharp";
}

/// <summary>
/// Source kind values are plain strings; keep them stable where they are compared or stored.
/// </summary>
internal static class CameraSourceKinds
{
    public const string LocalDevice = "device";
    public const string NetworkStream = "network";
}

/// <summary>
/// Backend tokens "dshow" and "msmf" are kept short and lowercase; "auto" leaves the backend choice
/// open.
/// </summary>
internal static class CameraBackendKinds
{
    public const string Automatic = "auto";
    public const string DirectShow = "dshow";
    public const string MediaFoundation = "msmf";
}
