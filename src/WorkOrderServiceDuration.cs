/*
 * Refreshes work order durations after a save by reusing the incident helper. Each work order
 * referenced by the pre or post image is recalculated once, and a missing image is simply skipped.
 */
using OpenFieldService.Plugins.Common;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>Recalculates the durations of the work orders referenced before and after the save.</summary>
    public class WorkOrderServiceDuration : OfsPlugin
    {
        public WorkOrderServiceDuration(string unsecure, string secure) : base(typeof(WorkOrderServiceDuration)) { }

        protected override void Execute(Run run)
        {
            var pre = run.Context.PreImage("pre");
            var post = run.Context.PostImage("post");

            IncidentPostOperation.RecalculateDurations(run, pre, post);
        }
    }
}
