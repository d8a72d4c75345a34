/*
 * Declares the option callback delegate and the enum for how many values an option takes.
 */
namespace NDesk.Options
{
    internal delegate void OptionAction<TKey, TValue> (TKey key, TValue value);

    internal enum OptionValueType
    {
        None,
        Optional,
        Required
    };
}
