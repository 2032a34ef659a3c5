/*
 * Gives tests a real receiver and database to check against. Db reads the connection string from
 * the environment, rebuilds the public schema from the repository's schema file, and runs
 * statements and queries with positional parameters. WaitUntil polls a condition with a time
 * limit. RunningReceiver loads configuration with a free port and a temp log folder, resets the
 * database, builds the Autofac container, starts the receiver and returns once its port accepts
 * TCP connections. Send then writes raw frames to that port, and Dispose stops the receiver before
 * disposing the container.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Autofac;
using CallHistoryReceiver;
using CallHistoryReceiver.Autofac;
using Npgsql;
using TCX.Configuration;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The test database named by BACKEND_TEST_DB (exported by .ci/run), reset from the shipped schema.</summary>
    static class Db
    {
        /// <summary>
        /// Throws as soon as a test touches the database without the variable set.
        /// </summary>
        public static string ConnectionString => Environment.GetEnvironmentVariable("BACKEND_TEST_DB")
            ?? throw new InvalidOperationException("BACKEND_TEST_DB is not set");

        public static string RepoFile(string relative)
        {
            // Walks up from the test binaries' folder and returns the first ancestor path where
            // the file exists; if none has it, FileNotFoundException follows.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, relative)))
                    return Path.Combine(dir.FullName, relative);
            }
            throw new FileNotFoundException(relative);
        }

        /// <summary>
        /// CASCADE removes every table and dependent object, so each call leaves exactly the
        /// shipped schema with empty tables.
        /// </summary>
        public static void Reset() =>
            Execute("DROP SCHEMA public CASCADE; CREATE SCHEMA public;\n" + File.ReadAllText(RepoFile("CallHistoryReceiver/sql/schema.sql")));

        /// <summary>Values are positional parameters ($1, $2, …); null is sent as NULL.</summary>
        public static void Execute(string sql, params object[] values)
        {
            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            foreach (var value in values)
            {
                // Parameters are added unnamed, so their order must match $1, $2 and so on.
                cmd.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            }
            cmd.ExecuteNonQuery();
        }

        public static T Scalar<T>(string sql)
        {
            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            var value = cmd.ExecuteScalar();
            // NULL or no row gives default(T); for a nullable T the value is converted to the
            // underlying type, so Scalar<int?> on a bigint 3 yields 3.
            return value is DBNull || value == null ? default : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        /// <summary>Rows as "a|b|c" lines, in the query's order.</summary>
        public static string[] Rows(string sql)
        {
            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            var rows = new System.Collections.Generic.List<string>();
            while (reader.Read())
            {
                var values = new string[reader.FieldCount];
                for (var i = 0; i < values.Length; i++)
                    values[i] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                rows.Add(string.Join("|", values));
            }
            return rows.ToArray();
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 100 ms and fails the test once the limit has passed.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// The receiver as Program.cs starts it: the container from CallHistoryReceiverModule, ICHReceiver.Start with
    /// the stand-in configuration, on a free port.
    /// </summary>
    sealed class RunningReceiver : IDisposable
    {
        /// <summary>
        /// A JSON fragment, not a full object; the constructor splices it into the top level after
        /// Parameters.
        /// </summary>
        public const string Config = """
            "Extensions": [ { "Number": "100", "FirstName": "Alice", "LastName": "Smith" },
                            { "Number": "101", "FirstName": "Bob", "LastName": "Jones" },
                            { "Number": "102", "FirstName": "Carol", "LastName": "King" } ],
            "Queues": [ { "Number": "800", "Name": "Sales" }, { "Number": "801", "Name": "Overflow" } ],
            "ExternalLines": [ { "Number": "10000", "GatewayType": "PSTN" } ],
            "TenantProperties": { "BILL_UK": "<x n=\"UK\" p=\"0044\" r=\"0.06\"/>", "BILL_INT": "<x n=\"Abroad\" p=\"00\" r=\"0.5\"/>",
                                  "BILL_DEF": "<x n=\"Standard\" p=\"default\" r=\"0.01\"/>" },
            "Statistics": { "S_REPORTERCONFIG": {
                "Local": { "rule_type": "0", "prefix": "", "length": "7" },
                "National": { "rule_type": "1", "prefix": "01,02", "length": "" },
                "Mobile": { "rule_type": "2", "prefix": "07", "length": "11" },
                "International": { "rule_type": "3", "prefix": "00", "length": "" } } }
            """;

        public readonly PhoneSystem Root;
        public readonly IContainer Container;
        public readonly ICHReceiver Receiver;
        public int Port;

        /// <summary>
        /// Extra parameters are spliced inside the Parameters object after the fixed ones, so they
        /// must begin with a comma.
        /// </summary>
        public RunningReceiver(string parameters = "", bool crm = false)
        {
            // The port is chosen first because it goes into CHR_LISTEN_PORT.
            Port = FreePort();
            var logs = Pbx.TempFolder();
            Root = Pbx.Load($$"""
                { "DBConnectionString": "{{Db.ConnectionString}}", "LogFolder": "{{logs}}",
                  "Parameters": { "CHR_LISTEN_IP": "127.0.0.1", "CHR_LISTEN_PORT": "{{Port}}", "CHRLOGGINGLEVEL": "Trace",
                                  "BILLINGCODE": "*7", "SETAWAY": "*30", "CALLRECORDSROOT": "{{logs}}" {{parameters}} },
                  {{Config}} }
                """);
            Db.Reset();
            var builder = new ContainerBuilder();
            builder.RegisterModule<CallHistoryReceiverModule>();
            // crm adds the CRM integration module to the same container.
            if (crm)
            {
                builder.RegisterModule<CrmIntegration.CrmIntegrationModule>();
            }
            Container = builder.Build();
            Receiver = Container.Resolve<ICHReceiver>();
            Receiver.Start(ApplicationConfiguration.Instance.DBConnectionString, PhoneSystem.Root);
            // Returns only once the port accepts a connection, or fails after WaitUntil's default
            // limit.
            WaitForListener(Port);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; stopping the listener frees it for the
            // receiver to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitForListener(int port) => Db.WaitUntil(() =>
        {
            try
            {
                // A connection succeeds only once something is listening; refusal raises
                // SocketException.
                using var probe = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });

        public void Send(params byte[][] frames)
        {
            // All frames go over one connection, in order, and the connection closes when Send
            // returns.
            using var client = new TcpClient("127.0.0.1", Port);
            foreach (var frame in frames)
                client.GetStream().Write(frame);
        }

        public void Dispose()
        {
            Receiver.Stop();
            Container.Dispose();
        }
    }
}
