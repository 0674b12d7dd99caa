/*
 * Drives a client held in c through the script host against the shared broker's listeners. It
 * covers plain TCP on both protocol versions, refused logins, TLS with and without a trusted CA
 * and with client certificates, WebSocket URLs, and argument and state checks. Each test checks a
 * connect call's printed return first. The Connected or Disconnected event line, which arrives
 * from another thread, then confirms the outcome.
 */
namespace Lanvara.Mqtt.Tests;

public class ConnectTests
{
    static readonly Broker Broker = Broker.Shared;

    [Fact]
    public void TcpConnectsWithBothProtocolVersions()
    {
        // A v5 PUBACK tells that nobody subscribed (16); a 3.1.1 one carries no reason.
        foreach (var (version, noSubscribers) in new[] { ("V5", "=> 16"), ("V311", "=> 0") })
        {
            var host = Host.WithClient("tcp-" + version);
            host.Run("c.ProtocolVersion = ProtocolVersion." + version);
            Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})"));
            host.WaitFor("Connected(0, False)");
            // The runner prints enum members as numbers, so comparing the two printed lines
            // compares the client's state with the Connected value.
            Assert.Equal(host.Run("ConnectionState.Connected"), host.Run("c.State"));
            Assert.Equal(noSubscribers, host.Run($"c.PublishAsync(\"nobody/{version}\", \"x\", QoS.AtLeastOnce, False)"));
            host.Run("c.DisconnectAsync()");
        }
    }

    [Fact]
    public void RefusedCredentialsGiveTheBrokerCodeWithoutRetry()
    {
        var host = Host.WithClient("refused");
        host.Run("c.Username = \"nobody\"", "c.Password = \"wrong\"");
        // The Refusing listener allows no anonymous login and reads an empty password file, so any
        // credentials are refused and the call returns the broker's code 135 instead of 0.
        Assert.Equal("=> 135", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Refusing})"));
        // WaitFor with the same prefix and count returns the same first Disconnected line both
        // times, so these two asserts check that one line's start and end: code 135 and a final
        // False.
        Assert.StartsWith("Disconnected(135, ", host.WaitFor("Disconnected("));
        Assert.EndsWith(", False)", host.WaitFor("Disconnected("));
        Assert.Equal("=> 135", host.Run("c.LastReasonCode"));
        Assert.NotEqual("=> \"\"", host.Run("c.LastReasonMessage"));
        // After the first Log line with 3 as its first value, the pause leaves time for a retry.
        // Exactly one Connected line means the refused attempt was not repeated.
        host.WaitFor("Log(3, ");
        Thread.Sleep(1500);
        Assert.Single(host.Output, l => l.StartsWith("Connected("));
        Assert.Equal(host.Run("ConnectionState.Disconnected"), host.Run("c.State"));
    }

    [Fact]
    public void TlsValidatesTheBrokerAgainstTheGivenCa()
    {
        var trusted = Host.WithClient("tls-ca");
        trusted.Run("c.UseTLS = True", $"c.CACertificateFile = \"{Broker.CaFile}\"");
        Assert.Equal("=> 0", trusted.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tls})"));
        trusted.Run("c.DisconnectAsync()");

        var untrusted = Host.WithClient("tls-no-ca");
        untrusted.Run("c.UseTLS = True");
        Assert.Equal("=> -2", untrusted.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tls})"));
        Assert.StartsWith("Disconnected(-2, ", untrusted.WaitFor("Disconnected("));
        Assert.EndsWith(", False)", untrusted.WaitFor("Disconnected("));
        Assert.Equal(untrusted.Run("ConnectionState.Disconnected"), untrusted.Run("c.State"));
    }

    [Fact]
    public void TlsPresentsAClientCertificateWithAnEncryptedKey()
    {
        var host = Host.WithClient("tls-client-cert");
        host.Run("c.UseTLS = True", $"c.CACertificateFile = \"{Broker.CaFile}\"", "c.AutoReconnect = False");
        // The TlsClientAuth listener requires a client certificate, so this first attempt must
        // fail. AutoReconnect is off, so no retry runs while the certificate settings change
        // below.
        Assert.NotEqual("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.TlsClientAuth})"));
        host.WaitFor("Disconnected(");
        host.Run($"c.ClientCertificateFile = \"{Broker.ClientCertificateFile}\"", $"c.ClientKeyFile = \"{Broker.ClientKeyFile}\"",
            $"c.ClientCertificatePassword = \"{Broker.KeyPassword}\"");
        Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.TlsClientAuth})"));
        host.Run("c.DisconnectAsync()");
    }

    [Fact]
    public void WebSocketConnectsAndRefusesOtherSchemes()
    {
        var host = Host.WithClient("websocket");
        Assert.Equal("=> -1", host.Run($"c.ConnectWebSocketAsync(\"http://127.0.0.1:{Broker.WebSocket}/mqtt\")"));
        Assert.StartsWith("error: ", host.Run($"c.ConnectWebSocket(\"http://127.0.0.1:{Broker.WebSocket}/mqtt\")"));
        Assert.Equal("=> 0", host.Run($"c.ConnectWebSocketAsync(\"ws://127.0.0.1:{Broker.WebSocket}/mqtt\")"));
        host.WaitFor("Connected(0, False)");
        host.Run("c.DisconnectAsync()");
    }

    [Fact]
    public void ConnectChecksHostPortAndState()
    {
        var host = Host.WithClient("connect-checks");
        // An empty host, and ports 0 and 65536, which lie outside 1 to 65535, are refused with an
        // error line before anything connects.
        Assert.StartsWith("error: ", host.Run("c.Connect(\"\", 1883)"));
        Assert.StartsWith("error: ", host.Run("c.Connect(\"127.0.0.1\", 0)"));
        Assert.StartsWith("error: ", host.Run("c.Connect(\"127.0.0.1\", 65536)"));
        Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})"));
        Assert.Equal("=> -1", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})"));
        Assert.StartsWith("error: ", host.Run("c.MaxInflightMessages = 5"));
        host.Run("c.DisconnectAsync()");
        // A setter prints nothing when it succeeds, so Run returns an empty string. The value
        // refused while connected is accepted once the client has disconnected.
        Assert.Equal("", host.Run("c.MaxInflightMessages = 5"));
        Assert.Equal("=> 5", host.Run("c.MaxInflightMessages"));
    }
}
