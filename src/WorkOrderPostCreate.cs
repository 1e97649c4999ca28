/*
 * After a work order is created, reads it back with its name, priority, owner, primary incident
 * type, asset and territory. It then makes sure the work order has a primary requirement, followed
 * by a primary incident of its primary incident type.
 */
using OpenFieldService.Plugins.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace OpenFieldService.Plugins
{
    /// <summary>Post-operation Create on ofs_workorder.</summary>
    public class WorkOrderPostCreate : OfsPlugin
    {
        public WorkOrderPostCreate(string unsecure, string secure) : base(typeof(WorkOrderPostCreate)) { }

        protected override void Execute(Run run)
        {
            // The retrieved record, not the create target, is passed to both helpers, so they
            // receive every listed column.
            Entity workOrder = run.System.Retrieve("ofs_workorder", run.Context.PrimaryEntityId,
                new ColumnSet("ofs_name", "ofs_priority", "ownerid",
                              "ofs_primaryincidenttype", "ofs_customerasset", "ofs_serviceterritory"));

            run.Requirements.EnsurePrimary(workOrder);
            run.Incidents.EnsurePrimaryIncident(workOrder, workOrder.GetAttributeValue<EntityReference>("ofs_primaryincidenttype"));
        }
    }
}
