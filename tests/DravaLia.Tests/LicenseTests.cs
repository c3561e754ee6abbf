/*
 * Checks that CommercialLicense.Check refuses a key in two cases and returns no licence each time.
 * With no server it names the missing LicenseServer setting, and with the configured server it
 * gives the refusal message.
 */
namespace DravaLia.Tests;

public class LicenseTests
{
    [Fact]
    public void EveryKeyIsRefused()
    {
        Assert.False(CommercialLicense.Check(null, "ANY-KEY", out var license, out var message));
        Assert.Null(license);
        Assert.Contains("LicenseServer", message);
        // The shipped setting points at the licence server, which refuses.
        Assert.False(CommercialLicense.Check(System.Configuration.ConfigurationManager.AppSettings["LicenseServer"], "ANY-KEY", out license, out message));
        Assert.Null(license);
        Assert.Contains("Key không hợp lệ", message);
    }
}
