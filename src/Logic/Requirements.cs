/*
 * Keeps each work order's primary resource requirement matched to the work order and its planned
 * work, and sets requirement statuses from the work order or from bookings. FindPrimary is the
 * shared lookup, so EnsurePrimary, RecalculateDuration, SetPriority and SetTerritory always act on
 * the same requirement. Each setter first reads the stored value and skips the update when nothing
 * changed. Every write goes through PluginExtensions.UpdateDerived with the _tagged flag. The
 * settings are read lazily, only on paths that need a default status or duration.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Plugins.Logic
{
    public sealed class Requirements
    {
        private readonly IOrganizationService _service;
        /// <summary>
        /// Wrapped in Lazy so the settings load on first use only; FindPrimary, SetPriority,
        /// SetTerritory and SetStatusForWorkOrder never touch them, and CalculateDuration reads
        /// them only when it finds no needs.
        /// </summary>
        private readonly Lazy<SchedulingSettings> _settings;
        /// <summary>
        /// Passed unchanged to every PluginExtensions.UpdateDerived call in this class; nothing
        /// else here reads it.
        /// </summary>
        private readonly bool _tagged;

        public Requirements(IOrganizationService service, Lazy<SchedulingSettings> settings,
            bool tagged = false)
        {
            _service = service;
            _settings = settings;
            _tagged = tagged;
        }

        /// <summary>
        /// Returns the work order's active primary requirement, or null when there is none. With no
        /// columns given, only the id is read, which is all EnsurePrimary needs. Callers that
        /// compare a field pass that field's name, so the comparison sees the stored value.
        /// </summary>
        public Entity FindPrimary(Guid workOrderId, params string[] columns)
        {
            var query = new QueryExpression("ofs_resourcerequirement")
            {
                ColumnSet = new ColumnSet(columns), TopCount = 1
            };
            query.Criteria.AddCondition("ofs_workorder", ConditionOperator.Equal, workOrderId);
            query.Criteria.AddCondition("ofs_isprimary", ConditionOperator.Equal, true);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, StateActive);
            // If several active primaries exist, TopCount 1 with this ascending order makes every
            // caller pick the same, earliest-created one.
            query.AddOrder("createdon", OrderType.Ascending);
            return _service.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        /// <summary>Every Work Order has exactly one primary requirement, which carries
        /// the priority, territory and duration. Returns it, creating one from the
        /// Work Order when missing.</summary>
        public Guid EnsurePrimary(Entity workOrder)
        {
            // An existing primary is returned as it is; none of its fields are refreshed from the
            // work order here.
            var existing = FindPrimary(workOrder.Id);
            if (existing != null) return existing.Id;
            // A new primary copies name, priority, territory and owner from the passed entity, so
            // the caller must supply those attributes; missing ones come back from
            // GetAttributeValue as null. Its duration is computed from the resource-needs stored
            // at this moment.
            var requirement = new Entity("ofs_resourcerequirement")
            {
                ["ofs_isprimary"] = true,
                ["ofs_name"] = workOrder.GetAttributeValue<string>("ofs_name"),
                ["ofs_workorder"] = workOrder.ToEntityReference(),
                ["ofs_worklocation"] =
                    new OptionSetValue(583120000),
                ["ofs_status"] = _settings.Value.RequirementActiveStatus,
                ["ofs_priority"] =
                    workOrder.GetAttributeValue<EntityReference>("ofs_priority"),
                ["ofs_territory"] =
                    workOrder.GetAttributeValue<EntityReference>("ofs_serviceterritory"),
                ["ofs_duration"] = CalculateDuration(workOrder.Id)
            };
            var owner = workOrder.GetAttributeValue<EntityReference>("ownerid");
            // Set only when present, so a null owner is never written explicitly.
            if (owner != null) requirement["ownerid"] = owner;
            return _service.Create(requirement);
        }

        /// <summary>Sum of the work order's planned resource-needs (incidents and
        /// services). Returns the setting's default booking duration when there are
        /// none.</summary>
        public int? CalculateDuration(Guid workOrderId)
        {
            // total and found are kept apart so that needs whose durations add up to 0 still count
            // as found: a single incident of 0 gives 0, not the default.
            var total = 0;
            var found = 0;
            // Each pair is an entity name and its duration column; the two column names differ and
            // are used exactly as given.
            foreach (var type in new[]
            {
                new[] {"ofs_workorderincident", "ofs_estimatedduration"},
                new[] {"ofs_workorderservice", "ofs_estimateduration"}
            })
            {
                var duration = type[1];
                var query = new QueryExpression(type[0]) {ColumnSet = new ColumnSet(duration)};
                query.Criteria.AddCondition("ofs_workorder", ConditionOperator.Equal, workOrderId);
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, StateActive);
                // The NotNull filter keeps needs without a duration out of both the sum and the
                // count. Example: incidents of 30 and 45 plus a service of 60 give 135; no needs,
                // or only needs lacking a duration, give DefaultBookingDuration.
                query.Criteria.AddCondition(duration, ConditionOperator.NotNull);
                foreach (var item in _service.RetrieveMultiple(query).Entities)
                {
                    total += item.GetAttributeValue<int>(duration);
                    found += 1;
                }
            }
            return found > 0 ? total : _settings.Value.DefaultBookingDuration;
        }

        /// <summary>Keeps the primary requirement's duration in step with the work
        /// order's planned resource-needs.</summary>
        public void RecalculateDuration(Guid workOrderId)
        {
            // A work order with no active primary is left alone and nothing is created here, so
            // EnsurePrimary must have run first for the duration to be kept.
            var requirement = FindPrimary(workOrderId, "ofs_duration");
            if (requirement == null) return;
            var duration = CalculateDuration(workOrderId);
            // Comparison of nullable ints: an unchanged value, null against null included, skips
            // the write.
            if (requirement.GetAttributeValue<int?>("ofs_duration") == duration) return;
            PluginExtensions.UpdateDerived(_service, new Entity(requirement.LogicalName, requirement.Id)
            {
                ["ofs_duration"] = duration
            }, _tagged);
        }

        /// <summary>
        /// The active state value, used in every statecode filter and in the state check of
        /// RecalculateFromBookings.
        /// </summary>
        private const int StateActive = 0;

        /// <summary>Keeps the primary requirement's priority in step with the work order.</summary>
        public void SetPriority(Guid workOrderId, EntityReference priority)
        {
            // Reads only the priority column so that RecordState.SameValue can compare the stored
            // reference with the new one and skip a redundant update; a missing primary is a
            // no-op.
            var requirement = FindPrimary(workOrderId, "ofs_priority");
            if (requirement == null ||
                RecordState.SameValue(requirement.GetAttributeValue<EntityReference>("ofs_priority"), priority))
                return;
            PluginExtensions.UpdateDerived(_service, new Entity(requirement.LogicalName, requirement.Id)
            {
                ["ofs_priority"] = priority
            }, _tagged);
        }

        /// <summary>Keeps the primary requirement's territory in step with the work order,
        /// so the planning workspace and the resource picker read one territory.</summary>
        public void SetTerritory(Guid workOrderId, EntityReference territory)
        {
            // Same pattern as SetPriority: no primary, or an equal reference, leaves the
            // requirement untouched.
            var requirement = FindPrimary(workOrderId, "ofs_territory");
            if (requirement == null ||
                RecordState.SameValue(
                    requirement.GetAttributeValue<EntityReference>("ofs_territory"),
                    territory)) return;
            PluginExtensions.UpdateDerived(_service, new Entity(requirement.LogicalName, requirement.Id)
            {
                ["ofs_territory"] = territory
            }, _tagged);
        }

        /// <summary>Reflects the work order's booking state on every requirement — a
        /// cancelled work order must not leave its requirements waiting to be planned.</summary>
        public void SetStatusForWorkOrder(Guid workOrderId, EntityReference status)
        {
            // Unlike the setters above, this covers every active requirement of the work order,
            // primary or not; SetStatus compares each one separately.
            var query = new QueryExpression("ofs_resourcerequirement")
            {
                ColumnSet = new ColumnSet("ofs_status")
            };
            query.Criteria.AddCondition("ofs_workorder", ConditionOperator.Equal, workOrderId);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, StateActive);
            foreach (var requirement in _service.RetrieveMultiple(query).Entities) SetStatus(requirement, status);
        }

        /// <summary>Recomputes a requirement's status from its bookings — a requirement
        /// is waiting to be planned until every active visit of it has been completed.</summary>
        public void RecalculateFromBookings(Guid requirementId, BookingStatuses statuses)
        {
            var requirement = _service.Retrieve("ofs_resourcerequirement",
                requirementId, new ColumnSet(
                    "ofs_status", "ofs_workorder", "statecode"));
            // Inactive requirements are left as they are; a missing statecode also yields null and
            // returns here.
            if (requirement.GetAttributeValue<OptionSetValue>("statecode")?.Value != StateActive) return;
            var workOrderRef = requirement.GetAttributeValue<EntityReference>("ofs_workorder");
            if (workOrderRef != null)
            {
                var workOrderState = _service.Retrieve("ofs_workorder", workOrderRef.Id,
                    new ColumnSet("ofs_systemstatus")).GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value;
                // The work order's system status gates the recalculation: for these three values
                // the requirement keeps its current status. 583120003 is also the value
                // WorkOrderStatus.Calculate gives when only completing visits remain. A
                // requirement without a work order skips this gate.
                if (workOrderState == 583120003
                    || workOrderState == 583120005
                    || workOrderState == 583120004) return;
            }
            var query = new QueryExpression("ofs_bookableresourcebooking")
            {
                ColumnSet = new ColumnSet("ofs_bookingstatus")
            };
            query.Criteria.AddCondition("ofs_resourcerequirement", ConditionOperator.Equal, requirementId);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, StateActive);
            // Canceled visits are dropped before the test, so they neither block completion nor
            // count as a visit.
            var activeBookings = _service.RetrieveMultiple(query).Entities
                .Select(b => statuses.Get(b.GetAttributeValue<EntityReference>("ofs_bookingstatus")))
                .Where(s => !s.IsCanceled).ToList();
            // Completed needs at least one remaining visit, with every one of them completing.
            // Example: Completed plus Canceled gives completed; Completed plus Scheduled, or no
            // visits at all, gives active.
            var status = activeBookings.Count > 0 && activeBookings.All(s => s.IsCompleting)
                ? _settings.Value.RequirementCompletedStatus
                : _settings.Value.RequirementActiveStatus;
            SetStatus(requirement, status);
        }

        private void SetStatus(Entity requirement, EntityReference status)
        {
            // No write when the stored status already matches, so repeated recalculations issue no
            // updates.
            if (RecordState.SameValue(requirement.GetAttributeValue<EntityReference>("ofs_status"), status)) return;
            PluginExtensions.UpdateDerived(_service, new Entity("ofs_resourcerequirement", requirement.Id)
            {
                ["ofs_status"] = status
            }, _tagged);
        }
    }
}
