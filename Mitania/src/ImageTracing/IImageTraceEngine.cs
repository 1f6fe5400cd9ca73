namespace Mitania.ImageTracing;

/// <summary>
/// Name identifies the engine; TraceAsync can be cancelled through the token.
/// </summary>
public interface IImageTraceEngine
{
    string Name { get; }
    Task<ImageTraceResult> TraceAsync(ImageTraceRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Receives traced paths to be added to the canvas.
/// </summary>
public interface IImageTraceCanvasSink
{
    Task AddPathsAsync(IReadOnlyList<TracedPath> paths, CancellationToken cancellationToken = default);
}
