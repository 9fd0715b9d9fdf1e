/*
 * Loads the event and server-config data access and copies the configured server type into the
 * global properties with maintenance off. It then wires the balance and sell functions to one
 * pipe, starts them, and waits.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Common.FunctionsHelper;
using Common.GlobalProperties;
using DbManager.Interfaces;

// Does the host's part for the two server functions: config, pipe, start, and stop on Ctrl+C or SIGTERM.
IDbEvents events = null;
IDbServerConfig serverConfig = null;
DbManager.DbManager.Instance(ref events, ref serverConfig);
GlobalServerProperty.Instance().ServerType = serverConfig.GetServerConfig().ServerType;
GlobalServerProperty.Instance().InMaintenance = false;

var pipe = new ServerPipe();
ServerFunction[] functions = { new SF.BalanceManager.BalanceManager(), new Server.SF_SellManager.SellManager() };
foreach (var function in functions) pipe.Register(function);
foreach (var function in functions) function.Startup();

using var stop = new ManualResetEventSlim();
// Setting Cancel keeps the runtime from ending the process, so the stop and dispose loop below
// still runs.
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();

foreach (var function in functions)
{
    function.Stop();
    function.Dispose();
}
