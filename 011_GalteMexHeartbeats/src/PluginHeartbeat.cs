/*
 * Decodes the status heartbeat that a RADIUS plugin leaves in the Windows registry and turns it
 * into displayable name/value lines or a single error. The static Read first checks for a global
 * named mutex that signals the plugin is running. It then reads the registry string and passes it
 * to the private constructor, which strips the prefix, Base64-decodes the rest and splits it into
 * type-length-value records keyed by type byte. Every record must be consumed exactly, and any
 * decoding failure is stored as the instance's error instead of being thrown. AddVersionInfo
 * re-encodes the decoded bytes with four extra records appended.
 */
namespace GalteMex.Heartbeats {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;
    using System.Threading;
    using log4net;

    public class PluginHeartbeat
    {
        private readonly ILog log = LogManager.GetLogger(typeof (PluginHeartbeat));
        private const string heartbeatPrefix = "V2_";
        /// <summary>
        /// Filled by the string constructor only after every record has been decoded and checked;
        /// InfoLines hides it whenever an error is set.
        /// </summary>
        private List<InfoLine> _info = new List<InfoLine>();

        public struct InfoLine
        {
            public bool Error { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }
        }

        public IEnumerable<InfoLine> InfoLines
        {
            get
            {
                // An error replaces all other lines, so callers then get exactly one line, and it
                // is marked Error.
                if(_error != null)
                {
                    yield return new InfoLine {
                        Error = true,
                        Name = "Error",
                        Value = _error.Message
                    };
                }
                else
                {
                    foreach(var info in _info)
                    {
                        yield return info;
                    }
                }
            }
        }

        public bool HasError { get { return _error != null; } }

        public HeartbeatException Error { get { return _error; } }

        private HeartbeatException _error;

        /// <summary>
        /// Type bytes of the records the constructor reads; if any is absent, the dictionary lookup
        /// throws and becomes the instance's error.
        /// </summary>
        private const byte HEARTBEAT_PLUGIN_VER_MAJOR = (byte)1;
        private const byte HEARTBEAT_PLUGIN_VER_MINOR = (byte)2;
        private const byte HEARTBEAT_PLUGIN_VER_BUILD = (byte)3;
        private const byte HEARTBEAT_PLUGIN_VER_REVISION = (byte)4;
        private const byte HEARTBEAT_PLUGIN_TIME = (byte)5;
        private const byte HEARTBEAT_PLUGIN_STARTED = (byte)6;
        private const byte HEARTBEAT_PLUGIN_RELOAD = (byte)7;
        private const byte HEARTBEAT_PLUGIN_INTERVAL = (byte)8;

        /// <summary>
        /// Raw decoded bytes; null for instances built from an error, or when Base64 decoding
        /// failed.
        /// </summary>
        private byte[] heartbeatData;

        /// <summary>
        /// Appends four 6-byte records (type, length 4, 32-bit little-endian value), which is why
        /// the stream starts at 24 bytes. Types run on from TLV_TYPE_START, so 9 gives 9, 10, 11
        /// and 12. heartbeatData must be set. An undefined Build or Revision (-1) is written as FF
        /// FF FF FF.
        /// </summary>
        public string AddVersionInfo(byte TLV_TYPE_START, Version version) {
            var arrayStream = new MemoryStream(24);
            var writer = new BinaryWriter(arrayStream);
            byte type = TLV_TYPE_START;
            AddVersionComponent(writer, type++, version.Major);
            AddVersionComponent(writer, type++, version.Minor);
            AddVersionComponent(writer, type++, version.Build);
            AddVersionComponent(writer, type++, version.Revision);

            var extended = new byte[heartbeatData.Length + arrayStream.Length];
            Array.Copy(heartbeatData, extended, heartbeatData.Length);
            // Writing left the position at the end, so it is rewound before the bytes are copied
            // out.
            arrayStream.Position = 0;
            arrayStream.Read(extended, heartbeatData.Length, (int)arrayStream.Length);
            return heartbeatPrefix + Convert.ToBase64String(extended);
        }

        private void AddVersionComponent(BinaryWriter writer, byte tlvType, int value) {
            writer.Write(tlvType);
            writer.Write((byte)4);
            writer.Write(value);
        }

        private PluginHeartbeat(string heartbeat)
        {
            try
            {
                if(!heartbeat.StartsWith(heartbeatPrefix))
                    throw new HeartbeatException("heartbeat is not V2_");
                // A remainder that is not valid Base64 throws FormatException, which the catch
                // below turns into the error.
                heartbeatData = Convert.FromBase64String(heartbeat.Substring(heartbeatPrefix.Length));
                var values = this.Read(heartbeatData);
                // ReadUInt32 needs 4 bytes, so a shorter record throws EndOfStreamException here.
                uint major = values[HEARTBEAT_PLUGIN_VER_MAJOR].ReadUInt32();
                uint minor = values[HEARTBEAT_PLUGIN_VER_MINOR].ReadUInt32();
                uint build = values[HEARTBEAT_PLUGIN_VER_BUILD].ReadUInt32();
                uint revision = values[HEARTBEAT_PLUGIN_VER_REVISION].ReadUInt32();
                var version = string.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
                // The values are Windows file times converted to local time; a negative value
                // throws.
                var last = DateTime.FromFileTime(values[HEARTBEAT_PLUGIN_TIME].ReadInt64());
                var timeStarted = DateTime.FromFileTime(values[HEARTBEAT_PLUGIN_STARTED].ReadInt64());
                var lastReload = DateTime.FromFileTime(values[HEARTBEAT_PLUGIN_RELOAD].ReadInt64());
                var interval = values[HEARTBEAT_PLUGIN_INTERVAL].ReadUInt32();
                // Elapsed milliseconds since the last heartbeat, not a timestamp; a negative value
                // means the clocks or timezones disagree.
                var now = (DateTime.Now - last).TotalMilliseconds;
                // Checked before any line is added, so a malformed heartbeat yields only the error
                // line.
                EnsureFullyRead(values);

                _info.Add(new InfoLine { Error = false, Name = "Plugin version", Value = version });
                if (now < 0)
                {
                    _info.Add(new InfoLine { Error = true, Name = "Status", Value = "Last heartbeat is in the future! (check the timezone)" });
                }
                else if (now > interval * 2)
                {
                    // Stale once more than two intervals have passed; the interval is in
                    // milliseconds, so 30000 marks it stale after 60000 ms.
                    _info.Add(new InfoLine { Error = true, Name = "Status", Value = "Last heartbeat is stale - please check the server's event log and timezone." });
                }
                else
                {
                    _info.Add(new InfoLine { Error = false, Name = "Status", Value = "OK" });
                }
                _info.Add(new InfoLine { Error = false, Name = "Last heartbeat", Value = last.ToString() });
                // Integer division truncates, so 45500 ms is shown as 45.
                _info.Add(new InfoLine { Error = false, Name = "Heartbeat interval (secs)", Value = (interval / 1000).ToString() });
                // The current time is shown in UTC RFC 1123 form, while the last heartbeat above
                // is in local time.
                _info.Add(new InfoLine { Error = false, Name = "Current time", Value = DateTime.UtcNow.ToString("R") });
            }
            catch (Exception ex)
            {
                // Any failure above, including a missing record, is kept with the original as the
                // inner exception, so this constructor does not throw.
                _error = new HeartbeatException(string.Concat(
                    "There is a problem with the heartbeats coming from the GalteMex RADIUS plugin: ", 
                    ex.Message), ex);
                
            }
        }

        private PluginHeartbeat(HeartbeatException error)
        {
            _error = error;
        }

        /// <summary>
        /// Each record is a type byte, a length byte (so at most 255 data bytes), then the data. A
        /// duplicate type throws ArgumentException at Add, and a truncated header throws
        /// EndOfStreamException. Truncated data only makes ReadBytes return fewer bytes, and that
        /// surfaces later as a failed read.
        /// </summary>
        private Dictionary<byte, BinaryReader> Read(byte[] tlv)
        {
            var values = new Dictionary<byte, BinaryReader>(10);
            var reader = new BinaryReader(new MemoryStream(tlv, false));
            while ((reader.BaseStream.Position != reader.BaseStream.Length))
            {
                byte type = reader.ReadByte();
                byte length = reader.ReadByte();
                var data = reader.ReadBytes(length);
                values.Add(type, new BinaryReader(new MemoryStream(data, false)));
                if(log.IsDebugEnabled)
                    log.DebugFormat("read type={0} len={1} value={2}", type, length, BitConverter.ToString(data));
            }
            return values;
        }

        /// <summary>
        /// Rejects records longer than what was read, such as an 8-byte version record read as one
        /// UInt32. A record with an unknown type and nonzero length also fails, because nothing
        /// ever reads it.
        /// </summary>
        private void EnsureFullyRead(Dictionary<byte, BinaryReader> values)
        {
            foreach (var kv in values)
            {
                var br = kv.Value;
                if (br.BaseStream.Position != br.BaseStream.Length)
                    throw new HeartbeatException("heartbeat data is too long for element " + kv.Key);
            }
        }

        public static PluginHeartbeat Read()
        {
            try
            {
                // Only the mutex's existence matters, so the handle is closed at once; if it is
                // not found, the plugin is reported as not running.
                var m = Mutex.OpenExisting("Global\\GalteMex_RADIUS_plugin_is_running", MutexRights.ReadPermissions);
                m.Close();
            }
            catch(WaitHandleCannotBeOpenedException)
            {
                return new PluginHeartbeat(
                    new HeartbeatException("The GalteMex RADIUS plugin is not running or has encountered an error. Please check the event logs."));
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Access denied on the mutex still means it exists, so execution continues to the
            // registry.
            var registryKey = @"SOFTWARE\GalteMex\RADIUS plugin\Status";
            // CreateSubKey opens the key or creates it, so a freshly created empty key shows up as
            // a missing value rather than a null key.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryKey, 
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key == null)
                    return new PluginHeartbeat(new HeartbeatException("The " + registryKey + " registry key could not be opened"));
                
                // A value of any type other than string is treated as missing because of the as
                // cast.
                var value = key.GetValue("Last Heartbeat") as string;
                if (value == null)
                    return new PluginHeartbeat(new HeartbeatException("The latest heartbeat message from the GalteMex RADIUS plugin could not be read.."));
                
                try
                {
                    return new PluginHeartbeat(value);
                }
                catch (FormatException)
                {
                    return new PluginHeartbeat(new HeartbeatException("The heartbeat message expected from the GalteMex RADIUS plugin is corrupt..."));
                }
            }
        }
    }
}
