namespace SolbeTor
{
    /// <summary>
    /// Interface to a property chain in an object.
    /// </summary>
    public interface IValueProvider
    {
        /// <summary>
        /// Returns false when the name is unknown; a true result may still carry null.
        /// </summary>
        bool TryGetValue(string path, out object value);
    }
}
