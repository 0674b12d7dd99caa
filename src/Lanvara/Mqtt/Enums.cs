/*
 * Defines the enumerations, marked with ObjoExport, that describe MQTT client settings, connection
 * state and licence status.
 */
using Objo.Runtime.Abstractions;

namespace Lanvara.Mqtt;

/// <summary>
/// Numbers match the MQTT protocol level byte: 4 for 3.1.1, 5 for 5.0.
/// </summary>
[ObjoExport] public enum ProtocolVersion { V311 = 4, V500 = 5 }
[ObjoExport] public enum QoS { AtMostOnce = 0, AtLeastOnce = 1, ExactlyOnce = 2 }
[ObjoExport] public enum MessageDelivery { Events, Batches }
[ObjoExport] public enum LogLevel { Debug, Info, Notice, Warning, Error }
[ObjoExport] public enum ClientState { Disconnected, Connecting, Connected, Disconnecting, WaitingToReconnect }
[ObjoExport] public enum LicenceStatus { Unregistered, Trial, Permanent, Expired, UpdateRequired, Invalid }
[ObjoExport] public enum RetainHandling { SendAtSubscribe, SendAtSubscribeIfNew, DoNotSend }
