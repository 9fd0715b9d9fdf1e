/*
 * Defines the base of every background function and the pipe that broadcasts messages among them.
 * The host registers each function, which sets its Pipe, and then calls Startup. Send delivers a
 * message synchronously, on the caller's thread, to every registered function except its sender.
 */
using System.Collections.Generic;
using Common.Helper;
using Common.Model;

namespace Common.FunctionsHelper
{
    /// <summary>A background function of the server: the host starts it, hands it messages and stops it.</summary>
    public abstract class ServerFunction
    {
        public ServerPipe Pipe { get; internal set; }

        public void Startup()
        {
            OnStartup();
            Logger.Info($"{GetType().Name} started.");
        }

        public void Receive(MsgModels msg) => IncomingMsg(msg);

        public void Dispose() => dispose();

        public abstract void Stop();

        protected abstract void OnStartup();

        protected abstract void IncomingMsg(MsgModels msg);

        protected abstract void dispose();
    }

    /// <summary>Carries messages between the functions the host registered.</summary>
    public class ServerPipe
    {
        private readonly List<ServerFunction> _functions = new List<ServerFunction>();

        public void Register(ServerFunction function)
        {
            function.Pipe = this;
            lock (_functions) _functions.Add(function);
        }

        public void Send(MsgModels msg)
        {
            ServerFunction[] functions;
            // The list is copied under the lock, so functions can register during a delivery, and
            // the deliveries themselves run outside the lock.
            lock (_functions) functions = _functions.ToArray();
            foreach (var function in functions)
                if (function != msg.Sender) function.Receive(msg);
        }
    }
}
