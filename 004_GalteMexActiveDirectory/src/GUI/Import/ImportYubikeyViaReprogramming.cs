/*
 * Importer variant for YubiKeys that holds three settings (self-assignment, typing Enter and the
 * target slot), with defaults set when it is constructed.
 */
using System;
using YubiKcomLib;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Import tokens from a YubiKey, reprogramming them in the process.
	/// </summary>
	internal class ImportYubikeyViaReprogramming : Importer
	{
        public ImportYubikeyViaReprogramming()
		{
		    this.EnableSelfAssignment = true;
		    this.TypeEnter = true;
		    this.Slot = 1;
		}
        
        public bool EnableSelfAssignment
        {
            get; set;
        }
        
        public bool TypeEnter
        {
            get; set;
        }

        private short _slot;
        public short Slot
        {
            get
            {
                return _slot;
            }
            
            set
            {
                // Only slots 1 and 2 are accepted; any other value, such as 0 or 3, throws and
                // leaves the current slot unchanged.
                if(value != 1 && value != 2)
                    throw new ArgumentOutOfRangeException();
                _slot = value;
            }
        }
        
        protected override void DoImport(ProgressCallback progressCallback)
		{   
		}
	}
}
