/*
 * Adds a GalteMexNode labelled "GalteMex (Local)" under the extended node when the snap-in
 * initializes, placing it just before the last existing child, or as the only child when there are
 * none.
 */
using GalteMex.RADIUS.SDO;
using Microsoft.ManagementConsole.Advanced;
using Microsoft.ManagementConsole;

namespace GalteMex.RADIUS.MMC
{
    [ExtendsNodeType("{4429F174-D951-4332-9098-0AE38147C39E}")]
    [SnapInSettings("{8721F647-AD3C-4c03-9CE2-2601EC7E5F20}"
        , DisplayName = "GalteMex IAS Configuration"
        , Description = "Configures the GalteMex IAS plugin"
        , Vendor = "GalteMex Inc"
    )]
    public class Win2008ServerManagerExtensionSnapin : NamespaceExtension
    {
        protected override void OnInitialize()
        {
            base.OnInitialize();

            var children = this.PrimaryNode.Children;

            if (children.Count == 0)
            {
                children.Add(new GalteMexNode("Local"));
            }
            else
            {
                // Index Count - 1 keeps the existing last child at the end.
                children.Insert(children.Count - 1, new GalteMexNode("Local"));
            }
        }
    }
}
