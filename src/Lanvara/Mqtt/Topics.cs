namespace Lanvara.Mqtt;

using System.Text;
using Objo.Runtime.Abstractions;

/// <summary>
/// MQTT topic names and filters (MQTT-4.7): the validation the broker and client both rely
/// on, matching MQTT-4.7.1.2 exactly so the broker is not the first place a bad filter is
/// noticed.
/// </summary>
[ObjoExport]
public sealed class Topics
{
    /// <summary>
    /// Whether a concrete topic <paramref name="topicName"/> is delivered to a subscriber
    /// filtering on <paramref name="filter"/> — with a shared subscription's prefix and
    /// share name stripped first, since those are routed by the broker's consumer-group
    /// logic rather than by topic filtering.
    /// </summary>
    public static bool Matches(string filter, string topicName)
    {
        // Invalid input never matches, and the method does not throw.
        if (!IsValidFilter(filter) || !IsValidName(topicName))
            return false;

        if (filter.StartsWith(Constants.SharedPrefix, StringComparison.Ordinal))
        {
            // Skip past the share name, between the prefix and the rest of the filter,
            // "$share/<ShareName>/<filter>" — and a "$share/…" missing either of those two
            // slashes has no valid filter after it to inspect.
            int separator = filter.IndexOf('/', Constants.SharedPrefix.Length);
            // This rejects three cases: a missing second slash, an empty share name, and an empty
            // filter after the share name.
            if (separator < 0 || separator == Constants.SharedPrefix.Length || separator == filter.Length - 1)
                return false;

            filter = filter.Substring(separator + 1);
        }

        // Topics starting with "$" are never matched by a leading wildcard. The check runs on the
        // filter left after any share prefix is stripped.
        if (topicName[0] == '$' && (filter[0] == '+' || filter[0] == '#'))
            return false;

        // Split keeps empty levels, so "a//b" has three levels and "/a" starts with an empty one.
        string[] filterParts = filter.Split('/');
        string[] nameParts = topicName.Split('/');
        for (int i = 0; i < filterParts.Length; i++)
        {
            // This check must come before the length check below. Filter "a/#" against "a": level
            // 0 matches, then level 1 is "#", which matches zero remaining levels.
            if (filterParts[i] == Constants.MultiLevelWildcard)
                return true;

            if (i >= nameParts.Length)
                return false;

            // "+" matches any one level, including an empty one.
            if (filterParts[i] != Constants.SingleLevelWildcard &&
                !string.Equals(filterParts[i], nameParts[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Without "#", level counts must be equal, so "a/+" does not match "a/b/c".
        return filterParts.Length == nameParts.Length;
    }

    /// <summary>Whether <paramref name="topicName"/> is a valid <i>concrete</i> topic — no wildcards, non-empty, under the byte bound, no null byte.</summary>
    public static bool IsValidName(string topicName) => IsWellFormed(topicName) && topicName.IndexOfAny(new[] { '+', '#' }) < 0;

    /// <summary>
    /// Whether <paramref name="filter"/> is a valid MQTT topic <i>filter</i> (MQTT-4.7.1.2):
    /// <c>#</c> alone in its level and only as the last level, and <c>+</c> alone in its
    /// level.
    /// </summary>
    public static bool IsValidFilter(string filter)
    {
        if (!IsWellFormed(filter))
            return false;

        string[] parts = filter.Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Contains('#'))
            {
                // "a/#/b" and "a#" both fail this check.
                if (parts[i] != Constants.MultiLevelWildcard || i != parts.Length - 1)
                    return false;
            }

            // "a+/b" fails this check.
            if (parts[i].Contains('+') && parts[i] != Constants.SingleLevelWildcard)
                return false;
        }

        return true;
    }

    private static bool IsWellFormed(string topic)
    {
        // 65535 is the largest length the two-byte prefix can encode. It is counted in UTF-8
        // bytes, not chars.
        return !string.IsNullOrEmpty(topic) &&
               Encoding.UTF8.GetByteCount(topic) <= 65535 &&
               topic.Contains('\0') == false;
    }
}
