/*
 * Holds fourteen nullable permission flags for a role, records whether any of them changed through
 * NeedsUpdate, and converts them to and from an XML document rooted at a role element. Each
 * property setter sets NeedsUpdate only when the new value differs from the stored one. Two
 * setters also push a false value onto a dependent flag. Subclasses fill the flags from defaults,
 * then call ParseXml to lay stored values over them, and call ToXml to produce the text they write
 * back. Null flags are left out of that text.
 */
using System;
using System.Xml.Linq;
using TCX.Configuration;

// This [Obsolete] attribute makes the compiler raise an error while
// trying to compile code that uses this class,
// so it is kept in repo only for history
namespace Rights
{
    [Obsolete("Use SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor", true)]
    public class BaseRights
    {
        #region XML Read-Write
        /// <summary>
        /// Each backing field has three states: null means no value is set, ToXml omits it, and
        /// MemberRights reads a null here as taking the role's value instead.
        /// </summary>
        private bool? allowToManageCompanyBook;
        private bool? allowToChangePresence;
        private bool? canSeeGroupMembers;
        private bool? canSeeGroupCalls;
        private bool? showMyPresenceInGroup;
        private bool? showMyPresenceOutsideMyGroup;
        private bool? showMyCalls;
        private bool? performOperations;
        private bool? canBargeIn;
        private bool? canIntercom;
        private bool? allowParking;
        private bool? allowIVR;
        private bool? assignClearOperations;
        private bool? canSeeGroupRecordings;
        public bool? AllowToManageCompanyBook
        {
            get { return allowToManageCompanyBook; }
            set
            {
                // The nullable comparison counts null versus false as a change, so moving from
                // unset to false still sets NeedsUpdate. Assigning the value the field already
                // holds leaves the flag untouched.
                if (allowToManageCompanyBook != value)
                {
                    allowToManageCompanyBook = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? AllowToChangePresence
        {
            get { return allowToChangePresence; }
            set
            {
                if (allowToChangePresence != value)
                {
                    allowToChangePresence = value;                    
                    NeedsUpdate = true;
                }
            }
        }

        public bool? CanSeeGroupMembers
        {
            get { return canSeeGroupMembers; }
            set
            {
                if (canSeeGroupMembers != value)
                {
                    canSeeGroupMembers = value;
                    // Turning member visibility off also forces CanSeeGroupCalls to false through
                    // its setter, which sets NeedsUpdate on its own. Null or true leaves
                    // CanSeeGroupCalls alone. The cascade happens only at the moment of
                    // assignment, so a later assignment of CanSeeGroupCalls = true still succeeds.
                    // Callers setting both must set this one last if the false is meant to win.
                    if (canSeeGroupMembers != null && !(bool)canSeeGroupMembers)
                        CanSeeGroupCalls = false;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? CanSeeGroupCalls
        {
            get { return canSeeGroupCalls; }
            set
            {
                if (canSeeGroupCalls != value)
                {
                    canSeeGroupCalls = value;
                    NeedsUpdate = true;
                }
            }
        }
        /// <summary>
        /// An alias whose reads and writes go straight through ShowMyPresenceInGroup, including
        /// that setter's cascade onto ShowMyCalls.
        /// </summary>
        [Obsolete("Renamed to ShowMyPresenceInGroup")]
        public bool? ShowMyPresence
        {
            get { return ShowMyPresenceInGroup; }
            set { ShowMyPresenceInGroup = value; }
        }
        public bool? ShowMyPresenceInGroup
        {
            get { return showMyPresenceInGroup; }
            set
            {
                if (showMyPresenceInGroup != value)
                {
                    showMyPresenceInGroup = value;
                    // Same cascade as CanSeeGroupMembers: a false value forces ShowMyCalls to
                    // false, while null or true leaves ShowMyCalls unchanged.
                    if (showMyPresenceInGroup != null && !(bool)showMyPresenceInGroup)
                        ShowMyCalls = false;
                    NeedsUpdate = true;
                }
            }
        }

        public bool? ShowMyPresenceOutsideMyGroup
        {
            get { return showMyPresenceOutsideMyGroup; }
            set
            {
                if (showMyPresenceOutsideMyGroup != value)
                {
                    showMyPresenceOutsideMyGroup = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? ShowMyCalls
        {
            get { return showMyCalls; }
            set
            {
                if (showMyCalls != value)
                {
                    showMyCalls = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? PerformOperations
        {
            get { return performOperations; }
            set
            {
                if (performOperations != value)
                {
                    performOperations = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? CanBargeIn
        {
            get { return canBargeIn; }
            set
            {
                if (canBargeIn != value)
                {
                    canBargeIn = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? CanIntercom
        {
            get { return canIntercom; }
            set
            {
                if (canIntercom != value)
                {
                    canIntercom = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? AllowParking
        {
            get { return allowParking; }
            set
            {
                if (allowParking != value)
                {
                    allowParking = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? AllowIVR
        {
            get { return allowIVR; }
            set
            {
                if (allowIVR != value)
                {
                    allowIVR = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? AssignClearOperations
        {
            get { return assignClearOperations; }
            set
            {
                if (assignClearOperations != value)
                {
                    assignClearOperations = value;
                    NeedsUpdate = true;
                }
            }
        }
        public bool? CanSeeGroupRecordings
        {
            get { return canSeeGroupRecordings; }
            set
            {
                if (canSeeGroupRecordings != value)
                {
                    canSeeGroupRecordings = value;
                    NeedsUpdate = true;
                }
            }
        }
        /// <summary>
        /// Any setter sets this on a real change. Only code in this assembly can clear it; the
        /// subclasses clear it after writing their XML or after applying defaults.
        /// </summary>
        public bool NeedsUpdate { get; internal set; }

        /// <summary>
        /// Lays the values of a document rooted at role over the current flags. Each child is found
        /// by name, so child order in the XML does not matter, but the order of the blocks below
        /// does because of the setter cascades. A missing or empty child keeps the current value,
        /// so values set before the call act as defaults. bool.Parse accepts true or false in any
        /// case and throws FormatException for anything else, such as 1. Blocks already run stay
        /// applied.
        /// </summary>
        protected virtual void ParseXml(XDocument doc)
        {
            XElement role = doc.Element("role");
            // Without a role root, every flag is cleared to null and any defaults the caller set
            // are discarded. A document rooted at r also lands here.
            if (role == null)
            {
                AllowToManageCompanyBook = null;
                AllowToChangePresence = null;
                CanSeeGroupMembers = null;
                CanSeeGroupCalls = null;
                ShowMyPresenceInGroup = null;
                ShowMyPresenceOutsideMyGroup = null;
                ShowMyCalls = null;
                PerformOperations = null;
                AssignClearOperations = null;
                CanBargeIn = null;
                CanIntercom = null;
                AllowParking = null;
                AllowIVR = null;
                CanSeeGroupRecordings = null;
            }
            else
            {
                {
                    XElement rootobj = role.Element("allowToChangePresence");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            AllowToChangePresence = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("allowToManageCompanyBook");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            AllowToManageCompanyBook = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("canSeeGroupMembers");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            CanSeeGroupMembers = bool.Parse(rootobj.Value);
                    }
                }
                {
                    // This block runs after canSeeGroupMembers. With canSeeGroupMembers false and
                    // canSeeGroupCalls true, the first setter forces calls to false and this block
                    // sets it back to true, so the result is true.
                    XElement rootobj = role.Element("canSeeGroupCalls");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            CanSeeGroupCalls = bool.Parse(rootobj.Value);
                    }
                }
                {
                    // The element name showMyPresence maps to ShowMyPresenceInGroup. ToXml writes
                    // the same name, so the value round-trips.
                    XElement rootobj = role.Element("showMyPresence");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            ShowMyPresenceInGroup = bool.Parse(rootobj.Value);
                    }
                }
                {
                    // The element name showMyPresenceOutside maps to ShowMyPresenceOutsideMyGroup,
                    // matching the name ToXml writes.
                    XElement rootobj = role.Element("showMyPresenceOutside");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            ShowMyPresenceOutsideMyGroup = bool.Parse(rootobj.Value);
                    }
                }
                {
                    // This block runs after showMyPresence, so an explicit showMyCalls value here
                    // replaces the false that a false presence value forced onto it.
                    XElement rootobj = role.Element("showMyCalls");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            ShowMyCalls = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("performOperations");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            PerformOperations = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("assignClearOperations");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            AssignClearOperations = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("canBargeIn");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            CanBargeIn = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("canIntercom");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            CanIntercom = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("allowParking");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            AllowParking = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("allowIVR");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            AllowIVR = bool.Parse(rootobj.Value);
                    }
                }
                {
                    XElement rootobj = role.Element("canSeeGroupRecordings");
                    if (rootobj != null)
                    {
                        if (!string.IsNullOrEmpty(rootobj.Value))
                            CanSeeGroupRecordings = bool.Parse(rootobj.Value);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a role element with a name attribute and one child for each non-null flag.
        /// XAttribute rejects a null value, so roleName must not be null. Bool content is written
        /// as lowercase true or false, which bool.Parse in ParseXml reads back.
        /// </summary>
        protected virtual XDocument ToXml(string roleName)
        {
            XDocument doc = new XDocument(new XElement("role",new XAttribute("name",roleName)));

            XElement role = doc.Element("role");
            {
                // A null flag produces no element. Reading the document back through ParseXml
                // therefore leaves that flag at whatever it held before parsing, not at null.
                if (AllowToManageCompanyBook != null)
                    role.Add(new XElement("allowToManageCompanyBook", AllowToManageCompanyBook));
            }
            {
                if (AllowToChangePresence != null)
                    role.Add(new XElement("allowToChangePresence", AllowToChangePresence));
            }

            {
                if (CanSeeGroupMembers != null)
                    role.Add(new XElement("canSeeGroupMembers", CanSeeGroupMembers));
            }
            {
                if (CanSeeGroupCalls != null)
                    role.Add(new XElement("canSeeGroupCalls", CanSeeGroupCalls));
            }
            {
                if (ShowMyPresenceInGroup != null)
                    role.Add(new XElement("showMyPresence", ShowMyPresenceInGroup));
            }
            {
                if (ShowMyPresenceOutsideMyGroup != null)
                    role.Add(new XElement("showMyPresenceOutside", ShowMyPresenceOutsideMyGroup));
            }
            {
                if (ShowMyCalls != null)
                    role.Add(new XElement("showMyCalls", ShowMyCalls));
            }
            {
                if (PerformOperations != null)
                    role.Add(new XElement("performOperations", PerformOperations));
            }
            {
                if (AssignClearOperations != null)
                    role.Add(new XElement("assignClearOperations", AssignClearOperations));
            }
            {
                if (CanBargeIn != null)
                    role.Add(new XElement("canBargeIn", CanBargeIn));
            }
            {
                if (CanIntercom != null)
                    role.Add(new XElement("canIntercom", CanIntercom));
            }
            {
                if (AllowParking != null)
                    role.Add(new XElement("allowParking", AllowParking));
            }
            {
                if (AllowIVR != null)
                    role.Add(new XElement("allowIVR", AllowIVR));
            }
            {
                if (CanSeeGroupRecordings != null)
                    role.Add(new XElement("canSeeGroupRecordings", CanSeeGroupRecordings));
            }

            // A new document is built on every call. Callers that compare it with stored text
            // serialize it with DisableFormatting.
            return doc;
        }
        #endregion
    }
}
