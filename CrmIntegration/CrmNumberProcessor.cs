/*
 * Synchronizes phonebook entries for one call number with a CRM lookup and then passes control on.
 * DoSynchronize queries the configured CRM processor for the task's number and keeps only
 * company-type results. It refreshes local CRM-created entries whose contact URL matches a result
 * through UpdatePbe, and turns the remaining results into entries with CreatePbe. When anything
 * was created or changed, it attaches the entry hash codes and a display name from
 * UpdateCallerName to every connection of the task. Whatever happens, the next function in the
 * chain is called once at the end, with the processed flag and the resulting match list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using LoggerNet;
using TCX.Configuration;

namespace CrmIntegration
{
    class CrmNumberProcessor
    {
        readonly ICrmProcessorWrapper _processorWrapper;
        readonly ProcessingTask _processingTask;

        internal CrmNumberProcessor(ICrmProcessorWrapper processorWrapper, ProcessingTask processingTask)
        {
            this._processingTask = processingTask;
            this._processorWrapper = processorWrapper;
        }

        /// <summary>
        /// Runs one CRM pass for the task's number. processed is a local copy, so setting it only
        /// changes what is handed to next. Worked case with the priority option not set to
        /// NotQueryIfInPhonebookFound: local matches [A (non-CRM), B (CRM, url u1)] and CRM results
        /// u1 and u2 give an updated B and a new entry C for u2. newMatch is then [A, B, C] and the
        /// call ends with next(true, [A, B, C]).
        /// </summary>
        public async Task DoSynchronize(bool processed, IEnumerable<PhoneBookEntry> localMatches, NumberProcessorFunc next)
        {
            // Set only when an entry was actually changed or added; processed being true does not
            // by itself trigger attaching data to connections.
            var needReAttach = false;
            // Stays null on the early exits, so the finally block falls back to localMatches.
            IList<PhoneBookEntry> newMatch = null;
            try
            {
                // An earlier step already handled the number, or no CRM processor is configured:
                // nothing is queried, and next still runs from the finally block.
                if (processed || _processorWrapper?.Processor == null)
                {
                    return;
                }

                //Phonebook priority: skip integration if cache contain this number already
                if (this._processorWrapper.Configuration.PhonebookPriorityOptions == CrmPhonebookPriority.NotQueryIfInPhonebookFound)
                {
                    // Entries not created from CRM count as real phonebook hits; CRM-created
                    // entries alone do not block the lookup.
                    var hasExistingRecord = localMatches.Any(x => !x.IsCrmEntry());
                    if (hasExistingRecord)
                    {
                        Log.Info("CRM: PhonebookPriorityOptions=NotQueryIfInPhonebookFound, at least 1 phonebook entry already found. Skipping CRM sync...");
                        // Reported as processed, so next is told the number is resolved even
                        // though CRM was not asked.
                        processed = true;
                        return;
                    }
                }

                // Copied so that new entries can be appended without changing the caller's
                // sequence.
                newMatch = new List<PhoneBookEntry>(localMatches);
                IList<PhoneBookEntry> toSync = new List<PhoneBookEntry>(from x in newMatch
                                                                        where x.IsCrmEntry()
                                                                        select x);

                Log.Info("CRM: making request to CRM. Number={0}", _processingTask.Number);
                // CancellationToken.None means the request cannot be cancelled from here; results
                // of any type other than Company are dropped before matching.
                var contacts = (await _processorWrapper.Processor
                    .GetContactInfo(_processingTask.Number, CancellationToken.None, _processingTask.InteractionType))
                    .Where(x => x.ContactType == ContactType.Company).ToList();

                foreach (var pbe in toSync)
                {
                    // Matches on the entry's stored CRM contact URL; entries with no matching
                    // result are left untouched and stay in newMatch.
                    var contact = contacts.FirstOrDefault(x => x.ContactUrl == pbe.CrmContactData);
                    if (contact != null)
                    {
                        if (UpdatePbe(pbe, contact))
                        {
                            // The updated entry is already in newMatch from the copy above.
                            needReAttach = true;
                        }
                        // Removing the matched result keeps the loop below from creating a second
                        // entry for the same contact.
                        contacts.Remove(contact);
                        processed = true;
                    }
                }

                // Leftover results have no CRM entry among the local matches; CreatePbe may still
                // find and reuse a stored entry with the same contact URL.
                foreach (var contact in contacts)
                {
                    var pbe = CreatePbe(contact);
                    newMatch.Add(pbe);
                    processed = true;
                    needReAttach = true;
                }

                if (needReAttach)
                {
                    // The first entry supplies the display name, and it can be a non-CRM local
                    // match.
                    var pbe = newMatch.FirstOrDefault();
                    var toAttach = UpdateCallerName(pbe);

                    // Entries are referred to by their GetHashCode values joined with commas, e.g.
                    // "123,456" for two entries.
                    var ids = string.Join(",", newMatch.Select(x => x.GetHashCode().ToString()));
                    Log.Info("CRM: New lookup data '{0}' will be attached to all connections related to number {1}",
                        ids, _processingTask.Number);

                    var commands = new Dictionary<string, string>
                    {
                        { "public_company_pb_refs", ids },
                        { "public_lookup_displayname_override", toAttach },
                    };
                    // A failure on one connection is logged and the loop continues with the rest.
                    foreach (var connection in _processingTask.Connections)
                    {
                        try
                        {
                            PhoneSystem.Root.AttachConnectionData(connection, commands);
                        }
                        catch (Exception e)
                        {
                            Log.Info("CRM: PhoneSystem.Root.AttachConnectionData({0}, {1}) throws exception: {2}",
                                connection.CallConnectionID, ids, e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed CRM request, is logged and swallowed so the
                // chain is not broken.
                Log.Exception(e);
            }
            finally
            {
                // Runs exactly once on every path; after a failure midway, the partly built
                // newMatch is what gets passed on.
                next(processed, newMatch ?? localMatches);
            }
        }

        /// <summary>
        /// Builds the display name attached to connections; falls back to the task number when
        /// there is no entry or the name comes out empty.
        /// </summary>
        private string UpdateCallerName(PhoneBookEntry newCnt)
        {
            var toAttach = _processingTask.Number;
            if (newCnt != null)
            {
                //Replace CallerName with nice FirstName LastName from CRM
                toAttach = (PhoneSystem.Root.GetParameterValue("PHONEBOOK_LAST_FIRST") == "1"
                    ? (newCnt.LastName + ", " + newCnt.FirstName)
                    : (newCnt.FirstName + " " + newCnt.LastName))
                .Trim().Trim(',').Trim();
                // Example: LastName "Smith" and FirstName "" with PHONEBOOK_LAST_FIRST "1" give
                // "Smith, ", then "Smith,", then "Smith". When both names are empty the result is
                // ",", then "", so the number is used.
                if (string.IsNullOrEmpty(toAttach))
                {
                    toAttach = _processingTask.Number;
                }
            }
            return toAttach;
        }

        /// <summary>
        /// Update entry, return true if entry has been changed
        /// </summary>
        /// <returns>true if entry has been changed</returns>
        static bool UpdatePbe(PhoneBookEntry entry, CrmSearchResult contact)
        {
            // Each mapped field compares the stored value with the CRM value, with null replaced
            // by an empty string, so a null CRM field is stored as "".
            var hasChanged = false;

            if (entry.FirstName != (contact.FirstName ?? ""))
            {
                entry.FirstName = contact.FirstName ?? "";
                hasChanged = true;
            }
            if (entry.LastName != (contact.LastName ?? ""))
            {
                entry.LastName = contact.LastName ?? "";
                hasChanged = true;
            }
            if (entry.ContactImage != (contact.PhotoUrl ?? ""))
            {
                entry.ContactImage = contact.PhotoUrl ?? "";
                hasChanged = true;
            }
            if (entry.CompanyName != (contact.CompanyName ?? ""))
            {
                entry.CompanyName = contact.CompanyName ?? "";
                hasChanged = true;
            }
            if (entry.CrmContactData != (contact.ContactUrl ?? ""))
            {
                entry.CrmContactData = contact.ContactUrl ?? "";
                hasChanged = true;
            }
            // Phone numbers, email, fax and pager go into the numbered address slots in a fixed
            // order that CreatePbe repeats; the two methods must stay in step.
            if (entry.PhoneNumber != (contact.PhoneMobile ?? ""))
            {
                entry.PhoneNumber = contact.PhoneMobile ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData0 != (contact.PhoneMobile2 ?? ""))
            {
                entry.AddressNumberOrData0 = contact.PhoneMobile2 ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData1 != (contact.PhoneHome ?? ""))
            {
                entry.AddressNumberOrData1 = contact.PhoneHome ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData2 != (contact.PhoneHome2 ?? ""))
            {
                entry.AddressNumberOrData2 = contact.PhoneHome2 ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData3 != (contact.PhoneBusiness ?? ""))
            {
                entry.AddressNumberOrData3 = contact.PhoneBusiness ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData4 != (contact.PhoneBusiness2 ?? ""))
            {
                entry.AddressNumberOrData4 = contact.PhoneBusiness2 ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData5 != (contact.Email ?? ""))
            {
                entry.AddressNumberOrData5 = contact.Email ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData6 != (contact.PhoneOther ?? ""))
            {
                entry.AddressNumberOrData6 = contact.PhoneOther ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData7 != (contact.FaxBusiness ?? ""))
            {
                entry.AddressNumberOrData7 = contact.FaxBusiness ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData8 != (contact.FaxHome ?? ""))
            {
                entry.AddressNumberOrData8 = contact.FaxHome ?? "";
                hasChanged = true;
            }
            if (entry.AddressNumberOrData9 != (contact.Pager ?? ""))
            {
                entry.AddressNumberOrData9 = contact.Pager ?? "";
                hasChanged = true;
            }

            // The tag and the save happen every time, even when no field changed, so the timestamp
            // is refreshed but the return value does not reflect it.
            entry.Tag = "[CRM][" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "][" + contact.ContactRawData + "]";
            entry.Save();
            Log.Info("CRM: Contact {0} was updated from CRM", entry);

            return hasChanged;
        }

        static PhoneBookEntry CreatePbe(CrmSearchResult contact)
        {
            // Returns an existing entry or a new one; the tenant is disposed when the method
            // returns.
            using (var t = PhoneSystem.Root.GetTenant())
            {
                // An entry already stored with the same contact URL is reused and refreshed
                // instead of creating a duplicate, and UpdatePbe's change result is ignored here.
                var match = t.GetPhoneBookEntries().GetDisposer().
                    ExtractFirstOrDefault(x => x.CrmContactData == contact.ContactUrl);
                if (match != null)
                {
                    UpdatePbe(match, contact);
                    return match;
                }

                var pbe = t.CreatePhoneBookEntry();
                // Values are copied as they are, so null CRM fields stay null here, unlike
                // UpdatePbe, which stores empty strings.
                pbe.PhoneNumber = contact.PhoneMobile;
                pbe.FirstName = contact.FirstName;
                pbe.LastName = contact.LastName;
                pbe.ContactImage = contact.PhotoUrl;
                pbe.CrmContactData = contact.ContactUrl;
                pbe.CompanyName = contact.CompanyName;
                pbe.AddressNumberOrData0 = contact.PhoneMobile2;
                pbe.AddressNumberOrData1 = contact.PhoneHome;
                pbe.AddressNumberOrData2 = contact.PhoneHome2;
                pbe.AddressNumberOrData3 = contact.PhoneBusiness;
                pbe.AddressNumberOrData4 = contact.PhoneBusiness2;
                pbe.AddressNumberOrData5 = contact.Email;
                pbe.AddressNumberOrData6 = contact.PhoneOther;
                pbe.AddressNumberOrData7 = contact.FaxBusiness;
                pbe.AddressNumberOrData8 = contact.FaxHome;
                pbe.AddressNumberOrData9 = contact.Pager;
                pbe.Tag = "[CRM][" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "][" + contact.ContactRawData + "]";
                pbe.Save();
                Log.Info("CRM: New contact created from CRM: {0}", pbe);

                return pbe;
            }
        }

    }
}
