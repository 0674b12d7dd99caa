/*
 * Exercises messages and the publish, subscribe and buffered delivery paths through the script
 * host. The receiving tests rely on the runner, which stores an event's values under the event's
 * parameter names. After a MessageReceived line, the variable message therefore holds the received
 * message and its properties can be read back. Most tests share the broker's plain TCP listener,
 * so each test uses its own topics.
 */
namespace Lanvara.Mqtt.Tests;

public class MessagingTests
{
    static readonly Broker Broker = Broker.Shared;

    [Fact]
    public void MessageConstructorsAndText()
    {
        // A payload that IsText rejects reads back as an empty Text, not as an error.
        var host = new Host();
        host.Run("m = Message.New(\"t\", hex:FF00)");
        Assert.Equal("=> False", host.Run("m.IsText"));
        Assert.Equal("=> \"\"", host.Run("m.Text"));
        host.Run("m = Message.New(\"t\", \"Grüße\")");
        Assert.Equal("=> True", host.Run("m.IsText"));
        Assert.Equal("=> hex:4772C3BCC39F65", host.Run("m.Payload"));
    }

    [Fact]
    public void V5PropertiesRoundTripAndAreDroppedOn311()
    {
        foreach (var (version, expected) in new[] { ("V5", "\"application/json\""), ("V311", "Nothing") })
        {
            var host = Host.WithClient("props-" + version);
            host.Run("c.ProtocolVersion = ProtocolVersion." + version);
            Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})"));
            host.Run($"c.SubscribeAsync(\"props/{version}\", QoS.AtLeastOnce)");
            // The doubled braces in the interpolated string give a payload of {}. Two user
            // properties share one name, to check that both values are kept in order.
            host.Run($"m = Message.New(\"props/{version}\", \"{{}}\")", "m.ContentType = \"application/json\"",
                "m.ResponseTopic = \"reply/here\"", "m.CorrelationData = hex:0102", "m.MessageExpiryInterval = 60",
                "m.AddUserProperty(\"k\", \"v1\")", "m.AddUserProperty(\"k\", \"v2\")");
            Assert.Equal("=> 0", host.Run("c.PublishAsync(m)"));
            host.WaitFor("MessageReceived(");
            Assert.Equal("=> " + expected, host.Run("message.ContentType"));
            if (version == "V5")
            {
                Assert.Equal("=> \"reply/here\"", host.Run("message.ResponseTopic"));
                Assert.Equal("=> hex:0102", host.Run("message.CorrelationData"));
                // Only checks that some expiry arrived, since the broker may forward the remaining
                // interval rather than 60.
                Assert.NotEqual("=> 0", host.Run("message.MessageExpiryInterval"));
                Assert.Equal("=> [\"v1\", \"v2\"]", host.Run("message.UserPropertyValues"));
            }
            else
                Assert.Equal("=> []", host.Run("message.UserPropertyNames"));
            host.Run("c.DisconnectAsync()");
        }
    }

    [Fact]
    public void PublishBothOverloadsSyncAndAsyncAtEveryQoS()
    {
        var host = Host.Connected("publish");
        host.Run("c.SubscribeAsync(\"pub/#\", QoS.ExactlyOnce)");
        // Each synchronous Publish prints => and an id. Slicing off those three characters keeps
        // the id, which is matched later against the Published lines.
        var ids = new List<string>
        {
            host.Run("c.Publish(\"pub/0\", \"zero\", QoS.AtMostOnce, False)")[3..],
            host.Run("m = Message.New(\"pub/1\", \"one\")", "m.QoS = QoS.AtLeastOnce", "c.Publish(m)")[3..],
        };
        Assert.Equal("=> 0", host.Run("c.PublishAsync(\"pub/2\", \"two\", QoS.ExactlyOnce, False)"));
        Assert.Equal("=> 0", host.Run("m.QoS = QoS.ExactlyOnce", "c.PublishAsync(m)"));
        // Four Published lines arrive, one per publish and including the QoS 0 one. The two
        // synchronous ids must then each appear with code 0.
        host.WaitFor("Published(", 4);
        foreach (var id in ids)
            host.WaitFor($"Published(0, {id})");
        host.WaitFor("MessageReceived(", 4);
        Assert.All(host.Output.Where(l => l.StartsWith("Published(")), l => Assert.StartsWith("Published(0, ", l));
        host.Run("c.DisconnectAsync()");
    }

    [Fact]
    public void RetainedMessageReachesALaterSubscriber()
    {
        var publisher = Host.Connected("retain-publisher");
        Assert.Equal("=> 16", publisher.Run("c.PublishAsync(\"retained/topic\", \"kept\", QoS.AtLeastOnce, True)"));
        var subscriber = Host.Connected("retain-subscriber");
        subscriber.Run("c.SubscribeAsync(\"retained/#\", QoS.AtLeastOnce)");
        subscriber.WaitFor("MessageReceived(");
        Assert.Equal("=> \"kept\"", subscriber.Run("message.Text"));
        Assert.Equal("=> True", subscriber.Run("message.Retain"));
        // On the broker, an empty retained payload clears the topic, so later runs against the
        // shared broker do not receive the kept message.
        publisher.Run("c.PublishAsync(\"retained/topic\", \"\", QoS.AtLeastOnce, True)");
    }

    [Fact]
    public void SubscribeNoLocalAndUnsubscribe()
    {
        var host = Host.Connected("subscribe");
        string id = host.Run("c.Subscribe(\"sub/a\", QoS.AtLeastOnce)")[3..];
        Assert.Equal($"Subscribed(1, {id})", host.WaitFor("Subscribed("));
        Assert.Matches(@"^=> \d+$", host.Run("c.SubscribeWithOptions(\"sub/b\", QoS.AtMostOnce, True, False, RetainHandling.Always)"));
        host.WaitFor("Subscribed(", 2);
        // sub/b is published first, yet the first MessageReceived is on sub/a, so the client's own
        // sub/b publication was not delivered back to it.
        host.Run("c.PublishAsync(\"sub/b\", \"own\", QoS.AtLeastOnce, False)", "c.PublishAsync(\"sub/a\", \"seen\", QoS.AtLeastOnce, False)");
        host.WaitFor("MessageReceived(");
        Assert.Equal("=> \"sub/a\"", host.Run("message.Topic"));
        id = host.Run("c.Unsubscribe(\"sub/a\")")[3..];
        Assert.Equal($"Unsubscribed(0, {id})", host.WaitFor("Unsubscribed("));
        Assert.Equal("=> 0", host.Run("c.UnsubscribeAsync(\"sub/b\")"));
        // After both unsubscribes, the pause gives the broker time to deliver. Still only one
        // MessageReceived line means neither the own sub/b message nor this one arrived.
        host.Run("c.PublishAsync(\"sub/a\", \"unseen\", QoS.AtLeastOnce, False)", "wait 300");
        Assert.Single(host.Output, l => l.StartsWith("MessageReceived("));
        host.Run("c.DisconnectAsync()");
    }

    [Fact]
    public void PublishSubscribeAndUnsubscribeCheckArgumentsAndState()
    {
        var host = Host.WithClient("request-checks");
        // Before connecting, the synchronous calls fail with an error line, while the Async form
        // returns -1 and records it as LastReasonCode.
        Assert.StartsWith("error: ", host.Run("c.Publish(\"a/b\", \"x\", QoS.AtMostOnce, False)"));
        Assert.StartsWith("error: ", host.Run("c.Subscribe(\"a/b\", QoS.AtMostOnce)"));
        Assert.Equal("=> -1", host.Run("c.SubscribeAsync(\"a/b\", QoS.AtMostOnce)"));
        Assert.Equal("=> -1", host.Run("c.LastReasonCode"));
        Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})"));
        // Once connected, topics that break MQTT's rules are refused locally: a wildcard in a
        // publish topic, an empty topic, a # that is not last, or a # sharing a level.
        Assert.StartsWith("error: ", host.Run("c.Publish(\"a/+\", \"x\", QoS.AtMostOnce, False)"));
        Assert.Equal("=> -1", host.Run("c.PublishAsync(\"\", \"x\", QoS.AtMostOnce, False)"));
        Assert.StartsWith("error: ", host.Run("c.Subscribe(\"a/#/b\", QoS.AtMostOnce)"));
        Assert.StartsWith("error: ", host.Run("c.Unsubscribe(\"a#\")"));
        Assert.Equal("=> -1", host.Run("c.UnsubscribeAsync(\"\")"));
        host.Run("c.DisconnectAsync()");
    }

    [Fact]
    public void BufferedDeliveryKeepsTheNewestAndCountsDrops()
    {
        var host = Host.WithClient("buffered");
        host.Run("c.MessageDelivery = MessageDelivery.Buffered", "c.MaxBufferedMessages = 3");
        Assert.Equal("=> 0", host.Run($"c.ConnectAsync(\"127.0.0.1\", {Broker.Tcp})"));
        host.Run("c.SubscribeAsync(\"buffered/#\", QoS.AtLeastOnce)");
        for (int i = 1; i <= 5; i++)
            host.Run($"c.PublishAsync(\"buffered/{i}\", \"m{i}\", QoS.AtLeastOnce, False)");
        // Five messages give five MessagesWaiting lines. With room for 3, m1 and m2 are dropped
        // and the newest three, m3 to m5, are kept.
        host.WaitFor("MessagesWaiting()", 5);
        Assert.DoesNotContain(host.Output, l => l.StartsWith("MessageReceived("));
        Assert.Equal("=> 3", host.Run("c.BufferedMessageCount"));
        Assert.Equal("=> 2", host.Run("c.DroppedMessageCount"));
        // Taking one returns the oldest kept message, m3, inside an array stored in taken. Two
        // remain, so discarding one leaves one.
        host.Run("taken = c.TakeMessages(1)");
        Assert.Equal("m3", Assert.IsType<Message>(Assert.Single((object[])host["taken"]!)).Text);
        Assert.Equal("=> 1", host.Run("c.DiscardOldestMessages(1)"));
        Assert.Equal("=> 1", host.Run("c.BufferedMessageCount"));
        host.Run("c.ClearBufferedMessages()");
        Assert.Equal("=> []", host.Run("c.TakeMessages(10)"));
        host.Run("c.DisconnectAsync()");
    }
}
