using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using GenericUtilsNet;

namespace CallHistoryReceiver
{
  internal class Listener : SocketWrapper
  {
    internal delegate void OnAcceptedConnectionDelegate(Receiver rcv);
    internal event OnAcceptedConnectionDelegate OnAcceptedConnection;

    internal Listener(IPEndPoint ip_ep)
    {
      _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      // A non-blocking socket; connections are taken in OnReadyToRead when the wrapper reports the
      // socket readable.
      _sock.Blocking = false;
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
      {
        _sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      }
      _sock.Bind(ip_ep);
      // Up to 5 connections can wait to be accepted.
      _sock.Listen(5);
    }

    /// <summary>
    /// user implements to handle receiving events on his/her side
    /// </summary>
    internal override void OnReadyToRead()
    {
      if (_sock == null)
        return;
      Log<CHReceiver>.Trace("Listener.OnReadyToRead()");
      var rcv = new Receiver(_sock.Accept());
      // serve connection
      OnAcceptedConnection?.Invoke(rcv);
    }

    /// <summary>
    /// user implements to handle him/herself communication errors and lost connection
    /// </summary>
    internal override void OnException()
    {
      Log<CHReceiver>.Trace("Listener.OnException()");
      // With the socket closed and cleared, later read notifications return early and no more
      // connections are accepted.
      _sock?.Close();
      _sock = null;
    }
  }
}
