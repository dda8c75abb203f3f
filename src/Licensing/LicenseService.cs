/*
 * Manages the licence state: a signed entitlement fetched from a licensing endpoint, verified by
 * LicenseVerifier and saved as JSON under local application data together with a trusted time.
 * Status loads and verifies the stored licence once, caches it, and judges it against a clock
 * built from a trusted instant plus Stopwatch ticks, so later changes to the system clock do not
 * move it. ActivateAsync posts the email, verifies the reply, and takes the response Date header
 * as the new trusted time. LicenseStatus turns a state into display text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Twinpane.WinUI.Licensing;

public sealed class LicenseStatus(LicenseState state, DateTimeOffset? expires, string message) {
    public LicenseState State { get; } = state;
    public DateTimeOffset? Expires { get; } = expires;
    public string Message { get; } = message;
    /// <summary>
    /// Status uses this to decide whether to re-anchor the clock and refresh the stored trusted
    /// time.
    /// </summary>
    public bool PermitsPaid => State is LicenseState.Development or LicenseState.TrialActive or LicenseState.PaidActive;

    public int DaysLeft {
        get {
            if (Expires is not { } value) return 0;
            // Partial days round up: 1.2 days remaining gives 2. Any past expiry, or no expiry at
            // all, gives 0.
            var days = Math.Ceiling((value - DateTimeOffset.UtcNow).TotalDays);
            return days < 0 ? 0 : (int) days;
        }
    }

    public string Label => State switch {
        LicenseState.Development => "Development",
        LicenseState.NotStarted => "Start trial",
        LicenseState.TrialActive => $"Trial · {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} left",
        LicenseState.TrialExpired => "Trial ended · Activate",
        LicenseState.PaidActive => "Licensed",
        LicenseState.VerificationNeeded => "Verify licence",
        LicenseState.Revoked => "Revoked",
        _ => "Not activated",
    };
}

/// <summary>
/// On-disk shape: the signed entitlement plus the last trusted time as Unix seconds.
/// </summary>
public sealed class StoredLicense {
    [System.Text.Json.Serialization.JsonPropertyName("signed")]
    public SignedEntitlement Signed { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("trustedTime")]
    public double TrustedTime { get; set; }
}

public sealed class LicenseException(string message) : Exception(message) { }

public sealed class LicenseService {
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly LicenseStore _store = new();
    private Entitlement? _cached;
    private SignedEntitlement? _signed;
    /// <summary>
    /// _trusted is the latest time vouched for by the server or by an accepted earlier check.
    /// _anchorTime and _anchorStamp pair a wall time with a Stopwatch tick so Now can advance from
    /// it.
    /// </summary>
    private DateTimeOffset _trusted = DateTimeOffset.MinValue;
    private DateTimeOffset? _anchorTime;
    private long _anchorStamp;

    public string StorePath => _store.FilePath;

    public LicenseStatus Status() {
        var stored = _store.Load();
        if (stored is null) return new(LicenseState.NotStarted, null, "Try every feature free for 14 days. No payment card required. Internet is needed to start.");
        // Verification runs only on the first call that finds a stored file. Later calls reuse
        // _cached and ignore the file's signed content.
        if (_cached is null) {
            try {
                _cached = LicenseVerifier.Verify(stored.Signed);
                _signed = stored.Signed;
                // The stored trusted time is truncated to whole seconds.
                _trusted = DateTimeOffset.FromUnixTimeSeconds((long) stored.TrustedTime);
            }
            catch (LicenseException e) { return new(LicenseState.VerificationNeeded, null, e.Message); }
        }
        var now = Now();
        var status = LicenseVerifier.Status(_cached, now, _trusted);
        if (status.PermitsPaid) {
            _anchorTime = now;
            _anchorStamp = Stopwatch.GetTimestamp();
            // The saved trusted time is rewritten at most about once a minute, and only while the
            // status permits use. For example, with _trusted 90 seconds behind now, the file is
            // saved and _trusted moves forward to now.
            if ((now - _trusted).TotalSeconds > 60 && _signed is not null) {
                _store.Save(new() { Signed = _signed, TrustedTime = now.ToUnixTimeSeconds() });
                _trusted = now;
            }
        }
        return status;
    }

    public async Task<LicenseStatus> ActivateAsync(string identity, bool trial) {
        // A null identity is treated as empty and rejected before any request is sent.
        var email = (identity ?? "").Trim();
        if (email.Length == 0) throw new LicenseException("Enter your email address to activate Twinpane.");
        var body = JsonSerializer.Serialize(new ActivationRequest { Identity = email, Trial = trial });
        using var request = new HttpRequestMessage(HttpMethod.Post, LicenseConfig.Endpoint) {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        string raw;
        HttpResponseMessage response;
        try {
            response = await Http.SendAsync(request).ConfigureAwait(false);
            raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception e) { throw new LicenseException("Activation did not succeed. Your existing licence is unchanged. " + e.Message); }
        using var ownedResponse = response;
        // Replies longer than 65536 characters are refused before parsing.
        if (!response.IsSuccessStatusCode || raw.Length > 65536) {
            throw new LicenseException("Activation did not succeed. Your existing licence is unchanged.");
        }
        SignedEntitlement? stored;
        try { stored = JsonSerializer.Deserialize<SignedEntitlement>(raw); }
        catch (JsonException) { throw new LicenseException("Activation did not succeed. The reply was not readable."); }
        if (stored is null) throw new LicenseException("Activation did not succeed. The reply was empty.");
        // Verification runs before the Date check and before saving, so a reply that fails either
        // check leaves the file and cache unchanged.
        var entitlement = LicenseVerifier.Verify(stored);
        if (response.Headers.Date is not { } trusted) throw new LicenseException("The licensing service did not provide a trusted response time.");
        _store.Save(new() { Signed = stored, TrustedTime = trusted.ToUnixTimeSeconds() });
        _cached = entitlement;
        _signed = stored;
        _trusted = trusted;
        _anchorTime = trusted;
        _anchorStamp = Stopwatch.GetTimestamp();
        // The server time serves as both the current and the trusted time for this first
        // evaluation.
        return LicenseVerifier.Status(entitlement, trusted, trusted);
    }

    public void SignOut() => _store.Clear();

    private DateTimeOffset Now() {
        if (_anchorTime is null) return DateTimeOffset.UtcNow;
        // Elapsed seconds are ticks divided by Frequency. For example, 30,000,000 ticks at
        // 10,000,000 per second add 3 seconds to the anchor.
        var elapsed = (Stopwatch.GetTimestamp() - _anchorStamp) / (double) Stopwatch.Frequency;
        return _anchorTime.Value.AddSeconds(elapsed);
    }

    public static string FormatDate(DateTimeOffset value) => value.ToLocalTime().ToString("dddd, d MMMM yyyy", CultureInfo.CurrentCulture);
}

public sealed class LicenseStore {
    private readonly string _path;

    public LicenseStore() {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Twinpane");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "licence.json");
    }

    public string FilePath => _path;

    public StoredLicense? Load() {
        try {
            // Any read or parse failure yields null, which Status reports as NotStarted.
            return File.Exists(_path) ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_path)) : null;
        }
        catch (Exception) { return null; }
    }

    public void Save(StoredLicense stored) {
        // The new content goes to a .tmp sibling first, then a move with overwrite replaces the
        // target, rather than the target being written in place.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(stored));
        File.Move(temp, _path, true);
    }

    public void Clear() {
        // Deletion errors are swallowed.
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (Exception) { }
    }
}
