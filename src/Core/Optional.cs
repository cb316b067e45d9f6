namespace Ralmelix.Core
{
    /// <summary>
    /// A value handed to the crash report as its extra data.
    /// </summary>
    public class Optional<T>
    {
        public T Value { get; }

        public Optional(T value)
        {
            Value = value;
        }
    }
}
