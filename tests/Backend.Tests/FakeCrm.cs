/*
 * Runs an HttpListener on a free loopback port and records every request before answering it
 * through the handler the test supplies. Requests are served one at a time on a background loop.
 * Processor, Factory and Container point the program's configuration at the listener. They write
 * the template to a file, reload the phone-system configuration with that file and ApiUrl, and
 * build the Autofac container from which the CRM processor factory is resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using CrmIntegration;
using TCX.Configuration;

namespace Backend.Tests
{
    /// <summary>A CRM web service on 127.0.0.1 for the tests: answers from the test's handler and records each request.</summary>
    sealed class FakeCrm : IDisposable
    {
        public record Request(string Method, string PathAndQuery, string Body, WebHeaderCollection Headers);
        /// <summary>
        /// When RetryAfter is null, no Retry-After header is sent.
        /// </summary>
        public record Response(int Status, string Body, string ContentType = "application/json", string RetryAfter = null);

        readonly HttpListener _listener = new HttpListener();
        readonly Func<Request, Response> _handler;
        public readonly List<Request> Requests = new();
        public readonly string Url;

        public FakeCrm(Func<Request, Response> handler)
        {
            _handler = handler;
            var port = RunningReceiver.FreePort();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Start comes before the loop, so requests arriving before the first GetContextAsync
            // wait in the listener's queue.
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Dispose closes the listener, which makes this call throw; returning then
                    // ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The whole body is read in the request's own encoding before the handler sees it.
                var body = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding).ReadToEnd();
                var request = new Request(context.Request.HttpMethod, context.Request.Url.PathAndQuery, body, new WebHeaderCollection { context.Request.Headers });
                // Tests read Requests from their own thread through Paths while this loop adds to
                // it.
                lock (Requests)
                {
                    Requests.Add(request);
                }
                // Each context is awaited only after the previous response is closed, so the
                // handler never runs for two requests at once.
                var response = _handler(request);
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                if (response.RetryAfter != null)
                {
                    context.Response.AddHeader("Retry-After", response.RetryAfter);
                }
                // A null body is sent as an empty one.
                var bytes = Encoding.UTF8.GetBytes(response.Body ?? "");
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, as "METHOD /path?query" strings.
        /// </summary>
        public string[] Paths() { lock (Requests) return Requests.Select(r => $"{r.Method} {r.PathAndQuery}").ToArray(); }

        public void Dispose() => _listener.Close();

        /// <summary>
        /// The processor of a template, as the program gets it: the template file named by CRM_TEMPLATE, loaded by
        /// the CRM processor factory from the program's container; ApiUrl points at this listener.
        /// </summary>
        public ICrmProcessor Processor(string templateXml, string parameters = "", string more = "") =>
            Factory(templateXml, parameters, more).Default.Processor;

        public ICrmProcessorFactory Factory(string templateXml, string parameters = "", string more = "") =>
            Container(templateXml, parameters, more).Resolve<ICrmProcessorFactory>();

        public IContainer Container(string templateXml, string parameters = "", string more = "")
        {
            // The $$ raw string keeps single braces literal JSON. Extra parameters are spliced
            // after the template ones and more after the Parameters object, so both must begin
            // with a comma when non-empty.
            Pbx.Load($$"""{ "Parameters": { {{Parameters(templateXml)}} {{parameters}} } {{more}} }""");
            var builder = new ContainerBuilder();
            builder.RegisterModule<CallHistoryReceiver.Autofac.CallHistoryReceiverModule>();
            builder.RegisterModule<CrmIntegrationModule>();
            return builder.Build();
        }

        /// <summary>CRM_TEMPLATE naming the template written to a file, PHONEBOOK_MIN_MATCH 7 and ApiUrl.</summary>
        public string Parameters(string templateXml)
        {
            var file = Path.Combine(Pbx.TempFolder(), "template.xml");
            File.WriteAllText(file, templateXml);
            return $"\"CRM_TEMPLATE\": \"{file}\", \"PHONEBOOK_MIN_MATCH\": \"7\", \"ApiUrl\": \"{Url}\"";
        }
    }
}
