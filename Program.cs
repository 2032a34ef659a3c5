using System;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
using CallHistoryReceiver;
using CallHistoryReceiver.Autofac;
using TCX.Configuration;

namespace Backend
{
    /// <summary>
    /// Starts the call-history receiver with the phone system's configuration and runs until Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<CallHistoryReceiverModule>();
            using var container = builder.Build();

            var receiver = container.Resolve<ICHReceiver>();
            receiver.Start(ApplicationConfiguration.Instance.DBConnectionString, PhoneSystem.Root);
            Console.WriteLine("Call-history receiver started; Ctrl+C stops it.");

            using var stop = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            stop.Wait();

            receiver.Stop();
            Console.WriteLine("Call-history receiver stopped.");
            return 0;
        }
    }
}
