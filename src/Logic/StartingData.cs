/*
 * Produces the records a new set-up starts from, in a fixed order: booking statuses, requirement
 * statuses, the work order booking setup, a standard work week with its calendar rule, and the
 * global settings. The method is an iterator, so it builds fresh Entity instances on each
 * enumeration. The ids are hard-coded, and every reference between records points at those same
 * ids. Referenced records are always yielded before the records that point to them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins.Logic
{
    /// <summary>The records the scheduling and business configuration starts with: the
    /// status vocabularies, the booking setup, the standard business week and the global
    /// settings. Record ids are fixed so every set-up references one set.</summary>
    internal static class StartingData
    {
        /// <summary>
        /// Holds no state between enumerations; enumerating twice yields records with identical ids
        /// and values.
        /// </summary>
        public static IEnumerable<Entity> Records()
        {
            // Booking statuses.
            yield return new Entity("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000001"))
            {
                ["ofs_name"] = "Scheduled", ["ofs_status"] = new OptionSetValue(583120001),
                ["ofs_fieldservicestatus"] = new OptionSetValue(583120000),
                ["ofs_statuscompletesworkorder"] = true, ["ofs_statuscolor"] = "#2B88D8",
                ["ofs_description"] = "The visit is planned."
            };
            // Every booking status except Follow-up required sets ofs_statuscompletesworkorder to
            // true, the Canceled one included.
            yield return new Entity("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000002"))
            {
                ["ofs_name"] = "In Progress", ["ofs_status"] = new OptionSetValue(583120001),
                ["ofs_fieldservicestatus"] = new OptionSetValue(583120001),
                ["ofs_statuscompletesworkorder"] = true, ["ofs_statuscolor"] = "#E3008C",
                ["ofs_description"] = "The technician is working on the visit."
            };
            // Completed and Follow-up required share one ofs_fieldservicestatus value; only
            // ofs_statuscompletesworkorder tells them apart.
            yield return new Entity("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000003"))
            {
                ["ofs_name"] = "Completed", ["ofs_status"] = new OptionSetValue(583120001),
                ["ofs_fieldservicestatus"] = new OptionSetValue(583120002),
                ["ofs_statuscompletesworkorder"] = true, ["ofs_statuscolor"] = "#107C10",
                ["ofs_description"] = "The visit is done and the work is finished."
            };
            // Canceled alone has a different ofs_status value from the other four booking
            // statuses. The booking setup below names this id as its default canceled status, and
            // the first and third ids as its committed and completed defaults.
            yield return new Entity("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000004"))
            {
                ["ofs_name"] = "Canceled", ["ofs_status"] = new OptionSetValue(583120002),
                ["ofs_fieldservicestatus"] = new OptionSetValue(583120003),
                ["ofs_statuscompletesworkorder"] = true, ["ofs_statuscolor"] = "#8A8886",
                ["ofs_description"] = "The visit won't happen. Its time is released."
            };
            yield return new Entity("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000005"))
            {
                ["ofs_name"] = "Follow-up required", ["ofs_status"] = new OptionSetValue(583120001),
                ["ofs_fieldservicestatus"] = new OptionSetValue(583120002),
                // A completed visit that still needs a return visit: it does not close
                // the work order on its own.
                ["ofs_statuscompletesworkorder"] = false, ["ofs_statuscolor"] = "#8764B8",
                ["ofs_description"] = "The visit is done, but a return visit is needed."
            };

            // Each requirement status has its own ofs_status value. The booking setup's active,
            // completed and canceled requirement defaults point at these three ids, in that order,
            // so changing an id here means changing it there too.
            yield return new Entity("ofs_requirementstatus", new Guid("6f1a0002-0000-4000-8000-000000000001"))
            { ["ofs_name"] = "Active", ["ofs_status"] = new OptionSetValue(583120000) };
            yield return new Entity("ofs_requirementstatus", new Guid("6f1a0002-0000-4000-8000-000000000002"))
            { ["ofs_name"] = "Completed", ["ofs_status"] = new OptionSetValue(583120001) };
            yield return new Entity("ofs_requirementstatus", new Guid("6f1a0002-0000-4000-8000-000000000003"))
            { ["ofs_name"] = "Canceled", ["ofs_status"] = new OptionSetValue(583120002) };

            // The booking setup record for work orders: the default booking and
            // requirement statuses.
            yield return new Entity("ofs_bookingsetupmetadata", new Guid("6f1a0003-0000-4000-8000-000000000001"))
            {
                ["ofs_entitylogicalname"] = "ofs_workorder",
                ["ofs_defaultbookingcommittedstatus"] =
                    new EntityReference("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000001")),
                ["ofs_defaultbookingcanceledstatus"] =
                    new EntityReference("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000004")),
                ["ofs_defaultbookingcompletedstatus"] =
                    new EntityReference("ofs_bookingstatus", new Guid("6f1a0001-0000-4000-8000-000000000003")),
                ["ofs_defaultrequirementactivestatus"] =
                    new EntityReference("ofs_requirementstatus", new Guid("6f1a0002-0000-4000-8000-000000000001")),
                ["ofs_defaultrequirementcompletedstatus"] =
                    new EntityReference("ofs_requirementstatus", new Guid("6f1a0002-0000-4000-8000-000000000002")),
                ["ofs_defaultrequirementcanceledstatus"] =
                    new EntityReference("ofs_requirementstatus", new Guid("6f1a0002-0000-4000-8000-000000000003"))
            };

            // A seven-day week cycle starting on a Monday: Mon-Fri 08:00-16:00.
            yield return new Entity("ofs_workhourtemplate", new Guid("6f1a0004-0000-4000-8000-000000000001"))
            {
                ["ofs_name"] = "Standard week", ["ofs_repeateverydays"] = 7,
                ["ofs_cyclestart"] = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Unspecified),
                ["ofs_description"] = "Monday to Friday, 08:00–16:00."
            };
            // Covers days 1 through 5 of the template's seven-day cycle and is tied to the
            // template by the template's fixed id, so both ids must change together. The
            // template's cycle start uses DateTimeKind.Unspecified, which marks it as neither UTC
            // nor local.
            yield return new Entity("ofs_calendarrule", new Guid("6f1a0005-0000-4000-8000-000000000001"))
            {
                ["ofs_name"] = "Day 1–5 08:00–16:00", ["ofs_startday"] = 1, ["ofs_endday"] = 5,
                ["ofs_starttime"] = new OptionSetValue(583120480),
                ["ofs_endtime"] = new OptionSetValue(583120960),
                ["ofs_workhourtemplate"] = new EntityReference("ofs_workhourtemplate",
                    new Guid("6f1a0004-0000-4000-8000-000000000001"))
            };
            // The global settings record.
            yield return new Entity("ofs_fieldservicesetting", new Guid("6f1a0006-0000-4000-8000-000000000001"))
            {
                ["ofs_name"] = "Field Service Settings",
                ["ofs_generatebookingdatesxmonthsinadvance"] = 12,
                ["ofs_generateagreementwoxdaysinadvance"] = 7,
                ["ofs_agreementrecordgeneration"] = new DateTime(2000, 1, 1, 2, 0, 0, DateTimeKind.Unspecified),
                ["ofs_autogeneratewoforagreementbooking"] = true
            };
        }
    }
}
