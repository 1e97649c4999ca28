/*
 * Books a crew onto a requirement by giving each member on the crew's local day a booking of their
 * own, tagged with the crew. MembersOn reads memberships and member resources through the system
 * service, while existing bookings are read, cancelled and created through the user service. Book
 * uses the status map to ignore bookings that are already cancelled, and it takes from the
 * settings the status it writes when a member has left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Plugins.Logic
{
    public sealed class BookCrewResult
    {
        public int Canceled { get; set; }              // members no longer on the crew — their bookings cancelled
        public List<Guid> BookingIds { get; } = new List<Guid>();
    }

    public sealed class Crews
    {
        private readonly IOrganizationService _user;
        private readonly IOrganizationService _system;

        public Crews(IOrganizationService user, IOrganizationService system)
        {
            _user = user;
            _system = system;
        }

        /// <summary>The crew's active members whose membership covers the day,
        /// drivers first, then by name.</summary>
        public List<EntityReference> MembersOn(Guid crewId, DateTime day)
        {
            // Only the calendar date is compared, and Covers also cuts membership dates to their
            // date, so times of day never exclude a member.
            var date = day.Date;
            var membership = new QueryExpression("ofs_bookableresourcegroup") { ColumnSet = new ColumnSet("ofs_childresource", "ofs_fromdate", "ofs_todate", "ofs_crewmembertype") };
            membership.Criteria.AddCondition("ofs_parentresource", ConditionOperator.Equal, crewId);
            membership.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            // This is an inner join to the member resource, so inactive resources drop out even
            // when their membership row is active.
            var worker = membership.AddLink("ofs_bookableresource", "ofs_childresource", "ofs_bookableresourceid");
            worker.EntityAlias = "m";
            worker.Columns = new ColumnSet("ofs_name");
            worker.LinkCriteria.AddCondition("statecode", ConditionOperator.Equal, 0);

            return _system
                .RetrieveMultiple(membership).Entities
                .Where(r => Covers(r.GetAttributeValue<DateTime?>("ofs_fromdate"), r.GetAttributeValue<DateTime?>("ofs_todate"), date))
                .OrderBy(r => r.GetAttributeValue<OptionSetValue>("ofs_crewmembertype")?.Value == 583120000 ? 0 : 1)
                .ThenBy(r => r.GetAttributeValue<AliasedValue>("m.ofs_name")?.Value as string ?? "")
                .Select(r => r.GetAttributeValue<EntityReference>("ofs_childresource"))
                .GroupBy(r => r.Id)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// A missing bound is open. For example, a from of 3 May with no to covers 5 May, while a
        /// to of 4 May does not.
        /// </summary>
        public static bool Covers(DateTime? from, DateTime? to, DateTime day)
            => (!from.HasValue || from.Value.Date <= day.Date) && (!to.HasValue || to.Value.Date >= day.Date);

        /// <summary>Book each crew member on the day on the requirement — when updating the members, cancelling the bookings of those no longer on the crew.</summary>
        public BookCrewResult Book(Guid requirementId, Guid crewId, DateTime start, DateTime end, bool updateMembers, SchedulingSettings settings, BookingStatuses statuses)
        {
            if (end <= start) throw new InvalidPluginExecutionException("End Time must be after Start Time.");
            var crew = _system.Retrieve("ofs_bookableresource", crewId, new ColumnSet("ofs_name", "ofs_resourcetype", "ofs_timezone", "statecode"));
            if (crew.GetAttributeValue<OptionSetValue>("ofs_resourcetype")?.Value != 583120006)
                throw new InvalidPluginExecutionException(crew.GetAttributeValue<string>("ofs_name") + " isn't a crew.");
            var crewName = crew.GetAttributeValue<string>("ofs_name");
            // The day whose members are booked is the date of start after TimeZones converts it
            // for the crew's time zone setting.
            var day = new TimeZones(_system).ToLocal(start, crew.GetAttributeValue<int?>("ofs_timezone")).Date;
            var members = MembersOn(crewId, day);
            var result = new BookCrewResult();
            var bookings = new List<Entity>();

            if (updateMembers)
            {
                // Existing bookings match on crew, requirement and exact start time, so the same
                // crew booked at a different start is handled as a separate set.
                var existing = new QueryExpression("ofs_bookableresourcebooking") { ColumnSet = new ColumnSet("ofs_resource", "ofs_bookingstatus") };
                existing.Criteria.AddCondition("ofs_crew", ConditionOperator.Equal, crewId);
                existing.Criteria.AddCondition("ofs_resourcerequirement", ConditionOperator.Equal, requirementId);
                existing.Criteria.AddCondition("ofs_starttime", ConditionOperator.Equal, start);
                existing.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                bookings = _user.RetrieveMultiple(existing).Entities.Where(b => !statuses.Get(b.GetAttributeValue<EntityReference>("ofs_bookingstatus")).IsCanceled).ToList();

                var memberIds = new HashSet<Guid>(members.Select(m => m.Id));
                // Bookings whose resource has left the crew for that day are set to the settings'
                // cancel status, not deactivated.
                foreach (var booking in bookings.Where(b => !memberIds.Contains(b.GetAttributeValue<EntityReference>("ofs_resource").Id)))
                {
                    _user.Update(new Entity(booking.LogicalName, booking.Id) { ["ofs_bookingstatus"] = settings.BookingCanceledStatus });
                    result.Canceled++;
                }
            }
            else if (members.Count == 0) throw new InvalidPluginExecutionException(string.Format("No one is on {0} on {1:d MMMM yyyy}.", crewName, day));

            // Members who already hold a live booking are skipped, so with updateMembers only
            // newcomers get a booking. Without updateMembers, bookings stays empty and every
            // member is booked, and an empty crew is an error only in that mode.
            var booked = new HashSet<Guid>(bookings.Select(b => b.GetAttributeValue<EntityReference>("ofs_resource").Id));
            foreach (var member in members.Where(m => !booked.Contains(m.Id)))
                result.BookingIds.Add(_user.Create(new Entity("ofs_bookableresourcebooking")
                {
                    ["ofs_resourcerequirement"] = new EntityReference("ofs_resourcerequirement", requirementId),
                    ["ofs_resource"] = member,
                    ["ofs_starttime"] = start,
                    ["ofs_endtime"] = end,
                    ["ofs_crew"] = new EntityReference("ofs_bookableresource", crewId)
                }));
            // BookingIds lists only the bookings created in this call.
            return result;
        }
    }
}
