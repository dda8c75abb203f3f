/*
 * Checks how a licence status is derived from an entitlement and two clocks, that verification
 * rejects an undecodable payload and a forged signature, and how the licence service behaves with
 * an empty store and with a stored forged licence. Forged builds a well-formed paid entitlement
 * whose signature no key produced, so its rejection has to come from the signature.
 */
using System.Text;
using System.Text.Json;
using Twinpane.WinUI.Licensing;

namespace Twinpane.Tests;

/// <summary>The licence gate's rules, and the service with no licence or a forged one. No request is sent.</summary>
public sealed class LicenceTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Worked case: paid, issued 400 days ago and lasting 86400 * 365 seconds, it ended 35 days
    /// before Now and needs verification. With clockSetBackHours 2, the trusted time is two hours
    /// past the clock given as now, which also needs verification.
    /// </summary>
    [Theory]
    [InlineData("trial", 1, LicenseConfig.TrialSeconds, 0, LicenseState.TrialActive, true)]
    [InlineData("trial", 20, LicenseConfig.TrialSeconds, 0, LicenseState.TrialExpired, false)]
    [InlineData("paid", 400, double.NaN, 0, LicenseState.PaidActive, true)]
    [InlineData("paid", 400, 86400 * 365, 0, LicenseState.VerificationNeeded, false)]
    [InlineData("revoked", 10, double.NaN, 0, LicenseState.Revoked, false)]
    [InlineData("paid", 10, double.NaN, 2, LicenseState.VerificationNeeded, false)]
    [InlineData("gift", 10, double.NaN, 0, LicenseState.VerificationNeeded, false)]
    public void StatusFollowsTheEntitlementAndTheTrustedClock(
        string status, double issuedDaysAgo, double lastsSeconds, double clockSetBackHours, LicenseState expected, bool permitsPaid)
    {
        var issued = Now.AddDays(-issuedDaysAgo).ToUnixTimeSeconds();
        // InlineData cannot put null into a double parameter, so NaN stands for an entitlement
        // with no end time.
        var entitlement = new Entitlement("id-1", LicenseConfig.Product, status, issued, double.IsNaN(lastsSeconds) ? null : issued + lastsSeconds);
        var trusted = Now.AddHours(clockSetBackHours);

        var result = LicenseVerifier.Status(entitlement, Now, trusted);

        Assert.Equal(expected, result.State);
        Assert.Equal(permitsPaid, result.PermitsPaid);
    }

    [Fact]
    public void VerifyRefusesAPayloadThatIsNotBase64AndASignatureThatDoesNotMatch()
    {
        // The space and the exclamation mark are not base64 characters, so the payload cannot be
        // decoded.
        Assert.Throws<LicenseException>(() => LicenseVerifier.Verify(new SignedEntitlement { Payload = "not base64!", Signature = "AAAA" }));
        Assert.Throws<LicenseException>(() => LicenseVerifier.Verify(Forged()));
    }

    [Fact]
    public async Task TheServiceStartsUnlicensedAndKeepsAForgedLicenceUnverified()
    {
        var store = new LicenseStore();
        // Every test in the run shares one profile folder, so clearing first keeps a licence saved
        // elsewhere from changing the starting state.
        store.Clear();
        Assert.Equal(LicenseState.NotStarted, new LicenseService().Status().State);

        store.Save(new StoredLicense { Signed = Forged(), TrustedTime = Now.ToUnixTimeSeconds() });
        var status = new LicenseService().Status();
        Assert.Equal(LicenseState.VerificationNeeded, status.State);
        Assert.False(status.PermitsPaid);

        await Assert.ThrowsAsync<LicenseException>(() => new LicenseService().ActivateAsync("   ", true));
        // Clearing again keeps the forged licence from reaching later tests in the same profile.
        store.Clear();
    }

    // A paid entitlement that no key of the licensing service signed.
    private static SignedEntitlement Forged()
    {
        var payload = JsonSerializer.Serialize(new Entitlement("id-1", LicenseConfig.Product, "paid", Now.ToUnixTimeSeconds(), null));
        return new SignedEntitlement
        {
            Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
            Signature = Convert.ToBase64String(new byte[64]),
        };
    }
}
