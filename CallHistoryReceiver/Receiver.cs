/*
 * Reads length-prefixed packets from a non-blocking socket. It raises OnPacketReceived once a
 * whole packet has arrived and OnDisconnection when the peer closes or an error occurs.
 * SocketWrapper.Process calls OnReadyToRead whenever the socket is readable, and one call may read
 * only part of a packet. _current_buffer and _current_pos carry a partial packet between calls.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using GenericUtilsNet;

namespace CallHistoryReceiver
{
    class Receiver : SocketWrapper
    {
        internal event OnPacketReceivedDelegate OnPacketReceived;
        internal event OnDisconnectionDelegate OnDisconnection;

        internal delegate void OnPacketReceivedDelegate(byte[] packet);
        internal delegate void OnDisconnectionDelegate(Receiver rcv);

        /// <summary>
        /// Null between packets; otherwise the buffer being filled, sized to header plus body.
        /// </summary>
        byte[] _current_buffer = null;
        int _current_pos = 0;

        internal Receiver(Socket sock)
        {
            _sock = sock;
            _sock.Blocking = false;
        }

        internal override void OnReadyToRead()
        {
            Log<CHReceiver>.Trace("Receiver.OnReadyToRead()");

            if (!_sock.Connected)
            {
                callOnDisconnection();
                return;
            }

            // читаем размер пакета
            if (_current_buffer == null)
            {
                _current_pos = 0;
                byte[] size_buffer = null;

                try
                {
                    // если читать нечего, то соединение закрыто
                    if (_sock.Available == 0)
                    {
                        Log<CHReceiver>.Trace("_sock.Available == 0");
                        callOnDisconnection();
                        return;
                    }

                    // The length is only peeked, not consumed, so it is read again into the start
                    // of the packet buffer; with fewer than four bytes available the method
                    // returns and retries on the next readiness.
                    size_buffer = new byte[4];
                    int peeked = _sock.Receive(size_buffer, SocketFlags.Peek);
                    Log<CHReceiver>.Trace("_sock.Receive == {0}", peeked);
                    if (peeked < 4)
                    {
                        return;
                    }
                }
                catch (SocketException ex)
                {
                    Log<CHReceiver>.Trace("Got " + ex.ToString());
                    callOnDisconnection();
                    return;
                }

                // Little-endian unsigned body length; adding 4 covers the header itself, e.g.
                // bytes 0A 00 00 00 give a 14-byte buffer. A length above int.MaxValue minus 4 is
                // rejected.
                long size = size_buffer[0] + size_buffer[1] * 256L + size_buffer[2] * 65536L + size_buffer[3] * 16777216L;
                size += 4;
                if (size > int.MaxValue)
                {
                    Log<CHReceiver>.Trace("Invalid packet size {0}", size);
                    callOnDisconnection();
                    return;
                }

                try
                {
                    _current_buffer = new byte[(int)size];
                }
                catch (OutOfMemoryException ex)
                {
                    Log<CHReceiver>.Trace("Got " + ex.ToString());
                    callOnDisconnection();
                    return;
                }
            }


            int cursize = _current_buffer.Length;

            try
            {
                // Reads only what is still missing, so a 14-byte packet may arrive as 6 and then 8
                // bytes over two calls.
                int read = _sock.Receive(_current_buffer, _current_pos, cursize - _current_pos, SocketFlags.None);
                if (read == 0)
                {
                    Log<CHReceiver>.Trace("_sock.Receive returns 0");
                    callOnDisconnection();
                    return;
                }
                else if (read > 0)
                {
                    _current_pos += read;
                }

                Log<CHReceiver>.Trace("Received " + _current_pos.ToString() + " out of " + cursize.ToString() + " bytes");
            }
            catch (SocketException ex)
            {
                Log<CHReceiver>.Trace("Got " + ex.ToString());
                callOnDisconnection();
                return;
            }

            if (_current_pos >= _current_buffer.Length)
            {
                callOnPacketReceived();
            }
        }

        /// <summary>
        /// The handler gets the whole buffer including the four-byte header; the field is then
        /// cleared, so the next packet gets a fresh array and the handler may keep this one.
        /// </summary>
        void callOnPacketReceived()
        {
            Log<CHReceiver>.Trace("callOnPacketReceived()");

            if (OnPacketReceived != null)
            {
                OnPacketReceived(_current_buffer);
            }
            _current_buffer = null;
            _current_pos = 0;
        }

        /// <summary>
        /// Subscribers are notified before Close, so they can still reach the socket through the
        /// Socket property; Close then nulls it.
        /// </summary>
        void callOnDisconnection()
        {
            Log<CHReceiver>.Trace("Disconnected");
            if (OnDisconnection != null)
            {
                OnDisconnection(this);
            }
            Close();
        }
    }
}
