/*
 * Fills a work order's service territory before save from its postal code, country and service
 * account. It acts only when the target does not already carry a territory. On Create it always
 * looks one up. On Update it looks one up only when the postal code or service account changes, so
 * a change to the country alone triggers nothing.
 */
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>Fills in a work order's service territory from its postal code, country and service account.</summary>
    public class WorkOrderTerritory : OfsPlugin
    {
        public WorkOrderTerritory(string unsecure, string secure) : base(typeof(WorkOrderTerritory)) { }

        protected override void Execute(Run run)
        {
            var state = run.Context.State();
            var target = state.Target;

            // Territory already set, nothing for us to do.
            if (target == null || target.Contains("ofs_serviceterritory")) return;

            // After an Update only act on the fields that drive the lookup.
            if (run.Context.MessageName != "Create"
                && !state.Changes("ofs_postalcode") && !state.Changes("ofs_serviceaccount"))
                return;

            // The three inputs are read through the record state rather than straight from the
            // target.
            var territory = new Territories(run.System).For(
                state.Get<string>("ofs_postalcode"),
                state.Get<string>("ofs_country"),
                state.Get<EntityReference>("ofs_serviceaccount"));
            // When no territory is found, the target is left without one and the save goes ahead.
            if (territory != null)
                target["ofs_serviceterritory"] = territory;
        }
    }
}
