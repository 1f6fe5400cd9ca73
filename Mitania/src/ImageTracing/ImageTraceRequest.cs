namespace Mitania.ImageTracing;

/// <summary>
/// One tracing job. EncodedImageBytes holds the compressed image file bytes, not raw pixels.
/// </summary>
public sealed class ImageTraceRequest
{
    public required byte[] EncodedImageBytes { get; init; }
    public ImageTraceMode Mode { get; init; } = ImageTraceMode.Auto;
    public ImageTraceOptions Options { get; init; } = new();

    /// <summary>
    /// Optional quality-first options for the OuterSilhouette pass.
    /// When null, the existing Options object is cloned with outer-silhouette-only settings.
    /// </summary>
    public ImageTraceOptions? OuterSilhouetteOptions { get; init; }

    /// <summary>
    /// Marks a preview request. Preview uses downscaled working raster and faster operations.
    /// </summary>
    public bool PreviewOnly { get; init; }
}
