using Common.Enum;
using Common.Helper;
using Common.Model;
using System;
using System.Threading;

namespace Common.FunctionsHelper
{
    /// <summary>
    /// A function of the store's server. The server starts it, hands it the messages of its
    /// type and disposes it when it shuts down.
    /// </summary>
    public abstract class ServerFunction : IDisposable
    {
        private readonly Functions _function;
        private readonly MsgType _msgType;

        protected ServerFunction(Functions function, MsgType msgType)
        {
            _function = function;
            _msgType = msgType;
        }

        /// <summary>
        /// Runs OnStartup on the function's own background thread.
        /// </summary>
        public void Start()
        {
            var thread = new Thread(() =>
            {
                try
                {
                    OnStartup();
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    Logger.Error(ex);
                }
            })
            { IsBackground = true, Name = _function.ToString() };
            thread.Start();
        }

        /// <summary>
        /// The server's entry for a message: the function gets those of its own type.
        /// </summary>
        public void HandleMsg(MsgModels msg)
        {
            if (msg.Type == _msgType)
            {
                IncomingMsg(msg);
            }
        }

        public void Dispose()
        {
            dispose();
        }

        protected abstract void OnStartup();

        protected abstract void IncomingMsg(MsgModels msg);

        public abstract void Stop();

        protected abstract void dispose();
    }
}
