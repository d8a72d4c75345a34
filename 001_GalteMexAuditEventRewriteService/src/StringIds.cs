namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// The access types a 566 event lists; StringIdMap maps the event's %%nnnn placeholders to them.
	/// </summary>
	internal enum StringIds
	{
		Unknown,
		DELETE,
		READ_CONTROL,
		WRITE_ACL,
		WRITER_OWNER,
		SYNCHRONISE,
		SET_OR_READ_AUDIT_ACL,
		CREATE_CHILD,
		DELETE_CHILD,
		LIST_CONTENTS,
		WRITE_SELF,
		READ_PROPERTY,
		WRITE_PROPERTY,
		DELETE_TREE,
		LIST_OBJECT,
		CONTROL_ACCESS
	}
}
