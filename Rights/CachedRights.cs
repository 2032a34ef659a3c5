/*
 * Builds a rights set from an XML role description. Every flag starts at the given default, values
 * found in the document are laid over it, and the role name is kept in _roleatribute.
 */
using System;
using System.Xml.Linq;

using LoggerNet;

namespace Rights
{
    // This [Obsolete] attribute makes the compiler raise an error while
    // trying to compile code that uses this class,
    // so it is kept in repo only for history
    [Obsolete("Use SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor, PhoneSystem.GetRights", true)]
    class CachedRights : BaseRights
    {
        public string _roleatribute = "";
        public CachedRights(string doc, bool? defvalue)
        {
            AllowToManageCompanyBook = defvalue;
            AllowToChangePresence = defvalue;
            CanSeeGroupMembers = defvalue;
            CanSeeGroupCalls = defvalue;
            ShowMyPresenceInGroup = defvalue;
            ShowMyPresenceOutsideMyGroup = defvalue;
            ShowMyCalls = defvalue;
            PerformOperations = defvalue;
            AssignClearOperations = defvalue;
            CanBargeIn = defvalue;
            CanIntercom = defvalue;
            AllowParking = defvalue;
            AllowIVR = defvalue;
            CanSeeGroupRecordings = defvalue;

            if (!string.IsNullOrWhiteSpace(doc))
            {
                try
                {
                    var xmldoc = XDocument.Parse(doc);
                    // The name is read before ParseXml, so a document without a role root or name
                    // attribute throws here and every flag keeps defvalue. That failure, and any
                    // later parse failure, is logged and swallowed.
                    _roleatribute = xmldoc.Element("role").Attribute("name").Value;
                    ParseXml(xmldoc);
                }
                catch(Exception ex)
                {
                    Log.Exception(ex);
                }
                
            }
        }
    }
}
