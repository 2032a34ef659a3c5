/*
 * Reads an ip:port setting and runs one background loop that connects out to it, keeps that socket
 * as the current client, reads and discards anything the peer sends, and reconnects when the peer
 * closes or a connect fails. Open and Write check the current client under the shared lock, and
 * Write sends each line immediately. A config change cancels the running loop through Disable and
 * chains a new one onto the old task. Shutdown only cancels the loop and closes the client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using TCX.Configuration;

namespace CallHistoryReceiver
{
	/// <summary>
	/// Connects out to CDR_TCP_SOCKET and keeps reconnecting, sending CDR lines over the single
	/// current connection.
	/// </summary>
	class TcpOutboundCDRWriter : ICDRWriter
	{
		/// <summary>
		/// The buffer is static and shared because incoming bytes are only drained and never read.
		/// </summary>
		static byte[] _recv_buff = new byte[4096];
		readonly object _sync = new object();
		
		CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Starts out completed, so the first valid setting always starts a loop and StartConnect
		/// has a task to chain onto.
		/// </summary>
		Task                    _connectTask = Task.CompletedTask;
		IPEndPoint              _connectAddress;

		Socket _client;
		
		public string Name { get; private set; }
		
		internal TcpOutboundCDRWriter()
		{
			Name = "OutboundTCP@???";
		}

		public void ReadConfig(IPhoneSystem phs, int style)
		{
			Log<CHReceiver>.Info(" [CDR] Configuring TCP outbound connector");
			lock (_sync)
			{
				
				var val = phs.GetParameterValue("CDR_TCP_SOCKET");
				if(val != null) {
					UpdateConfigParam("CDR_TCP_SOCKET", val);
					return;
				}

				Log<CHReceiver>.Warn(" [CDR] CDR_TCP_SOCKET is not set");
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
				Log<CHReceiver>.Warn(" [CDR] failed to parse CDR_TCP_SOCKET = '{0}'. Must be vaild ip:port string", val);
				return;
			}

			IPAddress ip = null;
			if (! IPAddress.TryParse(arr_ip_port[0], out ip))
			{
				Log<CHReceiver>.Warn(" [CDR] failed to parse '{0}' as an IP address. CDR_TCP_SOCKET = '{1}'", arr_ip_port[0], val);
				Disable();
				return;
			}

			int port = 0;
			if (!int.TryParse(arr_ip_port[1], out port))
			{
				Log<CHReceiver>.Warn(" [CDR] failed to parse '{0}' as a port number. CDR_TCP_SOCKET = '{1}'", arr_ip_port[1], val);
				Disable();
				return;
			}

			var newep = new IPEndPoint(ip, port); 
			
			lock(_sync)
			{
				// Checked under the lock so two concurrent updates cannot both start a connect
				// loop.
				if (_connectTask.IsCompleted || ! newep.Equals(_connectAddress))
				{
					Disable();
					StartConnect(newep);
				}
			}
		}

		void StartConnect(IPEndPoint addr)
		{
			CancellationToken token;
			lock (_sync)
			{
				_connectAddress = addr;
				_cancellationTokenSource = new CancellationTokenSource();
				token = _cancellationTokenSource.Token;
				// The new connect loop waits for the cancelled one to finish, so two loops never
				// run together.
				_connectTask = _connectTask.ContinueWith(x => ConnectAsync(addr, token)).Unwrap();
			}
		}


		async Task ConnectAsync(IPEndPoint addr, CancellationToken token)
		{
			try
			{
				// Name is only a logging label, so it is set outside the lock.
				Name = "OutboundTCP@" + addr.ToString();
				Log<CHReceiver>.Info("[CDR] starts connecting to {0}", Name);
				
				while (!token.IsCancellationRequested)
				{
					try
					{
						// IPv4 only; an IPv6 address in the setting fails to connect and is
						// retried.
						using (var sock = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
						{
							await sock.ConnectAsync(addr.Address, addr.Port).WithCancellation(token);

							Log<CHReceiver>.Info("[CDR] connected to {0}", Name);
							lock (_sync)
							{
								// Any leftover client is closed before this socket becomes the one
								// that Write sends on.
								CloseClient();
								_client = sock;
							}

							while (await sock.ReceiveAsync(new ArraySegment<byte>(_recv_buff, 0, _recv_buff.Length), SocketFlags.None).WithCancellation(token) > 0) ;
							// A zero-byte receive means the peer closed the connection; the outer
							// loop then reconnects at once, with no delay.
							Log<CHReceiver>.Trace("[CDR] Remote end connection will be closed");
							lock (_sync)
							{
								// Clearing the client here makes Open return false until the next
								// connection succeeds.
								CloseClient();
							}
						}
					}
					catch (OperationCanceledException)
					{
					}
					catch (Exception x)
					{
						Log<CHReceiver>.Warn(x.Message);
						// Waits 10 seconds before retrying a failed connect; cancellation during
						// the wait ends the task through the outer catch.
						await Task.Delay(TimeSpan.FromSeconds(10), token);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception x)
			{
				Log<CHReceiver>.Exception(x);
			}
			finally
			{
				Log<CHReceiver>.Info("[CDR] connection task stopped");
			}
		}

		void CloseClient()
		{
			// Callers hold _sync. Shutdown errors on an already-closed socket are swallowed so
			// that Dispose and clearing the field still run.
			if (_client != null)
			{
				Log<CHReceiver>.Info("[CDR] Closing TCP client");
				try
				{
					_client.Shutdown(SocketShutdown.Both);
				}
				catch { }
				
				_client.Dispose();
				_client = null;
			}
		}
		
		void Disable()
		{
			lock (_sync)
			{
				CloseClient();

				// This is null until the first StartConnect. Cancelling lets any chained loop
				// start once the current one ends.
				if (_cancellationTokenSource != null)
				{
					_cancellationTokenSource.Cancel();
				}

				Name = "OutboundTCP@???";
			}
		}

		public bool Open(DateTime dateTime, int cid)
		{
			lock (_sync)
			{
				// Connected reflects the last socket operation, so a peer that vanished silently
				// still passes until a send fails.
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
						var data = Encoding.UTF8.GetBytes(line);
						// A failed send is logged and the client is kept; the read loop is what
						// detects the close.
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
		/// Does nothing, because Write sends each line immediately.
		/// </summary>
		public void FlushAndClose() {}

		public void Shutdown()
		{
			// Does not wait for the connect task to stop.
			Disable();
		}
	}
}
