using System.Linq;
using GenericUtilsNet;

namespace CrmIntegration
{
    /// <summary>
    /// Holds helpers the serializer uses when deciding whether to write optional elements.
    /// </summary>
    public static class CrmIntegrationTemplateExtensions
    {
        /// <summary>
        /// A null object and an object with all three collections empty both count as having no
        /// content.
        /// </summary>
        internal static bool HasContent(this RequestObject requestObject)
        {
            // The child arrays must not be null, which holds for default-constructed objects.
            return requestObject != null && (requestObject.Arrays.Any() || requestObject.Objects.Any() || requestObject.Values.Any());
        }
    }
}
