using System.Configuration;

namespace GalteMex.OWA
{
    /// <summary>
    /// A group of settings read from one configuration file. Clear restores the built-in state,
    /// Parse reads the file's appSettings (null when no file was loaded).
    /// </summary>
    internal abstract class BaseConfig
    {
        internal abstract void Clear();

        internal abstract void Parse(KeyValueConfigurationCollection values);
    }
}
