/*
 * Makes the Lanvara.Mqtt enums and the Licence, Message, Topics and Client classes callable from
 * Objo scripts by handing the registrar one callback per constructor, method, property accessor
 * and event. Each callback pulls its arguments out of a runtime invocation by position, calls the
 * matching .NET member and writes the outcome back through a typed result setter. Enum values
 * cross the boundary as integers in both directions. Async methods capture their arguments first
 * and set the result only from a completion callback. Events attach a handler when a script
 * subscribes and return an object that detaches that same handler.
 */
using System;
using Objo.Runtime.Abstractions;

namespace Lanvara.Mqtt;

/// <summary>
/// Holds no fields, so all the work happens in Register; calling Register a second time issues
/// every export and registration again on the registrar it is given.
/// </summary>
public static class ObjoRegistration
{
    /// <summary>
    /// Arguments are read by position. Constructors and shared members have no target object, so
    /// their first script argument is at position 0. Instance methods, property getters and setters
    /// find the target Message or Client at position 0, and their script arguments start at 1. For
    /// example, AddUserProperty(name, value) reads name at 1 and value at 2, and every setter reads
    /// its new value at 1. Adding a parameter to a signature string below means reading it at the
    /// next position in that callback.
    /// </summary>
    public static void Register(IPackageRegistrar registrar)
    {
        // Each member carries an explicit number, so the order of this list does not set the
        // values: Always is 0 and Unchanged is 5 even though Default is listed first. The
        // SubscribeWithOptions callback later casts the script's integer straight to
        // RetainHandling, so the numbers listed here are what reach that cast when a script passes
        // one of these names.
        registrar.ExportEnum("RetainHandling", "Lanvara.Mqtt.RetainHandling", new ObjoEnumValue[] {
            new ObjoEnumValue("Default", 3, "Default"),
            new ObjoEnumValue("Unchanged", 5, "Unchanged"),
            new ObjoEnumValue("Never", 2, "Never"),
            new ObjoEnumValue("IfNotPresent", 1, "IfNotPresent"),
            new ObjoEnumValue("Always", 0, "Always"),
            new ObjoEnumValue("Unspecified", 4, "Unspecified")});
        // Unlike most enums in this method, these members are declared in numeric order, 0 through
        // 5.
        registrar.ExportEnum("LicenceStatus", "Lanvara.Mqtt.LicenceStatus", new ObjoEnumValue[] {
            new ObjoEnumValue("Unregistered", 0, "Unregistered"),
            new ObjoEnumValue("Trial", 1, "Trial"),
            new ObjoEnumValue("Permanent", 2, "Permanent"),
            new ObjoEnumValue("Expired", 3, "Expired"),
            new ObjoEnumValue("UpdateRequired", 4, "UpdateRequired"),
            new ObjoEnumValue("Invalid", 5, "Invalid")});
        // Licence is exported with no constructor, only a shared method and shared getters, so
        // scripts use it through the type name and never hold a Licence instance.
        registrar.ExportType("Licence", "Lanvara.Mqtt.Licence", null);
        // Register is shared, so there is no target at position 0 and both script arguments are
        // read from positions 0 and 1; the Boolean from Licence.Register goes back unchanged.
        registrar.RegisterSharedMethod("Licence", "Register", "Register(key As String, name As String) As Boolean", (runtimeInvocation) =>
        {
            runtimeInvocation.SetBooleanResult(Licence.Register(runtimeInvocation.GetString(1), runtimeInvocation.GetString(0)));
        });
        // The true flag is passed for every Licence getter, and those callbacks read static
        // members and never call GetInstance. The Message and Client accessors pass false and take
        // their object from position 0. Status needs the cast to long because a C# enum does not
        // convert to a number implicitly.
        registrar.RegisterPropertyGetter("Licence", "Status", "Status", true, (runtimeInvocation) =>
        {
            runtimeInvocation.SetIntegerResult((long) Licence.Status);
        });
        // No setter is registered for any Licence property, so IsRegistered and the rest are
        // read-only from scripts.
        registrar.RegisterPropertyGetter("Licence", "IsRegistered", "IsRegistered", true, (runtimeInvocation) =>
        {
            runtimeInvocation.SetBooleanResult(Licence.IsRegistered);
        });
        registrar.RegisterPropertyGetter("Licence", "Licensee", "Licensee", true, (runtimeInvocation) =>
        {
            runtimeInvocation.SetStringResult(Licence.Licensee);
        });
        // The three date properties leave through SetStringResult, so scripts receive them as
        // String values rather than a date type, in whatever text form Licence produces.
        registrar.RegisterPropertyGetter("Licence", "ExpiryDate", "ExpiryDate", true, (runtimeInvocation) =>
        {
            runtimeInvocation.SetStringResult(Licence.ExpiryDate);
        });
        registrar.RegisterPropertyGetter("Licence", "UpdatesUntil", "UpdatesUntil", true, (runtimeInvocation) =>
        {
            runtimeInvocation.SetStringResult(Licence.UpdatesUntil);
        });
        registrar.RegisterPropertyGetter("Licence", "VersionReleaseDate", "VersionReleaseDate", true, (runtimeInvocation) =>
        {
            runtimeInvocation.SetStringResult(Licence.VersionReleaseDate);
        });
        registrar.RegisterPropertyGetter("Licence", "Description", "Description", true, (runtimeInvocation) =>
        {
            runtimeInvocation.SetStringResult(Licence.Description);
        });
        // Only two levels are exported, Debug at 0 and Noise at 5; these are the names the Log
        // event's level parameter is declared against.
        registrar.ExportEnum("LogLevel", "Lanvara.Mqtt.LogLevel", new ObjoEnumValue[] {
            new ObjoEnumValue("Debug", 0, "Debug"),
            new ObjoEnumValue("Noise", 5, "Noise")});
        registrar.ExportEnum("LogDestination", "Lanvara.Mqtt.LogDestination", new ObjoEnumValue[] {
            new ObjoEnumValue("Debugger", 1, "Debugger"),
            new ObjoEnumValue("Console", 0, "Console"),
            new ObjoEnumValue("File", 2, "File")});
        // QoS crosses as an integer. Getters cast it to long, and setters and method callbacks
        // cast the script's integer to int and then to QoS. That enum cast does not check the
        // value, so a script passing 3 produces a QoS that matches none of the three exported
        // members, and it reaches the Client or Message as is.
        registrar.ExportEnum("QoS", "Lanvara.Mqtt.QoS", new ObjoEnumValue[] {
            new ObjoEnumValue("ExactlyOnce", 2, "ExactlyOnce"),
            new ObjoEnumValue("AtMostOnce", 0, "AtMostOnce"),
            new ObjoEnumValue("AtLeastOnce", 1, "AtLeastOnce")});
        // Reconnecting (4) is numbered above Disconnecting (3), so a range test such as State >= 2
        // is true for Connected, Disconnecting and Reconnecting alike; only an equality test picks
        // out a single state.
        registrar.ExportEnum("ConnectionState", "Lanvara.Mqtt.ConnectionState", new ObjoEnumValue[] {
            new ObjoEnumValue("Connected", 2, "Connected"),
            new ObjoEnumValue("Connecting", 1, "Connecting"),
            new ObjoEnumValue("Disconnected", 0, "Disconnected"),
            new ObjoEnumValue("Reconnecting", 4, "Reconnecting"),
            new ObjoEnumValue("Disconnecting", 3, "Disconnecting")});
        // Immediate is 0 and Buffered 1; the Client.MessageDelivery accessors convert between this
        // number and the enum with the same long and int casts used for QoS.
        registrar.ExportEnum("MessageDelivery", "Lanvara.Mqtt.MessageDelivery", new ObjoEnumValue[] {
            new ObjoEnumValue("Buffered", 1, "Buffered"),
            new ObjoEnumValue("Immediate", 0, "Immediate")});
        // Several members here look alike by name; V5 and V50 share a number, and the setter maps
        // strictly by number.
        registrar.ExportEnum("ProtocolVersion", "Lanvara.Mqtt.ProtocolVersion", new ObjoEnumValue[] {
            new ObjoEnumValue("Automatic", 0, "Automatic"),
            new ObjoEnumValue("V5", 5, "V5"),
            new ObjoEnumValue("V31", 1, "V31"),
            new ObjoEnumValue("V50", 5, "V50"),
            new ObjoEnumValue("V311", 4, "V311")});
        // Message is exported before any member is registered against the name "Message", and in
        // this method that string is the only link between the type and the callbacks below.
        registrar.ExportType("Message", "Lanvara.Mqtt.Message", null);
        // Constructors have no instance yet, so topic is at position 0 and the second argument at
        // 1. The Buffer form reads that argument with GetBuffer and the String form with
        // GetString. Each form calls the Message constructor overload of the same shape, and
        // SetInstanceResult hands the new object to the script.
        registrar.RegisterConstructor("Message", 
            "New(topic As String, payload As Buffer)", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetInstanceResult(new Message(runtimeInvocation.GetString(0), runtimeInvocation.GetBuffer(1)));
            });
        registrar.RegisterConstructor("Message", 
            "New(topic As String, text As String)", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetInstanceResult(new Message(runtimeInvocation.GetString(0), runtimeInvocation.GetString(1)));
            });
        // An ordinary instance method, with the Message at 0, name at 1 and value at 2. The .NET
        // call returns nothing, yet the callback still sets a Nothing result, as every void
        // registration in this method does except Dispose.
        registrar.RegisterMethod("Message", "AddUserProperty", 
            "AddUserProperty(name As String, value As String)", 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).AddUserProperty(runtimeInvocation.GetString(1), runtimeInvocation.GetString(2));
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterMethod("Message", "UserProperty", "UserProperty(name As String) As String", 
            (runtimeInvocation) =>
            {
                // The object at position 0 is cast to Message directly, so this relies on the
                // runtime supplying a Message for methods registered under that type name.
                Message message = (Message)(runtimeInvocation.GetInstance(0));
                // Whatever Message.UserProperty returns, including for a name that was never
                // added, goes to SetStringResult unchanged.
                runtimeInvocation.SetStringResult(message.UserProperty(runtimeInvocation.GetString(1)));
            });
        registrar.RegisterPropertyGetter("Message", "Topic", 
            "Topic", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Message)(runtimeInvocation.GetInstance(0))).Topic);
            });
        // The new Topic is read at position 1 and assigned with no validation in this layer;
        // scripts that want a check before assigning can call Topics.IsValidName.
        registrar.RegisterPropertySetter("Message", "Topic", 
            "Topic", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).Topic = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        // Payload and Text are registered as independent properties over the same Message. This
        // layer keeps no link between them, so how a new Payload affects Text and IsText is up to
        // Message.
        registrar.RegisterPropertyGetter("Message", "Payload", 
            "Payload", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBufferResult(((Message)(runtimeInvocation.GetInstance(0))).Payload);
            });
        registrar.RegisterPropertySetter("Message", "Payload", 
            "Payload", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).Payload = runtimeInvocation.GetBuffer(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Message", "Text", 
            "Text", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Message)(runtimeInvocation.GetInstance(0))).Text);
            });
        registrar.RegisterPropertySetter("Message", "Text", 
            "Text", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).Text = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        // IsText has only a getter, as do MessageId, IsDuplicate and the three array properties at
        // the end of Message, so scripts can read these but not assign them.
        registrar.RegisterPropertyGetter("Message", "IsText", 
            "IsText", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Message)(runtimeInvocation.GetInstance(0))).IsText);
            });
        registrar.RegisterPropertyGetter("Message", "QoS", 
            "QoS", 
            false, 
            (runtimeInvocation) =>
            {
                // The cast to long yields the QoS number, for example 1 for a message whose QoS is
                // the member exported as AtLeastOnce.
                runtimeInvocation.SetIntegerResult((long)((Message)(runtimeInvocation.GetInstance(0))).QoS);
            });
        // Going the other way, the script integer is narrowed to int and cast to QoS, so passing 2
        // gives the value exported as ExactlyOnce.
        registrar.RegisterPropertySetter("Message", "QoS", 
            "QoS", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).QoS = (QoS)((int)runtimeInvocation.GetInteger(1));
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Message", "Retain", 
            "Retain", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Message)(runtimeInvocation.GetInstance(0))).Retain);
            });
        registrar.RegisterPropertySetter("Message", "Retain", 
            "Retain", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).Retain = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        // MessageId has no setter and, unlike the enum getters, goes to SetIntegerResult without a
        // cast, so its C# type already converts to the integer result.
        registrar.RegisterPropertyGetter("Message", "MessageId", 
            "MessageId", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Message)(runtimeInvocation.GetInstance(0))).MessageId);
            });
        registrar.RegisterPropertyGetter("Message", "IsDuplicate", 
            "IsDuplicate", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Message)(runtimeInvocation.GetInstance(0))).IsDuplicate);
            });
        // ContentType, ResponseTopic, CorrelationData, MessageExpiryInterval and PayloadIsUtf8 are
        // MQTT 5 message properties, and their accessors pass values straight through with no
        // check in this layer.
        registrar.RegisterPropertyGetter("Message", "ContentType", 
            "ContentType", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Message)(runtimeInvocation.GetInstance(0))).ContentType);
            });
        registrar.RegisterPropertySetter("Message", "ContentType", 
            "ContentType", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).ContentType = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Message", "ResponseTopic", 
            "ResponseTopic", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Message)(runtimeInvocation.GetInstance(0))).ResponseTopic);
            });
        registrar.RegisterPropertySetter("Message", "ResponseTopic", 
            "ResponseTopic", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).ResponseTopic = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        // CorrelationData travels as a Buffer both ways, through GetBuffer and SetBufferResult, so
        // binary values are never turned into text here.
        registrar.RegisterPropertyGetter("Message", "CorrelationData", 
            "CorrelationData", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBufferResult(((Message)(runtimeInvocation.GetInstance(0))).CorrelationData);
            });
        registrar.RegisterPropertySetter("Message", "CorrelationData", 
            "CorrelationData", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).CorrelationData = runtimeInvocation.GetBuffer(1);
                runtimeInvocation.SetNothingResult();
            });
        // The expiry interval setter assigns GetInteger(1) without a cast, unlike the enum
        // setters, so any range limit on the value belongs to Message.MessageExpiryInterval
        // itself.
        registrar.RegisterPropertyGetter("Message", "MessageExpiryInterval", 
            "MessageExpiryInterval", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Message)(runtimeInvocation.GetInstance(0))).MessageExpiryInterval);
            });
        registrar.RegisterPropertySetter("Message", "MessageExpiryInterval", 
            "MessageExpiryInterval", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).MessageExpiryInterval = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Message", "PayloadIsUtf8", 
            "PayloadIsUtf8", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Message)(runtimeInvocation.GetInstance(0))).PayloadIsUtf8);
            });
        registrar.RegisterPropertySetter("Message", "PayloadIsUtf8", 
            "PayloadIsUtf8", 
            false, 
            (runtimeInvocation) =>
            {
                ((Message)(runtimeInvocation.GetInstance(0))).PayloadIsUtf8 = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        // The identifiers are returned as a whole Integer array from one property read through
        // SetIntegerArrayResult.
        registrar.RegisterPropertyGetter("Message", "SubscriptionIdentifiers", 
            "SubscriptionIdentifiers", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerArrayResult(((Message)(runtimeInvocation.GetInstance(0))).SubscriptionIdentifiers);
            });
        // Names and values are exposed as two separate String arrays, each fetched by its own
        // property read, rather than as pairs; AddUserProperty and UserProperty(name) are the
        // paired forms.
        registrar.RegisterPropertyGetter("Message", "UserPropertyNames", 
            "UserPropertyNames", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringArrayResult(((Message)(runtimeInvocation.GetInstance(0))).UserPropertyNames);
            });
        registrar.RegisterPropertyGetter("Message", "UserPropertyValues", 
            "UserPropertyValues", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringArrayResult(((Message)(runtimeInvocation.GetInstance(0))).UserPropertyValues);
            });
        // Topics gets a parameterless constructor, but its three other members are all shared and
        // read their arguments from position 0, so no instance is needed to call them.
        registrar.ExportType("Topics", "Lanvara.Mqtt.Topics", null);
        registrar.RegisterConstructor("Topics", "New()", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetInstanceResult(new Topics());
            });
        // Matches is shared, so topicName and filter come from positions 0 and 1, with no instance
        // slot in front; the Boolean from Topics.Matches is returned unchanged.
        registrar.RegisterSharedMethod("Topics", "Matches", "Matches(topicName As String, filter As String) As Boolean", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(Topics.Matches(runtimeInvocation.GetString(1), runtimeInvocation.GetString(0)));
            });
        // IsValidName and IsValidFilter each take one argument at position 0 and forward the
        // Boolean from the Topics method of the same name.
        registrar.RegisterSharedMethod("Topics", "IsValidName", 
            "IsValidName(topicName As String) As Boolean", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(Topics.IsValidName(runtimeInvocation.GetString(0)));
            });
        registrar.RegisterSharedMethod("Topics", "IsValidFilter", 
            "IsValidFilter(filter As String) As Boolean", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(Topics.IsValidFilter(runtimeInvocation.GetString(0)));
            });
        registrar.ExportType("Client", "Lanvara.Mqtt.Client", null);
        // The client id is the constructor's only argument, read at position 0; ClientId can still
        // be changed later through its setter further down.
        registrar.RegisterConstructor("Client",
            "New(clientId As String)", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetInstanceResult(new Client(runtimeInvocation.GetString(0)));
            });
        // Will text set here and the WillPayload Buffer property below are separate entry points
        // into the Client; this callback forwards the text at position 1 and sets a Nothing
        // result.
        registrar.RegisterMethod("Client", "SetWillText",
            "SetWillText(text As String)", 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).SetWillText(runtimeInvocation.GetString(1));
                runtimeInvocation.SetNothingResult();
            });
        // Same layout as Message.AddUserProperty, with the Client at 0, name at 1 and value at 2.
        registrar.RegisterMethod("Client", "AddConnectUserProperty",
            "AddConnectUserProperty(name As String, value As String)", 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).AddConnectUserProperty(runtimeInvocation.GetString(1), runtimeInvocation.GetString(2));
                runtimeInvocation.SetNothingResult();
            });
        // The count is read at position 1, and Client.TakeMessages decides how many Message
        // objects come back and what a zero or negative count does. The array is returned through
        // SetInstanceArrayResult, so each element reaches the script as a Message instance.
        registrar.RegisterMethod("Client", "TakeMessages", 
            "TakeMessages(count As Integer) As Message()", 
            (runtimeInvocation) =>
            {
                Client client = (Client)(runtimeInvocation.GetInstance(0));
                runtimeInvocation.SetInstanceArrayResult(client.TakeMessages(runtimeInvocation.GetInteger(1)));
            });
        // ClearBufferedMessages returns nothing. DiscardOldestMessages below reads its count at 1
        // and returns the integer from Client.DiscardOldestMessages as is.
        registrar.RegisterMethod("Client", "ClearBufferedMessages",
            "ClearBufferedMessages", 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ClearBufferedMessages();
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterMethod("Client", "DiscardOldestMessages", 
            "DiscardOldestMessages(count As Integer) As Integer", 
            (runtimeInvocation) =>
            {
                Client client = (Client)(runtimeInvocation.GetInstance(0));
                runtimeInvocation.SetIntegerResult(client.DiscardOldestMessages(runtimeInvocation.GetInteger(1)));
            });
        // The blocking Connect reads host at 1 and port at 2 and returns nothing to the script.
        // ConnectAsync below takes the same arguments and returns an Integer once the Client call
        // completes.
        registrar.RegisterMethod("Client", "Connect", 
            "Connect(host As String, port As Integer)", 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).Connect(runtimeInvocation.GetString(1), runtimeInvocation.GetInteger(2));
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterMethod("Client", "ConnectWebSocket", 
            "ConnectWebSocket(uri As String)", 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ConnectWebSocket(runtimeInvocation.GetString(1));
                runtimeInvocation.SetNothingResult();
            });
        // Async registrations share one shape. The Client and every argument are read into locals
        // before BeginAsync. The work delegate calls the Client's async method using only those
        // captured locals, and the completion callback is the only code that touches
        // runtimeInvocation again, to set the result. Each also passes ObjoAsyncConcurrency.Write.
        registrar.RegisterAsyncMethod("Client", "ConnectAsync", 
            "ConnectAsync(host As String, port As Integer) As Integer", 
            ObjoAsyncConcurrency.Write,
            (runtimeInvocation) =>
            {
                var client = (Client)(runtimeInvocation.GetInstance(0));
                var host = runtimeInvocation.GetString(1);
                var port = runtimeInvocation.GetInteger(2);
                // Because host and port were copied out first, the delegate never reads argument
                // positions itself; result is the value the Client's ConnectAsync produced, handed
                // back as the script's Integer.
                runtimeInvocation.BeginAsync(runner => client.ConnectAsync(host, port), result =>
                {
                    runtimeInvocation.SetIntegerResult(result);
                });
            });
        // Same shape as ConnectAsync, with a single uri argument at position 1.
        registrar.RegisterAsyncMethod("Client", "ConnectWebSocketAsync", 
            "ConnectWebSocketAsync(uri As String) As Integer", 
            ObjoAsyncConcurrency.Write,
            (runtimeInvocation) =>
            {
                var client = (Client)(runtimeInvocation.GetInstance(0));
                var uri = runtimeInvocation.GetString(1);
                runtimeInvocation.BeginAsync(runner => client.ConnectWebSocketAsync(uri), result =>
                {
                    runtimeInvocation.SetIntegerResult(result);
                });
            });
        // Disconnect and DisconnectAsync take no script arguments; only the Client at position 0
        // is read.
        registrar.RegisterMethod("Client", "Disconnect", 
            "Disconnect", 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).Disconnect();
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterAsyncMethod("Client", "DisconnectAsync", 
            "DisconnectAsync", 
            ObjoAsyncConcurrency.Write,
            (runtimeInvocation) =>
            {
                var client = (Client)(runtimeInvocation.GetInstance(0));
                // DisconnectAsync produces no value, so this completion callback takes no result
                // parameter and sets a Nothing result instead of an integer.
                runtimeInvocation.BeginAsync(runner => client.DisconnectAsync(), () =>
                {
                    runtimeInvocation.SetNothingResult();
                });
            });
        // Both synchronous Publish overloads are registered under the same name "Publish" and
        // differ only in their signature strings. The two async overloads below each get a
        // distinct registration name.
        registrar.RegisterMethod("Client", "Publish", 
            "Publish(message As Message) As Integer", 
            (runtimeInvocation) =>
            {
                Client client = (Client)(runtimeInvocation.GetInstance(0));
                // The Message at position 1 is cast and passed as is; the Integer result is
                // whatever Client.Publish returns for it.
                runtimeInvocation.SetIntegerResult(client.Publish((Message)runtimeInvocation.GetInstance(1)));
            });
        // The text overload reads topic at 1, payload text at 2, the QoS integer at 3 and retain
        // at 4. For example, passing 1 at position 3 hands the Client the QoS exported as
        // AtLeastOnce.
        registrar.RegisterMethod("Client", "Publish", 
            "Publish(topic As String, payload As String, qos As QoS, retain As Boolean) As Integer", 
            (runtimeInvocation) =>
            {
                Client client = (Client)(runtimeInvocation.GetInstance(0));
                runtimeInvocation.SetIntegerResult(client.Publish(runtimeInvocation.GetString(1), runtimeInvocation.GetString(2), (QoS)((int)runtimeInvocation.GetInteger(3)), runtimeInvocation.GetBoolean(4)));
            });
        // The registration name spells out the parameter list so that it differs from the text
        // overload below, while the script-facing name in both signatures is PublishAsync.
        registrar.RegisterAsyncMethod("Client", "PublishAsync_Client_Message", 
            "PublishAsync(message As Message) As Integer", 
            ObjoAsyncConcurrency.Write,
            (runtimeInvocation) =>
            {
                var client = (Client)(runtimeInvocation.GetInstance(0));
                var message = (Message)runtimeInvocation.GetInstance(1);
                runtimeInvocation.BeginAsync(runner => client.PublishAsync(message), result =>
                {
                    runtimeInvocation.SetIntegerResult(result);
                });
            });
        // For the text form, the work delegate calls Client.PublishTextAsync rather than
        // PublishAsync, so the script's overload name and the .NET method name differ here.
        registrar.RegisterAsyncMethod("Client", "PublishAsync_Client_Topic_Payload_QoS_Retain", 
            "PublishAsync(topic As String, payload As String, qos As QoS, retain As Boolean) As Integer", 
            ObjoAsyncConcurrency.Write,
            (runtimeInvocation) =>
            {
                var client = (Client)(runtimeInvocation.GetInstance(0));
                var topic = runtimeInvocation.GetString(1);
                var payload = runtimeInvocation.GetString(2);
                // The QoS cast happens before BeginAsync along with the other argument reads, so
                // the delegate sees only the converted value.
                var qos = (QoS)((int)runtimeInvocation.GetInteger(3));
                var retain = runtimeInvocation.GetBoolean(4);
                runtimeInvocation.BeginAsync(runner => client.PublishTextAsync(topic, payload, qos, retain), result =>
                {
                    runtimeInvocation.SetIntegerResult(result);
                });
            });
        // Subscribe reads the filter at 1 and the maximum QoS at 2, casting the QoS as the setters
        // do; the Integer returned is Client.Subscribe's own result.
        registrar.RegisterMethod("Client", "Subscribe", 
            "Subscribe(filter As String, maxQoS As QoS) As Integer", 
            (runtimeInvocation) =>
            {
                Client client = (Client)(runtimeInvocation.GetInstance(0));
                runtimeInvocation.SetIntegerResult(client.Subscribe(runtimeInvocation.GetString(1), (QoS)((int)runtimeInvocation.GetInteger(2))));
            });
        // Five arguments sit at positions 1 to 5: the filter, the maximum QoS, two Booleans and
        // the retain handling number, which is cast to RetainHandling. For example, passing 2 at
        // position 5 selects the value exported as Never. No async form of this method is
        // registered.
        registrar.RegisterMethod("Client", "SubscribeWithOptions", 
            "SubscribeWithOptions(filter As String, maxQoS As QoS, noLocal As Boolean, retainAsPublished As Boolean, retainHandling As RetainHandling) As Integer", 
            (runtimeInvocation) =>
            {
                Client client = (Client)(runtimeInvocation.GetInstance(0));
                runtimeInvocation.SetIntegerResult(client.SubscribeWithOptions(runtimeInvocation.GetString(1), (QoS)((int)runtimeInvocation.GetInteger(2)), runtimeInvocation.GetBoolean(3), runtimeInvocation.GetBoolean(4), (RetainHandling)((int)runtimeInvocation.GetInteger(5))));
            });
        // Same capture-then-complete shape as ConnectAsync; both the filter and the already cast
        // QoS are captured before BeginAsync.
        registrar.RegisterAsyncMethod("Client", "SubscribeAsync", 
            "SubscribeAsync(filter As String, maxQoS As QoS) As Integer", 
            ObjoAsyncConcurrency.Write,
            (runtimeInvocation) =>
            {
                var client = (Client)(runtimeInvocation.GetInstance(0));
                var filter = runtimeInvocation.GetString(1);
                var maxQoS = (QoS)((int)runtimeInvocation.GetInteger(2));
                runtimeInvocation.BeginAsync(runner => client.SubscribeAsync(filter, maxQoS), result =>
                {
                    runtimeInvocation.SetIntegerResult(result);
                });
            });
        // Unsubscribe and UnsubscribeAsync take only the filter, at position 1, and return the
        // Client's integer result.
        registrar.RegisterMethod("Client", "Unsubscribe", 
            "Unsubscribe(filter As String) As Integer", 
            (runtimeInvocation) =>
            {
                Client client = (Client)(runtimeInvocation.GetInstance(0));
                runtimeInvocation.SetIntegerResult(client.Unsubscribe(runtimeInvocation.GetString(1)));
            });
        registrar.RegisterAsyncMethod("Client", "UnsubscribeAsync", 
            "UnsubscribeAsync(filter As String) As Integer", 
            ObjoAsyncConcurrency.Write,
            (runtimeInvocation) =>
            {
                var client = (Client)(runtimeInvocation.GetInstance(0));
                var filter = runtimeInvocation.GetString(1);
                runtimeInvocation.BeginAsync(runner => client.UnsubscribeAsync(filter), result =>
                {
                    runtimeInvocation.SetIntegerResult(result);
                });
            });
        // Dispose calls no Client method here. It hands the instance back to the runtime through
        // DisposeInstance and, unlike the other void registrations, sets no Nothing result.
        registrar.RegisterMethod("Client", "Dispose", "Dispose", 
            (runtimeInvocation) =>
            {
                runtimeInvocation.DisposeInstance();
            });
        // ClientId is readable and writable; the setter assigns the string from position 1 to the
        // Client as is.
        registrar.RegisterPropertyGetter("Client", "ClientId", 
            "ClientId", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).ClientId);
            });
        registrar.RegisterPropertySetter("Client", "ClientId", 
            "ClientId", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ClientId = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        // ProtocolVersion travels as its integer value in both directions. For example, setting 4
        // selects the member exported as V311.
        registrar.RegisterPropertyGetter("Client", "ProtocolVersion", 
            "ProtocolVersion", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult((long)((Client)(runtimeInvocation.GetInstance(0))).ProtocolVersion);
            });
        registrar.RegisterPropertySetter("Client", "ProtocolVersion", 
            "ProtocolVersion", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ProtocolVersion = (ProtocolVersion)((int)runtimeInvocation.GetInteger(1));
                runtimeInvocation.SetNothingResult();
            });
        // The connect settings from here to WillDelayInterval are plain get/set pairs. Getters
        // return the Client's value and setters assign position 1 directly, with an enum cast only
        // for WillQoS.
        registrar.RegisterPropertyGetter("Client", "CleanStart", 
            "CleanStart", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).CleanStart);
            });
        registrar.RegisterPropertySetter("Client", "CleanStart", 
            "CleanStart", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).CleanStart = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        // SessionExpiryInterval, KeepAlive, ReceiveBufferSize, Timeout and the reconnect delays
        // are assigned from GetInteger without any cast or range check here, so any limits on them
        // come from Client.
        registrar.RegisterPropertyGetter("Client", "SessionExpiryInterval", 
            "SessionExpiryInterval", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).SessionExpiryInterval);
            });
        registrar.RegisterPropertySetter("Client", "SessionExpiryInterval", 
            "SessionExpiryInterval", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).SessionExpiryInterval = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "KeepAlive", 
            "KeepAlive", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).KeepAlive);
            });
        registrar.RegisterPropertySetter("Client", "KeepAlive", 
            "KeepAlive", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).KeepAlive = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        // Username and Password travel as plain strings in both directions, and the Password
        // getter returns the stored value to any script that reads it.
        registrar.RegisterPropertyGetter("Client", "Username", 
            "Username", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).Username);
            });
        registrar.RegisterPropertySetter("Client", "Username", 
            "Username", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).Username = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "Password", 
            "Password", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).Password);
            });
        registrar.RegisterPropertySetter("Client", "Password", 
            "Password", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).Password = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        // The TLS settings are only stored on the Client here. The certificate and key properties
        // carry file paths as strings, and this layer opens no files.
        registrar.RegisterPropertyGetter("Client", "UseTLS", 
            "UseTLS", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).UseTLS);
            });
        registrar.RegisterPropertySetter("Client", "UseTLS", 
            "UseTLS", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).UseTLS = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ValidateCertificate", 
            "ValidateCertificate", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).ValidateCertificate);
            });
        registrar.RegisterPropertySetter("Client", "ValidateCertificate", 
            "ValidateCertificate", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ValidateCertificate = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "CACertificateFile", 
            "CACertificateFile", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).CACertificateFile);
            });
        registrar.RegisterPropertySetter("Client", "CACertificateFile", 
            "CACertificateFile", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).CACertificateFile = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ValidateHostname", 
            "ValidateHostname", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).ValidateHostname);
            });
        registrar.RegisterPropertySetter("Client", "ValidateHostname", 
            "ValidateHostname", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ValidateHostname = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ClientCertificateFile", 
            "ClientCertificateFile", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).ClientCertificateFile);
            });
        registrar.RegisterPropertySetter("Client", "ClientCertificateFile", 
            "ClientCertificateFile", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ClientCertificateFile = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ClientKeyFile", 
            "ClientKeyFile", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).ClientKeyFile);
            });
        registrar.RegisterPropertySetter("Client", "ClientKeyFile", 
            "ClientKeyFile", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ClientKeyFile = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ClientCertificatePassword", 
            "ClientCertificatePassword", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).ClientCertificatePassword);
            });
        registrar.RegisterPropertySetter("Client", "ClientCertificatePassword", 
            "ClientCertificatePassword", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ClientCertificatePassword = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        // ReceiveBufferSize and Timeout are integers passed through unchanged; this code does not
        // state their units.
        registrar.RegisterPropertyGetter("Client", "ReceiveBufferSize", 
            "ReceiveBufferSize", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).ReceiveBufferSize);
            });
        registrar.RegisterPropertySetter("Client", "ReceiveBufferSize", 
            "ReceiveBufferSize", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ReceiveBufferSize = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "Timeout", 
            "Timeout", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).Timeout);
            });
        registrar.RegisterPropertySetter("Client", "Timeout", 
            "Timeout", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).Timeout = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        // AutoReconnect, ReconnectDelay, ReconnectDelayMax and ReconnectExponentialBackoff are
        // four independent properties; turning them into an actual delay is Client's work, not
        // this layer's.
        registrar.RegisterPropertyGetter("Client", "AutoReconnect", 
            "AutoReconnect", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).AutoReconnect);
            });
        registrar.RegisterPropertySetter("Client", "AutoReconnect", 
            "AutoReconnect", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).AutoReconnect = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ReconnectDelay", 
            "ReconnectDelay", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).ReconnectDelay);
            });
        registrar.RegisterPropertySetter("Client", "ReconnectDelay", 
            "ReconnectDelay", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ReconnectDelay = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ReconnectDelayMax", 
            "ReconnectDelayMax", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).ReconnectDelayMax);
            });
        registrar.RegisterPropertySetter("Client", "ReconnectDelayMax", 
            "ReconnectDelayMax", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ReconnectDelayMax = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "ReconnectExponentialBackoff", 
            "ReconnectExponentialBackoff", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).ReconnectExponentialBackoff);
            });
        registrar.RegisterPropertySetter("Client", "ReconnectExponentialBackoff", 
            "ReconnectExponentialBackoff", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).ReconnectExponentialBackoff = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        // MaxInflightMessages has a setter, while InflightCount and QueuedCount further down have
        // getters only.
        registrar.RegisterPropertyGetter("Client", "MaxInflightMessages", 
            "MaxInflightMessages", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).MaxInflightMessages);
            });
        registrar.RegisterPropertySetter("Client", "MaxInflightMessages", 
            "MaxInflightMessages", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).MaxInflightMessages = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        // The will topic, payload, QoS, retain flag and delay are separate properties; WillPayload
        // takes a Buffer, while SetWillText above takes text.
        registrar.RegisterPropertyGetter("Client", "WillTopic", 
            "WillTopic", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).WillTopic);
            });
        registrar.RegisterPropertySetter("Client", "WillTopic", 
            "WillTopic", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).WillTopic = runtimeInvocation.GetString(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "WillPayload", 
            "WillPayload", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBufferResult(((Client)(runtimeInvocation.GetInstance(0))).WillPayload);
            });
        registrar.RegisterPropertySetter("Client", "WillPayload", 
            "WillPayload", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).WillPayload = runtimeInvocation.GetBuffer(1);
                runtimeInvocation.SetNothingResult();
            });
        // WillQoS uses the same conversion as Message.QoS, long going out and int then enum coming
        // in, so 0, 1 and 2 map to the three exported QoS members.
        registrar.RegisterPropertyGetter("Client", "WillQoS", 
            "WillQoS", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult((long)((Client)(runtimeInvocation.GetInstance(0))).WillQoS);
            });
        registrar.RegisterPropertySetter("Client", "WillQoS", 
            "WillQoS", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).WillQoS = (QoS)((int)runtimeInvocation.GetInteger(1));
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "WillRetain", 
            "WillRetain", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).WillRetain);
            });
        registrar.RegisterPropertySetter("Client", "WillRetain", 
            "WillRetain", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).WillRetain = runtimeInvocation.GetBoolean(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "WillDelayInterval", 
            "WillDelayInterval", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).WillDelayInterval);
            });
        registrar.RegisterPropertySetter("Client", "WillDelayInterval", 
            "WillDelayInterval", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).WillDelayInterval = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        // MessageDelivery is cast like QoS. The getter yields 0 for Immediate and 1 for Buffered,
        // and the setter casts the script number back without checking it.
        registrar.RegisterPropertyGetter("Client", "MessageDelivery", 
            "MessageDelivery", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult((long)((Client)(runtimeInvocation.GetInstance(0))).MessageDelivery);
            });
        registrar.RegisterPropertySetter("Client", "MessageDelivery", 
            "MessageDelivery", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).MessageDelivery = (MessageDelivery)((int)runtimeInvocation.GetInteger(1));
                runtimeInvocation.SetNothingResult();
            });
        // MaxBufferedMessages is the only writable member among the buffer figures;
        // BufferedMessageCount and DroppedMessageCount below have getters only.
        registrar.RegisterPropertyGetter("Client", "MaxBufferedMessages", 
            "MaxBufferedMessages", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).MaxBufferedMessages);
            });
        registrar.RegisterPropertySetter("Client", "MaxBufferedMessages", 
            "MaxBufferedMessages", 
            false, 
            (runtimeInvocation) =>
            {
                ((Client)(runtimeInvocation.GetInstance(0))).MaxBufferedMessages = runtimeInvocation.GetInteger(1);
                runtimeInvocation.SetNothingResult();
            });
        registrar.RegisterPropertyGetter("Client", "BufferedMessageCount", 
            "BufferedMessageCount", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).BufferedMessageCount);
            });
        registrar.RegisterPropertyGetter("Client", "DroppedMessageCount", 
            "DroppedMessageCount", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).DroppedMessageCount);
            });
        // State is returned as its integer. For example, Reconnecting comes back as 4, following
        // the ConnectionState numbers exported above.
        registrar.RegisterPropertyGetter("Client", "State", 
            "State", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult((long)((Client)(runtimeInvocation.GetInstance(0))).State);
            });
        // IsConnected, QueuedCount, InflightCount and the two LastReason properties are read-only
        // status values, each read from the Client at the moment of the call.
        registrar.RegisterPropertyGetter("Client", "IsConnected", 
            "IsConnected", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetBooleanResult(((Client)(runtimeInvocation.GetInstance(0))).IsConnected);
            });
        registrar.RegisterPropertyGetter("Client", "QueuedCount", 
            "QueuedCount", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).QueuedCount);
            });
        registrar.RegisterPropertyGetter("Client", "InflightCount", 
            "InflightCount", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).InflightCount);
            });
        // LastReasonCode goes out as an integer and LastReasonMessage as a string, each through
        // its own property read.
        registrar.RegisterPropertyGetter("Client", "LastReasonCode", 
            "LastReasonCode", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetIntegerResult(((Client)(runtimeInvocation.GetInstance(0))).LastReasonCode);
            });
        registrar.RegisterPropertyGetter("Client", "LastReasonMessage", 
            "LastReasonMessage", 
            false, 
            (runtimeInvocation) =>
            {
                runtimeInvocation.SetStringResult(((Client)(runtimeInvocation.GetInstance(0))).LastReasonMessage);
            });
        // Every event registration follows one pattern. When a script subscribes, the lambda
        // receives the instance and a raise delegate, builds a handler that forwards the Client's
        // arguments to raise, attaches it, and returns an ObjoEventUnsubscribe that detaches it.
        // Connected passes statusCode and sessionPresent in the order the script signature lists
        // them.
        registrar.RegisterEvent("Client", "Connected", 
            "Connected(statusCode As Integer, sessionPresent As Boolean)", 
            ObjoEventCoalescing.None,
            (instance, raise) =>
            {
                var client = (Client)instance;
                // The handler is kept in a local so that the unsubscribe lambda can remove the
                // very same delegate; a fresh lambda written in the -= would be a different
                // delegate object and would leave this one attached.
                ObjoNotification<long, bool> handler = (statusCode, sessionPresent) => raise(statusCode, sessionPresent);
                client.Connected += handler;
                // Each subscription gets its own handler and its own unsubscribe object, so two
                // subscriptions on one Client attach two handlers, and each unsubscribe removes
                // only its own.
                return new ObjoEventUnsubscribe(() => client.Connected -= handler);
            });
        // Three values are forwarded in the same order as the script signature: status code,
        // reason message and the reconnect flag.
        registrar.RegisterEvent("Client", "Disconnected", 
            "Disconnected(statusCode As Integer, reasonMessage As String, willReconnect As Boolean)", 
            ObjoEventCoalescing.None,
            (instance, raise) =>
            {
                var client = (Client)instance;
                ObjoNotification<long, string, bool> handler = (statusCode, reasonMessage, willReconnect) => raise(statusCode, reasonMessage, willReconnect);
                client.Disconnected += handler;
                return new ObjoEventUnsubscribe(() => client.Disconnected -= handler);
            });
        // The Message object from the Client is passed to raise as is, and this code makes no copy
        // of it.
        registrar.RegisterEvent("Client", "MessageReceived", 
            "MessageReceived(message As Message)", 
            ObjoEventCoalescing.None,
            (instance, raise) =>
            {
                var client = (Client)instance;
                ObjoNotification<Message> handler = (message) => raise(message);
                client.MessageReceived += handler;
                return new ObjoEventUnsubscribe(() => client.MessageReceived -= handler);
            });
        // MessagesWaiting is the only event here registered with ObjoEventCoalescing.Coalesce, and
        // all the others pass None. It carries no arguments, so the handler calls raise with none.
        registrar.RegisterEvent("Client", "MessagesWaiting", 
            "MessagesWaiting", 
            ObjoEventCoalescing.Coalesce,
            (instance, raise) =>
            {
                var client = (Client)instance;
                ObjoNotification handler = () => raise();
                client.MessagesWaiting += handler;
                return new ObjoEventUnsubscribe(() => client.MessagesWaiting -= handler);
            });
        // Published, Subscribed and Unsubscribed share one handler shape that reorders its
        // arguments: the Client's first long is raised as the script's second parameter, packetId,
        // and its second long as the first, statusCode.
        registrar.RegisterEvent("Client", "Published", 
            "Published(statusCode As Integer, packetId As Integer)", 
            ObjoEventCoalescing.None,
            (instance, raise) =>
            {
                var client = (Client)instance;
                // For example, if the Client invokes this handler with 7 and 0, the script's
                // Published event receives statusCode 0 and packetId 7.
                ObjoNotification<long, long> handler = (packetId, statusCode) => raise(statusCode, packetId);
                client.Published += handler;
                return new ObjoEventUnsubscribe(() => client.Published -= handler);
            });
        registrar.RegisterEvent("Client", "Subscribed", 
            "Subscribed(statusCode As Integer, packetId As Integer)", 
            ObjoEventCoalescing.None,
            (instance, raise) =>
            {
                var client = (Client)instance;
                // Same reordering as Published: the Client's first value reaches the script as
                // packetId and its second as statusCode.
                ObjoNotification<long, long> handler = (packetId, statusCode) => raise(statusCode, packetId);
                client.Subscribed += handler;
                return new ObjoEventUnsubscribe(() => client.Subscribed -= handler);
            });
        registrar.RegisterEvent("Client", "Unsubscribed", 
            "Unsubscribed(statusCode As Integer, packetId As Integer)", 
            ObjoEventCoalescing.None,
            (instance, raise) =>
            {
                var client = (Client)instance;
                // Same reordering as Published and Subscribed.
                ObjoNotification<long, long> handler = (packetId, statusCode) => raise(statusCode, packetId);
                client.Unsubscribed += handler;
                return new ObjoEventUnsubscribe(() => client.Unsubscribed -= handler);
            });
        registrar.RegisterEvent("Client", "Log", 
            "Log(level As LogLevel, message As String)", 
            ObjoEventCoalescing.None,
            (instance, raise) =>
            {
                var client = (Client)instance;
                // level is raised as a LogLevel value, not cast to long the way the enum property
                // getters cast theirs, and message follows as a string.
                ObjoNotification<LogLevel, string> handler = (level, message) => raise(level, message);
                client.Log += handler;
                return new ObjoEventUnsubscribe(() => client.Log -= handler);
            });
    }
}
