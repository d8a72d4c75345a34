using Microsoft.ManagementConsole;

namespace GalteMex.RADIUS.MMC
{
    [SnapInSettings("{61BAEC3F-24B1-4104-BC63-7E950933B367}"
        , DisplayName="GalteMex IAS Configuration"
        , Description="Configures the GalteMex IAS plugin"
        , Vendor="GalteMex Inc"
    )]
    public class StandaloneSnapin : SnapIn
    {
        /// <summary>
        /// When loaded on its own, the GalteMex node is the console root.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            this.RootNode = new GalteMexNode("Local");
        }
    }
}
