/*
 * Recomputes the top-level asset of the saved customer asset through Catalog, using the system
 * service and the tagged service. Any run the context reports as derived is skipped.
 */
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>Updates the top-level asset of the saved customer asset.</summary>
    public class CustomerAssetHierarchy : OfsPlugin
    {
        public CustomerAssetHierarchy(string unsecure, string secure) : base(typeof(CustomerAssetHierarchy)) { }

        protected override void Execute(Run run)
        {
            if (run.Context.IsDerived()) return;

            Catalog.UpdateTopLevelAsset(run.System, run.Context.PrimaryEntityId, run.Tagged);
        }
    }
}
