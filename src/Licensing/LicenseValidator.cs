/*
 * Checks a signed licence key against the licence holder's name, and otherwise runs a time-limited
 * trial. SetLicense stores the name and key and clears the cached result. IsLicenseExpired
 * verifies the key lazily, once per SetLicense, and caches the outcome in state. A verified
 * licence is honoured only while its dates allow. GetTrialRemaining and IsTrialExpired build on
 * that check, so the trial clock only runs when no licence is in effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TextStrings;

namespace Licensing {
  internal static class LicenseValidator {
    private const int BuildDay = 739918;
    private const int MaxTrialSeconds = 600;
    // Placeholder for the masked public key that verifies licence signatures.
    private static readonly byte[] maskedPublicKey = new byte[0];
    private static readonly object sync = new();
    private static string licenseName = StringTable.GetString199();
    private static string licenseKey = StringTable.GetString199();
    /// <summary>
    /// 0 means not yet checked, 1 means verified and 2 means rejected; SetLicense sets it back to
    /// 0.
    /// </summary>
    private static volatile int state;
    private static int licenseType, issuedDay, expiryDay;
    private static int updatesUntilDay;
    /// <summary>
    /// Reads a big-endian 16-bit count of days after the epoch in the code; 0 means the field is
    /// unset. For example, the bytes 0x01,0x00 give 256 days after the epoch.
    /// </summary>
    private static int ReadDay(int offset, ref LicenseBlob blob) {
      int days = (blob.Data[offset] << 8) | blob.Data[offset + 1];
      return days == 0 ? 0
        : new DateOnly(2000, 1, 1).DayNumber + days;
    }
    /// <summary>
    /// Set on the first trial query from the monotonic TickCount64 clock; SetLicense does not reset
    /// it.
    /// </summary>
    private static long? trialStart;
    internal static void SetLicense(string name, string key) {
      lock (sync) {
        licenseName = name ?? StringTable.GetString199();
        licenseKey = key ?? StringTable.GetString199();
        state = 0;
      }
    }
    internal static TimeSpan? GetTrialRemaining() {
      if (IsLicenseExpired())
        return null;
      lock (sync) {
        long now = Environment.TickCount64;
        // The trial starts counting on the first call, not at process start.
        trialStart ??= now;
        var remaining = TimeSpan.FromSeconds(GetTrialSeconds()) -
          TimeSpan.FromMilliseconds(now - trialStart.Value);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
      }
    }
    internal static bool IsTrialExpired() {
      // This fast path reads state and licenseType without taking the lock.
      if (state == 1 && licenseType == 2)
        return false;
      var remaining = GetTrialRemaining();
      return remaining is TimeSpan left && left == TimeSpan.Zero;
    }
    internal static bool IsLicenseExpired() {
      int type, issued, expiry, updatesUntil;
      lock (sync) {
        if (state == 0)
          state = VerifyLicense() ? 1 : 2;
        // An unverified or rejected key yields false, so GetTrialRemaining falls back to the
        // trial.
        if (state != 1)
          return false;
        type = licenseType;
        issued = issuedDay;
        expiry = expiryDay;
        updatesUntil = updatesUntilDay;
      }
      // A type 2 licence never lapses by date; it only covers builds made on or before its
      // updates-until day.
      if (type == 2)
        return BuildDay <= updatesUntil;
      int today = DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;
      // Allows one day before the issue day, which tolerates clock or timezone skew.
      return today >= issued - 1 && BuildDay <= expiry && today <= expiry;
    }
    private static bool VerifyLicense() {
      try {
        var blob = new LicenseBlob();
        var cleaned = new StringBuilder();
        string key = licenseKey;
        for (int index = 0; index < key.Length; index++) {
          char ch = key[index];
          if (char.IsWhiteSpace(ch) || ch == '-') continue;
          cleaned.Append(char.ToUpperInvariant(ch));
        }
        string code = cleaned.ToString();
        if (code.StartsWith(StringTable.GetString235(),
            StringComparison.Ordinal))
          code = code[4..];
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        string digits = code;
        for (int index = 0; index < digits.Length; index++) {
          char ch = digits[index];
          char mapped = ch switch { 'I' or 'L' => '1',
            'O' => '0', _ => ch };
          int value = mapped is >= '0' and <= '9'
            ? mapped - '0'
            : StringTable.GetString280().IndexOf(mapped) is int position && position >= 0 ? 10 + position : -1;
          if (value < 0)
            return false;
          // Each character adds 5 bits, and a byte is emitted once 8 are buffered. For example,
          // 122 characters give 610 bits, which is 76 bytes with 2 bits left over.
          buffer = ((buffer << 5) | value) & 0xffff;
          bits += 5;
          if (bits >= 8) {
            bytes.Add((byte)(buffer >> (bits - 8)));
            bits -= 8;
          }
        }
        // Layout: byte 0 is version 1, byte 1 is the type, bytes 2–5 are an id, bytes 6–11 hold
        // three day fields, and bytes 12–75 hold the signature.
        if (bytes.Count != 76 || bytes[0] != 1 ||
            bytes[1] is not (1 or 2))
          return false;
        // NFC-normalises the name, collapses whitespace runs into single spaces and uppercases it,
        // so "  a  b " signs as "A B".
        string name = string.Join(' ', licenseName.Normalize(
          NormalizationForm.FormC)
          .Split((char[])null,
            StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        if (name.Length == 0) return false;
        blob.Data = bytes.GetRange(0, 12).ToArray();
        var message = Encoding.UTF8.GetBytes(StringTable.GetString232() + name
          + StringTable.GetString233()).Concat(blob.Data).ToArray();
        var publicKey = new byte[maskedPublicKey.Length];
        for (int index = 0; index < publicKey.Length; index++) {
          // Unmasks each byte by XOR with a value derived from its index.
          publicKey[index] = (byte)(maskedPublicKey[index] ^ (index * 73 + 41));
        }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
        // Only the first 12 bytes are signed, with the normalised name, as a 64-byte r‖s ECDSA
        // SHA-256 signature.
        if (!ecdsa.VerifyData(message,
            bytes.GetRange(12, 64).ToArray(),
            HashAlgorithmName.SHA256,
            DSASignatureFormat
              .IeeeP1363FixedFieldConcatenation))
          return false;
        licenseType = blob.Data[1];
        issuedDay = ReadDay(6, ref blob);
        expiryDay = ReadDay(8, ref blob);
        updatesUntilDay = ReadDay(10, ref blob);
        // A type 1 licence must carry an expiry day.
        if (licenseType == 1 && expiryDay == 0) return false;
        if (LicenceCodec.IsRevoked((uint)blob.Data[2] << 24 |
          (uint)blob.Data[3] << 16 |
          (uint)blob.Data[4] << 8 | blob.Data[5]))
          return false;
        return true;
      } catch (CryptographicException) {
        return false;
      }
    }
    private static int GetTrialSeconds() {
      bool parsed = int.TryParse(
        Environment.GetEnvironmentVariable(
          StringTable.GetString219()),
        out int seconds);
      // Only values from 1 to 599 are used; anything missing, unparsable or out of range gives
      // 600.
      return !parsed || seconds <= 0 || seconds >= MaxTrialSeconds ? MaxTrialSeconds : seconds;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct LicenseBlob { public byte[] Data; }
  }
}
