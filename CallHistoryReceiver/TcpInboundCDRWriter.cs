/*
 * Sends CDR lines to a TCP client that connects inbound. The writer listens on the ip:port from
 * CDR_TCP_SOCKET and pushes each written line to the client that connected most recently. A
 * configuration change cancels the current accept loop and chains a new one onto the previous
 * listener task, so a new listener binds only after the old one has stopped. Each accepted socket
 * gets a read loop that drains and discards incoming bytes until the peer closes. The client
 * socket, token source and listener task are changed only under _sync.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using TCX.Configuration;

namespace CallHistoryReceiver
{
	class TcpInboundCDRWriter : ICDRWriter
	{
		/// <summary>
		/// This static buffer is shared by every read loop in every instance. Its contents are
		/// never read and only receive bytes to be thrown away.
		/// </summary>
		static byte[] _recv_buff = new byte[4096];
		readonly object _sync = new object();
		
		CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// The task starts completed so the first StartListener has something to chain onto and
		/// UpdateConfigParam treats the listener as not running.
		/// </summary>
		Task                    _listenerTask = Task.CompletedTask;
		IPEndPoint              _listenAddress;

		Socket _client;
		
		public string Name { get; private set; }
		
		internal TcpInboundCDRWriter()
		{
			Name = "InboundTCP@???";
		}

		public void ReadConfig(IPhoneSystem phs, int style)
		{
			lock (_sync)
			{
				Log<CHReceiver>.Info("[CDR] Configuring TCP listener");
				var val = phs.GetParameterValue("CDR_TCP_SOCKET");
				// A configured value goes through the same path as a live update, which starts the
				// listener.
				if(val != null) {
					UpdateConfigParam("CDR_TCP_SOCKET", val);
					return;
				}

				Log<CHReceiver>.Warn("[CDR] CDR_TCP_SOCKET is not set");
				Disable();
				return;
			}
		}
		
		public void UpdateConfigParam(string name, string val)
		{
			if (val == null || name != "CDR_TCP_SOCKET")
				return;
			
			//parse ip-port
			var arr_ip_port = val.Split(':');
			if (arr_ip_port.Length != 2)
			{
				Log<CHReceiver>.Warn("[CDR] failed to parse CDR_TCP_SOCKET = '{0}'. Must be vaild ip:port string", val);
				return;
			}

			IPAddress ip = null;
			if (! IPAddress.TryParse(arr_ip_port[0], out ip))
			{
				Log<CHReceiver>.Warn("[CDR] failed to parse '{0}' as an IP address. CDR_TCP_SOCKET = '{1}'", arr_ip_port[0], val);
				Disable();
				return;
			}

			int port = 0;
			if (!int.TryParse(arr_ip_port[1], out port))
			{
				Log<CHReceiver>.Warn("[CDR] failed to parse '{0}' as a port number. CDR_TCP_SOCKET = '{1}'", arr_ip_port[1], val);
				Disable();
				return;
			}

			var newep = new IPEndPoint(ip, port); 
			
			lock (_sync)
			{
				// The listener restarts only if the previous one has ended or the endpoint
				// changed. Re-applying the same address therefore keeps the connected client.
				if (_listenerTask.IsCompleted || !newep.Equals(_listenAddress))
				{
					Disable();
					StartListener(newep);
				}
			}
		}

		void StartListener(IPEndPoint addr)
		{
			CancellationToken token;
			lock (_sync)
			{
				_listenAddress = addr;
				_cancellationTokenSource = new CancellationTokenSource();
				token = _cancellationTokenSource.Token;
				// ContinueWith runs AcceptAsync only after the previous loop has finished and
				// stopped its listener, which frees the port first. Unwrap makes _listenerTask
				// complete when the new loop ends, not when it starts.
				_listenerTask = _listenerTask.ContinueWith(x => AcceptAsync(addr, token)).Unwrap();
			}
		}

		async Task AcceptAsync(IPEndPoint addr, CancellationToken token)
		{
			var listener = new TcpListener(addr);
			
			try
			{
				// The name is set before binding, so it shows the configured endpoint even if
				// Start fails.
				Name = "InboundTCP@" + listener.LocalEndpoint.ToString();
				Log<CHReceiver>.Info("[CDR] starts listening for {0}", Name);

				// ReuseAddress is set before Start so the same endpoint can be bound again soon
				// after an earlier listener stopped.
				listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				
				listener.Start();
				while (! token.IsCancellationRequested)
				{
					var socket = await listener.AcceptSocketAsync().WithCancellation(token);
					Log<CHReceiver>.Trace("[CDR] Incoming connection accepted");

					// ReadAsync is not awaited, so accepting continues at once. Each new
					// connection replaces and closes the previous client.
					ReadAsync(socket, token);
					
					lock (_sync)
					{
						CloseClient();
						_client = socket;
					}
				}
			}
			catch (OperationCanceledException)
			{}
			catch (Exception x)
			{
				Log<CHReceiver>.Error("[CDR] failed to create listener: exception {0}", x.ToString());
			}
			finally
			{
				Log<CHReceiver>.Trace("[CDR] stops listening");
				listener.Stop();
			}
		}

		async void ReadAsync(Socket socket, CancellationToken token)
		{
			// The loop ends when ReceiveAsync returns 0, which is a graceful close by the peer.
			// All received data is discarded.
			try
			{
				while (await socket.ReceiveAsync (new ArraySegment<byte> (_recv_buff, 0, _recv_buff.Length), SocketFlags.None).WithCancellation (token) > 0) ;
				Log<CHReceiver>.Trace("[CDR] Remote end connection will be closed");
				lock (_sync)
				{
					// The lock keeps this from interleaving with CloseClient. If CloseClient
					// already disposed the socket, Shutdown throws and the catch swallows it.
					socket.Shutdown (SocketShutdown.Both);
					socket.Dispose ();
				}
			}
			catch (Exception)
			{
				// Remote end connection is closed, we do not have to inform the other end
			}
		}

		void Disable()
		{
			lock (_sync)
			{
				// Cancelling does not wait for the listener to stop. A following StartListener
				// waits through its chained continuation instead.
				CloseClient();

				if (_cancellationTokenSource != null)
				{
					_cancellationTokenSource.Cancel();
				}

				Name = "InboundTCP@???";
			}
		}

		void CloseClient()
		{
			if (_client != null)
			{
				Log<CHReceiver>.Info("[CDR] Closing TCP client");
				try
				{
					// Shutdown can throw once the peer is gone. Ignoring that lets Dispose still
					// run.
					_client.Shutdown(SocketShutdown.Both);
				}
				catch { }
				
				_client.Dispose();
				_client = null;
			}
		}

		public bool Open(DateTime dateTime, int cid)
		{
			lock (_sync)
			{
				// Returns true only while a connected client exists, whatever the call time or id.
				if (_client != null && _client.Connected)
				{
					return true;
				}
			}

			return false;
		}

		public void Write(string line)
		{
			lock (_sync)
			{
				if (_client != null && _client.Connected)
				{
					try
					{
						// Each line is sent as raw UTF-8 with no terminator added. A send error is
						// logged and the client is kept.
						var data = Encoding.UTF8.GetBytes(line);
						_client.Send(data);
					}
					catch (Exception x)
					{
						Log<CHReceiver>.Error("[CDR] {0}: send error: {1}", Name, x.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Write sends immediately and the connection outlives each call, so there is nothing to
		/// flush or close here.
		/// </summary>
		public void FlushAndClose() {}

		public void Shutdown()
		{
			// This only cancels and closes the client. The accept loop stops its listener in its
			// own finally block.
			Disable();
		}
	}
}
