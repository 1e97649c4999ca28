/*
 * Creates the base unit for the saved unit group through Catalog, naming it from the
 * ofs_baseuomname value in the target.
 */
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>Creates the base unit of the saved unit group.</summary>
    public class UnitGroupBaseUnit : OfsPlugin
    {
        public UnitGroupBaseUnit(string unsecure, string secure) : base(typeof(UnitGroupBaseUnit)) { }

        protected override void Execute(Run run)
        {
            var target = run.Context.Target();

            // When the target carries no ofs_baseuomname, the name passed to Catalog is null.
            Catalog.CreateBaseUnit(run.System, run.Context.PrimaryEntityId, target.GetAttributeValue<string>("ofs_baseuomname"));
        }
    }
}
