/*
 * Holds one change to be logged: its type, property name and value, and optionally an account the
 * value was resolved to. Every constructor turns null strings into empty ones, so all fields can
 * be written to the event log without null checks.
 */
namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// Stores strings describing what to log based on an event.
	/// </summary>
	internal class AuditableChange
	{
		public ChangeType ChangeType
		{
			get;
			private set;
		}

		public string Property
		{
			get;
			private set;
		}

		public string Value
		{
			get;
			private set;
		}

		public string AssignedUsername
		{
			get;
			private set;
		}

		public string AssignedSID
		{
			get;
			private set;
		}

		/// <summary>
		/// A change is a heartbeat by exact, case-sensitive property name alone, whatever its type.
		/// </summary>
		public bool IsHeartbeat
		{
			get
			{
				return Property == "galtemexLatestHeartbeatInfo";
			}
		}

		public AuditableChange(ChangeType ChangeType, string Property, string Value, string AssignedUsername, string AssignedSID)
		{
			this.ChangeType = ChangeType;
			this.Property = Property != null ? Property : "";
			this.Value = Value != null ? Value : "";
			this.AssignedUsername = AssignedUsername != null ? AssignedUsername : "";
			this.AssignedSID = AssignedSID != null ? AssignedSID : "";
		}

		/// <summary>
		/// Chains to the type-only constructor so the assigned-account fields start empty.
		/// </summary>
		public AuditableChange(ChangeType ChangeType, string Property, string Value)
			: this(ChangeType)
		{
			this.Property = Property != null ? Property : "";
			this.Value = Value != null ? Value : "";
		}

		public AuditableChange(ChangeType ChangeType)
		{
			this.ChangeType = ChangeType;
			Property = Value = AssignedUsername = AssignedSID = "";
		}
	}
}
