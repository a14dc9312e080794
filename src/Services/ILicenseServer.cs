namespace Photoport.Services;

/// <summary>Checks a licence key or review code; the platform part supplies it.</summary>
public interface ILicenseServer
{
    /// <summary>True when the server accepts the key.</summary>
    bool Verify(string key);
}
