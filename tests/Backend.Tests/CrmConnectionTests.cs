/*
 * Checks CRM integration templates from start to finish. Each test builds an XML template with
 * Template, hands it to FakeCrm or the CRM module, and runs scenarios on the resulting processor.
 * The REST tests assert on the exact requests the fake server received. The SQL tests run lookups
 * against real MySQL and PostgreSQL databases. The NoSQL test swaps in RecordingNoSql to capture
 * commands without a database server. The Echo scenario in each template returns the plain-text
 * response body through its value variable, which lets tests see the headers the processor sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CrmIntegration;
using MySqlConnector;
using TCX.Configuration;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Authentication, SQL and NoSQL scenarios, each through a template loaded by the CRM processor factory.</summary>
    public class CrmConnectionTests
    {
        /// <summary>
        /// Wraps the given authentication element, extra parameters and scenarios in a minimal CRM
        /// document, whose ApiUrl parameter prefixes every request URL. With $$, only {{ }} marks
        /// an interpolation hole, so single braces stay literal.
        /// </summary>
        static string Template(string authentication, string parameters, string scenarios) => $$"""
            <Crm Name="Test" Version="1">
              <Parameters>
                <Parameter Name="ApiUrl" />
                {{parameters}}
              </Parameters>
              {{authentication}}
              <Scenarios>
                <Scenario Id="Echo" Type="REST">
                  <Request Url="[ApiUrl]/echo" RequestType="GET" ResponseType="PlainText" />
                  <Outputs><Output Type="Result" Value="[value]" /></Outputs>
                  <Variables><Variable Name="value">value</Variable></Variables>
                </Scenario>
                {{scenarios}}
              </Scenarios>
            </Crm>
            """;

        /// <summary>
        /// .Result blocks on the asynchronous scenario, and the empty dictionary supplies no
        /// inputs.
        /// </summary>
        static string Echo(ICrmProcessor processor) => processor.ExecuteScenarioByName("Echo", new Dictionary<string, object>()).Result;

        [Fact]
        public void BasicAuthenticationSendsTheEvaluatedCredentials()
        {
            // The fake answers every request with that request's Authorization header as plain
            // text, so Echo returns what was sent.
            using var crm = new FakeCrm(r => new(200, r.Headers["Authorization"], "text/plain"));
            // ApiUser comes from the extra configuration JSON and ApiPassword from its template
            // default. The expected header is "Basic " plus the Base64 of user:password.
            var processor = crm.Processor(Template("""<Authentication Type="Basic"><Value>[ApiUser]:[ApiPassword]</Value></Authentication>""",
                """<Parameter Name="ApiUser" /><Parameter Name="ApiPassword" Default="secret" />""", ""), """, "ApiUser": "ann" """);

            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("ann:secret")), Echo(processor));
        }

        [Fact]
        public void ScenarioAuthenticationGetsStoresAndRenewsTheToken()
        {
            // Counts token requests. Each one issues tokN, rN and sN with expires_in set to 2, so
            // a token goes stale after 2 s.
            var tokens = 0;
            using var crm = new FakeCrm(r => r.PathAndQuery == "/token"
                ? new(200, $"{{\"access_token\":\"tok{++tokens}\",\"expires_in\":2,\"refresh_token\":\"r{tokens}\",\"session\":\"s{tokens}\"}}")
                : new(200, r.Headers["Authorization"] + " " + r.Headers["X-Tenant"], "text/plain"));
            var processor = crm.Processor(Template("""<Authentication Type="Scenario"><Value>Auth</Value></Authentication>""",
                """<Parameter Name="Refresh" Type="OAuth" Default="r0" />""", """
                <Scenario Id="Auth" Type="REST">
                  <Request Url="[ApiUrl]/token" RequestType="POST" ResponseType="Json">
                    <PostValues><Value Key="refresh_token">[Refresh]</Value></PostValues>
                  </Request>
                  <Rules><Rule Type="Any">access_token</Rule></Rules>
                  <Variables>
                    <Variable Name="AccessToken">access_token</Variable>
                    <Variable Name="ExpiresIn">expires_in</Variable>
                    <Variable Name="NewRefresh">refresh_token</Variable>
                    <Variable Name="Session">session</Variable>
                  </Variables>
                  <Outputs>
                    <Output Type="Bearer" Value="[AccessToken]" />
                    <Output Type="BearerExpiration" Value="[ExpiresIn]" />
                    <Output Type="RefreshToken" Value="[NewRefresh]" />
                    <Output Type="HeaderName" Value="X-Tenant" />
                    <Output Type="HeaderValue" Value="t1" />
                  </Outputs>
                </Scenario>
                <Scenario Id="Session" Type="REST">
                  <Request Url="[ApiUrl]/echo?session=[Session]" RequestType="GET" ResponseType="PlainText" />
                  <Outputs><Output Type="Result" Value="[value]" /></Outputs>
                  <Variables><Variable Name="value">value</Variable></Variables>
                </Scenario>
                """));
            // Session puts [Session], a variable filled by the authentication scenario, into its
            // query string.
            string Session() => processor.ExecuteScenarioByName("Session", new Dictionary<string, object>()).Result;

            // The first call runs Auth and then sends its bearer token together with the X-Tenant
            // header from Auth's outputs. Echo then reuses that token without another POST.
            Assert.Equal("Bearer tok1 t1", Session());
            Assert.Equal("Bearer tok1 t1", Echo(processor));
            // The RefreshToken output is stored in the OAuth-typed Refresh parameter, replacing
            // the default r0 with r1.
            Assert.Equal("r1", PhoneSystem.Root.GetParameterValue("Refresh"));
            // Sleeping past the 2 s expiry forces a new token request on the next scenario.
            Thread.Sleep(2100);
            Assert.Equal("Bearer tok2 t1", Session());

            // The request order shows one token request before first use and one after expiry,
            // with the session in the query changing from s1 to s2.
            Assert.Equal(new[] { "POST /token", "GET /echo?session=s1", "GET /echo", "POST /token", "GET /echo?session=s2" }, crm.Paths());
            // The POST values go out as a JSON body carrying the stored refresh token: first the
            // default r0, then the renewed r1.
            Assert.Equal(new[] { "{\"refresh_token\":\"r0\"}", "{\"refresh_token\":\"r1\"}" }, crm.Requests.Where(r => r.PathAndQuery == "/token").Select(r => r.Body));
            // The token request itself is sent without an Authorization header.
            Assert.Null(crm.Requests[0].Headers["Authorization"]);
        }

        /// <summary>
        /// string.Format fills {0} with the database type. The lookup keeps rows whose phone ends
        /// in the searched number, and Raw runs whatever statement is passed as Sql, with empty
        /// output allowed.
        /// </summary>
        const string SqlLookup = """
            <Scenario Type="SQLDatabase" EntityId="Lead">
              <Query DatabaseType="{0}" ConnectionString="[Connection]" Statement="SELECT id, first_name, last_name, phone FROM leads WHERE phone LIKE '%[Number]'" />
              <Rules><Rule Type="Number">phone</Rule></Rules>
              <Variables>
                <Variable Name="LeadId">id</Variable>
                <Variable Name="FirstName">first_name</Variable>
                <Variable Name="LastName">last_name</Variable>
                <Variable Name="Phone">phone</Variable>
              </Variables>
              <Outputs>
                <Output Type="FirstName" Value="[FirstName]" />
                <Output Type="LastName" Value="[LastName]" />
                <Output Type="PhoneMobile" Value="[Phone]" />
                <Output Type="EntityId" Value="[LeadId]" />
                <Output Type="EntityType" Value="Lead" />
              </Outputs>
            </Scenario>
            <Scenario Id="Raw" Type="SQLDatabase">
              <Query DatabaseType="{0}" ConnectionString="[Connection]" Statement="[Sql]" />
              <Outputs AllowEmpty="true" />
            </Scenario>
            """;

        /// <summary>
        /// Formats each contact as name, phone and raw data. The expected raw data is the entity id
        /// and entity type joined by |.
        /// </summary>
        static string[] Lookup(ICrmProcessor processor) => processor.GetContactInfo("5551234", CancellationToken.None).Result
            .Select(r => $"{r.FirstName} {r.LastName} {r.PhoneMobile} {r.ContactRawData}").ToArray();

        [Fact]
        public void MySqlLookupReturnsTheMatchedRows()
        {
            // Needs a reachable MySQL server given by BACKEND_TEST_MYSQL, and the test fails
            // rather than being skipped when it is not set.
            var connection = Environment.GetEnvironmentVariable("BACKEND_TEST_MYSQL") ?? throw new InvalidOperationException("BACKEND_TEST_MYSQL is not set");
            using (var conn = new MySqlConnection(connection))
            {
                conn.Open();
                // Rows 10 and 11 end in 5551234 and match the lookup; row 12 does not.
                new MySqlCommand("""
                    DROP TABLE IF EXISTS leads;
                    CREATE TABLE leads (id INT PRIMARY KEY, first_name VARCHAR(64), last_name VARCHAR(64), phone VARCHAR(32));
                    INSERT INTO leads VALUES (10, 'Lea', 'D', '5551234'), (11, 'Max', 'E', '0015551234'), (12, 'Ned', 'F', '5550000');
                    """, conn).ExecuteNonQuery();
            }
            // No REST request is expected here, so the fake answers 404 to anything.
            using var crm = new FakeCrm(r => new(404, ""));
            var processor = crm.Processor(Template("", "", string.Format(SqlLookup, "MySQL")), $$""", "Connection": "{{connection}}" """);

            Assert.Equal(new[] { "Lea D 5551234 10|Lead", "Max E 0015551234 11|Lead" }, Lookup(processor));
        }

        [Fact]
        public void PostgreSqlLookupReturnsTheMatchedRowsAndRefusesCopy()
        {
            // Resets the PostgreSQL test database before the leads table is created.
            Db.Reset();
            Db.Execute("CREATE TABLE leads (id int PRIMARY KEY, first_name text, last_name text, phone text); INSERT INTO leads VALUES (20, 'Pia', 'G', '+15551234');");
            using var crm = new FakeCrm(r => new(404, ""));
            var processor = crm.Processor(Template("", "", string.Format(SqlLookup, "PostgreSQL")), $$""", "Connection": "{{Db.ConnectionString}}" """);

            Assert.Equal(new[] { "Pia G +15551234 20|Lead" }, Lookup(processor));
            // Also with COPY and its TO on separate lines; "copy" inside a name is no COPY.
            foreach (var sql in new[] { "COPY leads TO STDOUT", "COPY leads\nTO STDOUT" })
            {
                // Both forms must fail with the same message, surfaced as an exception from the
                // scenario.
                var copy = Assert.ThrowsAny<Exception>(() => processor.ExecuteScenarioByName("Raw", new Dictionary<string, object> { ["Sql"] = sql }).GetAwaiter().GetResult());
                Assert.Equal("COPY TO/FROM statement is prohibited.", copy.Message);
            }
            processor.ExecuteScenarioByName("Raw", new Dictionary<string, object> { ["Sql"] = "SELECT first_name AS copyright FROM leads" }).GetAwaiter().GetResult();
            // The real factory maps MsSQL to MsSqlDatabaseClient, and an empty connection string
            // is enough to construct it.
            Assert.IsType<MsSqlDatabaseClient>(new SqlClientFactory().CreateSQLDatabaseClient(SQLDatabaseType.MsSQL, ""));
        }

        /// <summary>Records what the scenario engine sends to the NoSQL database and answers with a fixed document list.</summary>
        class RecordingNoSql : INoSQLClientFactory, INoSqlDatabaseClient
        {
            /// <summary>
            /// Logs factory and command calls in order, and the test compares the log as a whole.
            /// </summary>
            public readonly List<string> Calls = new();
            /// <summary>
            /// Returns itself as the client, so every command in the test lands in the same log.
            /// </summary>
            public INoSqlDatabaseClient CreateNoSQLDatabaseClient(NoSQLDatabaseType databaseType, string connectionString)
            {
                Calls.Add($"{databaseType} {connectionString}");
                return this;
            }
            public Task<string> Filter(string commandData, string database, string collection, CancellationToken token)
            {
                Calls.Add($"Filter {database}.{collection} {commandData}");
                // Both documents come back whatever the filter. The Number rule on phone is what
                // leaves only the matching document in the lookup result.
                return Task.FromResult("""[{"_id":{"$oid":"65a"},"name":"Ann","phone":"5551234"},{"name":"Bob","phone":"5550000"}]""");
            }
            public Task<string> Insert(string commandData, string database, string collection, CancellationToken token)
            {
                Calls.Add($"Insert {database}.{collection} {commandData}");
                // Echoes the inserted document back, so the insert scenario's name variable reads
                // from it.
                return Task.FromResult(commandData);
            }
        }

        [Fact]
        public void NoSqlScenariosSendFilterAndInsertCommands()
        {
            using var crm = new FakeCrm(r => new(404, ""));
            // In the filter command, ^^ becomes a double quote, giving { "phone" : "5551234" }.
            // The insert skips the phone key when Number is empty.
            var template = Template("", "", """
                <Scenario Type="NoSQLDatabase">
                  <Command DatabaseType="MongoDB" ConnectionString="mongodb://127.0.0.1:27017" Database="crm" Collection="contacts"
                           CommandType="Filter" Command="{ ^^phone^^ : ^^[Number]^^ }" />
                  <Rules><Rule Type="Number">phone</Rule></Rules>
                  <Variables><Variable Name="Name">name</Variable></Variables>
                  <Outputs><Output Type="FirstName" Value="[Name]" /><Output Type="PhoneHome" Value="5551234" /></Outputs>
                </Scenario>
                <Scenario Id="CreateContactRecordFromClient" Type="NoSQLDatabase">
                  <Command DatabaseType="MongoDB" ConnectionString="mongodb://127.0.0.1:27017" Database="crm" Collection="[Collection]" CommandType="Insert">
                    <CommandData>
                      <Value Key="name">[FirstName]</Value>
                      <Value Key="phone" SkipIf="[Number]==&quot;&quot;">[Number]</Value>
                    </CommandData>
                  </Command>
                  <Rules><Rule Type="Any">name</Rule></Rules>
                  <Variables><Variable Name="Name">name</Variable></Variables>
                  <Outputs><Output Type="FirstName" Value="[Name]" /></Outputs>
                </Scenario>
                """);
            // Collection is an extra parameter that fills [Collection] in the insert scenario's
            // collection name.
            Pbx.Load($$"""{ "Parameters": { {{crm.Parameters(template)}}, "Collection": "people" } }""");
            var noSql = new RecordingNoSql();
            var builder = new ContainerBuilder();
            builder.RegisterModule<CrmIntegrationModule>();
            // Registered after the module, so under Autofac's last-registration rule this instance
            // replaces the module's NoSQL factory.
            builder.RegisterInstance(noSql).As<INoSQLClientFactory>();
            var processor = builder.Build().Resolve<ICrmProcessorFactory>().Default.Processor;

            Assert.Equal(new[] { "Ann" }, processor.GetContactInfo("5551234", CancellationToken.None).Result.Select(r => r.FirstName));
            // The empty number skips the phone key, so the inserted document holds only the name.
            Assert.Equal(new[] { "Cid" }, processor.CreateContactFromClient("Cid", "", "", "").Result.Select(r => r.FirstName));
            Assert.Equal(new[] { "MongoDB mongodb://127.0.0.1:27017", "Filter crm.contacts { \"phone\" : \"5551234\" }",
                "MongoDB mongodb://127.0.0.1:27017", "Insert crm.people {\"name\":\"Cid\"}" }, noSql.Calls);
            // The real factory maps MongoDB to MongoDatabaseClient.
            Assert.IsType<MongoDatabaseClient>(new NoSqlClientFactory().CreateNoSQLDatabaseClient(NoSQLDatabaseType.MongoDB, "mongodb://127.0.0.1"));
        }
    }
}
