// Stand-in for the plug-in's hidden string table. The real table is not reproduced: every log, reason and
// exception text is an opaque placeholder that names only its id. The few values that a protocol, a file
// format or the code's own data fixes are given, so that the code works. String 222 is the public half of a
// P-256 key made once for this file; its private half was thrown away, so no licence key verifies against it.
namespace TextStrings;

internal static class StringTable
{
    public static string GetString122() => "[S122]";
    public static string GetString132() => "[S132]";
    public static string GetString139() => "[S139]";
    public static string GetString145() => "[S145]";
    public static string GetString199() => "";
    public static string GetString204() => "[S204]";
    public static string GetString216() => "[S216]";
    public static string GetString217() => "[S217]";
    public static string GetString218() => "[S218]";
    public static string GetString219() => "LANVARA_MQTT_BANNER_SECONDS";
    public static string GetString222() => "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXmDIYJSxOPNjDA5N//xAY6zYyEHh0v4PX6rslcLKykrNCz1gSEa0+FBGySjnR7RqPGOMOGE2lL6WocoAqTKhVg==";
    public static string GetString232() => "license-key: ";
    public static string GetString233() => " ";
    public static string GetString235() => "MQTT";
    public static string GetString240() => "[S240]";
    public static string GetString241() => "[S241]";
    public static string GetString242() => "[S242]";
    public static string GetString243() => "[S243]";
    public static string GetString244() => "[S244]";
    public static string GetString245() => "ws";
    public static string GetString246() => "wss";
    public static string GetString247() => "[S247]";
    public static string GetString248() => "[S248]";
    public static string GetString249() => "[S249]";
    public static string GetString251() => "[S251]";
    public static string GetString252() => "[S252]";
    public static string GetString253() => "[S253]";
    public static string GetString254() => "[S254]";
    public static string GetString255() => "[S255]";
    public static string GetString256() => "[S256]";
    public static string GetString257() => "[S257]";
    public static string GetString258() => "[S258]";
    public static string GetString259() => "[S259]";
    public static string GetString260() => "[S260]";
    public static string GetString261() => "[S261]";
    public static string GetString262() => "wss:";
    public static string GetString263() => "[S263]";
    public static string GetString264() => "[S264]";
    public static string GetString265() => "[S265]";
    public static string GetString266() => "[S266]";
    public static string GetString267() => ":";
    public static string GetString268() => "[S268]";
    public static string GetString269() => "[S269]";
    public static string GetString270() => "-----BEGIN CERTIFICATE-----";
    public static string GetString271() => "[S271]";
    public static string GetString272() => "-----BEGIN";
    public static string GetString273() => "ENCRYPTED";
    public static string GetString274() => "certificate";
    public static string GetString275() => "[S275]";
    public static string GetString276() => "[S276]";
    public static string GetString277() => "Result";
    public static string GetString278() => "ResultCode";
    public static string GetString279() => "mqtt";
    public static string GetString280() => "ABCDEFGHJKMNPQRSTVWXYZ";
    public static string GetString281() => "[S281]";
    public static string GetString282() => "[S282]";
    public static string GetString283() => "[S283]";
    public static string GetString284() => "[S284]";
    public static string GetString285() => "[S285]";
    public static string GetString286() => "[S286]";
    public static string GetString287() => "[S287]";
    public static string GetString288() => "[S288]";
    public static string GetString289() => "[S289]";
    public static string GetString290() => "[S290]";
    public static string GetString291() => "[S291]";
    public static string GetString292() => "[S292]";
    public static string GetString293() => "[S293]";
    public static string GetString294() => "[S294]";
    public static string GetString295() => "[S295]";
    public static string GetString296() => "[S296]";
}
