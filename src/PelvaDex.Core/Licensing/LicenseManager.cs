using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelvaDex.Core.Diagnostics;
using PelvaDex.Core.Platform;

namespace PelvaDex.Core.Licensing;

/// <summary>
/// The licence on this computer: the email address and key the buyer activated, checked offline
/// against the store's public key and kept in <c>license.json</c> in the data folder. A
/// subscription asks the store for its next key near the end of each period; whatever the store
/// sends is checked like a typed key, so nothing but a genuinely signed key ever unlocks PelvaDex.
/// </summary>
/// <remarks>
/// A key reads <c>CCUL-</c> followed by base32 (RFC 4648, dashes and spaces ignored) of 80 bytes:
/// a 16-byte payload (format 1, <see cref="LicenseFlags"/>, the last day as a big-endian day
/// number, the first 10 bytes of the SHA-256 of the lower-cased email address) and the store's
/// ECDSA P-256 / SHA-256 signature of that payload (64 bytes, r then s).
/// </remarks>
public sealed class LicenseManager
{
    private const string Prefix = "CCUL";
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const int PayloadLength = 16;
    private const int SignatureLength = 64;

    /// <summary>How many days before the last day a subscription asks for its next key.</summary>
    private const int RefreshDays = 7;

    // The public half of the store's signing key. Only the public half is ever in the program; the
    // store keeps the private half. The vendor's own key isn't in this repository: this point stands
    // in for it. Its X is the SHA-256 of "PelvaDex licence signing key" and Y solves the curve's
    // equation, so nobody holds a private key for it and every key is refused until the vendor's
    // public key is put here.
    private static readonly ECParameters StoreKey = new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint
        {
            X = Convert.FromHexString("8f012808bccdb31cccb28e48a7654ddc24f7613e1dbb56c70d0e1e39f9b2a470"),
            Y = Convert.FromHexString("d97761b3552dd7846f0b75de9c68f437c5cd2d49d42b23ae4eacf2e320ce4e8a"),
        },
    };

    private readonly string _path;

    /// <summary>Reads the licence kept in <paramref name="path"/> (by default the data folder's <c>license.json</c>).</summary>
    public LicenseManager(string? path = null)
    {
        _path = path ?? AppPaths.Data("license.json");
        Load();
    }

    /// <summary>Raised when a new key has been activated or a subscription renewed.</summary>
    public event Action? Changed;

    /// <summary>The check of the kept key, or null when no key has been activated here.</summary>
    public LicenseCheck? Current { get; private set; }

    /// <summary>The email address the kept key belongs to.</summary>
    public string? Email { get; private set; }

    /// <summary>The kept licence key.</summary>
    public string? Key { get; private set; }

    /// <summary>True while the kept key unlocks PelvaDex.</summary>
    public bool IsLicensed => Current is { IsValid: true };

    /// <summary>True for a valid tester's licence.</summary>
    public bool IsTester => IsLicensed && Current!.Flags.HasFlag(LicenseFlags.Tester);

    /// <summary>Whole days left while licensed, counting today: the last day itself is 1.</summary>
    public int? DaysLeft => IsLicensed ? Current!.Expires!.Value.DayNumber - Today.DayNumber + 1 : null;

    /// <summary>True near the end of a period (or after it), when the store may have a next key.</summary>
    public bool ShouldRefresh => Key is not null && Current?.Expires is { } end && end.DayNumber - Today.DayNumber < RefreshDays;

    /// <summary>A stable, anonymous hash of this computer's name, user, processor and architecture.</summary>
    public string Fingerprint { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|',
        Environment.MachineName, Environment.UserName, Environment.ProcessorCount, RuntimeInformation.OSArchitecture))))[..16];

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Checks the key against the email address and keeps it when it unlocks PelvaDex.</summary>
    public LicenseCheck Activate(string email, string key)
    {
        var check = Check(email, key);
        if (check.IsValid) Keep(email.Trim(), key.Trim(), check);
        return check;
    }

    /// <summary>
    /// Asks the store for the subscription's next key. Returns its last day when a later key came
    /// and passed the check; null when nothing changed or the store couldn't be reached.
    /// </summary>
    public async Task<DateOnly?> RefreshAsync(HttpClient http, string url)
    {
        if (Email is null || Key is null) return null;
        if (await AskStoreAsync(http, url) is not { Key: { } next }) return null;

        var check = Check(Email, next);
        if (!check.IsValid || check.Expires <= Current?.Expires) return null;
        Keep(Email, next.Trim(), check);
        return check.Expires;
    }

    /// <summary>
    /// Asks the store for the subscriber's billing page. Returns its address, or else what to tell
    /// the buyer instead (no key, the store unreachable, not a subscription).
    /// </summary>
    public async Task<(string? Url, string? Message)> ManageSubscriptionAsync(HttpClient http, string url)
    {
        if (Key is null) return (null, "There's no licence key on this computer yet, so there's no subscription to manage.");
        var reply = await AskStoreAsync(http, url);
        if (reply is null) return (null, "The store couldn't be reached. Check the internet connection and try again.");
        return Uri.TryCreate(reply.Url, UriKind.Absolute, out var page) && page.Scheme == Uri.UriSchemeHttps
            ? (page.AbsoluteUri, null)
            : (null, reply.Message ?? "This licence isn't a subscription, so there's nothing to manage.");
    }

    private static LicenseCheck Check(string email, string key)
    {
        var bytes = Decode(key);
        if (bytes is not { Length: PayloadLength + SignatureLength } || bytes[0] != 1)
            return Refused("That isn't a PelvaDex licence key: check it was pasted whole");

        var payload = bytes.AsSpan(0, PayloadLength);
        using (var ecdsa = ECDsa.Create(StoreKey))
        {
            if (!ecdsa.VerifyData(payload, bytes.AsSpan(PayloadLength), HashAlgorithmName.SHA256))
                return Refused("The signature doesn't match: the key wasn't issued by the PelvaDex store or was changed");
        }

        var emailHash = SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
        if (!payload[6..].SequenceEqual(emailHash.AsSpan(0, 10)))
            return Refused("That key belongs to a different email address");

        var flags = (LicenseFlags)payload[1];
        var expires = DateOnly.FromDayNumber(BinaryPrimitives.ReadInt32BigEndian(payload[2..6]));
        return expires < Today
            ? new LicenseCheck(LicenseStatus.Expired, expires, flags, $"That key expired on {expires:d MMMM yyyy}")
            : new LicenseCheck(LicenseStatus.Valid, expires, flags, $"Licensed until {expires:d MMMM yyyy}");
    }

    private static LicenseCheck Refused(string reason) => new(LicenseStatus.Invalid, null, LicenseFlags.None, reason);

    // Base32 after the prefix, ignoring case, spaces, line breaks and dashes; null for anything else.
    private static byte[]? Decode(string key)
    {
        var text = string.Concat(key.Where(c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return null;

        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.AsSpan(Prefix.Length))
        {
            var value = Alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = ((buffer << 5) | value) & 0xFFF;
            bits += 5;
            if (bits < 8) continue;
            bits -= 8;
            bytes.Add((byte)(buffer >> bits));
        }

        return bits == 0 ? bytes.ToArray() : null;
    }

    private void Keep(string email, string key, LicenseCheck check)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(email, key)));
        (Email, Key, Current) = (email, key, check);
        Changed?.Invoke();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            if (JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path)) is not { Email: { } email, Key: { } key }) return;
            (Email, Key, Current) = (email, key, Check(email, key));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("The licence file couldn't be read", ex);
        }
    }

    private async Task<StoreReply?> AskStoreAsync(HttpClient http, string url)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(url, new { email = Email, key = Key, machine = Fingerprint });
            if (!response.IsSuccessStatusCode) return new StoreReply(null, null, null);
            return await response.Content.ReadFromJsonAsync<StoreReply>() ?? new StoreReply(null, null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            AppLog.Info($"The licence store couldn't be reached: {ex.Message}");
            return null;
        }
    }

    private sealed record Stored(string? Email, string? Key);

    private sealed record StoreReply(string? Key, string? Url, string? Message);
}
