/*
 * Users' time zones and the platform's conversions between UTC and a zone's clock. A null zone is
 * UTC: nothing is converted.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace OpenFieldService.Plugins.Logic
{
    public sealed class TimeZones
    {
        private readonly IOrganizationService _service;

        public TimeZones(IOrganizationService service)
        {
            _service = service;
        }

        /// <summary>The user's time zone code, or null when the user has none.</summary>
        public int? UserZone(Guid userId)
        {
            var query = new QueryExpression("usersettings") { ColumnSet = new ColumnSet("timezonecode") };
            query.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
            return _service.RetrieveMultiple(query).Entities.FirstOrDefault()?.GetAttributeValue<int?>("timezonecode");
        }

        /// <summary>A user owner's zone; a team, or no owner, has none.</summary>
        public int? OwnerZone(EntityReference owner) =>
            owner?.LogicalName == "systemuser" ? UserZone(owner.Id) : null;

        public DateTime LocalNow(int? zone) => ToLocal(DateTime.UtcNow, zone);

        public DateTime ToLocal(DateTime utc, int? zone)
        {
            if (zone == null) return utc;
            return ((LocalTimeFromUtcTimeResponse)_service.Execute(new LocalTimeFromUtcTimeRequest
            {
                TimeZoneCode = zone.Value,
                UtcTime = DateTime.SpecifyKind(utc, DateTimeKind.Utc)
            })).LocalTime;
        }

        public DateTime ToUtc(DateTime local, int? zone)
        {
            if (zone == null) return DateTime.SpecifyKind(local, DateTimeKind.Utc);
            return ((UtcTimeFromLocalTimeResponse)_service.Execute(new UtcTimeFromLocalTimeRequest
            {
                TimeZoneCode = zone.Value,
                LocalTime = DateTime.SpecifyKind(local, DateTimeKind.Unspecified)
            })).UtcTime;
        }
    }
}
