/*
 * The scheduling defaults of work orders, read from their booking setup row
 * (ofs_bookingsetupmetadata for ofs_workorder, which StartingData writes). Without that row every
 * value is null.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace OpenFieldService.Plugins.Logic
{
    /// <summary>
    /// The setters are private, so only Load fills the values. An instance made any other way has
    /// every value null.
    /// </summary>
    public sealed class SchedulingSettings
    {
        public EntityReference BookingCommittedStatus { get; private set; }
        public EntityReference BookingCanceledStatus { get; private set; }
        public EntityReference BookingCompletedStatus { get; private set; }
        public EntityReference RequirementActiveStatus { get; private set; }
        public EntityReference RequirementCompletedStatus { get; private set; }
        public EntityReference RequirementCanceledStatus { get; private set; }
        /// <summary>
        /// This is null when the row has no default duration, and also when there is no row at all.
        /// </summary>
        public int? DefaultBookingDuration { get; private set; }

        public static SchedulingSettings Load(IOrganizationService service)
        {
            // The query asks for at most one row, with just the seven default columns.
            var query = new QueryExpression("ofs_bookingsetupmetadata")
            {
                ColumnSet = new ColumnSet("ofs_defaultbookingcommittedstatus", "ofs_defaultbookingcanceledstatus",
                    "ofs_defaultbookingcompletedstatus", "ofs_defaultrequirementactivestatus",
                    "ofs_defaultrequirementcompletedstatus", "ofs_defaultrequirementcanceledstatus",
                    "ofs_defaultbookingduration"),
                TopCount = 1
            };
            // The row is chosen by the table it configures, here the work order table.
            query.Criteria.AddCondition("ofs_entitylogicalname", ConditionOperator.Equal, "ofs_workorder");
            var row = service.RetrieveMultiple(query).Entities.FirstOrDefault();
            // A missing row is not an error. Callers get an instance whose statuses and duration
            // are all null and must allow for that.
            if (row == null) return new SchedulingSettings();
            // GetAttributeValue gives null for a column the row does not carry, so one missing
            // default leaves only that property null.
            return new SchedulingSettings
            {
                BookingCommittedStatus = row.GetAttributeValue<EntityReference>("ofs_defaultbookingcommittedstatus"),
                BookingCanceledStatus = row.GetAttributeValue<EntityReference>("ofs_defaultbookingcanceledstatus"),
                BookingCompletedStatus = row.GetAttributeValue<EntityReference>("ofs_defaultbookingcompletedstatus"),
                RequirementActiveStatus = row.GetAttributeValue<EntityReference>("ofs_defaultrequirementactivestatus"),
                RequirementCompletedStatus = row.GetAttributeValue<EntityReference>("ofs_defaultrequirementcompletedstatus"),
                RequirementCanceledStatus = row.GetAttributeValue<EntityReference>("ofs_defaultrequirementcanceledstatus"),
                DefaultBookingDuration = row.GetAttributeValue<int?>("ofs_defaultbookingduration")
            };
        }
    }
}
