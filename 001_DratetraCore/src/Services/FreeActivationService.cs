/*
 * Activation service that reports licensed unconditionally, with no code checks.
 */
namespace Dratetra.Core.Services;

/// <summary>免费版:恒 IsLicensed=true(无授权码逻辑)。</summary>
public sealed class FreeActivationService : IActivationService
{
    public bool IsLicensed { get => true; }
}
