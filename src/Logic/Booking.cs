/*
 * Reads every booking status row once into a map keyed by id, then tells for each status whether a
 * booking with it counts as canceled, in progress, scheduled, completing or done. Build one
 * BookingStatuses per operation and look statuses up through Get, which never returns null.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace OpenFieldService.Plugins.Logic
{
    /// <summary>What a Booking Status means for a booking.</summary>
    public sealed class BookingStatusInfo
    {
        public Guid Id;
        public int? Status;
        public int? FieldServiceStatus;
        public bool CompletesWorkOrder;

        /// <summary>
        /// Canceled takes precedence: every other flag except IsDone first requires not canceled,
        /// so a status matching both fields reads only as canceled and done.
        /// </summary>
        public bool IsCanceled => FieldServiceStatus == 583120003 || Status == 583120002;
        public bool IsInProgress => !IsCanceled && FieldServiceStatus == 583120001;
        public bool IsScheduled => !IsCanceled && FieldServiceStatus == 583120000;
        public bool IsCompleting => !IsCanceled && FieldServiceStatus == 583120002 && CompletesWorkOrder;
        public bool IsDone => IsCanceled || FieldServiceStatus == 583120002;
    }

    public sealed class BookingStatuses
    {
        private readonly Dictionary<Guid, BookingStatusInfo> _byId = new Dictionary<Guid, BookingStatusInfo>();

        public BookingStatuses(IOrganizationService service)
        {
            var statuses = new QueryExpression("ofs_bookingstatus") { ColumnSet = new ColumnSet("ofs_status", "ofs_fieldservicestatus", "ofs_statuscompletesworkorder") };
            foreach (var e in service.RetrieveMultiple(statuses).Entities)
                _byId[e.Id] = new BookingStatusInfo
                {
                    Id = e.Id,
                    Status = e.GetAttributeValue<OptionSetValue>("ofs_status")?.Value,
                    FieldServiceStatus = e.GetAttributeValue<OptionSetValue>("ofs_fieldservicestatus")?.Value,
                    CompletesWorkOrder = e.GetAttributeValue<bool?>("ofs_statuscompletesworkorder") ?? true
                };
        }

        public BookingStatusInfo Get(EntityReference status)
        {
            // A null reference or an id not loaded by the constructor gets a fresh instance with
            // an empty Id, so callers can read its flags without a null check.
            if (status != null && _byId.TryGetValue(status.Id, out var info)) return info;
            // A missing or unknown status is treated as an active, scheduled one.
            return new BookingStatusInfo { Status = 583120001, FieldServiceStatus = 583120000, CompletesWorkOrder = true };
        }
    }
}
