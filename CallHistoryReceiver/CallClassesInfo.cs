/*
 * Classifies a number as Local, National, Mobile or International by matching it against prefix
 * and length rules read from the S_REPORTERCONFIG statistics of the phone system. GetCallClass
 * loads the rules lazily and caches them. Phone-system notifications only raise flags. An update
 * to S_REPORTERCONFIG causes a reload on the next lookup, and a deletion of CFGSERVER also forces
 * the statistics to be initialized again before that reload.
 */
using System.Linq;
using GenericUtilsNet;
using TCX.Configuration;

namespace CallHistoryReceiver
{
    public class CallClassesInfo
    {
        const string S_REPORTERCONFIG = "S_REPORTERCONFIG";

        private CallClassDescription[] _callClasses = new CallClassDescription[0];
        private IPhoneSystem _phoneSystem;

        private bool _needReload = true;
        private bool _needInitialize = true;

        public enum CallClass
        {
            Unknown = -1,
            Local = 0,
            National = 1,
            Mobile = 2,
            International = 3,
        }

        public CallClassesInfo(IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
            _phoneSystem.Updated += _phoneSystem_Updated;
            _phoneSystem.Deleted += _phoneSystem_Deleted;
        }

        void _phoneSystem_Deleted(object sender, NotificationEventArgs e)
        {
            if (e.EntityName == "CFGSERVER")
            {
                _needReload = true;
                _needInitialize = true;
            }
        }

		void _phoneSystem_Updated(object sender, NotificationEventArgs e)
		{
			if (e.EntityName == S_REPORTERCONFIG)
			{
			    _needReload = true;
			}
		}

        /// <summary>
        /// Rebuilds the four descriptions in the fixed order Local, National, Mobile,
        /// International, each from the statistics entry of that name; the order matters because
        /// GetCallClass takes the first match. The flag is cleared even when nothing was reloaded.
        /// </summary>
        private void Load()
        {
            if (_needReload)
            {
                InitializeStatistic();
                _callClasses = new Statistics[]
                    {
                        _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "Local"),
                        _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "National"),
                        _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "Mobile"),
                        _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "International")
                    }
                    .Select(x => new CallClassDescription(x)).ToArray();
            }

            _needReload = false;
        }

        /// <summary>
        /// Initializes the S_REPORTERCONFIG statistics through PhoneSystem.Root, disposing the
        /// returned disposer at once via the empty using block; it runs again only after a
        /// CFGSERVER deletion sets _needInitialize.
        /// </summary>
        private void InitializeStatistic()
        {
            if (_needInitialize)
            {
                using (PhoneSystem.Root.InitializeStatistics(S_REPORTERCONFIG).GetDisposer())
                { }
            }
            _needInitialize = false;
        }

        public CallClassDescription[] CallClasses
        {
            get { return _callClasses; }
        }

        /// <summary>
        /// Reads the cached array without calling Load, so before the first GetCallClass it is
        /// empty and First throws InvalidOperationException; it also throws when no description has
        /// the requested class.
        /// </summary>
        public CallClassDescription this[CallClass callClass]
        {
            get { return CallClasses.First(x => x.Class == callClass); }
        }

        /// <summary>
        /// If both Local and Mobile rules accept a number, Local is returned because it comes
        /// first; a number accepted by no description yields Unknown.
        /// </summary>
        public CallClass GetCallClass(string dn)
        {
            Load();
            var description = _callClasses.FirstOrDefault(x => x.IsClass(dn));
            if (description == null)
            {
                return CallClass.Unknown;
            }
            return description.Class;
        }

        public class CallClassDescription
        {
            private const string CALLCLASS_PREFIX = "prefix";
            private const string CALLCLASS_LENGTH = "length";
            private const string CALLCLASS_TYPE = "rule_type";

            public CallClass Class { get; private set; } = CallClass.Unknown;
            public string[] Prefixes { get; set; } = new string[0];
            public int[] Lengthes { get; set; } = new int[0];

            /// <summary>
            /// Any exception stops parsing, is logged, and leaves the remaining properties at their
            /// defaults; an unparsable rule_type keeps Class Unknown with no prefixes or lengths,
            /// so that description matches nothing.
            /// </summary>
            internal CallClassDescription(Statistics statistics)
            {
                try
                {
                    Class = (CallClass)int.Parse(statistics[CALLCLASS_TYPE]);
                    var prefixes = statistics[CALLCLASS_PREFIX].Trim();
                    if (!string.IsNullOrEmpty(prefixes))
                    {
                        Prefixes = ParseStringList(prefixes);
                    }
                    var lengthes = statistics[CALLCLASS_LENGTH];
                    if (!string.IsNullOrEmpty(lengthes))
                    {
                        Lengthes = ParseIntList(lengthes);
                    }
                }
                catch
                {
                    Log<CHReceiver>.Error("Call type is invalid or not specified {0}", Class.ToString());
                }
            }

            private string[] ParseStringList(string rangesString)
            {
                return rangesString.Split(',').Select(x => x.Trim()).ToArray();
            }

            private int[] ParseIntList(string rangesString)
            {
                return rangesString.Split(',').Select(x => int.Parse(x)).ToArray();
            }

            private bool HasPrefixes
            {
                get { return Prefixes.Length != 0; }
            }

            private bool HasLengthes
            {
                get { return Lengthes.Length != 0; }
            }

            /// <summary>
            /// Every configured rule kind must hold: with prefixes {"8"} and lengths {11},
            /// "81234567890" matches but "8123456" does not; with only prefixes the length is
            /// ignored, and with neither list nothing matches.
            /// </summary>
            public bool IsClass(string dn)
            {
                dn = dn.Trim(); //remove whitespaces

                if (HasPrefixes && HasLengthes)
                {
                    return CheckPrefix(dn) && CheckLength(dn);
                }
                if (HasPrefixes)
                {
                    return CheckPrefix(dn);
                }
                return HasLengthes && CheckLength(dn);
            }

            private bool CheckLength(string dn)
            {
                return Lengthes.Contains(dn.Length);
            }

            private bool CheckPrefix(string dn)
            {
                return Prefixes.Any(x => dn.StartsWith(x));
            }
        }
    }
}
