/*
 * Keeps in-memory indexes from lowercased email and from CRM contact data to the IDs of the phone
 * book entries that hold them, so a lookup does not scan all entries. Init fills both indexes from
 * the tenant's entries once and subscribes to insert, update and delete notifications. The
 * notification handlers only record the changed IDs in _changes, under that set's own lock. Each
 * search first calls ApplyChanges, which drains those IDs, drops their old mappings and re-reads
 * each entry to add its current ones. Init, Release and both searches share the lock on the type
 * object, and Release clears everything so Init can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TCX.Configuration;

namespace GenericUtilsNet
{
    public static class PhonebookEntrySearch
    {
        /// <summary>
        /// Several entries can share one email, so each key maps to a set of IDs.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> _emailToPbe = new();
        /// <summary>
        /// The default comparer is used, so CRM keys must match exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> _crmToPbe = new();
        /// <summary>
        /// The event handlers fill this outside the type lock, so it is guarded by its own lock.
        /// </summary>
        private static readonly HashSet<int> _changes = new();
        /// <summary>
        /// Prevents loading twice and subscribing the handlers twice. It is read and written only
        /// under the type lock.
        /// </summary>
        private static bool _inited = false;


        public static void Init()
        {
            lock (typeof(PhonebookEntrySearch))
            {
                if (_inited)
                {
                    return;
                }
                _inited = true;

                // The disposer releases the loaded entries when Init ends. The collection is
                // enumerated twice, once for each index.
                using var contacts = PhoneSystem.Root.GetTenant().GetPhoneBookEntries().GetDisposer();
                foreach (var p in contacts.Where(x => !string.IsNullOrEmpty(x.AddressNumberOrData5)))
                {
                    var email = p.AddressNumberOrData5.ToLowerInvariant();

                    if (!_emailToPbe.TryGetValue(email, out var valid))
                    {
                        _emailToPbe.Add(email, valid = new HashSet<int>());
                    }

                    valid.Add(p.ID);
                }

                foreach (var p in contacts.Where(x => !string.IsNullOrEmpty(x.CrmContactData)))
                {
                    if (!_crmToPbe.TryGetValue(p.CrmContactData, out var valid))
                    {
                        _crmToPbe.Add(p.CrmContactData, valid = new HashSet<int>());
                    }

                    valid.Add(p.ID);
                }

                // Inserts and updates share one handler, because both only mark the ID to be
                // re-read.
                PhoneSystem.Root.Inserted += Root_Updated;
                PhoneSystem.Root.Updated += Root_Updated;
                PhoneSystem.Root.Deleted += Root_Deleted;
            }
        }
        public static void Release()
        {
            lock (typeof(PhonebookEntrySearch))
            {
                if (!_inited)
                {
                    return;
                }

                PhoneSystem.Root.Inserted -= Root_Updated;
                PhoneSystem.Root.Updated -= Root_Updated;
                PhoneSystem.Root.Deleted -= Root_Deleted;

                // Pending changes are dropped as well, since the next Init rebuilds the indexes
                // from scratch.
                _emailToPbe.Clear();
                _crmToPbe.Clear();
                _changes.Clear();
                _inited = false;
            }
        }

        /// <summary>
        /// A deletion is recorded like an update. Later, ApplyChanges removes the ID and adds
        /// nothing back when the entry can no longer be loaded.
        /// </summary>
        private static void Root_Deleted(object sender, NotificationEventArgs e)
        {
            if (e.ConfObject is PhoneBookEntry)
            {
                lock(_changes)
                {
                    _changes.Add(e.RecID);
                }
            }
        }

        private static void Root_Updated(object sender, NotificationEventArgs e)
        {
            if (e.ConfObject is PhoneBookEntry)
            {
                lock (_changes)
                {
                    _changes.Add(e.RecID);
                }
            }
        }

        /// <summary>
        /// Changes both dictionaries without taking the type lock itself, so it depends on both
        /// searches calling it while they hold that lock.
        /// </summary>
        private static void ApplyChanges()
        {
            HashSet<int> changes;
            lock (_changes)
            {
                // Copying and clearing under the lock lets the handlers keep adding during the
                // rebuild. An ID added after this point waits for the next search.
                changes = new HashSet<int>(_changes);
                _changes.Clear();
            }

            foreach (var id in changes)
            {

                // Scans every key for the ID. The index only files an ID under its entry's current
                // email, so at most one set holds it. For example, if entry 7 changes from a@x to
                // b@x, it is removed from "a@x" (the key is dropped if the set is now empty) and
                // then added under "b@x".
                var found = _emailToPbe.FirstOrDefault(x => x.Value.Contains(id));
                if (found.Key != null)
                {
                    found.Value.Remove(id);
                    if (found.Value.Count == 0)
                    {
                        _emailToPbe.Remove(found.Key);
                    }
                }

                var found2 = _crmToPbe.FirstOrDefault(x => x.Value.Contains(id));
                if (found2.Key != null)
                {
                    found2.Value.Remove(id);
                    if (found2.Value.Count == 0)
                    {
                        _crmToPbe.Remove(found2.Key);
                    }
                }

                // Re-reads the entry's current state. The entry is disposed at the end of each
                // loop pass.
                using var p = PhoneSystem.Root.GetByID<PhoneBookEntry>(id);
                if (p != null)
                {
                    if (!string.IsNullOrEmpty(p.AddressNumberOrData5))
                    {
                        var email = p.AddressNumberOrData5.ToLowerInvariant();

                        if (!_emailToPbe.TryGetValue(email, out var valid))
                        {
                            _emailToPbe.Add(email, valid = new HashSet<int>());
                        }

                        valid.Add(p.ID);
                    }
                    if (!string.IsNullOrEmpty(p.CrmContactData))
                    {
                        if (!_crmToPbe.TryGetValue(p.CrmContactData, out var valid))
                        {
                            _crmToPbe.Add(p.CrmContactData, valid = new HashSet<int>());
                        }

                        valid.Add(p.ID);
                    }
                }

            }
        }

        public static IEnumerable<int> SearchByEmail(string email)
        {
            // The index is read and changed under the same lock as Init and Release.
            lock (typeof(PhonebookEntrySearch))
            {
                ApplyChanges();

                // A null email throws NullReferenceException from ToLowerInvariant.
                if (!_emailToPbe.TryGetValue(email.ToLowerInvariant(), out var valid))
                {
                    return Enumerable.Empty<int>();
                }
                // Returns a copy, so later changes to the index do not affect the caller's result.
                return valid.ToArray();
            }
        }

        public static IEnumerable<int> SearchByCrmData(string crmData)
        {
            lock (typeof(PhonebookEntrySearch))
            {
                ApplyChanges();

                // A null crmData makes the dictionary lookup throw ArgumentNullException.
                if (!_crmToPbe.TryGetValue(crmData, out var valid))
                {
                    return Enumerable.Empty<int>();
                }
                return valid.ToArray();
            }
        }
    }
}
