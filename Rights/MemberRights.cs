/*
 * Holds one group member's rights overrides and the group role they fall back on. The overrides
 * and the role name live in the member's RoleTag as role XML. When RoleTag is empty, the role is
 * chosen from the group's ADMINISTRATORS property and no overrides are set. UpdateMember writes
 * the XML back when it changed, and CreateRealTimeRightsSnapshot merges the overrides with the
 * role into resolved values.
 */
using System;
using System.Xml.Linq;

using TCX.Configuration;


// This [Obsolete] attribute makes the compiler raise an error while
// trying to compile code that uses this class,
// so it is kept in repo only for history
namespace Rights
{
    [Obsolete("Use SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor, PhoneSystem.GetRights", true)]
    public class MemberRights : BaseRights
    {
        #region Constructors and stuff
        private GroupRights myRole;
        public GroupRights GroupRole
        {
            get { return myRole; }
            // Sets NeedsUpdate on every assignment, even of the same role, because the role name
            // is written into the member's XML.
            set
            {
                this.myRole = value;
                NeedsUpdate = true;
            }
        }
        private MemberRights(GroupMember gm)
        {
            NeedsUpdate = false;
                // An empty RoleTag yields managers only when the member's DN number equals the n
                // attribute of some dn element under r in ADMINISTRATORS, otherwise users.
                // NeedsUpdate is set so that UpdateMember records the chosen role.
                if (string.IsNullOrEmpty(gm.RoleTag))
                {
                    NeedsUpdate = true;
                    string grpRole = "users";
                    var prop = gm.Group.GetPropertyValue("ADMINISTRATORS");
                    if (!string.IsNullOrEmpty(prop))
                    {
                        XDocument propDoc = XDocument.Parse(prop);
                        if (propDoc.Element("r") != null)
                            foreach (XElement x in propDoc.Element("r").Elements("dn"))
                            {
                                // Exact string comparison. A dn element without an n attribute
                                // throws NullReferenceException.
                                if (gm.DN.Number.Equals(x.Attribute("n").Value))
                                {
                                    grpRole = "managers";
                                    break;
                                }
                            }
                    }

                    myRole = GroupRights.GetGroupRights(gm.Group, grpRole);
                }
                else
                {
                    // A RoleTag without a role root or name attribute throws
                    // NullReferenceException, and malformed text throws from Parse. Neither is
                    // caught here.
                    XDocument doc = XDocument.Parse(gm.RoleTag);
                    var rolename = doc.Element("role").Attribute("name").Value;
                    myRole = GroupRights.GetGroupRights(gm.Group, rolename);
                    // The fields start null, so any override present in the tag counts as a change
                    // and sets NeedsUpdate. UpdateMember then writes only if the text differs.
                    ParseXml(doc);
                }
        }
        public static MemberRights GetMemberRights(GroupMember gm)
        {
            return new MemberRights(gm);
        }
        #endregion
        #region Read-write
        public XDocument ToXml()
        {
            return ToXml(myRole.Name);
        }
        public string ToXmlString()
        {
            return ToXml(myRole.Name).ToString(SaveOptions.DisableFormatting);
        }
        /// <summary>
        /// GroupRole must be non-null, since the role name comes from it. NeedsUpdate is cleared
        /// whether or not RoleTag was written.
        /// </summary>
        public void UpdateMember(GroupMember gm)
        {
            if (NeedsUpdate)
            {
                string newval = ToXml().ToString(SaveOptions.DisableFormatting);
                if (!newval.Equals(gm.RoleTag))
                    gm.RoleTag = ToXml().ToString(SaveOptions.DisableFormatting);

                NeedsUpdate = false;
            }
        }
        #endregion
        /// <summary>
        /// Null everywhere means every right comes from the group role, and HasOverrides becomes
        /// false.
        /// </summary>
        public void Reset()
        {
            SetAllTo(null);
        }
        /// <summary>
        /// With val false, CanSeeGroupMembers and ShowMyPresenceInGroup are set after the flags
        /// they cascade onto. Those flags are already false, so the cascade changes nothing.
        /// </summary>
        public void SetAllTo(bool? val)
        {
            AllowToManageCompanyBook = val;
            AllowToChangePresence = val;
            AllowIVR = val;
            AllowParking = val;
            CanBargeIn = val;
            CanIntercom = val;
            CanSeeGroupCalls = val;
            CanSeeGroupMembers = val;
            PerformOperations = val;
            AssignClearOperations = val;
            ShowMyCalls = val;
            ShowMyPresenceInGroup = val;
            ShowMyPresenceOutsideMyGroup = val;
            CanSeeGroupRecordings = val;
        }

        public bool HasOverrides
        {
            get
            {
                if (AllowToManageCompanyBook != null) return true;
                if (AllowToChangePresence != null) return true;
                if (AllowIVR != null) return true;
                if (AllowParking != null) return true;
                if (CanBargeIn != null) return true;
                if (CanIntercom != null) return true;
                if (CanSeeGroupCalls != null) return true;
                if (CanSeeGroupMembers != null) return true;
                if (PerformOperations != null) return true;
                if (AssignClearOperations != null) return true;
                if (ShowMyCalls != null) return true;
                if (ShowMyPresenceInGroup != null) return true;
                if (ShowMyPresenceOutsideMyGroup != null) return true;
                if (CanSeeGroupRecordings != null) return true;

                return false;
            }
        }

        public BaseRights CreateRealTimeRightsSnapshot()
        {
            return new RealTimeRights(this);
        }

        /// <summary>
        /// Resolves each right to the member's value when it is set, otherwise to the role's value.
        /// Value throws InvalidOperationException if the role also holds null for that right.
        /// Example: member CanBargeIn null and role CanBargeIn true gives true. The setters still
        /// cascade. CanSeeGroupCalls is assigned before CanSeeGroupMembers, so a member override
        /// CanSeeGroupCalls true with role CanSeeGroupMembers false ends as false. ShowMyCalls and
        /// ShowMyPresenceInGroup behave the same way.
        /// </summary>
        internal class RealTimeRights : BaseRights
        {
            public RealTimeRights(MemberRights mr)
            {
                AllowToChangePresence = mr.AllowToChangePresence != null ? mr.AllowToChangePresence.Value : mr.GroupRole.AllowToChangePresence.Value;
                AllowToManageCompanyBook = mr.AllowToManageCompanyBook != null?mr.AllowToManageCompanyBook.Value:mr.GroupRole.AllowToManageCompanyBook.Value;
                AllowIVR = mr.AllowIVR != null ? mr.AllowIVR.Value : mr.GroupRole.AllowIVR.Value;
                AllowParking = mr.AllowParking != null ? mr.AllowParking.Value : mr.GroupRole.AllowParking.Value;
                CanBargeIn = mr.CanBargeIn != null ? mr.CanBargeIn.Value : mr.GroupRole.CanBargeIn.Value;
                CanIntercom = mr.CanIntercom != null ? mr.CanIntercom.Value : mr.GroupRole.CanIntercom.Value;
                CanSeeGroupCalls = mr.CanSeeGroupCalls != null? mr.CanSeeGroupCalls.Value:mr.GroupRole.CanSeeGroupCalls.Value;
                CanSeeGroupMembers = mr.CanSeeGroupMembers != null? mr.CanSeeGroupMembers.Value:mr.GroupRole.CanSeeGroupMembers.Value;
                PerformOperations = mr.PerformOperations != null?mr.PerformOperations.Value:mr.GroupRole.PerformOperations.Value;
                AssignClearOperations = mr.AssignClearOperations != null ? mr.AssignClearOperations.Value : mr.GroupRole.AssignClearOperations.Value;
                ShowMyCalls = mr.ShowMyCalls != null? mr.ShowMyCalls.Value:mr.GroupRole.ShowMyCalls.Value;
                ShowMyPresenceInGroup = mr.ShowMyPresenceInGroup != null ? mr.ShowMyPresenceInGroup.Value : mr.GroupRole.ShowMyPresenceInGroup.Value;
                ShowMyPresenceOutsideMyGroup = mr.ShowMyPresenceOutsideMyGroup != null ? mr.ShowMyPresenceOutsideMyGroup.Value : mr.GroupRole.ShowMyPresenceOutsideMyGroup.Value;
                CanSeeGroupRecordings = mr.CanSeeGroupRecordings != null ? mr.CanSeeGroupRecordings.Value : mr.GroupRole.CanSeeGroupRecordings.Value;
            }
        }
    }
}
