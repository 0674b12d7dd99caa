namespace Lanvara.Mqtt;

using System.Buffers;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Objo.Runtime.Abstractions;

/// <summary>
/// One MQTT message — the single type both sides use. A value:
/// set <see cref="Topic"/> and the payload, publish it, and the same type arrives on
/// subscriptions.
/// </summary>
/// <remarks>
/// <para>
/// The client moves bytes, not objects: <c>Lanvara.Mqtt</c> has no serializer and pulls
/// in no JSON or other codec library. Structured payloads are plain text → parse
/// exports, e.g. <c>[[Text]]</c>. When a receiver knows a payload's contents, set
/// <see cref="ContentType"/>, plus <see cref="PayloadIsUtf8"/> for text, so it needn't
/// guess.
/// </para>
/// <para>
/// The v5 properties — content type, response topic, correlation data, expiry, user
/// properties — ride along and round-trip on a v5 session; on v3.1.* they may be
/// written, but are not carried on the wire.
/// </para>
/// <para>
/// Properties have no defaults — <see cref="Payload"/> is required at construction.
/// A nil <see cref="Payload"/> or <see cref="Topic"/> is a broker-thread aborting
/// crash; these boundaries do not paper over it. <see cref="Text"/> likewise carries
/// no <c>[Default]</c>: an empty text is <c>message.Text = ""</c>, leaving
/// <see cref="Payload"/> empty — payload bytes and topic are set explicitly,
/// payload first.
/// </para>
/// </remarks>
[ObjoExport]
public sealed class Message
{
    /// <summary>
    /// A list, not a dictionary: repeated names are allowed and the order they were added is kept,
    /// and both carry through to the wire.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> userProps = new List<KeyValuePair<string, string>>();

    /// <summary>
    /// A null payload becomes an empty array, so later reads never see null; the topic is stored
    /// unchecked.
    /// </summary>
    public Message(string topic, byte[] payload)
    {
        Topic = topic;
        Payload = payload ?? Array.Empty<byte>();
    }

    /// <summary>Convenience constructor: topic and a UTF-8 text payload.</summary>
    public Message(string topic, string text)
        : this(topic, System.Text.Encoding.UTF8.GetBytes(text ?? ""))
    {
    }

    /// <summary>The topic the message is published on (or was received on).</summary>
    public string Topic { get; set; }

    /// <summary>The payload — opaque bytes to the client; interpret them with <see cref="ContentType"/>.</summary>
    public byte[] Payload { get; set; }

    /// <summary>
    /// The payload decoded as UTF-8 — the common case for text and JSON streams. Reading
    /// the payload never fails: <c>""</c> when <see cref="Payload"/> holds arbitrary
    /// bytes; check <see cref="IsText"/> when that distinction matters.
    /// </summary>
    public string Text
    {
        // Returns "" for bytes that are not valid UTF-8 rather than text with replacement
        // characters. Valid payloads are decoded twice, once here and once in IsText.
        get => IsText ? System.Text.Encoding.UTF8.GetString(this.Payload) : "";
        // A null value is treated like "", leaving an empty payload.
        set => this.Payload = System.Text.Encoding.UTF8.GetBytes(value ?? "");
    }

    /// <summary>
    /// Whether the payload is well-formed UTF-8 — does <see cref="Text"/> hold the whole
    /// payload. A query, like <see cref="Topics.IsValidFilter"/>, not a setting.
    /// </summary>
    public bool IsText
    {
        get
        {
            try
            {
                // With throwOnInvalidBytes, a bad sequence throws instead of becoming U+FFFD, so
                // the decoded string itself is discarded. An empty payload counts as text.
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(this.Payload);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>The delivery guarantee; defaults to <see cref="QoS.AtMostOnce"/>. Ignored on receipt — delivery is set by the subscription.</summary>
    public QoS QoS { get; set; }

    /// <summary>Whether the broker retains this as the topic's last message. On receipt, set only for retained deliveries.</summary>
    public bool Retain { get; set; }

    /// <summary>
    /// The packet id QoS 1/2 traffic carries; <c>0</c> when unused (QoS 0, an outgoing
    /// message, or any message replayed from an earlier session).
    /// </summary>
    public long MessageId { get; private set; }

    /// <summary>Whether this is a redelivery — a QoS 1/2 message re-sent after losing its acknowledgement.</summary>
    public bool IsDuplicate { get; private set; }

    // --- v5 properties: carried on v5 sessions; ignored (not written) on 3.1.* ---

    /// <summary>Describes <see cref="Payload"/> for the receiver, e.g. <c>"application/json"</c>; empty when unset.</summary>
    public string ContentType { get; set; }

    /// <summary>The topic a response should be published to — request/response correlation.</summary>
    public string ResponseTopic { get; set; }

    /// <summary>Opaque bytes for correlating a response with its request, typically a generated id.</summary>
    public byte[] CorrelationData { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// The message's shelf life in seconds, measured from receipt by the broker; <c>0</c>
    /// means no expiry.
    /// </summary>
    public long MessageExpiryInterval { get; set; }

    /// <summary>
    /// Whether the payload is UTF-8 text — the "payload format indicator" v5 flag, set by
    /// publishers that know and consulted by receivers that don't, since the bytes alone
    /// can't say.
    /// </summary>
    public bool PayloadIsUtf8 { get; set; }

    /// <summary>
    /// The subscription identifiers whose filters matched this message — v5's per-delivery
    /// annotation of an overlapping pair of subscriptions that share a connection. Empty
    /// on outgoing messages, on 3.1.1 sessions, and on a broker that declines the feature.
    /// </summary>
    public long[] SubscriptionIdentifiers { get; private set; } = Array.Empty<long>();

    /// <summary>Appends one v5 user property — a free-form name/value pair distinct from <see cref="Payload"/>.</summary>
    public void AddUserProperty(string name, string value) => this.userProps.Add(new KeyValuePair<string, string>(name ?? "", value ?? ""));

    /// <summary>The value of the first user property named <paramref name="name"/>, or <c>null</c> when none is.</summary>
    public string UserProperty(string name)
    {
        foreach (KeyValuePair<string, string> p in this.userProps)
        {
            if (p.Key == name)
                return p.Value;
        }

        return null;
    }

    /// <summary>
    /// The names of all the user properties, in the order they were added — pair up with
    /// <see cref="UserPropertyValues"/> by index when they must line up.
    /// </summary>
    public string[] UserPropertyNames => this.userProps.Select(p => p.Key).ToArray();

    /// <summary>The values of all the user properties, in the order they were added — positions match <see cref="UserPropertyNames"/>.</summary>
    public string[] UserPropertyValues => this.userProps.Select(p => p.Value).ToArray();

    internal MqttApplicationMessage ToMqttMessage(bool includeV5Properties)
    {
        // Topic, payload, QoS and retain are written on every protocol version.
        MqttApplicationMessageBuilder builder = new MqttApplicationMessageBuilder()
            .WithTopic(this.Topic)
            .WithPayload(this.Payload)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)this.QoS)
            .WithRetainFlag(this.Retain);

        // On a 3.1.* session nothing after this point is written, so the v5 fields are dropped.
        if (!includeV5Properties)
            return builder.Build();

        // Only null is skipped; an empty string is still written as a content type.
        if (this.ContentType != null)
            builder.WithContentType(this.ContentType);

        if (this.ResponseTopic != null)
            builder.WithResponseTopic(this.ResponseTopic);

        // Empty correlation data is left off rather than sent as a zero-length property.
        if (this.CorrelationData.Length > 0)
            builder.WithCorrelationData(this.CorrelationData);

        // Zero means no expiry, so nothing is written; negative values are skipped too.
        if (this.MessageExpiryInterval > 0)
            builder.WithMessageExpiryInterval((uint)this.MessageExpiryInterval);

        // False writes no indicator at all and leaves the library default in place.
        if (this.PayloadIsUtf8)
            builder.WithPayloadFormatIndicator(MqttPayloadFormatIndicator.CharacterData);

        // Every pair is written, including repeated names, in the order they were added. Values go
        // out as UTF-8 bytes.
        foreach (KeyValuePair<string, string> p in this.userProps)
            builder.WithUserProperty(p.Key, new ReadOnlyMemory<byte>(System.Text.Encoding.UTF8.GetBytes(p.Value)));

        return builder.Build();
    }

    /// <summary>
    /// packetId defaults to 0 for callers that have no packet id to pass.
    /// </summary>
    internal static Message FromMqttMessage(MqttApplicationMessage m, ushort packetId = 0)
    {
        // Packet id 0 means no outstanding delivery, so a QoS 0 message always gets 0 even when a
        // packetId is passed. Absent collections from the library become empty arrays, never null.
        Message message = new Message(m.Topic, m.Payload.IsEmpty ? Array.Empty<byte>() : m.Payload.ToArray())
        {
            QoS = (QoS)m.QualityOfServiceLevel,
            Retain = m.Retain,
            MessageId = m.QualityOfServiceLevel == MqttQualityOfServiceLevel.AtMostOnce ? 0 : packetId,
            IsDuplicate = m.Dup,
            ContentType = m.ContentType,
            ResponseTopic = m.ResponseTopic,
            CorrelationData = m.CorrelationData ?? Array.Empty<byte>(),
            MessageExpiryInterval = m.MessageExpiryInterval,
            PayloadIsUtf8 = m.PayloadFormatIndicator == MqttPayloadFormatIndicator.CharacterData,
            SubscriptionIdentifiers = m.SubscriptionIdentifiers?.Select(id => (long)id).ToArray() ?? Array.Empty<long>()
        };

        // The library may leave this null when the packet carried no user properties.
        if (m.UserProperties != null)
        {
            // Values are decoded as UTF-8; invalid bytes come through as U+FFFD rather than
            // failing.
            foreach (MqttUserProperty u in m.UserProperties)
                message.AddUserProperty(u.Name, System.Text.Encoding.UTF8.GetString(u.ValueBuffer.Span));
        }

        return message;
    }
}
