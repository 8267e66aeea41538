// Stand-in for the maker's licence check, compiled into the plugin: the real licensing is not in this code.
// It always refuses, so every run that checks the licence returns the licence message.
namespace MelveVo.Plugin.Marketplace.Skroutz;

/// <summary>
/// Licence states the plugin checks.
/// </summary>
public enum LicenseStatus
{
    Expired = 10,
    TrialExpired = 20
}

/// <summary>
/// Licence check of the plugin.
/// </summary>
public class TestDataPlugin
{
    public virtual Task<LicenseStatus> GetLicenseStatusAsync()
    {
        return Task.FromResult(LicenseStatus.Expired);
    }

    public virtual Task<string> GetMessageAboutLicenceAsync()
    {
        return Task.FromResult("No valid licence: this build carries a licence stand-in that always refuses.");
    }
}
