/*
 * Waits on a group of wrapped sockets for readability or errors. Each call rebuilds the read and
 * error lists from the wrappers. Socket.Select then removes every socket that is not ready, and
 * each wrapper is handed this set through Process to see whether its socket remains in the lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace CallHistoryReceiver
{
    class FdSet
    {
        internal List<Socket> _read;
        internal List<Socket> _write;
        internal List<Socket> _except;
        internal readonly List<SocketWrapper> _list = new List<SocketWrapper>();

        internal FdSet(List<SocketWrapper> list)
        {
            if (list != null && list.Count > 0)
            {
                _list.AddRange(list);
            }
        }

        internal void AddSocket(SocketWrapper sw)
        {
            _list.Add(sw);
        }

        /// <summary>
        /// mcS is the Select timeout in microseconds. With no sockets, the call sleeps 500 ms and
        /// returns false. Otherwise it returns true when any socket was readable or reported an
        /// error.
        /// </summary>
        internal bool SelectRead(int mcS)
        {
            if (_list == null && _list.Count == 0)
            {
                Thread.Sleep(500);
                return false;
            }
            _read = new List<Socket>(_list.Select(sw => sw.Socket));
            _except = new List<Socket>(_read);
            if (_read.Count > 0)
                Socket.Select(_read, _write, _except, mcS);
            else
            {
                Thread.Sleep(500);
                return false;
            }
            bool bResult = (_read.Count > 0 || _except.Count > 0);
            foreach (SocketWrapper sw in _list)
            {
                sw.Process(this);
            }
            return bResult;
        }
    }
}
