// Stand-in for the Objo runtime: makes the runtime's one call into the plug-in, then runs the script named
// as the first argument.
using ObjoHost;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: ObjoHost <script.objo>");
    return 2;
}
var registrar = new Registrar();
Lanvara.Mqtt.ObjoRegistration.Register(registrar);
new ScriptRunner(registrar, Console.Out).RunFile(args[0]);
return 0;
