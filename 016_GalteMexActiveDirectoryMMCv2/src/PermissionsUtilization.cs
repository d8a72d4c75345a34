/*
 * Parses a binary DSOBJECTNAMES buffer into a list of DSOBJECT entries. The constructor reads a
 * count and fixed-size records, resolving each record's name and class offsets into strings. Each
 * DSOBJECT then splits its name, taken as a URI, into a server and a directory path.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Text;
using System.IO;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
    internal class DSOBJECT
    {
        internal DSOBJECT(int dwFlags, int dwProviderFlags, string name, string klass)
        {
            this.Flags = dwFlags;
            this.ProviderFlags = dwProviderFlags;
            this.Name = name;
            this.Class = klass;
            
            Uri uri = new Uri(name);
            this.DirectoryServer = uri.Host + ":" + uri.Port;
            this.DirectoryPath =Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        }

        internal int Flags { get; private set; }
        internal int ProviderFlags { get; private set; }
        internal string Name { get; private set; }
        internal string Class { get; private set; }

        internal string DirectoryServer { get; private set; }
        internal string DirectoryPath { get; private set; }
    }

    internal class DSOBJECTNAMES: List<DSOBJECT>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DSOBJECTNAMES));
        internal DSOBJECTNAMES(byte[] structure)
        {
            log.Debug("reading DSOBJECTNAMES structure");
            BinaryReader r = new BinaryReader(new MemoryStream(structure, false));

            r.ReadBytes(16); // skip over first 16 bytes
            // Each item record is four 32-bit values read in sequence; the string offsets count
            // from the start of the whole buffer, not from the record.
            uint cItems = r.ReadUInt32();
            for (uint i = 0; i < cItems; i++)
            {
                int dwFlags = r.ReadInt32(); // flags
                int dwProviderFlags = r.ReadInt32(); // flags
                int offsetName = r.ReadInt32(); // offset
                int offsetClass = r.ReadInt32(); // offset

                DSOBJECT o = new DSOBJECT(dwFlags, dwProviderFlags, ReadString(structure, offsetName), ReadString(structure, offsetClass));
                log.DebugFormat("  read flags1={0} flags2={1} name={2} class={3}", o.Flags, o.ProviderFlags, o.Name, o.Class);
                this.Add(o);
            }
        }

        private string ReadString(byte[] structure, int offset)
        {
            // An offset of zero means the string is absent, so null is returned.
            if (offset == 0)
                return null;

            int charCount = 0;
            // Scans two bytes at a time for a UTF-16 zero terminator; for bytes 41 00 42 00 00 00
            // at the offset, charCount ends at 2 and the result is AB.
            for (int i = offset; i < structure.Length; i += 2)
            {
                if (structure[i] == 0 && structure[i + 1] == 0)
                    break;
                charCount++;
            }
            
            return Encoding.Unicode.GetString(structure, offset, charCount * 2);
        }
    }
}
