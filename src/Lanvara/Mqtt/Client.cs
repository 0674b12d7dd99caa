using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Licensing;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Objo.Runtime.Abstractions;
using TextStrings;

namespace Lanvara.Mqtt;

/// <summary>An asynchronous MQTT client. The client establishes a session with a broker, sends and receives
/// messages, and automatically reconnects if the connection is lost.</summary>
[ObjoExport]
public sealed class Client : IDisposable {
    /// <summary>
    /// Negative codes are local: -1 means connection lost; broker reason codes are positive.
    /// </summary>
    const long CertificateRejected = -2L;
    const long LicenceExpired = -3L;

    readonly object sync = new();
    readonly LinkedList<PendingPublish> queue = new();
    readonly SemaphoreSlim queueSignal = new(0);
    readonly ConcurrentDictionary<long, TaskCompletionSource<long>> pending = new(); // completions by request id; request id -1 = the connect
    readonly ConcurrentDictionary<long, long> earlyResults = new(); // results that arrived before anyone awaited them
    readonly IMqttClient mqtt;                        // the underlying MQTTnet client
    readonly List<KeyValuePair<string, string>> connectProperties = []; // user properties to send with CONNECT
    SemaphoreSlim inflight = new(20);
    int maxInflight = 20, reconnectAttempts;
    ClientState state;
    /// <summary>
    /// Every task started for a session captures this value and compares it under sync before
    /// acting. Any state change that must retire connect, send, reconnect or expiry work has to
    /// increment it, or the stale task will act on the new session.
    /// </summary>
    long generation; // connection generation; bumped on connect/disconnect so stale tasks stand down
    long lastRequestId; // last issued request id; accessed via Interlocked

    // connection parameters of the current (or intended) session, used when reconnecting
    string? brokerHost; int brokerPort;
    string? webSocketUrl;      // when not null, connect over this WebSocket URL
    CancellationTokenSource? connectCts;
    bool closedByUser, disposed; // intentionally disconnected; disposed
    (long, string)? closeReason; // explicit close reason to report for the next close

    [ObjoEvent(ParameterNames = new[] { "reasonCode", "sessionPresent" })]
    public event ObjoNotification<long, bool>? Connected;
    [ObjoEvent(ParameterNames = new[] { "reasonCode", "message", "willReconnect" })]
    public event ObjoNotification<long, string, bool>? Disconnected;
    [ObjoEvent(ParameterNames = new[] { "msg" })]
    public event ObjoNotification<Message>? MessageReceived;
    /// <summary>Raised (possibly coalesced) when buffered messages are waiting in
    /// <see cref="Client.TakeMessages"/>.</summary>
    [ObjoEvent(Coalescing = ObjoEventCoalescing.Coalesce)]
    public event ObjoNotification? MessagesWaiting;
    [ObjoEvent(ParameterNames = new[] { "messageId", "reasonCode" })]
    public event ObjoNotification<long, long>? Published;
    [ObjoEvent(ParameterNames = new[] { "messageId", "reasonCode" })]
    public event ObjoNotification<long, long>? Subscribed;
    [ObjoEvent(ParameterNames = new[] { "messageId", "reasonCode" })]
    public event ObjoNotification<long, long>? Unsubscribed;
    [ObjoEvent(ParameterNames = new[] { "level", "message" })]
    public event ObjoNotification<LogLevel, string>? Log;

    public Client(string clientId) {
        ClientId = clientId ?? StringTable.GetString199();
        mqtt = new MqttClientFactory().CreateMqttClient();
        mqtt.ApplicationMessageReceivedAsync += OnMessageReceived;
        mqtt.DisconnectedAsync += OnDisconnected;
    }

    #region Properties

    /// <summary>The client identifier sent with CONNECT. Must be unique among clients connected to the same broker.</summary>
    public string ClientId { get; set; }
    /// <summary>The MQTT protocol version used for the connection.</summary>
    public ProtocolVersion ProtocolVersion { get; set; } = ProtocolVersion.V500;
    /// <summary>Discards previous session state when connecting. Set to false to resume a suspended session (MQTT5:
    /// paired with <see cref="Client.SessionExpiryInterval"/>). Note that a restored session is not re-subscribed
    /// automatically — the broker still holds the subscriptions and queued messages.</summary>
    public bool CleanStart { get; set; } = true;
    /// <summary>MQTT5: number of seconds the broker keeps the session state after the client disconnects.
    /// Zero (the default) ends the session with the connection.</summary>
    public long SessionExpiryInterval { get; set; }
    /// <summary>Keep-alive interval in seconds; zero disables keep-alive.</summary>
    public long KeepAlive { get; set; } = 60;
    /// <summary>Username, or null to connect without credentials.</summary>
    public string? Username { get; set; }
    /// <summary>Password sent with the username.</summary>
    public string? Password { get; set; }
    /// <summary>Connect over TLS. For WebSocket connections TLS follows the URL scheme instead.</summary>
    public bool UseTLS { get; set; }
    /// <summary>Validate the server's certificate chain. Disable to accept self-signed certificates (not recommended for production).</summary>
    public bool ValidateCertificate { get; set; } = true;
    /// <summary>Path to a PEM or DER file containing the certificate authority (or server) certificate used to validate
    /// the broker when <see cref="ValidateCertificate"/> is on.</summary>
    public string? CACertificateFile { get; set; }
    /// <summary>Validate that the server certificate matches the broker hostname.</summary>
    public bool ValidateHostname { get; set; } = true;
    /// <summary>Path to the client certificate file, for brokers that require TLS client authentication. Accepts PEM
    /// or a PKCS#12 bundle containing the certificate and its private key.</summary>
    public string? ClientCertificateFile { get; set; }
    /// <summary>Path to a separate PEM private key for the client certificate. Leave empty when the key is bundled in
    /// the certificate file (PKCS#12, or a PEM file containing both).</summary>
    public string? ClientKeyFile { get; set; }
    /// <summary>Password protecting the client private key or PKCS#12 bundle, if any.</summary>
    public string? ClientCertificatePassword { get; set; }
    /// <summary>Size in bytes of the TCP receive buffer. Larger values can improve throughput; clamped to 8 KB - 16 MB.</summary>
    public long ReceiveBufferSize { get; set; } = 262144;
    /// <summary>The time in seconds allowed for the connect and disconnect handshakes to complete.</summary>
    public long Timeout { get; set; } = 15;
    /// <summary>Automatically reconnect after the connection is lost.</summary>
    public bool AutoReconnect { get; set; } = true;
    /// <summary>Initial delay in seconds between reconnection attempts.</summary>
    public long ReconnectDelay { get; set; } = 1;
    /// <summary>Maximum delay in seconds between reconnection attempts.</summary>
    public long ReconnectDelayMax { get; set; } = 30;
    /// <summary>Use exponential back-off for reconnections.</summary>
    public bool ReconnectExponentialBackoff { get; set; } = true;
    /// <summary>Maximum number of unacknowledged messages the client keeps outstanding. When the
    /// limit is reached, <see cref="Client.Publish(Message)"/> messages queue until earlier ones are acknowledged. 0 means
    /// no limit. Set before connecting.</summary>
    public long MaxInflightMessages {
        get => maxInflight;
        set {
            lock (sync) {
                if (state != ClientState.Disconnected) throw new InvalidOperationException(StringTable.GetString240());
                maxInflight = (int)Math.Clamp(value, 0, ushort.MaxValue);
                // The semaphore is replaced only while Disconnected, so no send loop holds a slot
                // of the old one. A limit of 0 becomes 65535 slots; values are clamped to 0
                // through 65535.
                inflight = new SemaphoreSlim(maxInflight == 0 ? ushort.MaxValue : maxInflight);
            }
        }
    }
    /// <summary>Topic of the Last Will and Testament message published by the broker if the client disconnects
    /// ungracefully. Null disables it.</summary>
    public string? WillTopic { get; set; }
    /// <summary>Payload of the Last Will and Testament message.</summary>
    public byte[] WillPayload { get; set; } = [];

    /// <summary>Encode and set a string payload for the Last Will message. Equivalent to setting <see cref="Client.WillPayload"/>.</summary>
    /// <param name="text">The text to send as the will payload.</param>
    public void SetWillText(string text) => WillPayload = System.Text.Encoding.UTF8.GetBytes(text ?? StringTable.GetString199());
    /// <summary>QoS level of the Last Will message.</summary>
    public QoS WillQoS { get; set; }
    /// <summary>Whether the Last Will message is retained by the broker.</summary>
    public bool WillRetain { get; set; }
    /// <summary>MQTT5: number of seconds the broker waits before publishing the Last Will message.</summary>
    public long WillDelayInterval { get; set; }

    /// <summary>MQTT5: adds a user property sent with CONNECT.</summary>
    public void AddConnectUserProperty(string name, string value) => connectProperties.Add(new KeyValuePair<string, string>(name ?? StringTable.GetString199(), value ?? StringTable.GetString199()));
    public MessageDelivery MessageDelivery { get; set; }
    /// <summary>Maximum number of messages held in the buffer when messages are not delivered as events.</summary>
    public long MaxBufferedMessages { get; set; } = 10000;
    /// <summary>
    /// Filled only when MessageDelivery is not Events.
    /// </summary>
    readonly ConcurrentQueue<Message> buffered = new();
    long dropped;
    /// <summary>Number of messages currently waiting in the buffer.</summary>
    public long BufferedMessageCount => buffered.Count;
    /// <summary>Number of buffered messages discarded because the buffer was full.</summary>
    public long DroppedMessageCount => Interlocked.Read(ref dropped);
    /// <summary>Removes and returns up to maxCount waiting messages in receive order.</summary>
    public Message[] TakeMessages(long maxCount) {
        // A maxCount of zero or less returns no messages.
        var taken = new List<Message>();
        while (taken.Count < maxCount && buffered.TryDequeue(out var msg)) taken.Add(msg);
        return taken.ToArray();
    }
    /// <summary>Empties the message buffer immediately.</summary>
    public void ClearBufferedMessages() => buffered.Clear();
    /// <summary>Discards up to count oldest waiting messages and returns the number dropped.</summary>
    public long DiscardOldestMessages(long count) {
        long discarded = 0;
        while (discarded < count && buffered.TryDequeue(out _)) discarded++;
        return discarded;
    }
    public ClientState State { get { lock (sync) return state; } }
    public bool IsConnected => State == ClientState.Connected;
    public long QueuedCount { get { lock (sync) return queue.Count; } }
    /// <summary>
    /// This is derived from the semaphore: slots in use are capacity minus free. For example, a
    /// limit of 20 with 17 free gives 3.
    /// </summary>
    public long InflightCount => (maxInflight == 0 ? ushort.MaxValue : maxInflight) - inflight.CurrentCount;

    /// <summary>Reason code of the most recent connection attempt or disconnect: 0 for success, a negative value for a local
    /// error (-1 connection lost, -2 certificate rejected, -3 licence expired, see <see cref="Client.LastReasonMessage"/>), or an MQTT reason code.</summary>
    public long LastReasonCode { get; private set; }
    /// <summary>Human-readable description of <see cref="Client.LastReasonCode"/>.</summary>
    public string LastReasonMessage { get; private set; } = StringTable.GetString199();

    #endregion

    #region Connection

    /// <summary>Connects to an MQTT broker over TCP (or TLS when <see cref="Client.UseTLS"/> is on) and returns immediately.
    /// Connection result is reported via the <see cref="Client.Connected"/> and <see cref="Client.Disconnected"/> events.</summary>
    /// <param name="host">The broker hostname.</param>
    /// <param name="port">The broker port.</param>
    public void Connect(string host, long port) {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException(StringTable.GetString241(), StringTable.GetString242());
        if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(StringTable.GetString243(), StringTable.GetString244());
        BeginConnect(host.Trim(), (int)port, null);
    }

    /// <summary>Connects to an MQTT broker over WebSocket (ws:// or wss://) and returns immediately.
    /// Connection result is reported via the <see cref="Client.Connected"/> and <see cref="Client.Disconnected"/> events.</summary>
    /// <param name="url">The broker WebSocket URL.</param>
    public void ConnectWebSocket(string url) {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != StringTable.GetString245() && uri.Scheme != StringTable.GetString246())
            throw new ArgumentException(StringTable.GetString247(), StringTable.GetString248());
        BeginConnect(null, 0, url);
    }

    /// <summary>Connects to an MQTT broker over TCP and resolves when the connection attempt finishes. Returns 0 on success
    /// or a non-zero reason code on failure (see <see cref="Client.LastReasonCode"/>).</summary>
    /// <param name="host">The broker hostname.</param>
    /// <param name="port">The broker port.</param>
    [ObjoAsync(Concurrency = ObjoAsyncConcurrency.Exclusive)]
    public Task<long> ConnectAsync(string host, long port) => RunConnect(() => Connect(host, port));

    /// <summary>Connects to an MQTT broker over WebSocket and resolves when the connection attempt finishes. Returns 0 on success
    /// or a non-zero reason code on failure (see <see cref="Client.LastReasonCode"/>).</summary>
    /// <param name="url">The WebSocket URL.</param>
    [ObjoAsync(Concurrency = ObjoAsyncConcurrency.Exclusive)]
    public Task<long> ConnectWebSocketAsync(string url) => RunConnect(() => ConnectWebSocket(url));

    /// <summary>Initiates a disconnection from the broker and returns immediately.
    /// The <see cref="Client.Disconnected"/> event is raised once the client is disconnected.</summary>
    public void Disconnect() {
        bool graceful;
        lock (sync) {
            closedByUser = true;
            // closedByUser is set even when the call returns here, which stops any pending
            // reconnect decision.
            if (state is ClientState.Disconnected or ClientState.Disconnecting) return;
            graceful = state == ClientState.Connected;
            generation++;
            connectCts?.Cancel();
            state = graceful ? ClientState.Disconnecting : state;
        }
        // While Connecting or WaitingToReconnect there is no session to close. The bumped
        // generation makes the running attempt stand down, and the close is reported at once.
        if (!graceful) Closed(0, StringTable.GetString249());
        else Task.Run(DisconnectGracefully);
    }

    /// <summary>Disconnects from the broker and resolves once the client reports disconnected state.
    /// The <see cref="Client.Disconnected"/> event is raised once the client is disconnected.</summary>
    [ObjoAsync(Concurrency = ObjoAsyncConcurrency.Exclusive)]
    public async Task DisconnectAsync() {
        Disconnect();
        while (State != ClientState.Disconnected) await Task.Delay(10).ConfigureAwait(false);
    }

    /// <summary>Queues a message to be published and returns immediately with the request id assigned to it.
    /// The <see cref="Client.Published"/> event reports the broker's response for the message.
    /// Use <see cref="Client.PublishAsync"/> instead to wait for the response.</summary>
    public long Publish(Message msg) {
        ArgumentNullException.ThrowIfNull(msg);
        if (!Topics.IsValidName(msg.Topic)) throw new ArgumentException(StringTable.GetString251() + msg.Topic + StringTable.GetString252());
        // The id is taken before the state check, so a rejected publish still consumes one. Ids
        // are shared by publish, subscribe and unsubscribe and start at 1; -1 is reserved for the
        // connect.
        var unit = new PendingPublish { RequestId = Interlocked.Increment(ref lastRequestId), Packet = msg.ToMqttMessage(ProtocolVersion == ProtocolVersion.V500), PublishQoS = msg.QoS };
        lock (sync) {
            // Publishing is allowed while Connecting or WaitingToReconnect. The message waits in
            // the queue until a session's send loop takes it.
            if (state is ClientState.Disconnected or ClientState.Disconnecting) throw new InvalidOperationException(StringTable.GetString253());
            queue.AddLast(unit); // queued while waiting for an inflight slot and while waiting to reconnect
        }
        queueSignal.Release();
        return unit.RequestId;
    }

    /// <summary>Publishes a UTF-8 text message and returns immediately with the request id assigned to it.
    /// The <see cref="Client.Published"/> event reports the broker's response for the message.</summary>
    /// <param name="topic">The topic to publish to.</param>
    /// <param name="text">The text message payload.</param>
    /// <param name="qos">The quality of service level.</param>
    /// <param name="retain">Whether the broker retains the message as the last known value for the topic.</param>
    public long Publish(string topic, string text, QoS qos, bool retain)
        => Publish(new Message(topic, text) { QoS = qos, Retain = retain });

    /// <summary>Publishes a <see cref="Message"/> and resolves with the broker's reason code (which is 0 for success), or -1 on failure.</summary>
    /// <param name="msg">The message to publish.</param>
    [ObjoAsync(Concurrency = ObjoAsyncConcurrency.Exclusive)]
    public Task<long> PublishAsync(Message msg) => RunRequest(StringTable.GetString132(), () => Publish(msg));

    /// <summary>Publishes a UTF-8 text message and resolves with the broker's reason code (which is 0 for success), or -1 on failure.</summary>
    /// <param name="topic">The topic to publish to.</param>
    /// <param name="text">The text message payload.</param>
    /// <param name="qos">The quality of service level.</param>
    /// <param name="retain">Whether the broker retains the message as the last known value for the topic.</param>
    [ObjoAsync(Concurrency = ObjoAsyncConcurrency.Exclusive)]
    public Task<long> PublishTextAsync(string topic, string text, QoS qos, bool retain)
        => PublishAsync(new Message(topic, text) { QoS = qos, Retain = retain });

    /// <summary>Subscribes to a topic filter and returns immediately with the request id assigned to the subscription.
    /// The <see cref="Client.Subscribed"/> event reports the result.</summary>
    /// <param name="filter">The topic filter to subscribe to.</param>
    /// <param name="qos">The quality of service level at which to receive messages.</param>
    public long Subscribe(string filter, QoS qos) => SubscribeWithOptions(filter, qos, false, false, RetainHandling.SendAtSubscribe);

    /// <summary>Subscribes to a topic filter with full MQTT5 subscription options and returns immediately
    /// with the request id assigned to the subscription.</summary>
    /// <param name="noLocal">Do not receive this client's own publications while subscribed.</param>
    /// <param name="retainAsPublished">Keep the original retain flag of forwarded messages instead of clearing it.</param>
    /// <param name="retainHandling">Which retained messages the broker sends when the subscription is made.</param>
    public long SubscribeWithOptions(string filter, QoS qos, bool noLocal, bool retainAsPublished,
            RetainHandling retainHandling) {
        if (!Topics.IsValidFilter(filter)) throw new ArgumentException(StringTable.GetString251() + filter + StringTable.GetString254());
        EnsureConnected(StringTable.GetString139());
        var reqId = Interlocked.Increment(ref lastRequestId);
        var options = new MqttClientSubscribeOptionsBuilder().WithTopicFilter(new MqttTopicFilterBuilder().WithTopic(filter)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos).WithNoLocal(noLocal).WithRetainAsPublished(retainAsPublished)
            .WithRetainHandling((MqttRetainHandling)retainHandling).Build()).Build();
        var _ = Task.Run(async () => {
            // Each request carries one filter, so the first result item is its result.
            long rc; try { rc = (int)(await mqtt.SubscribeAsync(options, RequestToken()).ConfigureAwait(false)).Items.First().ResultCode; } catch (Exception ex) { rc = -1; SetLastReason(-1, StringTable.GetString295() + ex.Message); }
            Subscribed?.Invoke(reqId, rc); Complete(reqId, rc);
        });
        return reqId;
    }

    /// <summary>Subscribes to a topic filter and resolves with the broker's reason code (which is 0 for success), or -1 on failure.</summary>
    /// <param name="filter">The topic filter to subscribe to.</param>
    /// <param name="qos">The quality of service level at which to receive messages.</param>
    [ObjoAsync(Concurrency = ObjoAsyncConcurrency.Exclusive)]
    public Task<long> SubscribeAsync(string filter, QoS qos) => RunRequest(StringTable.GetString139(), () => Subscribe(filter, qos));

    /// <summary>Unsubscribes from a topic filter and returns immediately with the request id assigned to the request.
    /// The <see cref="Client.Unsubscribed"/> event reports the result.</summary>
    /// <param name="filter">The topic filter to unsubscribe from.</param>
    public long Unsubscribe(string filter) {
        if (!Topics.IsValidFilter(filter)) throw new ArgumentException(StringTable.GetString251() + filter + StringTable.GetString254());
        EnsureConnected(StringTable.GetString145());
        var reqId = Interlocked.Increment(ref lastRequestId);
        var options = new MqttClientUnsubscribeOptionsBuilder().WithTopicFilter(filter).Build();
        var _ = Task.Run(async () => {
            long rc; try { rc = (int)(await mqtt.UnsubscribeAsync(options, RequestToken()).ConfigureAwait(false)).Items.First().ResultCode; } catch (Exception ex) { rc = -1; SetLastReason(-1, StringTable.GetString296() + ex.Message); }
            Unsubscribed?.Invoke(reqId, rc); Complete(reqId, rc);
        });
        return reqId;
    }

    /// <summary>Unsubscribes from a topic filter and resolves with the broker's reason code (which is 0 for success), or -1 on failure.</summary>
    /// <param name="filter">The topic filter to unsubscribe from.</param>
    [ObjoAsync(Concurrency = ObjoAsyncConcurrency.Exclusive)]
    public Task<long> UnsubscribeAsync(string filter) => RunRequest(StringTable.GetString145(), () => Unsubscribe(filter));

    #endregion

    public void Dispose() {
        // The state is set to Disconnected directly, so the normal close that the library may
        // raise later returns early in Closed. Outstanding work is therefore failed explicitly
        // below, and no Disconnected event is raised.
        lock (sync) { if (disposed) return; disposed = true; closedByUser = true; generation++; connectCts?.Cancel(); state = ClientState.Disconnected; }
        mqtt.Dispose();

        FailOutstanding(StringTable.GetString255());
    }

    #region Connection internals

    void BeginConnect(string? host, int port, string? url) {
        long gen;
        lock (sync) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A new connection can start only from Disconnected, so call Disconnect first to
            // change endpoints.
            if (state != ClientState.Disconnected) throw new InvalidOperationException(StringTable.GetString256());
            // The endpoint is kept for reconnects, and per-session flags are reset.
            brokerHost = host; brokerPort = port; webSocketUrl = url; closedByUser = false; closeReason = null; reconnectAttempts = 0;
            state = ClientState.Connecting;
            gen = ++generation;
        }
        var _ = Task.Run(() => ConnectLoop(gen, 0));
    }

    /// <summary>One connection attempt, after an optional back-off delay; on failure it reports and schedules the next attempt.</summary>
    async Task ConnectLoop(long gen, int delaySeconds) {
        if (delaySeconds > 0) {
            await Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ConfigureAwait(false); // back-off before reconnecting
        }
        CancellationTokenSource cts;
        lock (sync) {
            // A Disconnect or a newer attempt during the back-off ends this loop here.
            if (gen != generation) return;
            state = ClientState.Connecting;
            // The outer token allows five seconds more than the Timeout given to the library in
            // BuildOptions, so the library's own handshake timeout normally reports first. For
            // example, Timeout 15 gives a 20 second token, and Timeout 0 gives 1 + 5 = 6 seconds.
            connectCts = cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, Timeout) + 5));
        }
        // Both licence checks run before every attempt, reconnects included. An expired licence
        // closes with -3 and no retry.
        if (Licence.GetTrialRemaining(out var notice) == TimeSpan.Zero) {
            WriteLog(LogLevel.Warning, Licence.DescribeRemainingTime());
            Closed(LicenceExpired, Licence.DescribeRemainingTime(), false);
            return;
        }
        if (LicenseValidator.GetTrialRemaining() == TimeSpan.Zero) {
            WriteLog(LogLevel.Warning, Licence.DescribeRemainingTime());
            Closed(LicenceExpired, Licence.DescribeRemainingTime(), false);
            return;
        }
        if (notice is not null) WriteLog(LogLevel.Warning, notice);
        WriteLog(LogLevel.Info, StringTable.GetString282() + Endpoint() + StringTable.GetString283());
        var session = false;
        var certificateFailed = false;
        long code;
        string reason;
        try {
            var result = await mqtt.ConnectAsync(BuildOptions(), cts.Token).ConfigureAwait(false);
            code = (int)result.ResultCode; // a broker can refuse via the result rather than by throwing
            session = result.IsSessionPresent;
            reason = result.ReasonString ?? (code != 0 ? StringTable.GetString284() + result.ResultCode + StringTable.GetString285() : StringTable.GetString286());
        } catch (Exception ex) when (ex is not OperationCanceledException || !cts.IsCancellationRequested || gen == generation) {
            code = -1;
            reason = CoreMessage(ex);
            if (CertificateFailure(ex)) { code = CertificateRejected; certificateFailed = true; }
            var protocol = BrokerResult(ex);
            if (protocol > 0) { code = protocol; reason = StringTable.GetString287() + protocol + StringTable.GetString285(); }
        }
        catch (OperationCanceledException) { return; }
        lock (sync) {
            if (gen != generation) {
                // The connect finished after Disconnect or Dispose moved the generation on, so
                // nothing else owns this session. It is closed here without reporting, because the
                // close was already reported.
                if (code == 0) _ = mqtt.DisconnectAsync(MqttClientDisconnectOptionsReason.NormalDisconnection); // disconnect called while connecting: now disconnect
                return;
            }
            // The attempt counter is reset so the next outage's back-off starts again from
            // ReconnectDelay.
            if (code == 0) { state = ClientState.Connected; reconnectAttempts = 0; SetLastReason(0, reason); }
        }
        if (code == 0) {
            // Connected is raised and ConnectAsync resolved before the send loop starts taking
            // queued messages.
            WriteLog(LogLevel.Info, StringTable.GetString288() + Endpoint() + (session ? StringTable.GetString289() : StringTable.GetString204()));
            Connected?.Invoke(0, session);
            CompleteConnect(0); // resolve a pending ConnectAsync
            _ = Task.Run(() => SendLoop(gen));
            var registrationDelay = Licence.GetTrialRemaining(out _);
            // The licence is checked again at its expiry; the session is closed then unless the
            // condition holds by that time.
            if (registrationDelay.HasValue) _ = Task.Run(() => DisconnectWhenExpired(gen, registrationDelay.Value, () => Licence.IsRegistered));
            var trialDelay = LicenseValidator.GetTrialRemaining();
            if (trialDelay.HasValue) _ = Task.Run(() => DisconnectWhenExpired(gen, trialDelay.Value, () => !LicenseValidator.GetTrialRemaining().HasValue));
            return;
        }
        if (code > 0) {
            WriteLog(LogLevel.Warning, StringTable.GetString290() + reason);
            Connected?.Invoke(code, false);
        } else {
            WriteLog(LogLevel.Warning, StringTable.GetString282() + Endpoint() + StringTable.GetString263() + reason + (certificateFailed ? StringTable.GetString291() : StringTable.GetString199()));
        }
        // keep retrying while the connection itself failed or the broker is temporarily unavailable; other refusals won't recover by themselves
        var retry = code == -1 || code == (int)MqttClientConnectResultCode.ServerUnavailable || code == (int)MqttClientConnectResultCode.ServerBusy;
        Closed(code, reason, retry);
    }

    Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e) {
        if (LicenseValidator.IsTrialExpired()) {
            var gen = generation;
            // While the trial is expired, incoming messages are dropped. An immediate disconnect
            // is started, which rechecks the generation and state under the lock.
            if (state == ClientState.Connected) Task.Run(() => DisconnectWhenExpired(gen, TimeSpan.Zero, () => !LicenseValidator.GetTrialRemaining().HasValue));
            return Task.CompletedTask;
        }
        var m = Message.FromMqttMessage(e.ApplicationMessage, e.PacketIdentifier);
        // The handler runs synchronously inside the library's receive callback, so a slow handler
        // holds up that callback.
        if (MessageDelivery == MessageDelivery.Events) { MessageReceived?.Invoke(m); return Task.CompletedTask; }
        buffered.Enqueue(m);
        // Zero or negative limits act as 1. The oldest messages are dropped first, and each drop
        // is counted.
        var max = Math.Max(1, MaxBufferedMessages);
        while (buffered.Count > max && buffered.TryDequeue(out _)) Interlocked.Increment(ref dropped);
        MessagesWaiting?.Invoke();
        return Task.CompletedTask;
    }

    Task OnDisconnected(MqttClientDisconnectedEventArgs e) {
        // A failure during the handshake is reported by ConnectLoop, not here.
        if (!e.ClientWasConnected) return Task.CompletedTask; // failure while connecting: the connect attempt reports it
        bool intended;
        lock (sync) {
            intended = closedByUser || state is ClientState.Disconnecting or ClientState.Disconnected;
            // An unexpected drop bumps the generation first so the send loop and expiry timers of
            // the lost session stand down. Closed bumps it again when it schedules a reconnect.
            if (!intended) generation++;
        }
        if (intended) { Closed(0, StringTable.GetString249()); return Task.CompletedTask; }
        // A lost link arrives as NormalDisconnection, with or without an exception attached. It is
        // mapped to -1 so LastReasonCode reads as connection lost, rather than 0, which would look
        // like a clean close.
        long code = e.Reason == MqttClientDisconnectReason.NormalDisconnection ? -1L : (int)e.Reason; // connection lost: ReasonString is null for these
        var reason = e.ReasonString ?? (e.Exception is not null ? CoreMessage(e.Exception) : e.Reason.ToString());
        WriteLog(LogLevel.Notice, StringTable.GetString257() + reason);
        Closed(code, reason, true);
        return Task.CompletedTask;
    }

    /// <summary>Reports that the connection has been lost (or a connection attempt failed) and schedules a reconnect if
    /// AutoReconnect is on and retrying is allowed; otherwise closes the client.</summary>
    /// <param name="code">MQTT reason code, or a negative local code if the connection was lost or could not be established</param>
    /// <param name="reason">description of the failure or close reason</param>
    /// <param name="retry">false: do not retry regardless</param>
    void Closed(long code, string reason, bool retry) {
        SetLastReason(code, reason);
        long next;
        int delay;
        lock (sync) {
            // The new generation is handed to the next ConnectLoop, so any older loop or send loop
            // stands down.
            if (AutoReconnect && retry && !closedByUser && !disposed) { reconnectAttempts++; delay = ReconnectDelayFor(reconnectAttempts); state = ClientState.WaitingToReconnect; next = ++generation; }
            else { next = -1; delay = 0; }
        }
        // No retry is allowed, so this becomes a final close.
        if (next < 0) { Closed(code, reason); return; }
        // A pending ConnectAsync resolves with the first failure code even though reconnecting
        // continues. A later successful attempt finds no -1 entry and is reported only through the
        // Connected event.
        CompleteConnect(code); // resolve a pending ConnectAsync with the failure
        WriteLog(LogLevel.Notice, StringTable.GetString258() + delay + StringTable.GetString259());
        Disconnected?.Invoke(code, reason, true);
        var _ = Task.Run(() => ConnectLoop(next, delay));
    }

    /// <summary>Waits, then disconnects the session if it is still current and the condition no longer holds.</summary>
    async Task DisconnectWhenExpired(long gen, TimeSpan delay, Func<bool> stillAllowed) {
        await Task.Delay(delay).ConfigureAwait(false);
        lock (sync) {
            if (gen != generation || state != ClientState.Connected || stillAllowed()) return;
            // Closed(0, ...) below replaces code 0 with this pending reason, so the licence code
            // is what LastReasonCode and Disconnected report. Setting closedByUser keeps
            // OnDisconnected and Closed from reconnecting.
            closeReason = (LicenceExpired, Licence.DescribeRemainingTime());
            closedByUser = true;
            state = ClientState.Disconnecting;
        }
        WriteLog(LogLevel.Warning, Licence.DescribeRemainingTime());
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, Timeout))); await mqtt.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection).Build(), timeout.Token).ConfigureAwait(false); } catch (Exception ex) { WriteLog(LogLevel.Debug, StringTable.GetString281() + ex.Message); }
        Closed(0, StringTable.GetString249());
    }

    void Closed(long code, string reason) {
        lock (sync) {
            if (code == 0) {
                if (closeReason is { } explicitClose) {
                    (code, reason) = explicitClose;
                    closeReason = null;
                }
            }
            // A second normal close of an already closed client is ignored, so Disconnected(…,
            // false) is raised once. A non-zero code is still reported even when the state is
            // already Disconnected.
            if (state == ClientState.Disconnected && code == 0) return;
            state = ClientState.Disconnected;
            generation++; // invalidate the retry loop and send loop in any state
        }
        // Only failures resolve a pending connect here. On a normal close, FailOutstanding
        // resolves any still-pending connect with -1.
        if (code != 0) { SetLastReason(code, reason); CompleteConnect(code); }
        // anything queued can never get a response: fail the awaits and the pending events
        FailOutstanding(code == 0 ? StringTable.GetString260() : reason);
        WriteLog(LogLevel.Info, code == 0 ? StringTable.GetString249() : StringTable.GetString261() + reason);
        Disconnected?.Invoke(code, reason, false);
    }

    /// <summary>
    /// The back-off for a given attempt number, starting at 1. Exponential: with ReconnectDelay 1
    /// and ReconnectDelayMax 30, attempts 1 to 6 give 1, 2, 4, 8, 16, then 32 capped to 30. Linear:
    /// delay times attempt, so attempt 3 gives 3. A ReconnectDelayMax of zero or less applies no
    /// cap.
    /// </summary>
    int ReconnectDelayFor(int attempt) {
        var delay = Math.Max(0, ReconnectDelay);
        if (ReconnectExponentialBackoff) { for (int i = 2; i <= attempt && (ReconnectDelayMax <= 0 || delay < ReconnectDelayMax); i++) delay *= 2; } else delay *= attempt;
        if (ReconnectDelayMax > 0) delay = Math.Min(delay, ReconnectDelayMax);
        return (int)delay;
    }

    MqttClientOptions BuildOptions() {
        // Any version other than V311 connects as MQTT 5.0.
        var builder = new MqttClientOptionsBuilder().WithClientId(ClientId).WithProtocolVersion(ProtocolVersion == ProtocolVersion.V311 ? MqttProtocolVersion.V311 : MqttProtocolVersion.V500)
            .WithCleanStart(CleanStart).WithTimeout(TimeSpan.FromSeconds(Math.Max(1, Timeout)));
        if (KeepAlive > 0) builder.WithKeepAlivePeriod(TimeSpan.FromSeconds(KeepAlive)); else builder.WithNoKeepAlive();
        // Longer intervals are clamped to uint.MaxValue seconds.
        if (ProtocolVersion == ProtocolVersion.V500 && SessionExpiryInterval > 0) builder.WithSessionExpiryInterval((uint)Math.Min(SessionExpiryInterval, uint.MaxValue));
        if (Username is not null) builder.WithCredentials(Username, Password ?? StringTable.GetString199());
        if (WillTopic is not null) {
            builder.WithWillTopic(WillTopic).WithWillPayload(WillPayload).WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)WillQoS).WithWillRetain(WillRetain);
            if (WillDelayInterval > 0 && ProtocolVersion == ProtocolVersion.V500) builder.WithWillDelayInterval((uint)WillDelayInterval);
        }
        if (ProtocolVersion == ProtocolVersion.V500) foreach (var p in connectProperties) builder.WithUserProperty(p.Key, new ReadOnlyMemory<byte>(System.Text.Encoding.UTF8.GetBytes(p.Value)));
        // For WebSocket, TLS follows the URL's prefix and UseTLS is ignored.
        var useTLS = webSocketUrl is not null ? webSocketUrl.StartsWith(StringTable.GetString262(), StringComparison.OrdinalIgnoreCase) : UseTLS;
        if (webSocketUrl is not null) builder.WithWebSocketServer(o => { o.WithUri(webSocketUrl).WithSubProtocols([StringTable.GetString279()]); });
        else builder.WithEndPoint(new DnsEndPoint(brokerHost!, brokerPort)).WithTcpServer(o => { o.BufferSize = (int)Math.Clamp(ReceiveBufferSize, 8 * 1024, 16 * 1024 * 1024); });
        if (useTLS) {
            // Files are read on each connect attempt, before the TLS callbacks run. A failure is
            // rethrown by Load as an AuthenticationException, which CertificateFailure classifies
            // as -2, so a missing or unreadable file is not retried.
            var caCollection = string.IsNullOrEmpty(CACertificateFile) ? null : Load(CACertificateFile, () => LoadChain(CACertificateFile));
            var clientCertificate = string.IsNullOrEmpty(ClientCertificateFile) ? null : Load(ClientCertificateFile, () => LoadCertificate(ClientCertificateFile, ClientKeyFile, ClientCertificatePassword));
            builder.WithTlsOptions(o => {
                o.UseTls(true);
                if (webSocketUrl is null) o.WithTargetHost(brokerHost!);
                // Revocation is left out of the platform check here; ValidateServerCertificate runs its
                // own online revocation check when it is used.
                o.WithIgnoreCertificateRevocationErrors(true);
                if (!ValidateCertificate) o.WithCertificateValidationHandler(_ => true);
                else if (caCollection is not null || !ValidateHostname) {
                    // Copied so the handler uses the value at build time, not a later change to
                    // the property.
                    var validateHostname = ValidateHostname;
                    o.WithCertificateValidationHandler(e =>
                        ValidateServerCertificate(e.Certificate, e.Chain, e.SslPolicyErrors, caCollection, validateHostname));
                }
                if (clientCertificate is not null) o.WithClientCertificates(new X509Certificate2Collection(clientCertificate));
            });
        }
        return builder.Build();
    }

    /// <summary>Closes the connection with the broker and then reports the client closed.</summary>
    async Task DisconnectGracefully() {
        try {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, Timeout)));
            await mqtt.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection).Build(), timeout.Token).ConfigureAwait(false);
        } catch (Exception ex) { WriteLog(LogLevel.Debug, StringTable.GetString281() + ex.Message); }
        Closed(0, StringTable.GetString249());
    }

    #endregion

    #region Certificate validation

    /// <summary>Wraps loading a referenced certificate, key, or chain so any failure reports the file involved.</summary>
    static T Load<T>(string file, Func<T> load) {
        try { return load(); }
        catch (Exception ex) { throw new AuthenticationException(StringTable.GetString268() + file + StringTable.GetString269() + ex.Message, ex); }
    }

    /// <summary>Loads chain certificates from a referenced CRT, PEM, or DER file.</summary>
    static X509Certificate2Collection LoadChain(string file) {
        var collection = new X509Certificate2Collection();
        string text = File.ReadAllText(file);
        if (text.Contains(StringTable.GetString270())) collection.ImportFromPem(text.AsSpan());
        else collection.Add(X509CertificateLoader.LoadCertificateFromFile(file));
        if (collection.Count == 0) throw new InvalidDataException(StringTable.GetString271() + file + StringTable.GetString204());
        return collection;
    }

    /// <summary>Loads a client certificate (with its private key) from a referenced PEM or PKCS#12 file.</summary>
    static X509Certificate2 LoadCertificate(string file, string? keyPath, string? password) {
        string text = File.ReadAllText(file);
        // A file without the marker is taken to be PKCS#12, so a DER certificate with no key
        // cannot be used here.
        if (!text.Contains(StringTable.GetString272())) return X509CertificateLoader.LoadPkcs12FromFile(file, password, X509KeyStorageFlags.DefaultKeySet);
        keyPath = string.IsNullOrEmpty(keyPath) ? null : keyPath; // an emptied ClientKeyFile option comes through as empty, not absent
        var keySource = keyPath ?? file;
        // The key source (the separate key file, or else the certificate file itself) is searched
        // for the marker. If it is found, the key is loaded as encrypted with the password.
        using var pem = File.ReadAllText(keySource).Contains(StringTable.GetString273()) ? X509Certificate2.CreateFromEncryptedPemFile(file, (password ?? StringTable.GetString199()).AsSpan(), keyPath) : X509Certificate2.CreateFromPemFile(file, keyPath);
        // Re-importing the PEM-built certificate from its PFX export gives it a persisted key.
        // SslStream on Windows cannot use the ephemeral key that PEM loading creates.
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.DefaultKeySet); // exports as a managed key
    }

    /// <summary>Accepts the server certificate if it builds a trusted chain. With a custom CA the chain is built against
    /// that CA alone, so public-CA certificates are rejected as well as self-signed ones.</summary>
    static bool ValidateServerCertificate(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors, X509Certificate2Collection? ca, bool validateHostname) {
        if (certificate is null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable)) return false;
        if (validateHostname && errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) return false;
        // A separate X509Certificate2 is built from the raw data so it can be disposed here
        // without touching the instance the TLS stack owns.
        using var cert = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        using var validationChain = new X509Chain();
        validationChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        validationChain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCtlSignerRevocationUnknown
            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreRootRevocationUnknown;
        // Intermediates presented by the server are offered as extra certificates. The platform's
        // own chain verdict in errors is not used; the result of Build below decides.
        if (chain is not null) foreach (var element in chain.ChainElements) validationChain.ChainPolicy.ExtraStore.Add(element.Certificate);
        if (ca is not null) {
            // With a custom CA only those certificates act as roots; the system store is not
            // consulted.
            validationChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            validationChain.ChainPolicy.CustomTrustStore.AddRange(ca);
            validationChain.ChainPolicy.ExtraStore.AddRange(ca);
        }
        return validationChain.Build(cert);
    }

    /// <summary>Whether an exception is specific to the server certificate not being trusted. Such a failure is
    /// reported with its own reason code and is not retried.</summary>
    static bool CertificateFailure(Exception ex) {
        for (Exception? e = ex; e is not null; e = e.InnerException) {
            // Any AuthenticationException counts, including one raised while loading a local
            // certificate file.
            if (e is AuthenticationException) return true;
            if (e.Message.Contains(StringTable.GetString274(), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Most specific description of an exception: the outer message joined to the innermost cause
    /// when that adds information.</summary>
    static string CoreMessage(Exception ex) {
        var core = ex; while (core.InnerException is not null) core = core.InnerException;
        // The two messages are joined only when the outer one does not already contain the
        // innermost one.
        if (core != ex && !ex.Message.Contains(core.Message)) return ex.Message + StringTable.GetString275() + core.Message + StringTable.GetString276();
        return ex.Message;
    }

    /// <summary>The broker's MQTT reason code, for the connect failures that carry one (0 = none available)</summary>
    static long BrokerResult(Exception ex) {
        for (Exception? e = ex; e is not null; e = e.InnerException) {
            // Both properties are looked up by name through reflection, so any exception type in
            // the chain that exposes them is recognised.
            if (e.GetType().GetProperty(StringTable.GetString277())?.GetValue(e) is MqttClientConnectResult result) return (int)result.ResultCode;
            if (e.GetType().GetProperty(StringTable.GetString278())?.GetValue(e) is MqttClientConnectResultCode code) return (int)code;
        }
        return 0;
    }

    #endregion

    #region Outbound message processing

    /// <summary>Publishes the queued messages while the session lasts, honoring the inflight limit.</summary>
    async Task SendLoop(long gen) {
        while (true) {
            // The 250 ms timeout makes the loop recheck the generation and state even when no
            // signal arrives. Extra signal counts left from earlier publishes only cause empty
            // passes.
            try { await queueSignal.WaitAsync(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false); } catch (ObjectDisposedException) { return; }
            while (true) {
                PendingPublish next;
                lock (sync) {
                    if (gen != generation || state != ClientState.Connected) return;
                    if (queue.Count == 0) break; // nothing queued: wait for a message
                }
                // The slot is awaited outside the lock, so the session and queue are checked again
                // afterwards. If nothing can be sent, the slot is given back.
                await inflight.WaitAsync().ConfigureAwait(false); // inflight slot, freed when the publish completes
                lock (sync) {
                    if (gen != generation || state != ClientState.Connected || queue.Count == 0) {
                        inflight.Release();
                        if (gen != generation || state != ClientState.Connected) return;
                        break;
                    }
                    next = queue.First!.Value;
                    queue.RemoveFirst();
                }
                // The task is not awaited. PublishQueued always returns the slot in its finally
                // block, and that is what bounds the number in flight.
                _ = PublishQueued(next, gen); // taken in arrival order; completion frees the inflight slot
            }
        }
    }

    /// <summary>Publishes one queued entry; the outcome is reported via the Published event, or the entry is queued again.</summary>
    async Task PublishQueued(PendingPublish entry, long gen) {
        try {
            long reasonCode = (int)(await mqtt.PublishAsync(entry.Packet, RequestToken()).ConfigureAwait(false)).ReasonCode;
            Published?.Invoke(entry.RequestId, reasonCode); Complete(entry.RequestId, reasonCode);
        } catch (Exception ex) {
            bool retry;
            lock (sync) {
                // QoS 0 messages are never resent. Others are resent only when the failure came
                // from the connection going away, including a new session having already started.
                retry = entry.PublishQoS != QoS.AtMostOnce && (state == ClientState.WaitingToReconnect || state == ClientState.Connecting
                    || state == ClientState.Connected && gen != generation); // the connection went away while sending: resend on the next session
                // The entry goes back to the front so it stays ahead of messages queued after it.
                if (retry) queue.AddFirst(entry);
            }
            // The Published event and the result are deferred until the resend on the next
            // session.
            if (retry) { WriteLog(LogLevel.Debug, StringTable.GetString292() + entry.RequestId + StringTable.GetString293()); queueSignal.Release(); }
            else {
                SetLastReason(-1, StringTable.GetString294() + CoreMessage(ex));
                Published?.Invoke(entry.RequestId, -1);
                Complete(entry.RequestId, -1);
            }
        } finally { inflight.Release(); }
    }

    #endregion

    #region Helpers

    #region Request tracking

    TaskCompletionSource<long> Track(long id) {
        var source = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = source;
        return source;
    }

    /// <summary>Starts a request and returns a task that completes with the broker's result for it, or -1 if it could not be started.</summary>
    Task<long> RunRequest(string label, Func<long> start) {
        long id;
        try { id = start(); } catch (Exception ex) { return Fail(label, ex.Message); }
        return AwaitResult(id);
    }

    /// <summary>Starts a connection and returns a task that completes when the attempt finishes.</summary>
    Task<long> RunConnect(Action connect) {
        if (State != ClientState.Disconnected) return Fail(StringTable.GetString122(), StringTable.GetString256());
        // The -1 entry is registered before connecting so a fast completion cannot be missed. On
        // failure it is removed only if it is still this source.
        var source = Track(-1);
        try { connect(); } catch (Exception ex) { pending.TryRemove(new KeyValuePair<long, TaskCompletionSource<long>>(-1, source)); return Fail(StringTable.GetString122(), ex.Message); }
        return source.Task;
    }

    /// <summary>Reports an error and resolves with -1 since the operation could not be started.</summary>
    Task<long> Fail(string label, string message) {
        SetLastReason(-1, message.StartsWith(label) ? message : label + StringTable.GetString263() + message);
        WriteLog(LogLevel.Warning, LastReasonMessage);
        return Task.FromResult(-1L);
    }

    /// <summary>A task for the result of a request, picking up a result that arrived before it was awaited.</summary>
    Task<long> AwaitResult(long id) {
        var source = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The same id awaited twice shares the first task.
        if (!pending.TryAdd(id, source)) return pending[id].Task;
        // TryAdd ran first, so this Complete resolves the task just registered.
        if (earlyResults.TryRemove(id, out var result)) Complete(id, result);
        return source.Task;
    }

    /// <summary>Resolves the awaited request, or keeps the result for a caller that has yet to await it.</summary>
    void Complete(long id, long result) {
        // A result with no awaiter yet is parked in earlyResults, so an await that starts after
        // the broker answered still gets it.
        if (pending.TryRemove(id, out var source)) { source.TrySetResult(result); return; }
        // At most 1000 unclaimed results are kept; further ones are not stored.
        if (earlyResults.Count < 1000) earlyResults[id] = result;
    }

    /// <summary>Resolves a pending connect with 0 on success or a non-zero reason code on failure.</summary>
    void CompleteConnect(long code) { if (pending.TryRemove(-1, out var source)) source.TrySetResult(code); }

    /// <summary>Fails everything that is queued or awaited, since it can never get a response.</summary>
    void FailOutstanding(string reason) {
        List<PendingPublish> unsent;
        lock (sync) { unsent = queue.ToList(); queue.Clear(); }
        // Queued publishes that never went out are reported through Published with -1; their
        // awaited results are resolved by the loop below.
        foreach (var u in unsent) Published?.Invoke(u.RequestId, -1); // failed locally: they will never be sent
        foreach (var reqId in pending.Keys.ToList())
            if (pending.TryRemove(reqId, out var source)) source.TrySetResult(-1);
        // Results parked for this session are discarded, since their ids will not be awaited
        // afterwards.
        earlyResults.Clear();
        if (unsent.Count > 0) WriteLog(LogLevel.Warning, unsent.Count + StringTable.GetString264() + reason);
    }

    #endregion

    #region Shorthands

    /// <summary>A cancellation token for client requests, generous enough for the broker to answer at its own pace.</summary>
    CancellationToken RequestToken() => new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, Timeout) * 4)).Token;

    /// <summary>Throws unless the client is connected.</summary>
    void EnsureConnected(string operation) {
        var current = State;
        if (current != ClientState.Connected) throw new InvalidOperationException(operation + StringTable.GetString265() + current + StringTable.GetString266());
    }

    /// <summary>Description of the connect target: the host and port, or the WebSocket URL</summary>
    string Endpoint() => webSocketUrl ?? brokerHost + StringTable.GetString267() + brokerPort;

    /// <summary>Records the reason code and message of the latest connect, failure or close</summary>
    void SetLastReason(long code, string message) {
        LastReasonCode = code;
        LastReasonMessage = message;
    }

    /// <summary>Write to the log event</summary>
    void WriteLog(LogLevel level, string message) => Log?.Invoke(level, message);

    #endregion

    /// <summary>A message waiting to be published, with the request id reported for it</summary>
    sealed class PendingPublish
    {
        public long RequestId;
        public MqttApplicationMessage Packet = null!;
        public QoS PublishQoS;
    }

    #endregion
}
