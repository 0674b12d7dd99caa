namespace Lanvara.Mqtt;
using System.Security.Cryptography;
using Licensing;
using Objo.Runtime.Abstractions;
using TextStrings;

/// <summary>
/// Licence management for the MQTT-Lanvara plugin. A perpetual licence pins an
/// update cut-off date (<see cref="UpdatesUntil"/>), a trial licence carries a
/// validity date (<see cref="ExpiryDate"/>).
///
/// The plugin ships with the owner's public verification key embedded and
/// checks licences locally with it - no network call.
///
/// <code>
/// if (Licence.Status == LicenceStatus.Expired) // renew to continue
/// </code>
/// </summary>
[ObjoExport]
public sealed class Licence
{
    // release date of this build - a perpetual licence whose update cut-off
    // lies before it requires an update
    internal static readonly DateOnly ReleaseDate = new DateOnly(2026, 10, 30);

    // Base64 SubjectPublicKeyInfo of the licence-signing key
    private static readonly string PublicKey = StringTable.GetString222();
    // length of the unlicensed trial window, in seconds
    private const int BannerIntervalSeconds = 10 * 60;

    /// <summary>
    /// Guards every s_ field below. Monitor locks are re-entrant, so code that reads Status or
    /// Description while holding it does not deadlock.
    /// </summary>
    private static readonly object Guard = new object();
    private static LicenceStatus s_state = LicenceStatus.Unregistered;
    private static string s_licensee = "";
    private static LicenceRecord? s_licence;
    /// <summary>
    /// Set on the first unlicensed GetTrialRemaining call and never cleared, so a later failed
    /// Register does not restart the window.
    /// </summary>
    private static long? s_trialStartTicks;    // when the MQTT-Lanvara trial clock started
    private static bool s_bannerShown;

    private Licence()
    {
    }

    /// <summary>
    /// Registers a licensee name and licence key. An empty key leaves the
    /// plugin unregistered. Returns true only when a valid trial or perpetual
    /// licence is active.
    /// </summary>
    public static bool Register(string name, string key)
    {
        LicenseValidator.SetLicense(name, key);
        var state = LicenceStatus.Unregistered;
        LicenceRecord? licence = null;
        if (!string.IsNullOrWhiteSpace(key))
        {
            // Verification runs outside the lock. Only the finished state, record and licensee are
            // published, together, under it.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(PublicKey), out _);
            licence = LicenceCodec.VerifyLicenceKey(name ?? "", key, ecdsa);
            state = EvaluateStatus(licence, Today());
        }
        lock (Guard)
        {
            s_state = state;
            s_licence = licence;
            // A verified licence that is expired or needs an update still records its licensee.
            // Only a failed verification clears it.
            s_licensee = licence is not null ? (name ?? "").Trim() : "";
        }
        // Goes through Status, so a trial is checked again against today's date.
        return IsRegistered;
    }

    public static LicenceStatus Status
    {
        get
        {
            lock (Guard)
            {
                // Only a trial is re-evaluated on read, because the UTC date can pass its validity
                // date while the process runs. The other states depend only on fixed dates.
                if (s_state == LicenceStatus.Trial)
                {
                    s_state = EvaluateStatus(s_licence, Today());
                }
                return s_state;
            }
        }
    }

    /// <summary>Any genuine licence is active (a paid licence or a valid trial).</summary>
    public static bool IsRegistered => Status switch
    {
        LicenceStatus.Trial or LicenceStatus.Permanent => true,
        _ => false,
    };

    /// <summary>Licensee of the active licence, or empty when unlicensed.</summary>
    public static string Licensee
    {
        get { lock (Guard) { return s_licensee; } }
    }

    /// <summary>The licence's validity date yyyy-MM-dd, or empty when it has none.</summary>
    public static string ExpiryDate
    {
        get { lock (Guard) { return s_licence?.GetExpiryDate() is DateOnly d ? LicenceCodec.FormatDate(d) : ""; } }
    }

    /// <summary>
    /// The update cut-off date yyyy-MM-dd of a perpetual licence - any other licence returns an empty string.
    /// </summary>
    public static string UpdatesUntil
    {
        // Only a perpetual licence (Mode.Secondary) reports its cut-off. For a trial, decoding may
        // have filled this date with the day-zero fallback.
        get { lock (Guard) { return s_licence is { } lic && lic.GetKind() == Mode.Secondary ? LicenceCodec.FormatDate(lic.GetUpdatesUntil()) : ""; } }
    }

    public static string VersionReleaseDate => LicenceCodec.FormatDate(ReleaseDate);

    /// <summary>Human-readable licence status.</summary>
    public static string Description
    {
        get
        {
            var status = Status;
            string licensee, expiry, until, hours;
            lock (Guard)
            {
                licensee = s_licensee;
                expiry = s_licence?.GetExpiryDate() is DateOnly d ? LicenceCodec.FormatDate(d) : "";
                until = s_licence is null ? "" : LicenceCodec.FormatDate(s_licence.GetUpdatesUntil());
            }
            hours = " (~" + HoursRemainingText() + " remaining)";
            return status switch
            {
                LicenceStatus.Trial => $"MQTT-Lanvara, licensed to {licensee} - trial valid until {expiry}.",
                LicenceStatus.Permanent => $"This version of MQTT-Lanvara, licensed to {licensee} is perpetual, updated until {until}.",
                LicenceStatus.Expired => $"MQTT-Lanvara, licensed to {licensee} - your {expiry} licence expired. Renew to continue paid work{hours}.",
                LicenceStatus.UpdateRequired => $"MQTT-Lanvara, licensed to {licensee}, updates paid until {until}. The installed version is from {LicenceCodec.FormatDate(ReleaseDate)} - renew your licence{hours}.",
                LicenceStatus.Invalid => $"No valid MQTT-Lanvara licence{hours}.",
                _ => $"MQTT-Lanvara is not licensed{hours}.",
            };
        }
    }

    /// <summary>
    /// Null while registered. Otherwise the remaining time of the unlicensed
    /// trial window, counted from the first call; <paramref name="text"/>
    /// receives the status banner on the first call only.
    /// </summary>
    internal static TimeSpan? GetTrialRemaining(out string? text)
    {
        text = null;
        if (IsRegistered)
        {
            return null;
        }
        lock (Guard)
        {
            // the MQTT-Lanvara trial clock starts at the first call
            var now = Environment.TickCount64;
            // TickCount64 is monotonic milliseconds, so wall-clock changes neither stretch nor
            // shorten the window. With 600 s and 250,000 ms elapsed, 350 s remain. After the
            // window ends the result stays at zero.
            s_trialStartTicks ??= now;
            if (!s_bannerShown)
            {
                s_bannerShown = true;
                text = Description + StringTable.GetString216();
            }
            var remaining = TimeSpan.FromSeconds(TrialBannerSeconds())
                - TimeSpan.FromMilliseconds(now - s_trialStartTicks.Value);
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    // notice built around the minute countdown of the trial window
    internal static string DescribeRemainingTime()
    {
        return StringTable.GetString217() + HoursRemainingText() + StringTable.GetString218();
    }

    internal static LicenceStatus EvaluateStatus(LicenceRecord? licence, DateOnly today)
    {
        if (licence is null || LicenceCodec.IsRevoked(licence.GetProductId()))
        {
            return LicenceStatus.Invalid;
        }
        // a trial carries its validity date on the serial
        if (licence.GetKind() == Mode.Primary)
        {
            // Rejects a trial whose issue date lies in the future, with one day of slack: a key
            // issued on day D passes from day D-1 onward.
            if (today < licence.GetReleaseDate().AddDays(-1))      // one day of clock-skew tolerance
            {
                return LicenceStatus.Invalid;
            }
            // a trial cannot outlive its validity date - a build released
            // after that date lapses it as well
            if (ReleaseDate > licence.GetExpiryDate()
                || today > licence.GetExpiryDate())
            {
                return LicenceStatus.Expired;
            }
            // DecodePayload gives every trial a validity date. If it were null, every lifted
            // comparison above would be false and the trial would end here as Expired.
            return today <= licence.GetExpiryDate()
                ? LicenceStatus.Trial
                : LicenceStatus.Expired;
        }
        // updates are licensed up to and including the licence's update
        // cut-off date; a build from beyond it needs a renewed licence
        if (ReleaseDate > licence.GetUpdatesUntil())
        {
            // The dates may be equal: a build released on the cut-off date itself is still
            // Permanent.
            return LicenceStatus.UpdateRequired;
        }
        return LicenceStatus.Permanent;
    }

    /// <summary>
    /// Uses the UTC date, so near midnight the licence day can differ from the local day.
    /// </summary>
    private static DateOnly Today() => DateOnly.FromDateTime(DateTime.UtcNow);

    // the trial window in seconds - LANVARA_MQTT_BANNER_SECONDS may shorten the 600s default
    private static int TrialBannerSeconds()
    {
        // A missing or unparsable value keeps 600 s. A parsed value counts only from 1 to 599:
        // "30" gives 30 s, "900" gives 600 s.
        if (!int.TryParse(Environment.GetEnvironmentVariable("LANVARA_MQTT_BANNER_SECONDS"), out var override_))
        {
            return BannerIntervalSeconds;
        }
        return override_ > 0 && override_ < BannerIntervalSeconds ? override_ : BannerIntervalSeconds;
    }

    // minutes in the trial window, rounded up; empty for a single minute
    private static string HoursRemainingText()
    {
        // Rounds up. 600 s gives "10 minutes", 90 s gives "2 minutes", 30 s counts as one minute
        // and yields an empty string.
        var remaining = Math.Max(1, (TrialBannerSeconds() + 59) / 60);
        return remaining == 1 ? "" : $"{remaining} minutes";
    }
}
