/*
 * Adds a GalteMexNode without a name suffix under the extended node when the snap-in initializes.
 */
using GalteMex.RADIUS.SDO;
using Microsoft.ManagementConsole.Advanced;
using Microsoft.ManagementConsole;

namespace GalteMex.RADIUS.MMC
{
    /// <summary>
    /// Extends the node type given in this attribute by adding a GalteMex node under it.
    /// </summary>
    [ExtendsNodeType("{02BBE102-6C29-11d1-9563-0060B0576642}")]
    [SnapInSettings("{BC54105B-D632-494a-97A5-D3FF21DB819D}"
        , DisplayName = "GalteMex IAS Configuration"
        , Description = "Configures the GalteMex IAS plugin"
        , Vendor = "GalteMex Inc"
    )]
    public class Win2003IASExtensionSnapin : NamespaceExtension
    {
        protected override void OnInitialize()
        {
            base.OnInitialize();

            var children = this.PrimaryNode.Children;

            if (children.Count == 0)
            {
                children.Add(new GalteMexNode());
            }
            else
            {
                // Inserts before the last existing child, so that child stays last: with three
                // children the new node goes to index 2. With no children it is simply appended.
                children.Insert(children.Count - 1, new GalteMexNode());
            }
        }
    }
}
