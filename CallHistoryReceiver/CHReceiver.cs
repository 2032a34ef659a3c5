/*
 * Receives call-history events over TCP and feeds them to a call-flow parser from one background
 * worker thread. Start reads the listen IP and port from the phone system configuration,
 * subscribes to parameter insert, update and delete notifications, and starts the worker. On each
 * pass the worker builds a socket set from the current listener and the accepted receivers, waits
 * on it with a one-second timeout, and hands any queued events to the parser. Configuration
 * changes drop the listener so the worker can recreate it at the new endpoint, or set the port to
 * 0 so that listening stops. Stop signals the worker and closes every socket.
 */
using GenericUtilsNet;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using TCX.Configuration;

namespace CallHistoryReceiver
{
    [LogInfo(FileName = "CallHistoryReceiver.log", ParemeterName = "CHRLOGGINGLEVEL", Prefix = "CHR: ")]
    public class CHReceiver : ICHReceiver
    {
        //
        // Module start-up
        //
        private Thread _workThread = null;
        /// <summary>
        /// Manual-reset, so once Stop sets it, every later WaitOne(0) in the worker loop sees it as
        /// signalled.
        /// </summary>
        private EventWaitHandle _stopEvent = null;
        /// <summary>
        /// Null means no listener is open. The worker creates one when the port is nonzero and a
        /// change timestamp is pending. The configuration handlers set this to null to force a new
        /// listener or to stop listening.
        /// </summary>
        private Listener _listener = null;
        /// <summary>
        /// 0 means the port is not configured, did not parse or was deleted, and the worker creates
        /// no listener while it stays 0.
        /// </summary>
        private int _port = 0;
        /// <summary>
        /// Non-null means the listen endpoint changed and a listener must be created. The worker
        /// waits until more than one second has passed since this time, then clears it after
        /// creating the listener.
        /// </summary>
        private DateTime? _listen_params_changed_ts = null;
        private ICallFlowParser _parser;
        private readonly CFPFactory _parserFactory;
        /// <summary>
        /// Invoked once per received packet, so each packet is parsed by a fresh parser instance.
        /// </summary>
        private readonly Func<IPacketParser> _PacketParserFactory;

        /// <summary>
        /// Static, so it is shared by all instances, and FireCallEndedEvent raises it with a null
        /// sender.
        /// </summary>
        public static event EventHandler<CallEndedArgs> OnCallEnded;
        internal static void FireCallEndedEvent(CallEndedArgs args)
        {
            // An exception thrown by a subscriber is logged and swallowed, so it never reaches the
            // code that fired the event.
            try
            {
                OnCallEnded?.Invoke(null, args);
            }
            catch (Exception e)
            {
                GenericUtilsNet.Log<CHReceiver>.Exception(e);
            }
        }
        /// <summary>
        /// Only stores the factories; the flow parser is created in Start.
        /// </summary>
        public CHReceiver(CFPFactory flowParserFactory, Func<IPacketParser> funcPacketParser)
        {
            _parserFactory = flowParserFactory;
            _PacketParserFactory = funcPacketParser;
        }

        /// <summary>
        /// Must run before Stop, because Stop uses the stop event and the worker thread that are
        /// created here.
        /// </summary>
        public void Start(string db_conx_str, IPhoneSystem phsys)
        {
            Log<CHReceiver>.UpdateLoggingLevel();    // Call this method for proper LoggingLevel setting

            _parser = _parserFactory(db_conx_str);

            // Set before the parameters are read, so the first listener is created no sooner than
            // one second after Start.
            _listen_params_changed_ts = DateTime.UtcNow;
            #region Get Listening Params from Configuration
            var ip_str = phsys.GetParameterValue("CHR_LISTEN_IP");
            if (ip_str != null)
            {
                IPAddress addr = new IPAddress(0);
                // If the value does not parse, the address stays at its previous value, which is
                // loopback at first.
                if (IPAddress.TryParse(ip_str, out addr)) _ip_addr = addr;
            }
            ip_str = phsys.GetParameterValue("CHR_LISTEN_PORT");
            if (ip_str != null)
            {
                var i = 0;
                // If the port is missing or does not parse, it stays 0: no listener is created and
                // the error below is logged.
                if (int.TryParse(ip_str, out i)) _port = i;
            }
            // listener will be create from Worker thread
            if (_port != 0) Log<CHReceiver>.Info("Got following listen params: " + new IPEndPoint(_ip_addr, _port).ToString());
            else Log<CHReceiver>.Error("** Can not get listening params from Configuration **");
            #endregion
            #region subscribe for change of parameters
            try
            {
                // Inserted and Updated share one handler because both deliver a parameter's
                // current value.
                phsys.Inserted += phsys_Upserted;
                phsys.Updated += phsys_Upserted;
                phsys.Deleted += phsys_Deleted;
            }
            catch (Exception ex) { Log<CHReceiver>.Error("Exception caught on OM events subscription: {0}", ex.ToString()); }
            #endregion

            _stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            _workThread = new Thread(WorkerMethod);
            // Background, so the worker thread does not keep the process alive on its own.
            _workThread.IsBackground = true;
            _workThread.Start();
        }

        void phsys_Upserted(object sender, NotificationEventArgs e)
        {
            // Notifications for any entity other than parameters are ignored.
            if (e.EntityName != "PARAMETER") return;

            var parameter = e.ConfObject as Parameter;
            if (parameter == null) return;

            Log<CHReceiver>.OnParameterChanged(parameter);

            switch (parameter.Name)
            {
                case "CHR_LISTEN_IP":
                    #region IP changed
                    var ip = new IPAddress(0);
                    if (IPAddress.TryParse(parameter.Value, out ip))
                    {
                        // An unchanged address leaves the running listener untouched.
                        if (!_ip_addr.Equals(ip))
                        {
                            // The field is cleared before the old listener is unhooked and closed.
                            // On a later pass the worker sees no listener and a fresh timestamp,
                            // and creates one at the new address.
                            Listener l = _listener;
                            _listener = null;
                            if (l != null)
                            {
                                l.OnAcceptedConnection -= _listener_OnAcceptedConnection;
                                l.Close();
                            }
                            Log<CHReceiver>.Info("Listening IP is changing from " + _ip_addr.ToString() + " to " + ip.ToString());
                            _ip_addr = ip;
                            // For example, a change at 10:00:00.2 makes the worker create the new
                            // listener on its first pass after 10:00:01.2.
                            _listen_params_changed_ts = DateTime.UtcNow;
                        }
                    }
                    #endregion
                    break;
                case "CHR_LISTEN_PORT":
                    #region port changed
                    var p = 0;
                    if (int.TryParse(parameter.Value, out p))
                    {
                        // Same handling as the address: a different port closes the old listener
                        // and restarts the one-second delay before the worker creates a new one.
                        if (p != _port)
                        {
                            Listener l = _listener;
                            _listener = null;
                            if (l != null)
                            {
                                l.OnAcceptedConnection -= _listener_OnAcceptedConnection;
                                l.Close();
                            }
                            Log<CHReceiver>.Info("Listening port is changing from " + _port.ToString() + " to " + p.ToString());
                            _port = p;
                            _listen_params_changed_ts = DateTime.UtcNow;
                        }
                    }
                    #endregion
                    break;
            }
        }
        void phsys_Deleted(object sender, NotificationEventArgs e)
        {
            if (e.EntityName != "PARAMETER") return;

            var parameter = e.ConfObject as Parameter;
            if (parameter == null) return;

            Log<CHReceiver>.OnParameterChanged(parameter);

            switch (parameter.Name)
            {
                case "CHR_LISTEN_IP":
                    #region IP changed
                    // Unlike a change, a deletion sets no timestamp, so the worker does not
                    // recreate the listener here.
                    if (_listener != null)
                    {
                        _listener.OnAcceptedConnection -= _listener_OnAcceptedConnection;
                        _listener.Socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);  // force accept thread to stop
                        _listener.Socket.Dispose();
                        _listener = null;
                    }
                    Log<CHReceiver>.Info("Listening IP (" + _ip_addr.ToString() + ") is deleted from configuration. Stop listening");
                    // With the port at 0 no listener returns, even if a new IP is inserted, until
                    // CHR_LISTEN_PORT is inserted or updated to a nonzero value.
                    _port = 0;
                    #endregion
                    break;
                case "CHR_LISTEN_PORT":
                    #region port changed
                    var p = 0;
                    // A deleted port parameter only stops listening when its last value parses and
                    // is the current port.
                    if (int.TryParse(parameter.Value, out p))
                    {
                        if (p == _port)
                        {
                            if (_listener != null)
                            {
                                _listener.OnAcceptedConnection -= _listener_OnAcceptedConnection;
                                _listener.Socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);  // force accept thread to stop
                                _listener.Socket.Dispose();
                                _listener = null;
                            }
                            Log<CHReceiver>.Info("Listening port (" + _port.ToString() + ") is deleted from configuration. Stop listening");
                            _port = 0;
                        }
                    }
                    #endregion
                    break;
            }
        }
        //
        // Called on module ShutDown, will execute in context of calling thread
        //
        public void Stop()
        {
            _stopEvent.Set();   // stop both listener and receiver context
            // Waits at most three seconds for the worker to exit, then carries on closing the
            // sockets whether or not it has exited.
            _workThread.Join(3000);

            if (_listener != null) _listener.Close();
            // stop log reading thread
            foreach (Receiver r in _recv_list)
            {
                r.Close();
            }

            JoinedCall.DisposeTranscription();
        }
        //
        // Worker procedure
        // Context:	Worker thread
        //
        private List<Receiver> _recv_list = new List<Receiver>();
        /// <summary>
        /// Used when CHR_LISTEN_IP is absent or does not parse.
        /// </summary>
        private IPAddress _ip_addr = IPAddress.Loopback;
        /// <summary>
        /// Events parsed from packets that wait for the flow parser; ParsePacket appends to it
        /// under a lock on the list.
        /// </summary>
        private List<ICHEvent> _recvList = new List<ICHEvent>();

        private void WorkerMethod()
        {
            Log<CHReceiver>.Info("Worker thread started");
            // WaitOne(0) polls without blocking, so the loop's pace comes from the select timeout
            // below.
            while (!_stopEvent.WaitOne(0))
            {
                try
                {
                    #region initial settings
                    // The socket set is rebuilt on every pass, so a replaced listener and newly
                    // accepted or closed receivers are picked up.
                    FdSet fds = new FdSet(null);

                    #region receivers
                    if (_listener != null) fds.AddSocket(_listener);
                    else if (_port != 0 && _listen_params_changed_ts != null)
                    {
                        if ((DateTime.UtcNow - (DateTime)_listen_params_changed_ts).TotalSeconds > 1)
                        {
                            Log<CHReceiver>.Info("Creating listener at " + _ip_addr.ToString() + ":" + _port.ToString());
                            _listener = new Listener(new IPEndPoint(_ip_addr, _port));
                            _listener.OnAcceptedConnection += _listener_OnAcceptedConnection;
                            fds.AddSocket(_listener);
                            // If the Listener constructor throws, this line is never reached: the
                            // timestamp stays set, the exception is logged below, and creation is
                            // retried on the next pass.
                            _listen_params_changed_ts = null;
                        }
                    }
                    foreach (Receiver r in _recv_list)
                    {
                        fds.AddSocket(r);
                    }
                    #endregion
                    #endregion

                    #region main select read loop
                    fds.SelectRead(1000000);    // 1 Second
                                                // Any receiver filled recvList for processing?
                    if (_recvList.Count > 0)
                    {
                        _parser.AddEvents(_recvList);
                        // Wait blocks the worker until flow processing finishes, so no socket is
                        // polled while it runs.
                        _parser.ProcessFlows(true).Wait();
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // Any exception is logged and the loop continues, still checking the stop
                    // event on each pass.
                    Log<CHReceiver>.Error("Worker thread caught exception: {0}", e.ToString());
                }
            }
            Log<CHReceiver>.Info("Worker thread stopped");
        }

        /// <summary>
        /// Hooks the receiver's packet and disconnection handlers and adds it to the list, so the
        /// worker polls it from the next pass on.
        /// </summary>
        void _listener_OnAcceptedConnection(Receiver rcv)
        {
            Log<CHReceiver>.Trace("_listener_OnAcceptedConnection");
            rcv.OnPacketReceived += rcv_OnPacketReceived;
            rcv.OnDisconnection += rcv_OnDisconnection;
            _recv_list.Add(rcv);
        }

        private void rcv_OnDisconnection(Receiver rcv)
        {
            Log<CHReceiver>.Trace("rcv_OnDisconnection");
            // Both handlers are unhooked and the receiver is removed from the list, so it drops
            // out of the next socket set.
            rcv.OnDisconnection -= rcv_OnDisconnection;
            rcv.OnPacketReceived -= rcv_OnPacketReceived;
            _recv_list.Remove(rcv);
        }

        private void rcv_OnPacketReceived(byte[] packet)
        {
            ParsePacket(packet);
        }

        private void ParsePacket(byte[] buffer)
        {
            try
            {
                // Packet bytes become a list of events; an empty result queues nothing.
                var newEvents = _PacketParserFactory().CreateFromPacket(buffer);

                if (newEvents.Count > 0)
                {
                    lock (_recvList)
                    {
                        _recvList.AddRange(newEvents);
                    }
                }
            }
            catch (Exception ex)
            {
                // A packet that fails to parse is logged and dropped; the connection stays open.
                Log<CHReceiver>.Error("CHrecv packet parser got exception: {0}", ex.ToString());
            }
        }
    }
}
