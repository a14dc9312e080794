// Stand-in for the licence server, which cannot be had here: it refuses every key.
using Photoport.Services;

namespace Photoport.Headless;

/// <summary>
/// Stand-in for the licence server, which can't be had here: it refuses every licence key and
/// review code.
/// </summary>
public sealed class LicenseServerStandIn : ILicenseServer
{
    public bool Verify(string key) => false;
}
