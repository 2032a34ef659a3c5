/*
 * Checks phone-book helpers against phone-system data loaded from JSON. It covers how tags mark
 * CRM and other entries, the order and rules of entry validation, and a search index that must
 * follow saves, deletions and new entries, including under concurrent edits. It also covers how
 * the active prompt set is chosen and stored and how a prompt-set XML file is imported by name. A
 * last test starts a receiver to show that the logging-level parameter gates INFO lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GenericUtilsNet;
using TCX.Configuration;
using Xunit;

namespace Backend.Tests
{
    public class GenericUtilsTests
    {
        /// <summary>
        /// Ann has a CRM tag, CRM data and a mixed-case e-mail; Bob has an "o365" tag and no CRM
        /// data.
        /// </summary>
        const string PhoneBook = """
            { "PhoneBook": [
                { "FirstName": "Ann", "PhoneNumber": "5551234", "AddressNumberOrData5": "Ann@Example.com", "CrmContactData": "https://crm/1", "Tag": "[CRM][20240101][1|Contact]" },
                { "FirstName": "Bob", "PhoneNumber": "5559999", "AddressNumberOrData5": "bob@example.com", "Tag": "o365" } ] }
            """;

        [Fact]
        public void TagClassifiesCrmAndOtherEntries()
        {
            var entries = Pbx.Load(PhoneBook).GetTenant().GetPhoneBookEntries();
            Assert.True(entries[0].IsCrmEntry());
            Assert.False(entries[0].IsOffice365Entry());
            Assert.False(entries[1].IsCrmEntry());
            Assert.True(entries[1].IsOffice365Entry());
            Assert.False(new PhoneBookEntry().IsCrmEntry());
            // A missing tag and a lowercase "[crm]" both fail, so the CRM tag test is
            // case-sensitive.
            Assert.False(new PhoneBookEntry { Tag = "[crm]" }.IsCrmEntry());
        }

        /// <summary>
        /// Returns the Field named by the validation exception, failing the test if Validate does
        /// not throw.
        /// </summary>
        static string Failure(PhoneBookEntry entry) => Assert.Throws<PhoneBookValidationException>(() => entry.Validate()).Field;

        [Fact]
        public void ValidateReportsTheFirstFailingFieldInOrder()
        {
            // Spaces, '+', parentheses, dashes, '*' and '#' are all allowed around the digits of a
            // phone.
            new PhoneBookEntry { FirstName = "Ann", AddressNumberOrData3 = " +1 (555) 123-4567 *1# " }.Validate();
            // Slot 1 and slot 9 are both invalid, and only Home, the earlier slot, is reported.
            Assert.Equal("Home", Failure(new PhoneBookEntry { FirstName = "A", AddressNumberOrData1 = "abc", AddressNumberOrData9 = "x" }));
            Assert.Equal("Pager", Failure(new PhoneBookEntry { FirstName = "A", PhoneNumber = "1", AddressNumberOrData9 = "1+2" }));
            // The e-mail slot is checked as an address, the next slot not at all.
            Assert.Equal("Email", Failure(new PhoneBookEntry { FirstName = "A", PhoneNumber = "1", AddressNumberOrData5 = "a@b" }));
            new PhoneBookEntry { FirstName = "A", PhoneNumber = "1", AddressNumberOrData6 = "not a phone" }.Validate();
            // A phone needs a digit and at most 32 characters; an e-mail one '@' after a local part, no space and a dotted domain.
            foreach (var phone in new[] { "()-", new string('1', 33) })
            {
                // "()-" has no digit, and 33 ones is one over the 32-character limit.
                Assert.Equal("Mobile", Failure(new PhoneBookEntry { FirstName = "A", PhoneNumber = phone }));
            }
            // In order: two '@', an empty local part, a space, an empty label between dots, and an
            // overlong domain.
            foreach (var email in new[] { "a@b@c.d", "@c.d", "a b@c.d", "a@c..d", "a@" + new string('c', 252) + ".d" })
            {
                Assert.Equal("Email", Failure(new PhoneBookEntry { FirstName = "A", PhoneNumber = "1", AddressNumberOrData5 = email }));
            }
        }

        [Fact]
        public void ValidateNeedsANameAndAPhone()
        {
            // With no name field at all, the error names FirstName and carries a message key.
            var noName = Assert.Throws<PhoneBookValidationException>(() => new PhoneBookEntry { PhoneNumber = "1" }.Validate());
            Assert.Equal("FirstName", noName.Field);
            Assert.Equal("WARNINGS.CONTACTS_SPECIFY_NAME_SURNAME_COMPANY", noName.Message);
            // A company name alone satisfies the name rule, and slot 4 counts as a phone.
            new PhoneBookEntry { CompanyName = "Acme", AddressNumberOrData4 = "1" }.Validate();
            // Fax, pager and e-mail do not count as a phone.
            var noPhone = Assert.Throws<PhoneBookValidationException>(() =>
                new PhoneBookEntry { LastName = "Lee", AddressNumberOrData7 = "1", AddressNumberOrData5 = "a@b.c" }.Validate());
            Assert.Equal("PhoneNumber", noPhone.Field);
            Assert.Equal("WARNINGS.CONTACTS_SPECIFY_PHONE_NUMBER", noPhone.Message);
        }

        [Fact]
        public void SearchIndexFollowsEditsDeletionsAndNewContacts()
        {
            // Release first so an index left from another test cannot answer, then Init only after
            // Load so the index is built from this root.
            PhonebookEntrySearch.Release();
            var root = Pbx.Load(PhoneBook);
            PhonebookEntrySearch.Init();
            try
            {
                var ann = root.GetTenant().GetPhoneBookEntries()[0];
                Assert.Equal(new[] { ann.ID }, PhonebookEntrySearch.SearchByEmail("ANN@example.COM"));
                Assert.Equal(new[] { ann.ID }, PhonebookEntrySearch.SearchByCrmData("https://crm/1"));
                Assert.Empty(PhonebookEntrySearch.SearchByCrmData("HTTPS://CRM/1"));

                ann.AddressNumberOrData5 = "ann@new.example.com";
                // Saving re-indexes the entry: the old address no longer finds it.
                ann.Save();
                Assert.Empty(PhonebookEntrySearch.SearchByEmail("ann@example.com"));
                Assert.Equal(new[] { ann.ID }, PhonebookEntrySearch.SearchByEmail("ann@new.example.com"));

                var carl = root.GetTenant().CreatePhoneBookEntry();
                carl.AddressNumberOrData5 = "Bob@example.com";
                carl.CrmContactData = "https://crm/1";
                // Carl now shares Bob's e-mail (matched regardless of case) and Ann's CRM data, so
                // both searches return two IDs; their order is not fixed, hence the sort.
                carl.Save();
                var bob = root.GetTenant().GetPhoneBookEntries()[1];
                Assert.Equal(new[] { bob.ID, carl.ID }, PhonebookEntrySearch.SearchByEmail("bob@example.com").OrderBy(x => x));
                Assert.Equal(new[] { ann.ID, carl.ID }, PhonebookEntrySearch.SearchByCrmData("https://crm/1").OrderBy(x => x));

                // Deleting through the root drops the entry from the index.
                root.DeletePhoneBookEntry(ann.ID);
                Assert.Equal(new[] { carl.ID }, PhonebookEntrySearch.SearchByCrmData("https://crm/1"));

                // Contacts changed and searched on several threads at once.
                Task.WaitAll(Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() =>
                {
                    var entry = root.GetTenant().CreatePhoneBookEntry();
                    for (var n = 0; n < 300; n++)
                    {
                        entry.AddressNumberOrData5 = $"t{i}.{n}@example.com";
                        entry.Save();
                        Assert.Equal(new[] { entry.ID }, PhonebookEntrySearch.SearchByEmail(entry.AddressNumberOrData5));
                    }
                }, TaskCreationOptions.LongRunning)).ToArray());
            }
            finally
            {
                // The index is global, so it is released even when an assertion fails.
                PhonebookEntrySearch.Release();
            }
        }

        [Fact]
        public void ActivePromptSetFallsBackToTheStandardSetAndStoresIt()
        {
            var root = Pbx.Load("""
                { "PromptSets": [ { "PromptSetName": "Standard English Prompts Set", "Folder": "english" },
                                  { "PromptSetName": "German", "Folder": "german" } ] }
                """);
            // No ACPRMSET is set, so the standard English set is chosen and its folder is written
            // back to ACPRMSET together with a PRMUPDTM value.
            Assert.Equal("english", PromptsUtilites.ActivePromptSet.Folder);
            Assert.Equal("english", root.GetParameterValue("ACPRMSET"));
            Assert.NotNull(root.GetParameterValue("PRMUPDTM"));

            // ACPRMSET holds a folder; changing it switches the active set.
            root.SetParameter("ACPRMSET", "german");
            Assert.Equal("German", PromptsUtilites.ActivePromptSet.PromptSetName);
        }

        [Fact]
        public void PromptSetImportCreatesOrUpdatesByName()
        {
            var root = Pbx.Load("""{ "PromptSets": [ { "PromptSetName": "French", "Folder": "fr-old", "Version": "1" } ] }""");
            var folder = Pbx.TempFolder();
            var file = Path.Combine(folder, "set.xml");
            File.WriteAllText(file, """
                <set><info id="fr" language="FR" name="French" version="2" system="1"><langopts alt="1"/><description>Voix</description></info>
                <prompt id="p1" file="a.wav">Bonjour</prompt><prompt id="p2" file="b.wav">Salut</prompt></set>
                """);
            // The file's name "French" matches the stored set, so that set is updated in place:
            // still one set, same ID.
            var updated = PromptsUtilites.WritePromptsToDb(file);
            Assert.Single(root.GetPromptSets());
            var stored = root.GetPromptSets()[0];
            Assert.Equal(updated.ID, stored.ID);
            // Folder comes from the info id, system="1" gives SystemPrompts, and alt="1" turns on
            // alternate number pronunciation.
            Assert.Equal(("fr", "FR", "2", "Voix", PromptSetType.SystemPrompts, true),
                (stored.Folder, stored.LanguageCode, stored.Version, stored.Description, stored.PromptSetType, stored.UseAlternateNumberPronunciation));
            Assert.Equal(new[] { "p1:a.wav:Bonjour", "p2:b.wav:Salut" }, stored.Prompts.Select(p => $"{p.Id}:{p.File}:{p.Text}"));

            File.WriteAllText(file, """<set><info id="es" language="ES" name="Spanish" version="1" system="0"/><prompt id="p9" file="z.wav">Hola</prompt></set>""");
            // A new name creates a second set; the language code is lower-cased and system="0"
            // gives SharedPrompts.
            var created = PromptsUtilites.WritePromptsToDb(file);
            Assert.Equal(2, root.GetPromptSets().Length);
            Assert.Equal(("es", "es", PromptSetType.SharedPrompts, 1), (created.Folder, created.LanguageCode, created.PromptSetType, created.Prompts.Length));

            File.WriteAllText(file, """<set><info id="de" language="DE" name="German" version="1"/><prompt id="p" file="x.wav">Hallo</prompt></set>""");
            // An info element like this one, with no system attribute, description or langopts,
            // yields null and stores nothing.
            Assert.Null(PromptsUtilites.WritePromptsToDb(file));
            Assert.Equal(2, root.GetPromptSets().Length);
        }

        [Fact]
        public void LoggingLevelFollowsItsParameter()
        {
            // RunningReceiver needs the test database and writes its log to the configured log
            // folder.
            using var rx = new RunningReceiver();
            var log = Path.Combine(ApplicationConfiguration.Instance.Log.Folder, "CallHistoryReceiver.log");
            int[] ports = { RunningReceiver.FreePort(), RunningReceiver.FreePort() };
            // Each port change happens under the level set just before it.
            rx.Root.SetParameter("CHRLOGGINGLEVEL", "error");
            rx.Root.SetParameter("CHR_LISTEN_PORT", ports[0].ToString());
            rx.Root.SetParameter("CHRLOGGINGLEVEL", "4");
            rx.Root.SetParameter("CHR_LISTEN_PORT", ports[1].ToString());

            var changes = File.ReadAllLines(log).Where(l => l.Contains("Listening port is changing")).ToArray();
            // Exactly one change line exists, the second one, so "error" suppressed the first INFO
            // line and "4" let the next one through.
            Assert.EndsWith($" INFO CHR: Listening port is changing from {ports[0]} to {ports[1]}", Assert.Single(changes));
        }
    }
}
