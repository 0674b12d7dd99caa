namespace Lanvara.Mqtt;

/// <summary>
/// The fixed parts of MQTT topic filters (MQTT-4.7, MQTT-4.8.2), compared with split topic levels.
/// </summary>
internal static class Constants
{
    /// <summary>The prefix of a shared subscription's filter, "$share/&lt;ShareName&gt;/&lt;filter&gt;".</summary>
    public const string SharedPrefix = "$share/";

    /// <summary>Matches any number of levels, zero included; only as the last level.</summary>
    public const string MultiLevelWildcard = "#";

    /// <summary>Matches exactly one level.</summary>
    public const string SingleLevelWildcard = "+";
}
