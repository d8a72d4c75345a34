/*
 * Wraps token containers for the MMC tree: SubcontainerProvider exposes a container and its
 * display name, and RootContainerProvider shows the same container under a display name supplied
 * by the caller.
 */
using Microsoft.ManagementConsole;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
    // implements children of Partitions
    internal class SubcontainerProvider : IContainerProvider
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SubcontainerProvider));
        private Library.TokensContainer container;
        internal SubcontainerProvider(Library.TokensContainer container)
        {
            // The container must not be null: its DisplayName is read for logging before it is
            // stored.
            log.DebugFormat("SubcontainerProvider for {0}", container.DisplayName);
            this.container = container;
        }

        public Library.TokensContainer ThisContainer { get { return container; } }

        public virtual string DisplayName { get { return container.DisplayName; } }
    }

    // implements root
    internal class RootContainerProvider : SubcontainerProvider
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RootContainerProvider));
        private string displayName;
        internal RootContainerProvider(Library.TokensContainer container, string displayName) : base(container)
        {
            this.displayName = displayName;
            log.DebugFormat("root container with overridden display name: {0}", displayName);
        }

        /// <summary>
        /// Ignores the container's own name and returns the name given to the constructor instead.
        /// </summary>
        public override string DisplayName { get { return displayName; } }
    }
}
