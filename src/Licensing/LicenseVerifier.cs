/*
 * Checks a signed entitlement in two stages. Verify decodes the base64 payload and signature,
 * checks the Ed25519 signature against the configured public key, and parses the JSON. It then
 * rejects the wrong product, a missing id, non-finite times, and trials whose span differs from
 * the trial length. Status takes an accepted entitlement plus the current and trusted times and
 * returns a LicenseState, the expiry and a user message. Status does no signature or field checks
 * of its own, so it relies on Verify having accepted the entitlement first.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Twinpane.WinUI.Licensing;

/// <summary>Verifies and interprets signed Twinpane entitlements.</summary>
public static class LicenseVerifier
{
    /// <summary>
    /// Decoded once when the type is initialised and shared by every Verify call.
    /// </summary>
    private static readonly byte[] PublicKey =
      Convert.FromBase64String(LicenseConfig.PublicKeyBase64);

    /// <summary>Verifies the Ed25519 signature and parses a <see cref="Entitlement" />.</summary>
    public static Entitlement Verify(SignedEntitlement signed)
    {
        byte[] payload;
        byte[] signature;
        // Malformed base64 in either field gets the same message as a bad signature.
        try
        {
            payload = Convert.FromBase64String(signed.Payload);
            signature = Convert.FromBase64String(signed.Signature);
        }
        catch (FormatException)
        {
            throw new LicenseException("This licence could not be verified.");
        }

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(PublicKey, 0));
        verifier.BlockUpdate(payload, 0, payload.Length);
        // The signature covers the raw payload bytes, so it is checked before any JSON parsing.
        if (!verifier.VerifySignature(signature))
            throw new LicenseException("This licence could not be verified.");

        Entitlement? entitlement;
        try
        {
            entitlement = JsonSerializer.Deserialize<Entitlement>(Encoding.UTF8.GetString(payload));
        }
        catch (JsonException)
        {
            throw new LicenseException("This entitlement does not apply to Twinpane.");
        }

        if (entitlement is null || entitlement.Product != LicenseConfig.Product
            || string.IsNullOrEmpty(entitlement.Id)
            || double.IsNaN(entitlement.IssuedAt) || double.IsInfinity(entitlement.IssuedAt))
            throw new LicenseException("This entitlement does not apply to Twinpane.");

        if (entitlement.ExpiresAt is { } expires)
        {
            if (double.IsNaN(expires) || double.IsInfinity(expires))
                throw new LicenseException("This entitlement does not apply to Twinpane.");
            // Example: issued at 1000 requires an expiry of 1,210,600, give or take a millisecond.
            if (entitlement.Status == "trial"
                && Math.Abs(expires - entitlement.IssuedAt - LicenseConfig.TrialSeconds) > 1e-3)
                throw new LicenseException("This entitlement does not apply to Twinpane.");
        }
        return entitlement;
    }

    /// <summary>Computes licence state.</summary>
    public static LicenseStatus Status(Entitlement entitlement, DateTimeOffset now, DateTimeOffset trusted)
    {
        // The cast drops fractional seconds, so 1700.9 becomes 1700.
        var issued = DateTimeOffset.FromUnixTimeSeconds((long)entitlement.IssuedAt);
        DateTimeOffset? expires = entitlement.ExpiresAt is { } e
            ? DateTimeOffset.FromUnixTimeSeconds((long)e) : null;

        // There is five minutes of slack: a clock more than 300 seconds behind the trusted time or
        // the issue time yields no trial or paid state.
        if (now - trusted < TimeSpan.FromSeconds(-300) || now - issued < TimeSpan.FromSeconds(-300))
            return new LicenseStatus(LicenseState.VerificationNeeded, null,
                "Connect to verify your licence. The device time has changed.");

        switch (entitlement.Status)
        {
            case "trial" when expires is null:
                return new LicenseStatus(LicenseState.VerificationNeeded, null, "Trial expiry is missing.");

            case "trial" when now < expires:
                return new LicenseStatus(LicenseState.TrialActive, expires,
                    "Every shipped feature is available during your trial.");

            case "trial":
                return new LicenseStatus(LicenseState.TrialExpired, expires,
                    "Your 14-day trial has ended. Activate a licence to continue.");

            // A paid entitlement past its expiry asks the user to reconnect rather than expiring,
            // while one with no expiry stays active.
            case "paid" when expires is not null && now >= expires:
                return new LicenseStatus(LicenseState.VerificationNeeded, expires,
                    "Connect to renew or verify your paid entitlement.");

            case "paid":
                return new LicenseStatus(LicenseState.PaidActive, expires, "Twinpane is licensed.");

            case "revoked":
                return new LicenseStatus(LicenseState.Revoked, expires,
                    "This licence has been revoked. Contact your licence provider.");

            // Any unrecognised status string lands here.
            default:
                return new LicenseStatus(LicenseState.VerificationNeeded, expires,
                    "The licence status is not recognised.");
        }
    }
}
