using System.Linq;
using GenericUtilsNet;

namespace CrmIntegration
{
    /// <summary>
    /// Holds helpers the serializer uses when deciding whether to write optional elements.
    /// </summary>
    public static partial class CrmIntegrationTemplateExtensions
    {
        /// <summary>
        /// A null object and an object with all three collections empty or null both count as having
        /// no content.
        /// </summary>
        internal static bool HasContent(this RequestObject requestObject)
        {
            // After loading, a kind missing from the XML leaves its array null.
            return requestObject != null && ((requestObject.Arrays?.Any() ?? false) || (requestObject.Objects?.Any() ?? false) || (requestObject.Values?.Any() ?? false));
        }
    }
}
