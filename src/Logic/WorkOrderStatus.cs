/*
 * Derives a work order's system status from the statuses of its active bookings and writes it back
 * only when it changed. Calculate holds the rule and needs no service. Recalculate loads the work
 * order and its bookings and maps each booking's status reference through BookingStatuses. It also
 * stamps a completion time when the result is 583120003.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Plugins.Logic
{
    public sealed class WorkOrderStatus
    {
        private readonly IOrganizationService _service;
        private readonly bool _tagged;

        public WorkOrderStatus(IOrganizationService service, bool tagged = false)
        {
            _service = service;
            _tagged = tagged;
        }

        /// <summary>Pure function of the work order's non-canceled bookings: any in-progress
        /// booking, or completing and scheduled ones together, means in progress; otherwise
        /// any completing means completed; otherwise any scheduled means scheduled;
        /// otherwise open.</summary>
        public static int Calculate(System.Collections.Generic.IList<BookingStatusInfo> statuses)
        {
            // Example: Completed plus Scheduled gives 583120002 through the second test; Completed
            // plus Canceled gives 583120003; an empty list, or one with only canceled entries,
            // gives 583120000.
            var active = statuses.Where(s => !s.IsCanceled).ToList();
            if (active.Any(s => s.IsInProgress)) return 583120002;
            // Some visits done and others still scheduled: the work is under way.
            if (active.Any(s => s.IsCompleting) && active.Any(s => s.IsScheduled))
                return 583120002;
            if (active.Any(s => s.IsCompleting)) return 583120003;
            if (active.Any(s => s.IsScheduled)) return 583120001;
            return 583120000;
        }

        /// <summary>Recomputes the system status from the work order's non-canceled
        /// bookings, unless it is already cancelled (terminal) or closed.</summary>
        public void Recalculate(Guid workOrderId, BookingStatuses statuses)
        {
            var current = _service.Retrieve("ofs_workorder", workOrderId,
                    new ColumnSet("ofs_systemstatus"))
                .GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value;
            // These two stored values stop the recalculation, so later booking changes never move
            // the work order off them.
            if (current == 583120005 || current == 583120004) return;
            var query = new QueryExpression("ofs_bookableresourcebooking")
            {
                ColumnSet = new ColumnSet("ofs_bookingstatus", "ofs_actualendtime")
            };
            query.Criteria.AddCondition("ofs_workorder", ConditionOperator.Equal, workOrderId);
            // Only active bookings are read; those whose status is canceled are removed inside
            // Calculate.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            var bookings = _service.RetrieveMultiple(query).Entities;
            var value = Calculate(bookings
                .Select(b => statuses.Get(b.GetAttributeValue<EntityReference>("ofs_bookingstatus"))).ToList());
            // A null current status never equals the result, so a work order without one is always
            // written.
            if (current == value) return;
            var update = new Entity("ofs_workorder", workOrderId)
            {
                ["ofs_systemstatus"] = new OptionSetValue(value)
            };
            if (value == 583120003)
            {
                // Takes the latest actual end among completing bookings. DefaultIfEmpty and Max
                // over nullable values give null when no such booking has an end time, and the
                // current UTC time is stored instead.
                var latest = bookings.Where(b => statuses.Get(
                        b.GetAttributeValue<EntityReference>("ofs_bookingstatus")).IsCompleting)
                    .Select(b => b.GetAttributeValue<DateTime?>("ofs_actualendtime"))
                    .Where(d => d.HasValue).DefaultIfEmpty().Max();
                update["ofs_completedon"] = latest ?? DateTime.UtcNow;
            }
            PluginExtensions.UpdateDerived(_service, update, _tagged);
        }
    }
}
