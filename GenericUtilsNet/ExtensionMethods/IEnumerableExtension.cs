namespace GenericUtilsNet.ExtensionMethods
{
    /// <summary>
    /// Placeholder: the CRM scenario processor imports this class, but uses none of its members.
    /// </summary>
    public static class IEnumerableExtension
    {
    }
}
