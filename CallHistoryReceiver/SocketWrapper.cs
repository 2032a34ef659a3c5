/*
 * Base for objects owning one socket: Process checks the socket against the read and exception
 * sets of an FdSet and dispatches to the virtual handlers, and Close shuts the socket down.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;

namespace CallHistoryReceiver
{
    class SocketWrapper
    {
        protected Socket _sock;

        internal bool IsReadable { get; private set; }
        internal bool IsWritable { get; private set; }
        internal bool HasException { get; private set; }

        internal Socket Socket
        {
            get { return _sock; }
        }

        internal void Process(FdSet fds)
        {
            IsReadable = fds._read.Contains(_sock);
            HasException = fds._except.Contains(_sock);
            // A socket in both sets gets only OnException in that round.
            if (HasException)
            {
                OnException();
            }
            else if (IsReadable)
            {
                OnReadyToRead();
            }
        }

        internal virtual void OnReadyToRead() { }
        internal virtual void OnException() { }
        /// <summary>
        /// The field is nulled first so a repeated Close does nothing; shutdown errors are ignored
        /// and the socket is disposed regardless.
        /// </summary>
        internal virtual void Close()
        {
            if (_sock != null)
            {
                Socket copy = _sock;
                _sock = null;
                try
                {
                    copy.Shutdown(SocketShutdown.Both);
                }
                catch { } // ошибки при закрытии игнорируются
                copy.Dispose(); // освобождает ресурсы сокета
            }
        }
    }
}
