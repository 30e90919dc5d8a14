/*
 * Tests the licence manager against a licence file in a temporary folder that is deleted on
 * Dispose. No valid key is ever produced: ForgedKey builds text shaped for the test email with a
 * random signature. The tests check that malformed and forged keys, whether typed in or found in
 * the file, unlock nothing, raise no Changed event and write no file. ClosedPortUrl gives an
 * address with nothing listening, so calls to the store cannot connect.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PelvaDex.Core.Licensing;
using Xunit;

namespace PelvaDex.Tests;

public sealed class LicensingTests : IDisposable
{
    private const string Email = "ann@example.com";

    private readonly string _folder = Directory.CreateTempSubdirectory("pelvadex-licence-").FullName;

    private string LicenceFile => Path.Combine(_folder, "license.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void WithoutALicenceNothingIsUnlocked()
    {
        var licence = new LicenseManager(LicenceFile);

        Assert.False(licence.IsLicensed);
        Assert.False(licence.IsTester);
        Assert.Null(licence.Current);
        Assert.Null(licence.DaysLeft);
        Assert.False(licence.ShouldRefresh);
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a key at all")]
    [InlineData("CCUL-ABCDE-FGHIJ")]
    [InlineData("CCUL-18900-ABCDE")]
    public void AMalformedKeyIsRefusedAndNotKept(string key)
    {
        var licence = new LicenseManager(LicenceFile);
        var changed = false;
        // For each of these inputs, Changed must not fire and the licence file must not be
        // created.
        licence.Changed += () => changed = true;

        var check = licence.Activate(Email, key);

        Assert.False(check.IsValid);
        Assert.Equal(LicenseStatus.Invalid, check.Status);
        Assert.Contains("isn't a PelvaDex licence key", check.Message);
        Assert.False(licence.IsLicensed);
        Assert.False(changed);
        Assert.False(File.Exists(LicenceFile));
    }

    [Fact]
    public void AWellFormedKeyWithABadSignatureIsRefused()
    {
        var licence = new LicenseManager(LicenceFile);
        var key = ForgedKey(LicenseFlags.Tester);
        // Pasted as it came from an email: lower case, broken over lines, still read as a key.
        var pasted = key.ToLowerInvariant().Insert(40, "\r\n  ").Insert(10, " ");

        // The insert at 40 is done before the one at 10, so it still lands 40 characters into the
        // original key; in the other order the first insert would shift it. Both forms must reach
        // the signature check rather than be refused as malformed.
        foreach (var attempt in new[] { key, pasted })
        {
            var check = licence.Activate(Email, attempt);

            Assert.Equal(LicenseStatus.Invalid, check.Status);
            Assert.Contains("signature doesn't match", check.Message);
        }

        Assert.False(licence.IsLicensed);
        Assert.False(licence.IsTester);
        Assert.False(File.Exists(LicenceFile));
    }

    [Fact]
    public void AForgedKeyWrittenIntoTheLicenceFileUnlocksNothing()
    {
        // With $$, single braces are literal JSON and the doubled braces mark the interpolation
        // holes. The manager reads this file when constructed and must report it Invalid.
        File.WriteAllText(LicenceFile, $$"""{"Email":"{{Email}}","Key":"{{ForgedKey(LicenseFlags.Tester)}}"}""");

        var licence = new LicenseManager(LicenceFile);

        Assert.False(licence.IsLicensed);
        Assert.False(licence.IsTester);
        Assert.Null(licence.DaysLeft);
        Assert.Equal(LicenseStatus.Invalid, licence.Current?.Status);
    }

    [Fact]
    public async Task AStoreThatCannotBeReachedRefuses()
    {
        File.WriteAllText(LicenceFile, $$"""{"Email":"{{Email}}","Key":"{{ForgedKey(LicenseFlags.None)}}"}""");
        var licence = new LicenseManager(LicenceFile);
        var changed = false;
        licence.Changed += () => changed = true;
        // The ten-second timeout bounds the test if a connection hangs instead of being refused.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var url = ClosedPortUrl();

        // Both calls are expected to fail softly, with null results, a message saying the store
        // couldn't be reached, and no Changed event.
        var renewed = await licence.RefreshAsync(http, url);
        var (page, message) = await licence.ManageSubscriptionAsync(http, url);

        Assert.Null(renewed);
        Assert.Null(page);
        Assert.Contains("couldn't be reached", message);
        Assert.False(licence.IsLicensed);
        Assert.False(changed);
    }

    [Fact]
    public async Task WithoutAKeyThereIsNoSubscriptionToManage()
    {
        var licence = new LicenseManager(LicenceFile);
        using var http = new HttpClient();

        // With no key stored, the expected message is about the missing key rather than the
        // unreachable store.
        var (page, message) = await licence.ManageSubscriptionAsync(http, ClosedPortUrl());

        Assert.Null(page);
        Assert.Contains("no licence key", message);
    }

    // A key in the right shape for the email address, valid for a year, whose signature is random bytes.
    private static string ForgedKey(LicenseFlags flags)
    {
        // The 80 bytes are a 1, the flags byte, the expiry as a big-endian day number a year from
        // today, the first 10 bytes of the email's SHA-256, then 64 random bytes where a signature
        // belongs.
        var bytes = new byte[80];
        bytes[0] = 1;
        bytes[1] = (byte)flags;
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(2), DateOnly.FromDateTime(DateTime.Now).AddDays(365).DayNumber);
        SHA256.HashData(Encoding.UTF8.GetBytes(Email)).AsSpan(0, 10).CopyTo(bytes.AsSpan(6));
        RandomNumberGenerator.Fill(bytes.AsSpan(16));

        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            // Base32 with the RFC 4648 alphabet: each byte is shifted into the buffer and one
            // character is emitted for every 5 bits available. At most 12 bits are ever pending (4
            // left over plus 8), so the 0xFFF mask loses nothing. The 80 bytes make 640 bits,
            // exactly 128 characters, so no partial group is left.
            buffer = ((buffer << 8) | b) & 0xFFF;
            for (bits += 8; bits >= 5; bits -= 5) text.Append(alphabet[(buffer >> (bits - 5)) & 31]);
        }

        // The 128 characters split into 25 groups of five and a last group of three, joined by
        // hyphens after the CCUL- prefix.
        return "CCUL-" + string.Join("-", text.ToString().Chunk(5).Select(group => new string(group)));
    }

    private static string ClosedPortUrl()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener at once leaves nothing
        // listening there, so requests to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/licence";
    }
}
