/*
 * Checks and stamps system status changes on a work order before the update is saved. Extra fields
 * are written into the target so they save with the same update. A posted status is final, and
 * only a completed order can be posted. Cancelling is refused while an active booking is in
 * progress. Leaving Completed or Cancelled for any status other than Completed resets the order to
 * Open and clears the closure fields, and completing stamps the completion time. Each rule returns
 * early, so only the first one that matches applies.
 */
using System;
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace OpenFieldService.Plugins
{
    /// <summary>Pre-operation Update on ofs_workorder: validates and stamps system status changes.</summary>
    public class WorkOrderPreUpdate : OfsPlugin
    {
        private const int StatusOpen = 583120000;
        private const int StatusCompleted = 583120003;
        private const int StatusPosted = 583120004;
        private const int StatusCancelled = 583120005;

        public WorkOrderPreUpdate(string unsecure, string secure) : base(typeof(WorkOrderPreUpdate)) { }

        protected override void Execute(Run run)
        {
            var state = run.Context.State();
            // Updates that do not touch ofs_systemstatus return at once, so none of the rules
            // below run.
            if (!state.Changes("ofs_systemstatus")) return;

            int? before = state.ChoiceBefore("ofs_systemstatus");
            int? requested = state.Choice("ofs_systemstatus");
            var target = state.Target;

            // This check comes before the derived-save exit, so no save of any kind can move a
            // posted work order.
            if (before == StatusPosted)
            {
                throw new InvalidPluginExecutionException("This work order is posted. A posted work order can't change status (BL14.5).");
            }

            if (requested == StatusPosted)
            {
                // Example: Open requested as Posted throws. A missing earlier status also throws,
                // because null is not Completed. Completed requested as Posted stamps the closer
                // as the calling user and the close time as UTC now.
                if (before != StatusCompleted)
                    throw new InvalidPluginExecutionException($"Only a completed work order can be posted (BL14.1).");

                target["ofs_closedby"] = new EntityReference("systemuser", run.Context.UserId);
                target["ofs_timeclosed"] = DateTime.UtcNow;
                return;
            }

            // A derived save stops here.
            if (run.Context.IsDerived()) return;

            if (requested == StatusCancelled)
            {
                // The booking check uses the system service and a status lookup; see
                // HasBookingInProgress.
                if (HasBookingInProgress(run, state.Id))
                    throw new InvalidPluginExecutionException("A booking on this work order is in progress. Finish or cancel it before canceling the work order (BL07.1).");

                target["ofs_closedby"] = new EntityReference("systemuser", run.Context.UserId);
                target["ofs_timeclosed"] = DateTime.UtcNow;
                return;
            }

            // A completed or cancelled work order that moves to anything but Completed reopens.
            if ((before == StatusCompleted || before == StatusCancelled)
                && requested != StatusCompleted)
            {
                target["ofs_systemstatus"] = new OptionSetValue(StatusOpen);
                target["ofs_closedby"] = null;
                target["ofs_timeclosed"] = null;
                return;
            }

            if (requested == StatusCompleted)
                target["ofs_completedon"] = DateTime.UtcNow;
        }

        /// <summary>
        /// Reads the work order's active bookings with the system service and asks the run's status
        /// cache whether each booking status is in progress. It returns true at the first match and
        /// false when none match or there are no bookings.
        /// </summary>
        private static bool HasBookingInProgress(Run run, Guid workOrderId)
        {
            QueryExpression filter = new QueryExpression("ofs_bookableresourcebooking")
            {
                ColumnSet = new ColumnSet("ofs_bookingstatus"),
            };
            filter.Criteria.AddCondition("ofs_workorder", ConditionOperator.Equal, workOrderId);
            filter.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

            foreach (var booking in run.System.RetrieveMultiple(filter).Entities)
            {
                if (run.Statuses.Get(booking.GetAttributeValue<EntityReference>("ofs_bookingstatus")).IsInProgress)
                    return true;
            }
            return false;
        }
    }
}
