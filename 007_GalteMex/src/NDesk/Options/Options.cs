/*
 * Declares a generic key-value callback delegate and an option value-type enum.
 */
namespace NDesk.Options {
	using System.Security.Permissions;

	delegate void OptionAction <TKey, TValue> (TKey key, TValue value);

	enum OptionValueType {
		None, 
		Optional,
		Required,
	}
}
