/*
 * Validates a trace request and forwards it, with its cancellation token, to an engine: the
 * injected one, or a new OpenCvImageTraceEngine when none is given. The returned task comes
 * straight from the engine.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania.ImageTracing
{
    public sealed class ImageTraceService
    {
        private readonly IImageTraceEngine _engine;

        public ImageTraceService(IImageTraceEngine? engine = null)
        {
            _engine = engine ?? new OpenCvImageTraceEngine();
        }

        public Task<ImageTraceResult> TraceAsync(ImageTraceRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return _engine.TraceAsync(request, cancellationToken);
        }
    }
}
