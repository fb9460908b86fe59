/*
 * Telemetry sink: each TrackedEvent is handed to Track, which returns nothing.
 */
namespace Dratetra.Core.Services
{
    public interface ITelemetryService
    {
        void Track(TrackedEvent evt);
    }
}
