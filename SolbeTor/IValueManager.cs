namespace SolbeTor
{
    public interface IValueManager
    {
        /// <summary>
        /// Gets value by path from the first successful provider.
        /// </summary>
        /// <param name="path">Property path in chain.</param>
        object GetByPath(params string[] path);

        /// <summary>
        /// Returns a manager where the given provider wins over existing ones.
        /// </summary>
        IValueManager With(IValueProvider provider);
    }
}
