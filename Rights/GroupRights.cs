/*
 * Loads, defaults and saves the rights of one named role of a Group. Role XML returned by
 * GetRoleDescription is read with the base ParseXml. For the managers and users roles with no
 * stored description, older data kept in group properties is read in an r-rooted format instead.
 * NeedsUpdate decides whether SaveToGroup writes anything: it starts false for roles read in the
 * current format and true for roles converted from the older data. GetGroupRights(Group) returns
 * every role, and supplies managers and users for a group that has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using TCX.Configuration;



// This [Obsolete] attribute makes the compiler raise an error while
// trying to compile code that uses this class,
// so it is kept in repo only for history
namespace Rights
{
    [Obsolete("Use SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor, PhoneSystem.GetRights", true)]
    public class GroupRights : BaseRights
    {
        #region Properties
        public string Name { get; set; }
        #endregion
        #region Constructors
        /// <summary>
        /// Starts from the built-in defaults with NeedsUpdate false, so SaveToGroup writes nothing
        /// until a property changes.
        /// </summary>
        public static GroupRights CreateNewRole(string name)
        {
            return new GroupRights(name, null, true);
        }
        #endregion
        #region Read-Write
        public XDocument ToXml()
        {
            return ToXml(this.Name);
        }
        public string ToXmlString()
        {
            return ToXml(this.Name).ToString(SaveOptions.DisableFormatting);
        }
        #endregion
        #region RightsLoadParse-2.6
        /// <summary>
        /// Assigning the defaults sets NeedsUpdate, but it is then overwritten from isNew. With
        /// empty xml the defaults are the result. Malformed xml makes XDocument.Parse throw out of
        /// the constructor.
        /// </summary>
        private GroupRights(string name, string xml, bool isNew)
        {
            //defaults
            AllowToManageCompanyBook = false;
            AllowToChangePresence = false;
            CanSeeGroupMembers = false;
            CanSeeGroupCalls = false;
            ShowMyPresenceInGroup = true;
            ShowMyPresenceOutsideMyGroup = false;
            ShowMyCalls = true;
            PerformOperations = false;
            AssignClearOperations = false;
            CanBargeIn = false;
            CanIntercom = false;
            AllowParking = false;
            AllowIVR = false;
            CanSeeGroupRecordings = false;
            NeedsUpdate = !isNew;

            Name = name;

            if(string.IsNullOrEmpty(xml))
                return;
            
            XDocument doc = XDocument.Parse(xml);
                
            // Current format: ParseXml runs after NeedsUpdate is assigned, so any stored value
            // that differs from a default sets it again. A root other than role clears every flag
            // to null.
            if (isNew)
            {
                ParseXml(doc);
                return;
            }

            // Older format: each child carries an e attribute, and only the text 1 counts as
            // enabled. A child without e throws NullReferenceException. A root other than r leaves
            // the defaults.
            XElement rootobj = doc.Element("r");
            if (rootobj != null)
            {
                {
                    var obj = rootobj.Element("exd");
                    if (obj != null)
                    {
                        // One element drives both group member visibility and group call
                        // visibility.
                        var enabled = obj.Attribute("e").Value.Equals("1");
                        CanSeeGroupMembers = enabled;
                        CanSeeGroupCalls = enabled;
                    }
                }
                {
                    var obj = rootobj.Element("ops");
                    if (obj != null)
                        PerformOperations = obj.Attribute("e").Value.Equals("1");
                }
                {
                    var obj = rootobj.Element("bat");
                    if (obj != null)
                        CanBargeIn = obj.Attribute("e").Value.Equals("1");
                }
                // Parking is allowed if either parkall or unparkall is enabled. It is set to false
                // when both are absent.
                AllowParking = (rootobj.Element("parkall") != null && rootobj.Element("parkall").Attribute("e").Value.Equals("1")) ||
                               (rootobj.Element("unparkall") != null && rootobj.Element("unparkall").Attribute("e").Value.Equals("1"));
            }
        }

        public static GroupRights GetGroupRights(Group grp, string name)
        {
            /*  GroupRights.Name should here be equal to one of these roledescription names:
             >> "managers" - role of group Managers (related to group propery - ADMINISTRATORS)
             >> "users" - role of ordinary members (related to group propery - STANDARDRIGHTS)
             OR any other valid roledescription name, because GroupRights.Name should be equal to RoleDescription.Name
             when calling GroupRights.SaveToGroup(Group)
             */

            string xmlDoc = grp.GetRoleDescription(name);
            // isnew stays true when a description is stored, and for names other than the two
            // below. Those roles get plain defaults or parsed values with NeedsUpdate handled as
            // above.
            bool isnew = true;

            // for backward compatibility with 2.6
            // for these two special roles
            if (string.IsNullOrEmpty(xmlDoc))
            {
                // The comparison is ordinal and case-sensitive. For managers and users, isnew
                // becomes false even when the property is missing, so the defaults come back
                // flagged and the next SaveToGroup stores them as a role description.
                if (name.Equals("managers"))
                {
                    isnew = false;
                    var x = grp.GetPropertyValue("ASSISTANTADMINRIGHTS");
                    if (x != null)
                        xmlDoc = x;
                }
                else if (name.Equals("users"))
                {
                    isnew = false;
                    var x = grp.GetPropertyValue("ASSISTANTRIGHTS");
                    if (x != null)
                        xmlDoc = x;
                }
            }

            return new GroupRights(name, xmlDoc, isnew);
        }
        /// <summary>
        /// Builds one GroupRights for each entry in grp.Roles, and each entry reloads its
        /// description by name.
        /// </summary>
        public static List<GroupRights> GetGroupRights(Group grp)
        {
            List<GroupRights> res = new List<GroupRights>(grp.Roles.Select(x => GetGroupRights(grp, x.Name)).ToList());

            // add these two roles by default to new groups
            if (res.Count == 0)
            {
                GroupRights defManagers = new GroupRights("managers", null, true);
                GroupRights defUsers = new GroupRights("users", null, true);

                // These calls change several defaults, for managers AllowToChangePresence from
                // false to true. Both default roles therefore end with NeedsUpdate true, and their
                // first SaveToGroup writes them.
                defManagers.SetDefaultManagersRights();
                defUsers.SetDefaultUsersRights();

                res.Add(defManagers);
                res.Add(defUsers);
            }
            
            return res;
        }
        /// <summary>
        /// Sets all fourteen flags to non-null values. CanSeeGroupMembers is assigned before
        /// CanSeeGroupCalls, so a members cascade could never undo the calls value set after it.
        /// </summary>
        public void SetDefaultManagersRights()
        {
            AllowToManageCompanyBook = false;
            AllowToChangePresence = true;
            CanSeeGroupMembers = true;
            CanSeeGroupCalls = true;
            ShowMyPresenceInGroup = true;
            ShowMyPresenceOutsideMyGroup = false;
            ShowMyCalls = true;
            PerformOperations = true;
            AssignClearOperations = true;
            CanBargeIn = false;
            CanIntercom = false;
            AllowParking = false;
            AllowIVR = false;
            CanSeeGroupRecordings = false;
        }
        public void SetDefaultUsersRights()
        {
            AllowToManageCompanyBook = false;
            AllowToChangePresence = false;
            CanSeeGroupMembers = true;
            CanSeeGroupCalls = false;
            ShowMyPresenceInGroup = true;
            ShowMyPresenceOutsideMyGroup = false;
            ShowMyCalls = true;
            PerformOperations = false;
            AssignClearOperations = false;
            CanBargeIn = false;
            CanIntercom = false;
            AllowParking = false;
            AllowIVR = false;
            CanSeeGroupRecordings = false;
        }
        /// <summary>
        /// Writes this role's XML into grp.Roles only when NeedsUpdate is set and the text differs
        /// from the stored description. A replaced role is removed by name and appended, so it
        /// moves to the end of grp.Roles.
        /// </summary>
        public void SaveToGroup(Group grp)
        {
            if (!NeedsUpdate)
                return;

            var roleXmlString = ToXml(this.Name).ToString(SaveOptions.DisableFormatting);
            var rolesDescription = grp.GetRoleDescription(this.Name);
            // The serialized text is compared exactly. This relies on the stored description also
            // being saved without formatting.
            // Only this role's description is replaced; the group's other roles stay.
            if(!roleXmlString.Equals(rolesDescription))
                    grp.Roles = grp.Roles.Where(x => x.Name != Name).Append(
                        new RoleDescription
                        {
                            Name = Name,
                            RightsData = roleXmlString
                        }).ToArray();

            // Cleared whether or not a write happened.
            NeedsUpdate = false;
        }
        #endregion
    }
}
