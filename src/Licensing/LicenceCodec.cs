namespace Licensing;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Licence key codec. A key holds a 12-byte payload (version, kind, product id
/// and three two-byte dates counted in days from 2000-01-01) followed by a
/// 64-byte ECDSA P-256 signature over the normalised licensee name and the
/// payload, written as Crockford base32 in dash-separated groups of six after
/// an "MQTT-" prefix. Keys are verified offline with the embedded public key.
/// </summary>
internal static class LicenceCodec
{
    private const string KeyPrefix = "MQTT-";
    private const string IssuerId = "eu.lanvara.mqtt";
    private const byte ClaimsVersion = 1;
    private const int PayloadLength = 12;
    private const int SignatureLength = 64;
    private const string CrockfordAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // day zero of the two-byte date encoding
    private static readonly DateOnly Y2k = new(2000, 1, 1);

    private static readonly HashSet<uint> VendorRegisterCounters = [ ];

    /// <summary>Collapses the whitespace in a licensee name and upper-cases it.</summary>
    public static string NormalizeName(string text)
    {
        // NFC comes first so that composed and decomposed spellings sign the same bytes. A null
        // separator splits on any whitespace. "  a  b\tc " becomes "A B C", and null becomes "".
        return string.Join(' ', (text ?? "").Normalize(NormalizationForm.FormC)
            .Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }

    /// <summary>Issues a signed licence key for the licensee - dashes form.</summary>
    public static string CreateLicenceKey(string licensee, LicenceRecord licence, ECDsa key)
    {
        var payload = EncodePayload(licence);
        // IEEE P1363 gives a fixed 64-byte r||s for P-256, and the frame length check in
        // VerifyLicenceKey relies on that size.
        var signature = key.SignData(BuildSignedData(licensee, payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var frame = new byte[payload.Length + signature.Length];
        payload.CopyTo(frame, 0);
        signature.CopyTo(frame, payload.Length);
        var encoded = ToBase32(frame);
        // 76 bytes are 608 bits, or 122 base32 characters. (122 + 5) / 6 = 21 groups, the last
        // holding two characters.
        var secondaryLines = from i in Enumerable.Range(0, (encoded.Length + 5) / 6)
            select encoded.Substring(i * 6, Math.Min(6, encoded.Length - i * 6));
        return KeyPrefix + string.Join("-", secondaryLines);
    }

    /// <summary>The verified licence, or null for a malformed key, an empty name or a bad signature.</summary>
    public static LicenceRecord? VerifyLicenceKey(string licensee, string licenseKey, ECDsa key)
    {
        var payload = FromBase32(StripKey(licenseKey ?? ""));
        // A name that is empty after normalising is refused before any signature work.
        if (payload is null || payload.Length != PayloadLength + SignatureLength || payload[0] != ClaimsVersion || NormalizeName(licensee).Length == 0)
        {
            return null;           // version or serial mis-entry
        }
        var payload2 = payload.AsSpan(0, PayloadLength).ToArray();
        var signature = payload.AsSpan(PayloadLength).ToArray();   // 64 bytes
        // The name is bound through the signed header, so a key verifies only for the same
        // normalised name, in any casing or spacing.
        if (!key.VerifyData(BuildSignedData(licensee, payload2), signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            return null;
        }
        return DecodePayload(payload2);
    }

    /// <summary>True for a revoked serial prefix.</summary>
    public static bool IsRevoked(uint counter)
    {
        return VendorRegisterCounters.Contains(counter);
    }

    public static string FormatDate(DateOnly d)
    {
        return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // signed bytes: the UTF-8 licence-key header with the normalised
    // licensee, then the payload
    private static byte[] BuildSignedData(string declaredlicensee, byte[] container)
    {
        // The trailing space separates the name from the binary payload. Create and Verify must
        // build these bytes the same way.
        var header = Encoding.UTF8.GetBytes("license-key: " + NormalizeName(declaredlicensee) + " ");
        var data = new byte[header.Length + container.Length];
        header.CopyTo(data, 0);
        container.CopyTo(data, header.Length);
        return data;
    }

    private static byte[] EncodePayload(LicenceRecord licence)
    {
        // Layout: byte 0 version, 1 kind, 2-5 product id big-endian (0x01020304 gives 01 02 03
        // 04), 6-7 issue date, 8-9 validity date, 10-11 update cut-off.
        var array = new byte[12]
        {
            1,
            (byte)licence.GetKind(), (byte)(licence.GetProductId() >> 24), (byte)(licence.GetProductId() >> 16), (byte)(licence.GetProductId() >> 8), (byte)licence.GetProductId(),
            0, 0, 0, 0, 0, 0
        };
        WriteDate(array, 6, licence.GetReleaseDate());
        WriteDate(array, 8, licence.GetExpiryDate());
        WriteDate(array, 10, licence.GetUpdatesUntil());
        return array;
    }

    private static LicenceRecord? DecodePayload(byte[] sharedSerial)
    {
        // Only kind bytes 1 and 2 are accepted. Any other value yields null even under a valid
        // signature.
        if (sharedSerial[1] != 1 && sharedSerial[1] != 2)
        {
            return null;
        }
        var kind = (Mode)sharedSerial[1];
        var productId = ((uint)sharedSerial[2] << 24) | ((uint)sharedSerial[3] << 16) | ((uint)sharedSerial[4] << 8) | sharedSerial[5];
        DateOnly? expiry = ReadDate(sharedSerial, 8);
        if (kind == Mode.Primary && !expiry.HasValue)
        {
            return null;           // trial without validity date
        }
        // A missing issue or cut-off date falls back to day zero instead of failing.
        var issued = ReadDate(sharedSerial, 6) ?? Y2k;
        var updatesUntil = ReadDate(sharedSerial, 10) ?? Y2k;
        return new LicenceRecord(kind, productId, issued, expiry, updatesUntil);
    }

    // zero = unset; otherwise days since 2000-01-01 as two big-endian bytes
    private static void WriteDate(byte[] destination, int offset, DateOnly? value)
    {
        // Zero marks "unset", so 2000-01-01 itself reads back as null. 2000-01-02 is stored as 00
        // 01. Dates before day zero throw.
        var num = !value.HasValue ? 0 : value.Value.DayNumber - Y2k.DayNumber;
        if (num is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException("The built-in licence key codec covers the years 2000–12384.");
        }
        destination[offset] = (byte)(num >> 8);
        destination[offset + 1] = (byte)num;
    }

    // zero = unset
    private static DateOnly? ReadDate(byte[] array, int offset)
    {
        var num = array[offset] << 8 | array[offset + 1];
        if (num != 0)
        {
            return Y2k.AddDays(num);
        }
        return null;
    }

    private static string StripKey(string license)
    {
        var v2 = new string((from char c in license
            where !char.IsWhiteSpace(c) && c != '-'
            select c).ToArray()).ToUpperInvariant();
        // The prefix is optional. Dashes and whitespace are removed first, so "MQTT-" arrives here
        // as "MQTT".
        if (!v2.StartsWith("MQTT", StringComparison.Ordinal))
        {
            return v2;
        }
        return v2.Substring(4);
    }

    private static string ToBase32(byte[] array)
    {
        var stringBuilder = new StringBuilder();
        var num = 0;
        var num2 = 0;
        foreach (var b in array)
        {
            // Bits shifted out of the int on overflow are never needed: only the lowest num2 bits,
            // at most 12, are ever read.
            num = num << 8 | b;
            num2 += 8;
            while (num2 >= 5)
            {
                stringBuilder.Append("0123456789ABCDEFGHJKMNPQRSTVWXYZ"[(num >> num2 - 5) & 0x1F]);
                num2 -= 5;
            }
        }
        if (num2 > 0)
        {
            // The leftover bits are left-aligned and zero-padded into one final character.
            stringBuilder.Append("0123456789ABCDEFGHJKMNPQRSTVWXYZ"[( num << 5 - num2) & 0x1F]);
        }
        return stringBuilder.ToString();
    }

    // decodes back to the 76-byte shared serial
    private static byte[]? FromBase32(string secondaryLines)
    {
        var list = new List<byte>();
        var num = 0;
        var num2 = 0;
        foreach (var c in secondaryLines)
        {
            var c2 = c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c,
            };
            var num3 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(c2);
            if (num3 < 0)
            {
                return null;
            }
            // Keeping 16 bits is enough, since at most 12 unread bits remain. Trailing bits short
            // of a byte are dropped, so 122 characters give back 76 bytes.
            num = ((num << 5) | num3) & 0xFFFF;
            num2 += 5;
            if (num2 >= 8)
            {
                list.Add((byte)(num >> num2 - 8));
                num2 -= 8;
            }
        }
        return list.ToArray();
    }
}
