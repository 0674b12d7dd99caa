/*
 * Joins the plug-in's registration to the script runner for tests, and runs a real broker for the
 * tests to connect to. Host builds a Registrar, lets the plug-in fill it and wraps a runner. Every
 * line the runner prints, results and event lines alike, collects in a Lines writer, and Run and
 * WaitFor read that list back. Broker makes a test CA, a server certificate and an encrypted
 * client key, and writes a config with five loopback listeners. It then starts the broker process
 * and waits until the plain TCP port accepts connections.
 */
namespace Lanvara.Mqtt.Tests;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ObjoHost;

/// <summary>What the stand-in host prints, a line at a time, from any thread.</summary>
sealed class Lines : TextWriter
{
    /// <summary>
    /// Guarded by its own lock, because event callbacks write from other threads while the tests
    /// read.
    /// </summary>
    readonly List<string> lines = new();

    public override Encoding Encoding => Encoding.UTF8;

    public override void WriteLine(string? value)
    {
        lock (lines) lines.Add(value ?? "");
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while new lines are being added.
    /// </summary>
    public string[] Snapshot()
    {
        lock (lines) return lines.ToArray();
    }
}

/// <summary>The plug-in as the runtime joins it: Register into the stand-in host, statements through its runner.</summary>
sealed class Host
{
    readonly Lines output = new();
    readonly ScriptRunner runner;

    public Host()
    {
        var registrar = new Registrar();
        ObjoRegistration.Register(registrar);
        runner = new ScriptRunner(registrar, output);
    }

    public string[] Output => output.Snapshot();

    public object? this[string name] => runner[name];

    /// <summary>Runs the statements; returns the result or error line that the last one printed, or "".</summary>
    public string Run(params string[] statements)
    {
        string last = "";
        foreach (var statement in statements)
        {
            int before = output.Snapshot().Length;
            runner.Execute(statement);
            // Event lines printed meanwhile start with neither => nor error:, so they are skipped.
            // A setter or an on statement prints neither, which gives an empty string.
            last = output.Snapshot().Skip(before).LastOrDefault(l => l.StartsWith("=> ") || l.StartsWith("error: ")) ?? "";
        }
        return last;
    }

    /// <summary>Waits until <paramref name="count"/> printed lines start with <paramref name="prefix"/>; returns the last.</summary>
    public string WaitFor(string prefix, int count = 1, int milliseconds = 15000)
    {
        // Polls the whole output every 20 ms, so the count includes lines printed before the call:
        // WaitFor("Disconnected(", 2) returns the second such line ever printed.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var found = Output.Where(l => l.StartsWith(prefix)).ToArray();
            if (found.Length >= count)
                return found[count - 1];
            if (clock.ElapsedMilliseconds > milliseconds)
                throw new TimeoutException($"no {prefix} in:\n{string.Join("\n", Output)}");
            Thread.Sleep(20);
        }
    }

    /// <summary>A client named <paramref name="id"/> in variable c, with every event printed.</summary>
    public static Host WithClient(string id)
    {
        var host = new Host();
        host.Run($"c = Client.New(\"{id}\")");
        // Attaching every event makes each one print a line and store its values as script
        // variables.
        foreach (var name in new[] { "Connected", "Disconnected", "MessageReceived", "MessagesWaiting", "Published", "Subscribed", "Unsubscribed", "Log" })
            host.Run("on c." + name);
        return host;
    }

    /// <summary>A client as <see cref="WithClient"/> gives it, connected to the shared broker's TCP listener.</summary>
    public static Host Connected(string id)
    {
        var host = WithClient(id);
        // Reading Broker.Shared builds and starts the shared broker on first use.
        Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Shared.Tcp})"));
        return host;
    }
}

/// <summary>
/// A mosquitto on free loopback ports: plain TCP, TCP that refuses every login, WebSocket, TLS, and TLS that
/// requires a client certificate. Certificates are made here, signed by a test CA.
/// </summary>
sealed class Broker
{
    public static readonly Broker Shared = new();
    public const string KeyPassword = "client-key-secret";

    /// <summary>
    /// Each port is found free and released at once, then bound by the broker when it starts.
    /// </summary>
    public readonly int Tcp = FreePort(), Refusing = FreePort(), WebSocket = FreePort(), Tls = FreePort(), TlsClientAuth = FreePort();
    public readonly string CaFile, ClientCertificateFile, ClientKeyFile;
    readonly string directory = Directory.CreateTempSubdirectory("lanvara-mqtt-").FullName;
    Process? process;

    public Broker()
    {
        CaFile = File("ca.crt");
        ClientCertificateFile = File("client.crt");
        ClientKeyFile = File("client.key");
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Lanvara Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        // Valid from a day back, so a small clock difference does not make the certificate not yet
        // valid.
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        System.IO.File.WriteAllText(CaFile, ca.ExportCertificatePem());
        // The server certificate names both localhost and the loopback address, since the tests
        // connect to 127.0.0.1.
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        using var serverKey = Issue(ca, "CN=localhost", names.Build(), File("server.crt"));
        System.IO.File.WriteAllText(File("server.key"), serverKey.ExportPkcs8PrivateKeyPem());
        using var clientKey = Issue(ca, "CN=lanvara-client", null, ClientCertificateFile);
        // The client key is stored as encrypted PKCS#8 (AES-256-CBC, SHA-256, 10000 iterations),
        // so the client must be given KeyPassword to read it.
        System.IO.File.WriteAllText(ClientKeyFile, clientKey.ExportEncryptedPkcs8PrivateKeyPem(KeyPassword,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10000)));
        // An empty password file gives the Refusing listener no users, so every login fails there.
        System.IO.File.WriteAllText(File("passwords"), "");
        string tls = $"cafile {CaFile}\ncertfile {File("server.crt")}\nkeyfile {File("server.key")}\n";
        // per_listener_settings makes each listener's anonymous and password settings its own. The
        // last listener also demands a client certificate signed by the CA.
        System.IO.File.WriteAllText(File("mosquitto.conf"),
            "user root\nper_listener_settings true\npersistence false\nlog_dest none\n" +
            $"listener {Tcp} 127.0.0.1\nallow_anonymous true\n" +
            $"listener {Refusing} 127.0.0.1\nallow_anonymous false\npassword_file {File("passwords")}\n" +
            $"listener {WebSocket} 127.0.0.1\nprotocol websockets\nallow_anonymous true\n" +
            $"listener {Tls} 127.0.0.1\n{tls}allow_anonymous true\n" +
            $"listener {TlsClientAuth} 127.0.0.1\n{tls}require_certificate true\nallow_anonymous true\n");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
        Start();
    }

    public void Start()
    {
        process = Process.Start(new ProcessStartInfo("mosquitto", $"-c {File("mosquitto.conf")}") { RedirectStandardError = true })!;
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Retries every 50 ms while the broker starts. Once 10 seconds pass or the process
            // exits, the filter stops matching and the SocketException propagates out of Start.
            try
            {
                using var probe = new TcpClient("127.0.0.1", Tcp);
                return;
            }
            catch (SocketException) when (clock.ElapsedMilliseconds < 10000 && !process.HasExited)
            {
                Thread.Sleep(50);
            }
        }
    }

    public void Stop()
    {
        // Does nothing if the broker was never started or has already exited. Waiting after Kill
        // lets the ports free up before a later Start on the same config.
        if (process is { HasExited: false })
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    string File(string name) => Path.Combine(directory, name);

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back before the listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static RSA Issue(X509Certificate2 ca, string subject, X509Extension? names, string certificateFile)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (names is not null)
            request.CertificateExtensions.Add(names);
        // Signed by the CA with a random 8-byte serial, and valid from a day back to 29 days
        // ahead, inside the CA's own 30 days.
        using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(29), RandomNumberGenerator.GetBytes(8));
        System.IO.File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
        return key;
    }
}
