using System;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// A login token stored as a directory object, assignable to a primary user and optionally to
    /// one additional user.
    /// </summary>
    public interface IToken
    {
        AssignedUser AssignedUser { get; set; } // the primary user
        AssignedUser AdditionalAssignedUser { get; set; } // the user who can also log on with this token
        /// <summary>
        /// The raw stored id is returned even when it cannot be resolved to a user.
        /// </summary>
        string AssignedUserId { get; } // the primary user's id (need not be resolved)
        string AdditionalAssignedUserId { get; } //the additional user's id (need not be resolved)
     
        void AssignTo(Guid userGUID);
        void AssignTo(string userId); // will be parsed and resolved as necessary
        void AdditionalAssignTo(Guid userGUID);
        void AdditionalAssignTo(string userId); // will be parsed and resolved as necessary

        /// <summary>
        /// The flag chooses whether the PIN is stored so it can be recovered.
        /// </summary>
        void SetPin(string newPIN, bool useReversableEncryption);

        void ClearPin();

        void Delete();

        string Description { get; }

        /// <summary>
        /// A reason must be given; it is reported back through ReasonDisabled.
        /// </summary>
        void Disable(string requiredReason);

        string DisplayName { get; }

        string DistinguishedName { get; }

        bool IsSample { get; }

        void Enable();

        string FriendlyTokenType { get; }

        string GetNote();
        bool IsAssignable { get; }        
        bool IsPinSet { get; }
        bool IsAssigned { get; } // to the first user
        bool IsAdditionalAssigned { get; } // to the second user
        bool IsDisabled { get; }

        string RDN { get; }
         
        string ReasonDisabled { get; }
        string Serial { get; }
        string TokenId { get; }

        void SetComments(string description, string note);

        /// <summary>
        /// Free slot for callers to attach their own data, such as a UI item.
        /// </summary>
        object Tag { get; set; }


        void Unassign();
        void AdditionalUnassign();

        /// <summary>
        /// Epoch and TimeStep are the time base for time-based codes.
        /// </summary>
        uint Epoch { get; }
        int TimeStep { get; }
        bool IsDesktopToken { get; }

        /// <summary>
        /// Null where the directory holds no such timestamp.
        /// </summary>
        DateTime? Created { get; }
        DateTime? Assigned { get; }
        DateTime? Changed { get; }
    }
}
