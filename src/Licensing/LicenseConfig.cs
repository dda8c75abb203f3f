/*
 * Fixed values that Verify checks entitlements against: the product identifier, the signing public
 * key and the trial length.
 */
namespace Twinpane.WinUI.Licensing;

/// <summary>Fixed licensing settings for Twinpane.</summary>
public static class LicenseConfig
{
    public const string Product = "twinpane";
    public const string Endpoint = "https://activation.example/twinpane/activate";
    public const string PublicKeyBase64 = "BisayI9bopmYxNiqa7UnKxmDJcBGvhsffUfJnY5G27o=";
    /// <summary>
    /// This is 1,209,600 seconds, which is 14 days; a trial's expiry must be exactly this long
    /// after its issue time.
    /// </summary>
    public const double TrialSeconds = 1.2096e+06;
}
