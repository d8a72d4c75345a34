// Strongly-typed access to Icons.resx (blank placeholders for the 25 icons SnapInIcons.cs names).
namespace GalteMex.ActiveDirectory.MMCv2.Resources {
    internal class Icons {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("GalteMex.ActiveDirectory.MMCv2.Resources.Icons", typeof(Icons).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
