/*
 * Exercises the CRM processor against a fake HTTP server, using one XML template that declares the
 * number format, a base URL parameter and a set of REST scenarios. The Contacts handler answers by
 * path and query. Each test checks both the requests the fake server recorded and the values the
 * processor returns or sends. Between them, the tests follow lookups, record creation, scenarios
 * run by name, retries, reports and the factory's handling of the configured template from
 * template text to HTTP traffic and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CrmIntegration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class CrmTests
    {
        /// <summary>
        /// Template shared by the tests. The lead and contact scenarios both carry EntityOrder
        /// Contact/Lead, so contacts are queried first although leads are listed first, and their
        /// Number rules keep only records whose phone matches the number looked up. Scenarios with
        /// an Id are run by name: creation after an empty lookup, creation from the client with
        /// email skipped when empty, email lookup with an Equals rule, Echo with a header, call and
        /// chat reports, and the call flow lookup. One test replaces the Number element's
        /// placeholder MaxLength together with the prefix.
        /// </summary>
        public const string Template = """
            <?xml version="1.0" encoding="utf-8"?>
            <Crm Name="Test CRM" Version="1" Country="US">
              <Number Prefix="None" MaxLength="[MaxLength]" />
              <Parameters>
                <Parameter Name="ApiUrl" Title="CRM base URL" Default="http://127.0.0.1:9" />
              </Parameters>
              <Scenarios>
                <Scenario Type="REST" EntityId="Lead" EntityOrder="Contact/Lead">
                  <Request Url="[ApiUrl]/leads?phone=[Number]" RequestType="GET" ResponseType="Xml" />
                  <Rules>
                    <Rule Type="Number">
                      leads.lead.phone
                    </Rule>
                  </Rules>
                  <Variables>
                    <Variable Name="Id">leads.lead.id</Variable>
                    <Variable Name="Name">leads.lead.name</Variable>
                    <Variable Name="Phone">leads.lead.phone</Variable>
                  </Variables>
                  <Outputs>
                    <Output Type="LastName" Value="[Name]" />
                    <Output Type="PhoneMobile" Value="[Phone]" />
                    <Output Type="EntityType" Value="Lead" />
                    <Output Type="EntityId" Value="[Id]" />
                  </Outputs>
                </Scenario>
                <Scenario Type="REST" EntityId="Contact" EntityOrder="Contact/Lead">
                  <Request Url="[ApiUrl]/contacts?phone=[Number]" RequestType="GET" ResponseType="Json" />
                  <Rules>
                    <Rule Type="Number">contacts.phone</Rule>
                  </Rules>
                  <Variables>
                    <Variable Name="ContactId">contacts.id</Variable>
                    <Variable Name="FirstName">contacts.firstName</Variable>
                    <Variable Name="LastName" Path="contacts.lastName" />
                    <Variable Name="Phone">contacts.phone</Variable>
                    <Variable Name="Email">contacts.email</Variable>
                  </Variables>
                  <Outputs>
                    <Output Type="FirstName" Value="[FirstName]" />
                    <Output Type="LastName" Value="[LastName]" />
                    <Output Type="PhoneBusiness" Value="[Phone]" />
                    <Output Type="Email" Value="[Email]" />
                    <Output Type="ContactUrl" Value="[ApiUrl]/contacts/[ContactId]" />
                    <Output Type="EntityId" Value="[ContactId]" />
                    <Output Type="EntityType" Value="Contact" />
                  </Outputs>
                </Scenario>
                <Scenario Id="CreateContactRecord" Type="REST">
                  <Request Url="[ApiUrl]/contacts" RequestType="POST" ResponseType="Json">
                    <PostValues>
                      <Value Key="phone">[Number]</Value>
                    </PostValues>
                  </Request>
                  <Variables>
                    <Variable Name="Id">id</Variable>
                    <Variable Name="Phone">phone</Variable>
                  </Variables>
                  <Outputs>
                    <Output Type="LastName" Value="Caller [Phone]" />
                    <Output Type="PhoneBusiness" Value="[Phone]" />
                    <Output Type="EntityId" Value="[Id]" />
                    <Output Type="EntityType" Value="Contact" />
                  </Outputs>
                </Scenario>
                <Scenario Id="CreateContactRecordFromClient" Type="REST">
                  <Request Url="[ApiUrl]/contacts" RequestType="PUT" ResponseType="Json">
                    <PostValues>
                      <Value Key="name">[FirstName] [LastName]</Value>
                      <Value Key="phone">[Number]</Value>
                      <Value Key="email" SkipIf="[Email]==&quot;&quot;">[Email]</Value>
                    </PostValues>
                  </Request>
                  <Outputs>
                    <Output Type="FirstName" Value="[FirstName]" />
                    <Output Type="PhoneHome" Value="[Number]" />
                    <Output Type="Email" Value="[Email]" />
                    <Output Type="EntityId" Value="[id]" />
                  </Outputs>
                  <Variables>
                    <Variable Name="id">id</Variable>
                  </Variables>
                </Scenario>
                <Scenario Id="LookupByEmailContacts" Type="REST">
                  <Request Url="[ApiUrl]/contacts?email=[Email]" RequestType="GET" ResponseType="Json" />
                  <Rules>
                    <Rule Type="Equals" Ethalon="[Email]">contacts.email</Rule>
                  </Rules>
                  <Variables>
                    <Variable Name="FirstName">contacts.firstName</Variable>
                    <Variable Name="Email">contacts.email</Variable>
                  </Variables>
                  <Outputs>
                    <Output Type="FirstName" Value="[FirstName]" />
                    <Output Type="Email" Value="[Email]" />
                  </Outputs>
                </Scenario>
                <Scenario Id="Echo" Type="REST">
                  <Request Url="[ApiUrl]/echo?text=[Text]" RequestType="GET" ResponseType="PlainText">
                    <Headers>
                      <Value Key="X-Caller">[Caller]</Value>
                    </Headers>
                  </Request>
                  <Rules>
                    <Rule Type="Any">value</Rule>
                  </Rules>
                  <Variables>
                    <Variable Name="Answer">value</Variable>
                  </Variables>
                  <Outputs>
                    <Output Type="Other" Value="ignored" />
                    <Output Type="Result" Value="[Answer]!" />
                  </Outputs>
                </Scenario>
                <Scenario Id="ReportCall" Type="REST">
                  <Request Url="[ApiUrl]/calls" RequestType="POST" ResponseType="Json">
                    <PostValues>
                      <Value Key="type">[CallType]</Value>
                      <Value Key="direction">[CallDirection]</Value>
                      <Value Key="number">[Number]</Value>
                      <Value Key="name">[Name]</Value>
                      <Value Key="start" Type="Number">[CallStartTimeUTCMillis]</Value>
                      <Value Key="answered" Type="Boolean">[iif([CallEstablishedTimeUTCMillis] > 0, "true", "false")]</Value>
                      <Value Key="duration">[Duration]</Value>
                      <Value Key="missing" Type="Number"></Value>
                      <Value Key="skipped" If="[Name]==&quot;nobody&quot;">x</Value>
                      <Object Key="agent">
                        <Value Key="ext">[Agent]</Value>
                        <Value Key="email">[AgentEmail]</Value>
                      </Object>
                      <Object Key="entity">
                        <Value Key="id">[EntityId]</Value>
                        <Value Key="type">[EntityType]</Value>
                      </Object>
                      <Array Key="tags">
                        <Value>call</Value>
                        <Value Type="Json">{"k":1 }</Value>
                        <Value Type="Null">x</Value>
                      </Array>
                    </PostValues>
                  </Request>
                  <Outputs AllowEmpty="true" />
                </Scenario>
                <Scenario Id="ReportChat" Type="REST">
                  <Request Url="[ApiUrl]/chats" RequestType="POST" ResponseType="Json" Message="{^^email^^:^^[Email]^^,^^agent^^:^^[Agent]^^,^^text^^:^^[ChatMessages]^^,^^duration^^:^^[Duration]^^}" />
                  <Outputs AllowEmpty="true" />
                </Scenario>
                <Scenario Id="LookupFromCFD_Contact_LookupNumber" Type="REST">
                  <Request Url="[ApiUrl]/contacts?phone=[Number]&amp;query=[QueryType]" RequestType="GET" ResponseType="Json" />
                </Scenario>
              </Scenarios>
            </Crm>
            """;

        /// <summary>
        /// One complete contact, reused as the CRM's answer in several tests.
        /// </summary>
        const string AnnJson = """{"id":1,"firstName":"Ann","lastName":"Lee","phone":"5551234","email":"ann@example.com"}""";

        /// <summary>
        /// For 5551234 the contacts answer holds one complete match, one record with no name and
        /// one with another phone. The XML leads answer holds a lead whose differently formatted
        /// phone has the same digits and one with another number. Both lookups for 5559999 are
        /// empty, a POST to /contacts answers 201 with id 7, and anything else is 404.
        /// </summary>
        internal static FakeCrm.Response Contacts(FakeCrm.Request r) => r.PathAndQuery switch
        {
            "/contacts?phone=5551234" => new(200, "{\"contacts\":[" + AnnJson + ",{\"id\":2,\"phone\":\"5551234\"},{\"id\":3,\"firstName\":\"Bob\",\"phone\":\"5550000\"}]}"),
            "/leads?phone=5551234" => new(200, "<leads><lead id=\"10\"><name>Dee</name><phone>+1 555 1234</phone></lead><lead id=\"11\"><name>Eve</name><phone>999</phone></lead></leads>", "text/xml"),
            "/leads?phone=5559999" => new(200, "<leads/>", "text/xml"),
            "/contacts?phone=5559999" => new(200, "{\"contacts\":[]}"),
            "/contacts" => new(201, "{\"id\":7,\"phone\":\"5559999\"}"),
            _ => new(404, ""),
        };

        [Fact]
        public void NumberLookupRunsScenariosInEntityOrderAndKeepsMatchesWithNames()
        {
            using var crm = new FakeCrm(Contacts);
            // The input is reduced to digits and cut to trailing digits under MaxLength, so +1
            // (555) 1234 is sent as 5551234.
            var results = crm.Processor(Template).GetContactInfo("+1 (555) 1234", CancellationToken.None).Result;

            // Contacts are requested before leads, following EntityOrder rather than the order of
            // the scenarios.
            Assert.Equal(new[] { "GET /contacts?phone=5551234", "GET /leads?phone=5551234" }, crm.Paths());
            // Kept are the named contact with the matching phone and lead 10, whose +1 555 1234
            // matches by digits; the nameless contact and both records with other numbers are
            // dropped. ContactRawData is id|EntityType, and only the contact scenario outputs
            // ContactUrl.
            Assert.Equal(new[] { $"Ann Lee 5551234 ann@example.com 1|Contact {crm.Url}/contacts/1", " Dee +1 555 1234  10|Lead " },
                results.Select(r => $"{r.FirstName} {r.LastName} {r.PhoneBusiness}{r.PhoneMobile} {r.Email} {r.ContactRawData} {r.ContactUrl}"));
            // Both results are typed Company, contact and lead alike.
            Assert.All(results, r => Assert.Equal(ContactType.Company, r.ContactType));

            // The template's international prefix rewrites the number looked up; without MaxLength all digits stay.
            foreach (var (prefix, number, sent) in new[] { ("Plus", "00 44 (1632) 960-001", "+441632960001"), ("DoubleZero", "+44 1632 960001", "00441632960001") })
            {
                using var other = new FakeCrm(Contacts);
                // Without MaxLength all digits stay; Plus turns a leading 00 into +, and
                // DoubleZero turns a leading + into 00.
                other.Processor(Template.Replace("Prefix=\"None\" MaxLength=\"[MaxLength]\"", $"Prefix=\"{prefix}\"")).GetContactInfo(number, CancellationToken.None).Wait();
                Assert.Equal($"GET /contacts?phone={sent}", other.Paths()[0]);
            }
        }

        [Fact]
        public void ContactIsCreatedWhenNothingIsFoundExceptForChats()
        {
            using var crm = new FakeCrm(Contacts);
            var processor = crm.Processor(Template);

            // Both lookups for 5559999 come back empty, so CreateContactRecord runs and its single
            // result is returned.
            var created = Assert.Single(processor.GetContactInfo("555-9999", CancellationToken.None).Result);
            // LastName comes from the Caller [Phone] output filled from the response's phone, and
            // ContactRawData joins id 7 with the Contact type.
            Assert.Equal(("Caller 5559999", "7|Contact"), (created.LastName, created.ContactRawData));
            // The POST body carries the number as given, dash included, not the digits-only form
            // used in the lookup URLs.
            Assert.Equal("{\"phone\":\"555-9999\"}", crm.Requests.Last().Body);

            crm.Requests.Clear();
            // For a chat interaction the empty lookup ends there, with no contact created.
            Assert.Empty(processor.GetContactInfo("5559999", CancellationToken.None, InteractionTypes.Chat).Result);
            Assert.DoesNotContain("POST /contacts", crm.Paths());

            crm.Requests.Clear();
            // This input sends no request at all and gives an empty result.
            Assert.Empty(processor.GetContactInfo("555-CALL", CancellationToken.None).Result);
            Assert.Empty(crm.Requests);
        }

        [Fact]
        public void LookupByEmailKeepsTheEqualAddress()
        {
            // Every request gets the same answer: a null entry, a record with another address and
            // the complete contact.
            using var crm = new FakeCrm(r => new(200, "{\"contacts\":[null,{\"firstName\":\"Bob\",\"email\":\"bob@example.com\"}," + AnnJson + "]}"));
            // The address is lowercased before it goes into the URL. The Equals rule against
            // [Email] keeps only the record with that address, so the null entry and the other
            // record are dropped.
            var result = Assert.Single(crm.Processor(Template).GetContactInfoByEmail("Ann@Example.com").Result);

            Assert.Equal(("Ann", "ann@example.com"), (result.FirstName, result.Email));
            Assert.Equal(new[] { "GET /contacts?email=ann@example.com" }, crm.Paths());
        }

        [Fact]
        public void ContactIsCreatedFromTheClient()
        {
            using var crm = new FakeCrm(r => new(200, "{\"id\":\"c9\"}"));
            // The last argument is the email; because it is empty, the SkipIf condition leaves it
            // out of the body.
            var result = Assert.Single(crm.Processor(Template).CreateContactFromClient("Ann", "Lee", "5551234", "").Result);

            // ContactRawData is only the id because this scenario outputs no EntityType, unlike
            // the 7|Contact of server-side creation.
            Assert.Equal(("Ann", "5551234", "c9"), (result.FirstName, result.PhoneHome, result.ContactRawData));
            var request = crm.Requests.Single();
            // PUT, as the scenario declares; name joins first and last name with a space.
            Assert.Equal(("PUT", "{\"name\":\"Ann Lee\",\"phone\":\"5551234\"}"), (request.Method, request.Body));
        }

        [Fact]
        public void ScenarioByNameGivesItsResultVariable()
        {
            using var crm = new FakeCrm(r => new(200, "hello", "text/plain"));
            var processor = crm.Processor(Template);
            // The dictionary fills [Text] in the URL and [Caller] in the X-Caller header.
            var result = processor.ExecuteScenarioByName("Echo", new Dictionary<string, object> { ["Text"] = "hi", ["Caller"] = "100" }).Result;

            // A plain text response is read as one value, so Answer is the whole body and the
            // Result output appends an exclamation mark; the Other output does not affect the
            // result.
            Assert.Equal("hello!", result);
            Assert.Equal("/echo?text=hi", crm.Requests.Single().PathAndQuery);
            Assert.Equal("100", crm.Requests.Single().Headers["X-Caller"]);
            // An unknown scenario name makes the task throw rather than give an empty result.
            Assert.ThrowsAny<Exception>(() => processor.ExecuteScenarioByName("Missing", new Dictionary<string, object>()).GetAwaiter().GetResult());
        }

        [Fact]
        public void TooManyRequestsIsRetriedAfterRetryAfter()
        {
            // Five answers are served in order across three calls. First comes a 429 with a
            // one-second Retry-After, then 200. Next a 429 with Retry-After as an HTTP date a
            // minute in the past, then 200. Last a 429 with no header.
            var answers = new Queue<FakeCrm.Response>(new FakeCrm.Response[] { new(429, "", RetryAfter: "1"), new(200, "ok", "text/plain"),
                new(429, "", RetryAfter: DateTime.UtcNow.AddMinutes(-1).ToString("R")), new(200, "ok", "text/plain"), new(429, "") });
            // The lock guards the queue in case the fake server handles requests on several
            // threads.
            using var crm = new FakeCrm(r => { lock (answers) return answers.Dequeue(); });
            var processor = (CrmProcessor)crm.Processor(Template);
            var parameters = new Dictionary<string, object> { ["Text"] = "x" };

            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.True(processor.ExecuteScenarioWithRetries("Echo", parameters, CancellationToken.None).Result);
            // The one-second Retry-After was waited out before the second request; 0.9 leaves room
            // for timer resolution.
            Assert.True(watch.Elapsed.TotalSeconds >= 0.9);
            Assert.Equal(2, crm.Requests.Count);
            // A Retry-After date already past is retried at once.
            Assert.True(processor.ExecuteScenarioWithRetries("Echo", parameters, CancellationToken.None).Result);
            // Two more requests: the 429 and its immediate retry.
            Assert.Equal(4, crm.Requests.Count);
            // Without Retry-After there is no retry.
            Assert.ThrowsAny<Exception>(() => processor.ExecuteScenarioWithRetries("Echo", parameters, CancellationToken.None).GetAwaiter().GetResult());
        }

        [Fact]
        public void ReportCallPostsTheCallVariables()
        {
            using var crm = new FakeCrm(r => new(200, ""));
            var start = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            // A missed call spanning 90 seconds with raw data 1|Contact and no established time.
            var call = new CallEndedEvent
            {
                CallType = CallType.Missed, PhoneNumber = "5551234", ContactName = "Ann Lee", AgentExtension = "100", AgentEmail = "Alice@Example.com",
                ContactRawData = "1|Contact", StartTime = start, EndTime = start.AddSeconds(90),
            };
            Assert.True(crm.Processor(Template).ReportCall(call).Result);

            // Direction Inbound follows from the missed type, and start is milliseconds since the
            // Unix epoch, sent as a number. Answered is boolean false because the established time
            // is 0, and 90 seconds give duration 01:30. The empty Number value becomes null, and
            // skipped is left out because Name is not nobody. The agent email is lowercased, and
            // entity id and type are split from 1|Contact. In tags, the Json value is parsed into
            // an object and the Null value becomes null.
            var expected = JObject.Parse("""
                { "type": "Missed", "direction": "Inbound", "number": "5551234", "name": "Ann Lee", "start": 1704103200000, "answered": false,
                  "duration": "01:30", "missing": null, "agent": { "ext": "100", "email": "alice@example.com" },
                  "entity": { "id": "1", "type": "Contact" }, "tags": [ "call", { "k": 1 }, null ] }
                """);
            // Both sides go through JObject, so spacing is ignored but key order still counts.
            Assert.Equal(expected.ToString(), JObject.Parse(crm.Requests.Single().Body).ToString());
        }

        [Fact]
        public void FailedReportIsFalse()
        {
            using var crm = new FakeCrm(r => new(500, "down"));
            // A 500 answer gives false rather than throwing.
            Assert.False(crm.Processor(Template).ReportCall(new CallEndedEvent { ContactRawData = "" }).Result);
            // The failed report is sent once; a 500 is not retried.
            Assert.Single(crm.Requests);
        }

        [Fact]
        public void ReportChatPostsTheChatVariables()
        {
            using var crm = new FakeCrm(r => new(204, ""));
            var start = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            var chat = new ChatEndedEvent
            {
                Email = "Ann@Example.com", AgentExtension = "100", ChatMessages = "Hi \"there\"", ContactRawData = "",
                ChatStartDateTime = start, ChatEndDateTime = start.AddMinutes(2),
            };
            Assert.True(crm.Processor(Template).ReportChat(chat).Result);
            // The Message template turns ^^ into quotes. The chat text's quotes are escaped inside
            // the JSON string, the email is lowercased, and two minutes give duration 02:00.
            Assert.Equal("{\"email\":\"ann@example.com\",\"agent\":\"100\",\"text\":\"Hi \\\"there\\\"\",\"duration\":\"02:00\"}", crm.Requests.Single().Body);
        }

        [Fact]
        public void CallFlowLookupGivesTheFullResponse()
        {
            using var crm = new FakeCrm(r => new(200, "{\"contacts\":[" + AnnJson + "]}"));
            var processor = crm.Processor(Template);

            // The raw response body is returned unparsed; the scenario run has the Id
            // LookupFromCFD_Contact_LookupNumber, matching the entity and query type passed.
            Assert.Equal("{\"contacts\":[" + AnnJson + "]}", processor.LookupFromCallFlowDesigner(EntityTypes.Contact, CFDQueryTypes.LookupNumber, "5551234").Result);
            // [QueryType] is filled with the query type's name.
            Assert.Equal("/contacts?phone=5551234&query=LookupNumber", crm.Requests.Single().PathAndQuery);
            // No scenario in the template matches Lead with Search, and the result is an empty
            // string.
            Assert.Equal("", processor.LookupFromCallFlowDesigner(EntityTypes.Lead, CFDQueryTypes.Search, "x").Result);
        }

        [Fact]
        public void NoTemplateConfiguredGivesNoProcessor()
        {
            using var crm = new FakeCrm(Contacts);
            var factory = crm.Factory(Template);
            Assert.NotNull(factory.Default);
            // Default is evaluated on each read, so clearing CRM_TEMPLATE, or pointing it at a
            // path that does not exist, makes it null without a new factory.
            TCX.Configuration.PhoneSystem.Root.SetParameter("CRM_TEMPLATE", "");
            Assert.Null(factory.Default);
            TCX.Configuration.PhoneSystem.Root.SetParameter("CRM_TEMPLATE", "/nonexistent.xml");
            Assert.Null(factory.Default);
        }
    }
}
