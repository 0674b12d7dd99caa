/*
 * Covers a client's session lifecycle: orderly disconnects, messages queued while no connection is
 * up, automatic reconnect and its back-off, the will sent when a client drops, and the trial
 * window that ends a session. Queued publishes are followed by the id that a synchronous Publish
 * prints; that id comes back in the Published line with its result code.
 */
namespace Lanvara.Mqtt.Tests;

using System.Diagnostics;
using System.Text.RegularExpressions;

public class SessionTests
{
    static readonly Broker Broker = Broker.Shared;

    /// <summary>A loopback port with nothing listening, so every connect there fails and is retried.</summary>
    static int DeadPort() => Broker.FreePort();

    [Fact]
    public void DisconnectAndDisconnectAsyncCloseWithoutReconnect()
    {
        foreach (var call in new[] { "c.Disconnect()", "c.DisconnectAsync()" })
        {
            var host = Host.Connected("disconnect");
            host.Run(call);
            Assert.Matches(@"^Disconnected\(0, .*, False\)$", host.WaitFor("Disconnected("));
            Assert.Equal(host.Run("ConnectionState.Disconnected"), host.Run("c.State"));
        }
    }

    [Fact]
    public void WhatIsStillQueuedFailsWithMinusOne()
    {
        foreach (var call in new[] { "c.DisconnectAsync()", "c.Dispose()" })
        {
            var host = Host.WithClient("queued");
            // Nothing listens on the port, so the connect returns -1 and the Disconnected line
            // ends in True, meaning a retry is scheduled.
            Assert.Equal("=> -1", host.Run($"c.ConnectAsync(\"127.0.0.1\", {DeadPort()})"));
            Assert.EndsWith(", True)", host.WaitFor("Disconnected("));
            string id = host.Run("c.Publish(\"queued/topic\", \"x\", QoS.AtLeastOnce, False)")[3..];
            Assert.Equal("=> 1", host.Run("c.QueuedCount"));
            // Either ending call must empty the queue by failing each entry, so the entry's
            // Published line carries -1.
            host.Run(call);
            Assert.Equal($"Published(-1, {id})", host.WaitFor("Published("));
            Assert.Equal("=> 0", host.Run("c.QueuedCount"));
            Assert.Equal(host.Run("ConnectionState.Disconnected"), host.Run("c.State"));
        }
    }

    [Fact]
    public void AutoReconnectResendsWhatWasPublishedWhileDown()
    {
        // A private broker, since stopping the shared one would break the other tests.
        var broker = new Broker();
        var host = Host.WithClient("reconnect");
        // The back-off outlasts 4 x Timeout, and still waits its whole delay.
        host.Run("c.Timeout = 1", "c.ReconnectDelay = 5");
        Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {broker.Tcp})"));
        broker.Stop();
        Assert.Matches(@"^Disconnected\(-?[1-9]\d*, .*, True\)$", host.WaitFor("Disconnected("));
        Assert.Equal(host.Run("ConnectionState.Reconnecting"), host.Run("c.State"));
        // The Disconnected event stored its willReconnect parameter as a script variable, here
        // holding a bool.
        Assert.Equal(true, host["willReconnect"]);
        string id = host.Run("c.Publish(\"reconnect/topic\", \"late\", QoS.AtLeastOnce, False)")[3..];
        broker.Start();
        host.WaitFor("Connected(0, ", 2);
        Assert.Equal("=> 0", host.Run("c.LastReasonCode"));
        Assert.Matches($@"^Published\(\d+, {id}\)$", host.WaitFor("Published("));
        Assert.DoesNotContain($"Published(-1, {id})", host.Output);
        host.Run("c.DisconnectAsync()");
        broker.Stop();
    }

    [Fact]
    public void ReconnectBackOffGrowsUpToItsCap()
    {
        // A ReconnectDelayMax of 0 puts no cap on the doubling.
        var hosts = new[] { ("True", 2, new[] { 1, 2, 2 }), ("False", 3, new[] { 1, 2, 3, 3 }), ("True", 0, new[] { 1, 2, 4 }) }.Select(c =>
        {
            var host = Host.WithClient("backoff");
            host.Run("c.ReconnectDelay = 1", "c.ReconnectDelayMax = " + c.Item2, "c.ReconnectExponentialBackoff = " + c.Item1);
            host.Run($"c.Connect(\"127.0.0.1\", {DeadPort()})");
            return (host, c.Item3);
        }).ToArray();
        // ToArray started all three hosts before this loop, so their retries run at the same time
        // and the waits do not add up.
        foreach (var (host, delays) in hosts)
        {
            host.WaitFor("Disconnected(", delays.Length);
            host.Run("c.Disconnect()");
            // Takes the number just before [S259] in each Log line whose first value is 2, and
            // compares the first delays in order.
            var scheduled = host.Output.Where(l => l.StartsWith("Log(2, ")).Select(l => int.Parse(Regex.Match(l, @"\d+(?=\[S259\])").Value));
            Assert.Equal(delays, scheduled.Take(delays.Length));
        }
    }

    [Fact]
    public void DroppedClientHasItsWillPublished()
    {
        var watcher = Host.Connected("will-watcher");
        watcher.Run("c.SubscribeAsync(\"will/#\", QoS.AtLeastOnce)");
        var dropped = Host.WithClient("will-owner");
        dropped.Run("c.WillTopic = \"will/owner\"", "c.SetWillText(\"gone\")", "c.WillQoS = QoS.AtLeastOnce");
        Assert.Equal("=> 0", dropped.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})"));
        // Dispose drops the connection without an orderly disconnect; the broker publishes the
        // will to the watcher only then.
        dropped.Run("c.Dispose()");
        watcher.WaitFor("MessageReceived(");
        Assert.Equal("=> \"will/owner\"", watcher.Run("message.Topic"));
        Assert.Equal("=> \"gone\"", watcher.Run("message.Text"));
        watcher.Run("c.DisconnectAsync()");
    }

    [Fact]
    public void TrialWindowClosesTheSessionWithMinusThree()
    {
        // The script runs in a separate host process, so the environment value set below reaches
        // only that process.
        string script = Path.GetTempFileName();
        File.WriteAllLines(script, new[]
        {
            "c = Client.New(\"trial\")", "on c.Disconnected", $"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})", "wait 3000",
            $"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})",
        });
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ObjoHost.dll")}\" \"{script}\"") { RedirectStandardOutput = true };
        start.Environment["LANVARA_MQTT_BANNER_SECONDS"] = "2";
        using var host = Process.Start(start)!;
        // Reading all output before waiting for exit keeps a full pipe from blocking the child
        // process. TrimEntries drops the carriage returns.
        var output = host.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.TrimEntries);
        host.WaitForExit();
        // The assignment prints => <Client>, the on line prints nothing, and the first connect
        // returns 0. The Disconnected line with -3 comes within the 3000 ms wait, and the second
        // connect returns -3.
        Assert.Equal(new[] { "=> <Client>", "=> 0" }, output[..2]);
        Assert.Matches(@"^Disconnected\(-3, .*, False\)$", output[2]);
        Assert.Equal("=> -3", output.Last(l => l.StartsWith("=> ")));
    }
}
