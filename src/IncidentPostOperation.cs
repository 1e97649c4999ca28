/*
 * Keeps work orders in step with their incidents after an incident is created, updated or deleted,
 * reading the "pre" and "post" images. An active primary incident clears the other primaries on
 * its work order when it newly becomes primary, and it mirrors its fields onto that work order. An
 * active primary that is deleted, made inactive or moved gets a replacement on its old work order. Any
 * save that can change an incident's estimated duration refreshes the duration totals. The three
 * steps run one after another and independently, through the run's Incidents and Requirements
 * helpers.
 */
using System;
using System.Collections.Generic;
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>
    /// Post-operation on ofs_incident (Create / Update / Delete).
    /// </summary>
    public class IncidentPostOperation : OfsPlugin
    {
        public IncidentPostOperation(string unsecure, string secure) : base(typeof(IncidentPostOperation)) { }

        protected override void Execute(Run run)
        {
            string message = run.Context.MessageName;
            Entity pre = run.Context.PreImage("pre");
            Entity post = run.Context.PostImage("post");
            // Whether the incident sits on another work order than before; a missing image reads as none.
            bool moved = !RecordState.SameValue(pre?.GetAttributeValue<EntityReference>("ofs_workorder"),
                                                post?.GetAttributeValue<EntityReference>("ofs_workorder"));

            // 1. A primary incident's type/description/duration/asset mirrors straight onto its work order.
            if (post != null && post.GetAttributeValue<bool>("ofs_isprimary")
                             && post.GetAttributeValue<OptionSetValue>("statecode")?.Value == 0)
            {
                // A Create has no earlier state, so a new active primary always counts as newly
                // primary. An Update counts when the pre image is missing, was not primary, was
                // inactive, or sat on another work order.
                bool becamePrimary = message == "Create"
                                   || !(pre?.GetAttributeValue<bool>("ofs_isprimary") ?? false)
                                   || pre.GetAttributeValue<OptionSetValue>("statecode")?.Value != 0
                                   || moved;
                var whose = post.GetAttributeValue<EntityReference>("ofs_workorder");

                // Only a newly primary incident that has a work order clears its siblings, so
                // re-saving an existing primary leaves the other incidents alone.
                if (becamePrimary && whose != null)
                {
                    run.Incidents.ClearOtherPrimaries(whose.Id, post.Id);
                }

                // On Update, mirroring runs only when the incident became primary or one of the
                // Mirrored columns differs between the images, so saving an unrelated field writes
                // nothing to the work order.
                if (message == "Create" || becamePrimary || MirroredFieldChanged(pre, post))
                {
                    run.Incidents.MirrorPrimaryOntoWorkOrder(post);
                }
            }

            // 2. An active primary that went away (deleted, no longer active or moved to another
            //    work order) is replaced on its old work order.
            bool wasPrimary = pre != null && pre.GetAttributeValue<bool>("ofs_isprimary")
                              && pre.GetAttributeValue<OptionSetValue>("statecode")?.Value == 0;
            // On Update a post image without an active statecode also counts as lost: a missing
            // value reads as null, and null is not 0. So does a move to another work order.
            bool lostIt = message == "Delete"
                          || (message == "Update" && (post?.GetAttributeValue<OptionSetValue>("statecode")?.Value != 0 || moved));
            var oldWorkOrder = pre?.GetAttributeValue<EntityReference>("ofs_workorder");
            // The old work order comes from the pre image, so an incident that is deleted,
            // deactivated or moved while it was primary is replaced where it used to be.
            if (wasPrimary && lostIt && oldWorkOrder != null)
            {
                run.Incidents.ReplacePrimary(oldWorkOrder.Id, pre.Id);
            }

            // 3. A non-primary incident still counts towards its work order's estimated duration, so
            //    anything but an update, and any update touching the duration, state or work order,
            //    refreshes the durations.
            bool countChanged = message != "Update"
                                || !RecordState.SameValue(pre?.GetAttributeValue<int?>("ofs_estimatedduration"),
                                                          post?.GetAttributeValue<int?>("ofs_estimatedduration"))
                                || !RecordState.SameValue(pre?.GetAttributeValue<OptionSetValue>("statecode"),
                                                          post?.GetAttributeValue<OptionSetValue>("statecode"))
                                || moved;
            // Example: an update that changes only the description skips the recalculation. Moving
            // an incident from work order A to B changes ofs_workorder, so both A and B are
            // recalculated.
            if (countChanged)
                RecalculateDurations(run, pre, post);
        }

        // Fields whose change on a primary incident is mirrored onto its work order.
        private static readonly string[] Mirrored =
        {
            "ofs_incidenttype", "ofs_description", "ofs_estimatedduration", "ofs_customerasset", "ofs_isprimary"
        };

        /// <summary>
        /// A column that is absent from an image, or a pre image that is missing altogether, is
        /// compared as null.
        /// </summary>
        private static bool MirroredFieldChanged(Entity pre, Entity post) =>
            Array.Exists(Mirrored, c =>
                !RecordState.SameValue(pre?.Contains(c) == true ? pre[c] : null,
                                       post.Contains(c) == true ? post[c] : null));

        /// <summary>Recalculates the durations of every work order an incident was attached to before or after this save.</summary>
        internal static void RecalculateDurations(Run run, Entity pre, Entity post)
        {
            // The set makes a work order named in both images recalculate once. A null image, or
            // an incident with no work order, adds nothing.
            var workOrders = new HashSet<Guid>();
            foreach (var incident in new[] { pre, post })
            {
                var workOrder = incident?.GetAttributeValue<EntityReference>("ofs_workorder");
                if (workOrder != null)
                    workOrders.Add(workOrder.Id);
            }
            foreach (var id in workOrders)
                run.Requirements.RecalculateDuration(id);
        }
    }
}
