/*
 * Passes a work order's changes on to related records after an update, comparing the "pre" and
 * "post" images. A status change can move bookings and requirements to statuses taken from
 * settings, create an invoice on posting, or reactivate requirements when a completed or cancelled
 * order reopens. Priority and territory changes are copied to every requirement, and a new primary
 * incident type creates or reuses the matching primary incident. Derived runs skip booking
 * changes, reactivation, the incident work and the sync, but still update requirement statuses,
 * invoices, priority and territory.
 */
using System;
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace OpenFieldService.Plugins
{
    /// <summary>Post-operation Update on ofs_workorder.</summary>
    public class WorkOrderPostUpdate : OfsPlugin
    {
        private const int StatusCompleted = 583120003;
        private const int StatusPosted = 583120004;
        private const int StatusCancelled = 583120005;

        public WorkOrderPostUpdate(string unsecure, string secure) : base(typeof(WorkOrderPostUpdate)) { }

        protected override void Execute(Run run)
        {
            var pre = run.Context.PreImage("pre");
            var post = run.Context.PostImage("post");

            int? statusBefore = pre?.GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value;
            int? statusAfter = post?.GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value;
            bool derived = run.Context.IsDerived();
            var workOrderId = run.Context.PrimaryEntityId;

            // At most one status branch runs per save. A missing image reads as a null status, so
            // going from null to Completed counts as a change.
            if (statusBefore != statusAfter)
            {
                if (statusAfter == StatusCancelled)
                {
                    // Cancelling moves only bookings whose status is scheduled, while completing
                    // moves every booking not yet done. Both move them to booking statuses from
                    // settings.
                    if (!derived) ChangeBookings(run, workOrderId, s => s.IsScheduled, run.Settings.Value.BookingCanceledStatus);
                    run.Requirements.SetStatusForWorkOrder(workOrderId, run.Settings.Value.RequirementCanceledStatus);
                }
                else if (statusAfter == StatusCompleted)
                {
                    if (!derived) ChangeBookings(run, workOrderId, s => !s.IsDone, run.Settings.Value.BookingCompletedStatus);
                    run.Requirements.SetStatusForWorkOrder(workOrderId, run.Settings.Value.RequirementCompletedStatus);
                }
                else if (statusAfter == StatusPosted)
                {
                    // The invoice is built with both the user and system services and is given the
                    // calling user's id.
                    new Invoices(run.User, run.System).CreateForWorkOrder(workOrderId, run.Context.UserId);
                }
                else if (!derived && (statusBefore == StatusCompleted || statusBefore == StatusCancelled))
                {
                    // Example: Completed to Open sets the order's requirements back to the active
                    // status, but a derived run leaves them as they are.
                    run.Requirements.SetStatusForWorkOrder(workOrderId, run.Settings.Value.RequirementActiveStatus);
                }
            }

            // Priority change -> copy onto every requirement; territory change -> reassign them.
            var priorityBefore = pre?.GetAttributeValue<EntityReference>("ofs_priority");
            var priorityAfter = post?.GetAttributeValue<EntityReference>("ofs_priority");
            // A cleared priority passes null on to the requirements.
            if (!RecordState.SameValue(priorityBefore, priorityAfter))
                run.Requirements.SetPriority(workOrderId, priorityAfter);

            var territoryBefore = pre?.GetAttributeValue<EntityReference>("ofs_serviceterritory");
            var territoryAfter = post?.GetAttributeValue<EntityReference>("ofs_serviceterritory");
            if (!RecordState.SameValue(territoryBefore, territoryAfter))
                run.Requirements.SetTerritory(workOrderId, territoryAfter);

            // Primary incident type change -> create or reuse the matching primary incident.
            var typeBefore = pre?.GetAttributeValue<EntityReference>("ofs_primaryincidenttype");
            var typeAfter = post?.GetAttributeValue<EntityReference>("ofs_primaryincidenttype");
            // Clearing the primary incident type creates nothing, because typeAfter must be
            // non-null.
            if (!derived && typeAfter != null && !RecordState.SameValue(typeBefore, typeAfter))
                run.Incidents.EnsurePrimaryIncident(post, typeAfter);

            // Keep the primary incident in step with the work order.
            if (!derived) run.Incidents.SyncPrimaryFromWorkOrder(workOrderId, pre, post);
        }

        /// <summary>
        /// Reads the work order's active bookings with the user service and looks up each booking
        /// status through the run's status cache. Each booking that matches is updated on its own,
        /// and only ofs_bookingstatus is written.
        /// </summary>
        private static void ChangeBookings(Run run, Guid workOrderId, Func<BookingStatusInfo, bool> which, EntityReference newStatus)
        {
            QueryExpression filter = new QueryExpression("ofs_bookableresourcebooking")
            {
                ColumnSet = new ColumnSet("ofs_bookingstatus"),
            };
            filter.Criteria.AddCondition("ofs_workorder", ConditionOperator.Equal, workOrderId);
            filter.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

            foreach (var booking in run.User.RetrieveMultiple(filter).Entities)
            {
                if (which(run.Statuses.Get(booking.GetAttributeValue<EntityReference>("ofs_bookingstatus"))))
                    run.User.Update(new Entity(booking.LogicalName, booking.Id) { ["ofs_bookingstatus"] = newStatus });
            }
        }
    }
}
