/*
 * Each Begin method returns a TaskCompletionSource task that serves as the IAsyncResult and
 * carries the caller's state as AsyncState. A continuation on the default scheduler completes that
 * task and then runs the callback.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CallHistoryReceiver
{
    /// <summary>
    /// Методы Begin/End для сокетов поверх асинхронных методов на основе задач.
    /// </summary>
    internal static class SocketExtensions
    {
        internal static IAsyncResult BeginReceive(this Socket sock, byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            var tcs = new TaskCompletionSource<Int32>(state);
            System.Net.Sockets.SocketTaskExtensions.ReceiveAsync(sock, new ArraySegment<byte>(buffer, offset, size), socketFlags)
                .ContinueWith(t =>
                {
                    // The inner exception is unwrapped so the task fails with the socket error
                    // itself; the result is set before the callback so End finds the task
                    // complete.
                    if (t.IsFaulted)
                        tcs.TrySetException(t.Exception.InnerException);
                    else if (t.IsCanceled)
                        tcs.TrySetCanceled();
                    else
                        tcs.TrySetResult(t.Result);

                    if (callback != null)
                        callback(tcs.Task);
                }, TaskScheduler.Default);
            return tcs.Task;
        }

        internal static Int32 EndReceive(this Socket sock, IAsyncResult result)
        {
            // Result blocks until completion and, for a faulted task, throws an AggregateException
            // wrapping the stored error; the cast fails for an IAsyncResult not made by
            // BeginReceive.
            return ((Task<Int32>)result).Result;
        }

        internal static IAsyncResult BeginAcceptSocket(this TcpListener sock, AsyncCallback callback, object state)
        {
            var tcs = new TaskCompletionSource<Socket>(state);
            sock.AcceptSocketAsync().ContinueWith(t =>
            {
                if (t.IsFaulted)
                    tcs.TrySetException(t.Exception.InnerException);
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    tcs.TrySetResult(t.Result);

                if (callback != null)
                    callback(tcs.Task);
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        internal static Socket EndAcceptSocket(this TcpListener sock, IAsyncResult asyncResult)
        {
            return ((Task<Socket>)asyncResult).Result;
        }
    }
}
