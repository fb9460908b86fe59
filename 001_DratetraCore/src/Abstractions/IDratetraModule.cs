/*
 * Module contract: an id, a manifest, and Run, which acts through a host.
 */
using Dratetra.Core.Modules;

namespace Dratetra.Core.Abstractions
{
    public interface IDratetraModule
    {
        string ModuleId { get; }

        ModuleManifest Manifest { get; }

        void Run(IDratetraHost host);
    }
}
