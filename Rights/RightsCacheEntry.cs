namespace Rights
{
    // This [Obsolete] attribute makes the compiler raise an error while
    // trying to compile code that uses this class,
    // so it is kept in repo only for history
    [System.Obsolete("Use SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor, PhoneSystem.GetRights", true)]
    class RightsCacheEntry
    {
        private string _xmldoc;
        private CachedRights _rights;
        private bool? _defvalue;
        /// <summary>
        /// Reading the role name creates the cached rights, which parses the document.
        /// </summary>
        public string RoleName
        {
            get
            {
                return Rights._roleatribute;
            }
        }

        public RightsCacheEntry(string doc, bool? defvalue)
        {
            XMLDescription = doc;
            _defvalue = defvalue;
        }

        /// <summary>
        /// Only a different document text discards the cached rights. Assigning the same text keeps
        /// the parsed object.
        /// </summary>
        public string XMLDescription
        {
            set
            {
                if (_xmldoc == null || !_xmldoc.Equals(value))
                {
                    _xmldoc = value;
                    _rights = null;
                }
            }
        }

        /// <summary>
        /// Parsed lazily on first access and reused until the XML description changes.
        /// </summary>
        public CachedRights Rights
        {
            get
            {
                return _rights ?? (_rights = new CachedRights(_xmldoc, _defvalue));
            }
        }
    }

    // This [Obsolete] attribute makes the compiler raise an error while
    // trying to compile code that uses this class,
    // so it is kept in repo only for history
    [System.Obsolete("Use SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor, PhoneSystem.GetRights", true)]
    class GroupRoleRightsCacheEntry : RightsCacheEntry
    {
        /// <summary>
        /// Group roles default every right to false when the document does not set it.
        /// </summary>
        public GroupRoleRightsCacheEntry(string doc)
            :base(doc, false)
        {
        }
    }

    // This [Obsolete] attribute makes the compiler raise an error while
    // trying to compile code that uses this class,
    // so it is kept in repo only for history
    [System.Obsolete("Use SOLLAVEX.Configuration.CommonRightsCache.RightsDescriptor, PhoneSystem.GetRights", true)]
    class MemberRightsCacheEntry : RightsCacheEntry
    {
        /// <summary>
        /// Member entries default to null, meaning no override, so the group role applies.
        /// </summary>
        public MemberRightsCacheEntry(string doc)
            : base(doc, null)
        {
        }
    }
}
