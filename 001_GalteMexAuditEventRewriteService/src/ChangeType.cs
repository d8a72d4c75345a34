namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// What happened to a directory object; ChangeTypes.ToString gives the text written to the audit log.
	/// </summary>
	internal enum ChangeType
	{
		CREATED,
		MOVED,
		DELETED,
		PROPERTY_WRITTEN,
		VALUE_ADDED,
		VALUE_REMOVED
	}
}
