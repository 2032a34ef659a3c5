// Stand-in for the phone system's API: the configuration objects of TCX.Configuration, held by the
// in-memory store of PhoneSystem. Reads hand out copies; Save() writes a copy back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TCX.Configuration
{
    public abstract class ConfigurationObject : IDisposable
    {
        public int ID { get; internal set; }
        internal PhoneSystem Owner;
        internal virtual string EntityName => GetType().Name.ToUpperInvariant();
        internal virtual ConfigurationObject Copy() => (ConfigurationObject)MemberwiseClone();
        public override int GetHashCode() => ID;
        public override bool Equals(object obj) => obj is ConfigurationObject o && o.GetType() == GetType() && o.ID == ID;
        public void Dispose() { }
    }

    public enum ParameterType { String, Integer }

    public class Parameter : ConfigurationObject
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
        public ParameterType Type { get; internal set; }
        public string Description { get; internal set; }
    }

    public class DN : ConfigurationObject
    {
        public string Number { get; internal set; }
        internal Dictionary<string, string> Properties = new();
        internal override string EntityName => "DN";
        internal override ConfigurationObject Copy()
        {
            var copy = (DN)base.Copy();
            copy.Properties = new Dictionary<string, string>(Properties);
            return copy;
        }
        public string GetPropertyValue(string name) => Properties.TryGetValue(name, out var value) ? value : null;
    }

    public class Extension : DN
    {
        public string FirstName { get; internal set; }
        public string LastName { get; internal set; }
        public string EmailAddress { get; internal set; }
    }

    public class Queue : DN { public string Name { get; internal set; } }
    public class IVR : DN { public string Name { get; internal set; } }

    public enum StrategyType { Hunt, RingAll, Paging }
    public class RingGroup : DN
    {
        public string Name { get; internal set; }
        public StrategyType RingStrategy { get; internal set; }
    }

    public enum GatewayType { PSTN, PSTN_Fax, BRI, VoIP }
    public class Gateway { public GatewayType Type { get; internal set; } }
    public class ExternalLine : DN { public Gateway Gateway { get; internal set; } = new Gateway(); }

    public class FaxExtension : DN { }
    public class ConferencePlaceExtension : DN { }
    public class SpecialMenu : DN { }
    public class ParkExtension : DN { }

    public class TenantProperty : ConfigurationObject
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class PhoneBookEntry : ConfigurationObject
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string PhoneNumber { get; set; }
        public string AddressNumberOrData0 { get; set; }
        public string AddressNumberOrData1 { get; set; }
        public string AddressNumberOrData2 { get; set; }
        public string AddressNumberOrData3 { get; set; }
        public string AddressNumberOrData4 { get; set; }
        public string AddressNumberOrData5 { get; set; }
        public string AddressNumberOrData6 { get; set; }
        public string AddressNumberOrData7 { get; set; }
        public string AddressNumberOrData8 { get; set; }
        public string AddressNumberOrData9 { get; set; }
        public string ContactImage { get; set; }
        public string CrmContactData { get; set; }
        public string Tag { get; set; }
        internal override string EntityName => "PHONEBOOK";
        /// <summary>The numbers FindContacts compares: every phone field but the e-mail slot (5).</summary>
        internal IEnumerable<string> PhoneFields => new[] { PhoneNumber, AddressNumberOrData0, AddressNumberOrData1, AddressNumberOrData2,
            AddressNumberOrData3, AddressNumberOrData4, AddressNumberOrData6, AddressNumberOrData7, AddressNumberOrData8, AddressNumberOrData9 };
        public void Save() => Owner.Save(this);
        public override string ToString() => $"PhoneBookEntry {ID} '{FirstName} {LastName}' ({CompanyName}) {PhoneNumber}";
    }

    public enum ConnectionStatus { Dialing, Ringing, Connected, Seized }

    public class ActiveConnection : ConfigurationObject
    {
        public ConnectionStatus Status { get; internal set; }
        public DN DN { get; internal set; }
        public DN InternalParty { get; internal set; }
        public string ExternalParty { get; internal set; }
        public bool IsInbound { get; internal set; }
        public int CallConnectionID { get; internal set; }
        internal Dictionary<string, string> Data = new();
        internal override string EntityName => "ACTIVECONNECTION";
        internal override ConfigurationObject Copy()
        {
            var copy = (ActiveConnection)base.Copy();
            copy.Data = new Dictionary<string, string>(Data);
            return copy;
        }
        public string this[string key] => Data.TryGetValue(key, out var value) ? value : "";
    }

    public class Statistics : ConfigurationObject
    {
        internal string SetName;
        internal string Key;
        internal Dictionary<string, string> Fields = new();
        internal override string EntityName => SetName;
        internal override ConfigurationObject Copy()
        {
            var copy = (Statistics)base.Copy();
            copy.Fields = new Dictionary<string, string>(Fields);
            return copy;
        }
        public string this[string field] => Fields.TryGetValue(field, out var value) ? value : null;
    }

    public enum PromptSetType { SystemPrompts, SharedPrompts }

    public class Prompt
    {
        public string Id { get; internal set; }
        public string File { get; internal set; }
        public string Text { get; internal set; }
    }

    public class PromptSet : ConfigurationObject
    {
        public string PromptSetName { get; set; } = "";
        public string Folder { get; set; } = "";
        public string LanguageCode { get; set; } = "";
        public string CultureCode { get; set; } = "";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
        public PromptSetType PromptSetType { get; set; }
        public bool UseAlternateNumberPronunciation { get; set; }
        public Prompt[] Prompts { get; set; } = new Prompt[0];
        internal override string EntityName => "PROMPTSET";
        public Prompt CreatePrompt(string id, string file, string text) => new Prompt { Id = id, File = file, Text = text };
        public void Save() => Owner.Save(this);
    }

    /// <summary>The single tenant. It is live: each call reads the store.</summary>
    public class Tenant : IDisposable
    {
        readonly PhoneSystem _owner;
        internal Tenant(PhoneSystem owner) { _owner = owner; }
        public TenantProperty[] GetProperties() => _owner.Read<TenantProperty>(x => true);
        public PhoneBookEntry[] GetPhoneBookEntries() => _owner.Read<PhoneBookEntry>(x => true);
        public PhoneBookEntry CreatePhoneBookEntry() => new PhoneBookEntry { Owner = _owner };

        /// <summary>
        /// Digits only on both sides; a field matches when the digit strings are equal, or when both have at
        /// least minMatch digits and their last minMatch digits are equal (0 or uint.MaxValue: equal only).
        /// </summary>
        public PhoneBookEntry[] FindContacts(string number, uint minMatch)
        {
            var wanted = Digits(number);
            bool Matches(string field)
            {
                var digits = Digits(field);
                if (digits.Length == 0 || wanted.Length == 0)
                    return false;
                if (digits == wanted)
                    return true;
                if (minMatch == 0 || minMatch == uint.MaxValue || digits.Length < minMatch || wanted.Length < minMatch)
                    return false;
                return digits.Substring(digits.Length - (int)minMatch) == wanted.Substring(wanted.Length - (int)minMatch);
            }
            return _owner.Read<PhoneBookEntry>(e => e.PhoneFields.Any(Matches));
        }

        static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
        public void Dispose() { }
    }

    // Compile-only members for the obsolete rights classes.
    public class RoleDescription
    {
        public string Name { get; set; }
        public string RightsData { get; set; }
    }

    public class Group
    {
        public RoleDescription[] Roles { get; set; } = new RoleDescription[0];
        public string GetRoleDescription(string roleName) => null;
        public string GetPropertyValue(string name) => null;
    }

    public class GroupMember
    {
        public string RoleTag { get; set; }
        public Group Group { get; }
        public DN DN { get; }
    }
}
