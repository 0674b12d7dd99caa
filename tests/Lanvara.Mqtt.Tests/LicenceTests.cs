/*
 * Checks licence handling at three levels: registration through the script host, the codec that
 * signs and verifies a record for a licensee name, and the status worked out from a record's dates
 * against the release date. The codec tests sign with keys made in the test, so they show the key
 * format and the name binding.
 */
namespace Lanvara.Mqtt.Tests;

using System.Security.Cryptography;
using Licensing;

/// <summary>Licence state is one per process, so every test that registers stays in this class.</summary>
public class LicenceTests
{
    static readonly DateOnly Release = Licence.ReleaseDate;

    static LicenceRecord Trial(DateOnly issued, DateOnly expiry) => new(Mode.Primary, 7, issued, expiry, issued);

    [Fact]
    public void ScriptRegisterRefusesEveryKeyItCannotVerify()
    {
        var host = new Host();
        // An empty key leaves the status Unregistered, while a non-empty key that fails to verify
        // makes it Invalid.
        Assert.Equal("=> False", host.Run("Licence.Register(\"\", \"Jane Doe\")"));
        Assert.Equal(host.Run("LicenceStatus.Unregistered"), host.Run("Licence.Status"));
        Assert.Contains("not licensed", host.Run("Licence.Description"));

        Assert.Equal("=> False", host.Run("Licence.Register(\"MQTT-0000\", \"Jane Doe\")"));
        Assert.Equal(host.Run("LicenceStatus.Invalid"), host.Run("Licence.Status"));
        Assert.Contains("No valid", host.Run("Licence.Description"));

        // A well-formed key signed with a key made here does not verify through Register, so
        // registration fails and no licensee is stored.
        using var ownKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        string key = LicenceCodec.CreateLicenceKey("Jane Doe", new LicenceRecord(Mode.Secondary, 7, today, null, today.AddYears(5)), ownKey);
        Assert.Equal("=> False", host.Run($"Licence.Register(\"{key}\", \"Jane Doe\")"));
        Assert.Equal(host.Run("LicenceStatus.Invalid"), host.Run("Licence.Status"));
        Assert.Equal("=> \"\"", host.Run("Licence.Licensee"));
    }

    [Fact]
    public void CodecRoundTripsAndBindsTheName()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var record = Trial(new DateOnly(2026, 11, 1), new DateOnly(2027, 2, 1));
        string licence = LicenceCodec.CreateLicenceKey("Jane  Doe", record, key);
        Assert.StartsWith("MQTT-", licence);
        // The name is given with other spacing and case, and the key in lower case, and both still
        // verify. A different name or an empty name gives null.
        Assert.Equal(record, LicenceCodec.VerifyLicenceKey(" jane doe ", licence.ToLowerInvariant(), key));
        Assert.Null(LicenceCodec.VerifyLicenceKey("John Doe", licence, key));
        Assert.Null(LicenceCodec.VerifyLicenceKey("", licence, key));
        string tampered = licence[..10] + (licence[10] == '0' ? '1' : '0') + licence[11..];
        Assert.Null(LicenceCodec.VerifyLicenceKey("Jane Doe", tampered, key));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Null(LicenceCodec.VerifyLicenceKey("Jane Doe", licence, other));
    }

    [Fact]
    public void EvaluateStatusFollowsTheLicenceDates()
    {
        // Ten days after release: an issue date one day ahead is still a Trial, two days ahead is
        // Invalid, and an expiry yesterday is Expired.
        var today = Release.AddDays(10);
        Assert.Equal(LicenceStatus.Invalid, Licence.EvaluateStatus(null, today));
        Assert.Equal(LicenceStatus.Trial, Licence.EvaluateStatus(Trial(today.AddDays(1), today.AddDays(30)), today));
        Assert.Equal(LicenceStatus.Invalid, Licence.EvaluateStatus(Trial(today.AddDays(2), today.AddDays(30)), today));
        Assert.Equal(LicenceStatus.Expired, Licence.EvaluateStatus(Trial(today.AddDays(-30), today.AddDays(-1)), today));
        // A trial that ended before the release date counts as Expired even on a day before its
        // own expiry.
        Assert.Equal(LicenceStatus.Expired, Licence.EvaluateStatus(Trial(Release.AddDays(-30), Release.AddDays(-1)), Release.AddDays(-2)));
        // With no expiry, the last date decides: the release date itself gives Permanent, and one
        // day earlier gives UpdateRequired.
        Assert.Equal(LicenceStatus.Permanent, Licence.EvaluateStatus(new LicenceRecord(Mode.Secondary, 7, today, null, Release), today));
        Assert.Equal(LicenceStatus.UpdateRequired, Licence.EvaluateStatus(new LicenceRecord(Mode.Secondary, 7, today, null, Release.AddDays(-1)), today));
    }
}
