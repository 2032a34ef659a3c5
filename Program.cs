/*
 * Runs the backend process in one of two modes, chosen by the first argument. The normal mode
 * builds an Autofac container from two modules and starts the call-history receiver. It then
 * starts each registered optional service in turn and blocks until SIGINT or SIGTERM, then stops
 * the services before the receiver. The convert mode runs CallHistoryConverter once over the
 * configured database, from an optional start index, and prints its log messages to the console.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using CallHistoryReceiver;
using CallHistoryReceiver.Autofac;
using CrmIntegration;
using OptionalServicesLib;
using TCX.Configuration;
using TCXLicenseWrapper;

namespace Backend
{
    /// <summary>
    /// Without arguments: starts the call-history receiver and the CRM services with the phone system's
    /// configuration and runs until Ctrl+C or SIGTERM. "convert [startIndex]": converts the legacy call records.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "convert")
            {
                // int.Parse throws on a non-numeric start index, and the exception leaves Main.
                return await Convert(args.Length > 1 ? int.Parse(args[1]) : (int?)null);
            }

            var builder = new ContainerBuilder();
            builder.RegisterModule<CallHistoryReceiverModule>();
            builder.RegisterModule<CrmIntegrationModule>();
            // Disposing the container at the end of Main also disposes the disposable components
            // it created.
            using var container = builder.Build();

            var receiver = container.Resolve<ICHReceiver>();
            // The receiver starts before any service and is stopped after all of them.
            receiver.Start(ApplicationConfiguration.Instance.DBConnectionString, PhoneSystem.Root);
            Console.WriteLine("Call-history receiver started; Ctrl+C stops it.");
            var services = container.Resolve<IEnumerable<IOptionalService>>().ToList();
            foreach (var service in services)
            {
                // Services start one after another in registration order; each receives a factory
                // that creates License objects.
                await service.Start(() => new License());
                Console.WriteLine($"{service} started.");
            }

            using var stop = new ManualResetEventSlim();
            // Setting Cancel keeps the runtime from ending the process at once, so the stop
            // sequence below runs.
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            stop.Wait();

            // Services stop in the same order they were started.
            foreach (var service in services)
            {
                await service.Stop();
            }
            receiver.Stop();
            Console.WriteLine("Stopped.");
            return 0;
        }

        static async Task<int> Convert(int? startIndex)
        {
            var converter = new CallHistoryConverter();
            converter.LogMessageNotify += (severity, message) => Console.WriteLine($"{severity}: {message}");
            converter.Initialize(ApplicationConfiguration.Instance.DBConnectionString, PhoneSystem.Root);
            if (startIndex.HasValue)
            {
                converter.SetStartIndex(startIndex.Value);
            }
            var count = await converter.ConvertAll(new HistoryResolver());
            Console.WriteLine($"Converted {count} call records.");
            converter.Dispose();
            return 0;
        }
    }
}
