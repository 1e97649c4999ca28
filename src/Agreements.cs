/*
 * Defines the plug-in steps for agreements, bookings, crews, inspections and incidents. Each class
 * is a thin adapter: it reads the execution context through Run and either hands the work to a
 * logic object or defaults fields on the target itself. Pre-operation steps write into the target
 * entity, so the platform saves those values with the record. Post-operation steps read the images
 * registered as "pre" and "post" and act on related records. Custom API steps read InputParameters
 * and answer through OutputParameters.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using System.Collections.Generic;
using System.Linq;

namespace OpenFieldService.Plugins
{
    /// <summary>
    /// Create/Update of ofs_agreement: hands the pre and post images to the agreement logic.
    /// </summary>
    public class AgreementPostOperation : OfsPlugin
    {
        /// <summary>
        /// The unsecure and secure configuration strings are accepted but not used; every step in
        /// this file follows this constructor pattern.
        /// </summary>
        public AgreementPostOperation(string unsecure, string secure) : base(typeof(AgreementPostOperation)) { }

        protected override void Execute(Run run)
        {
            run.Agreements.OnAgreementSaved(run.Context.PreImage("pre"), run.Context.PostImage("post"));
        }
    }

    /// <summary>
    /// Create/Update of ofs_agreementbookingsetup: notifies the agreement logic for the setup's agreement.
    /// </summary>
    public class AgreementBookingSetupPostOperation : OfsPlugin
    {
        public AgreementBookingSetupPostOperation(string unsecure, string secure) : base(typeof(AgreementBookingSetupPostOperation)) { }

        protected override void Execute(Run run)
        {
            var image = run.Context.PostImage("post");
            // The null-conditional reads mean that a missing post image, or a setup without an
            // agreement, does nothing instead of failing.
            var agreementRef = image?.GetAttributeValue<EntityReference>("ofs_agreement");
            if (agreementRef != null)
                run.Agreements.OnBookingSetupSaved(image.Id, agreementRef.Id);
        }
    }

    /// <summary>
    /// PreOperation Create of ofs_agreementbookingsetuplineitem and
    /// ofs_agreementbookingincident: defaults the agreement from the parent booking setup when
    /// missing, and for incidents defaults the name, description and estimated duration from
    /// the incident type (editable).
    /// </summary>
    public class AgreementChildPreCreate : OfsPlugin
    {
        public AgreementChildPreCreate(string unsecure, string secure) : base(typeof(AgreementChildPreCreate)) { }

        protected override void Execute(Run run)
        {
            var entity = run.Context.Target();

            var parentRef = entity.GetAttributeValue<EntityReference>("ofs_agreementbookingsetup");
            // The agreement is filled in only when the caller left it empty. An explicit agreement
            // is kept even if it differs from the setup's own.
            if (entity.GetAttributeValue<EntityReference>("ofs_agreement") == null && parentRef != null)
            {
                var parent = run.System.Retrieve(
                    "ofs_agreementbookingsetup", parentRef.Id, new ColumnSet("ofs_agreement"));
                // The copied value is null when the parent setup has no agreement.
                entity["ofs_agreement"] = parent.GetAttributeValue<EntityReference>("ofs_agreement");
            }

            // Line items stop here; only booking incidents receive the incident type defaults.
            if (entity.LogicalName != "ofs_agreementbookingincident") return;

            var typeRef = entity.GetAttributeValue<EntityReference>("ofs_incidenttype");
            if (typeRef == null) return;

            var type = run.System.Retrieve("ofs_incidenttype", typeRef.Id, new ColumnSet("ofs_name", "ofs_description", "ofs_estimatedduration"));
            // Each field is defaulted on its own. For example, a caller's non-empty name is kept
            // while an empty description is still filled from the type.
            if (string.IsNullOrEmpty(entity.GetAttributeValue<string>("ofs_name")))
                entity["ofs_name"] = type.GetAttributeValue<string>("ofs_name");
            if (string.IsNullOrEmpty(entity.GetAttributeValue<string>("ofs_description")))
                entity["ofs_description"] = type.GetAttributeValue<string>("ofs_description");
            // Duration uses HasValue, so an explicit 0 is kept. For the text fields, by contrast,
            // an empty string counts as missing.
            if (!entity.GetAttributeValue<int?>("ofs_estimatedduration").HasValue)
                entity["ofs_estimatedduration"] = type.GetAttributeValue<int?>("ofs_estimatedduration");
        }
    }

    /// <summary>
    /// PostOperation Create of ofs_agreementbookingincident: copies the incident type's
    /// items into the new incident.
    /// </summary>
    public class AgreementBookingIncidentPostCreate : OfsPlugin
    {
        public AgreementBookingIncidentPostCreate(string unsecure, string secure)
            : base(typeof(AgreementBookingIncidentPostCreate)) { }

        protected override void Execute(Run run)
        {
            // This runs after create, so the record exists and PrimaryEntityId holds its id.
            run.Agreements.CopyIncidentItems(run.Context.PrimaryEntityId);
        }
    }

    /// <summary>
    /// Update of ofs_agreementbookingdate: generates the work order once the process start
    /// is set on the date.
    /// </summary>
    public class AgreementBookingDateGenerate : OfsPlugin
    {
        public AgreementBookingDateGenerate(string unsecure, string secure)
            : base(typeof(AgreementBookingDateGenerate)) { }

        protected override void Execute(Run run)
        {
            var post = run.Context.PostImage("post");
            // The test reads the post image, so it passes on any update made while
            // ofs_processstartedon holds a value, not only on the update that set it.
            if (post == null || !post.GetAttributeValue<System.DateTime?>("ofs_processstartedon").HasValue)
                return; // no process start set — nothing to do

            // The flag is the only difference from the Custom API path below, which passes true.
            run.Agreements.GenerateWorkOrder(run.Context.PrimaryEntityId, byHand: false);
        }
    }

    /// <summary>
    /// "Process Agreements": expiry then generation; returns the counts.
    /// </summary>
    public class ProcessAgreements : OfsPlugin
    {
        public ProcessAgreements(string unsecure, string secure) : base(typeof(ProcessAgreements)) { }

        protected override void Execute(Run run)
        {
            var result = run.Agreements.Process();
            // These key names must match the response properties registered for the Custom API.
            run.Context.OutputParameters["AgreementsExpired"] = result.AgreementsExpired;
            run.Context.OutputParameters["DatesCreated"] = result.DatesCreated;
            run.Context.OutputParameters["DatesHandedOver"] = result.DatesHandedOver;
        }
    }

    /// <summary>
    /// "Generate Agreement Work Order" Custom API, bound to ofs_agreementbookingdate.
    /// Returns the work order id, or an empty id when none was generated.
    /// </summary>
    public class GenerateAgreementWorkOrder : OfsPlugin
    {
        public GenerateAgreementWorkOrder(string unsecure, string secure)
            : base(typeof(GenerateAgreementWorkOrder)) { }

        protected override void Execute(Run run)
        {
            var dateRef = run.Context.TargetReference();
            // A missing target reference fails the call with a readable message instead of a null
            // dereference.
            if (dateRef == null)
                throw new InvalidPluginExecutionException("Generate Work Order needs a booking date.");

            var workOrderId = run.Agreements.GenerateWorkOrder(dateRef.Id, byHand: true);
            // The output is always a Guid, even when GenerateWorkOrder returns null.
            run.Context.OutputParameters["WorkOrderId"] = workOrderId ?? System.Guid.Empty;
        }
    }

    /// <summary>
    /// PreOperation Create/Update of ofs_booking: required fields, duration, work order,
    /// default name and default status.
    /// </summary>
    public class BookingPreOperation : OfsPlugin
    {
        public BookingPreOperation(string unsecure, string secure) : base(typeof(BookingPreOperation)) { }

        /// <summary>
        /// Every entry here needs a matching key in Labels, or the error message lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly string[] Required =
            { "ofs_resourcerequirement", "ofs_resource", "ofs_starttime", "ofs_endtime" };

        private static readonly Dictionary<string, string> Labels =
            new Dictionary<string, string>
            {
                ["ofs_resourcerequirement"] = "Resource Requirement",
                ["ofs_resource"] = "Resource",
                ["ofs_starttime"] = "Start Time",
                ["ofs_endtime"] = "End Time"
            };

        protected override void Execute(Run run)
        {
            var isCreate = run.Context.MessageName == "Create";
            var state = run.Context.State();
            var entity = state.Target;

            foreach (var attr in Required)
            {
                // On create, a field is missing when no value is available for it. On update, only
                // an explicit clear in the target fails the check, so an update that leaves a
                // field out passes.
                var missing = isCreate ? state.Get<object>(attr) == null
                                       : entity.Contains(attr) && entity[attr] == null;
                if (missing)
                    throw new InvalidPluginExecutionException($"A booking needs {Labels[attr]} (BL05.1).");
            }

            var start = state.Get<System.DateTime?>("ofs_starttime");
            var end = state.Get<System.DateTime?>("ofs_endtime");
            // Duration is recomputed only when a time is supplied or changed. If either time has
            // no value, neither the order check nor the duration write runs.
            if (isCreate || state.Changes("ofs_starttime") || state.Changes("ofs_endtime"))
            {
                if (start.HasValue && end.HasValue)
                {
                    if (end.Value <= start.Value)
                        throw new InvalidPluginExecutionException("End Time must be after Start Time (BL05.1).");
                    // For example, 09:00 to 10:30 stores 90. An interval of 90.5 minutes also
                    // stores 90, because Math.Round rounds a half to the even number.
                    entity["ofs_duration"] = (int)System.Math.Round((end.Value - start.Value).TotalMinutes);
                }
            }

            // Work order follows the requirement; default the name on create.
            if (isCreate || state.Changes("ofs_resourcerequirement"))
            {
                // reqRef is not null here. On create the required-field check has already thrown
                // for a missing requirement. On update, a requirement cleared in the target has
                // already thrown.
                var reqRef = state.Get<EntityReference>("ofs_resourcerequirement");
                var requirement = run.System.Retrieve(
                    "ofs_resourcerequirement", reqRef.Id, new ColumnSet("ofs_workorder", "ofs_name"));
                var headerRef = requirement.GetAttributeValue<EntityReference>("ofs_workorder");
                // The work order is always taken from the requirement. A work order sent by the
                // caller is replaced, and the field becomes null when the requirement has none.
                entity["ofs_workorder"] = headerRef;
                // The name is only defaulted on create, and only when empty. It uses the work
                // order's name, or the requirement's name when there is no work order.
                if (isCreate && string.IsNullOrEmpty(state.Get<string>("ofs_name")))
                    entity["ofs_name"] = headerRef != null
                        ? run.System.Retrieve("ofs_workorder", headerRef.Id, new ColumnSet("ofs_name"))
                              .GetAttributeValue<string>("ofs_name")
                        : requirement.GetAttributeValue<string>("ofs_name");
            }

            // New bookings without a status get the committed status.
            if (isCreate && state.Get<EntityReference>("ofs_bookingstatus") == null)
                entity["ofs_bookingstatus"] = run.Settings.Value.BookingCommittedStatus;
        }
    }

    /// <summary>
    /// PostOperation Create/Update/Delete of ofs_booking: recalculates the work order
    /// statuses and the requirement status.
    /// </summary>
    public class BookingPostOperation : OfsPlugin
    {
        public BookingPostOperation(string unsecure, string secure) : base(typeof(BookingPostOperation)) { }

        protected override void Execute(Run run)
        {
            var pre = run.Context.PreImage("pre");
            var post = run.Context.PostImage("post");

            // Ids are collected from both images, so moving a booking to another work order or
            // requirement recalculates both the old and the new record. A booking that stayed put
            // is recalculated once, because the sets remove duplicates. On Create only the post
            // image exists, and on Delete only the pre image.
            var workOrderIds = new HashSet<System.Guid>();
            var requirementIds = new HashSet<System.Guid>();
            foreach (var image in new[] { pre, post })
            {
                var woRef = image?.GetAttributeValue<EntityReference>("ofs_workorder");
                var reqRef = image?.GetAttributeValue<EntityReference>("ofs_resourcerequirement");
                if (woRef != null) workOrderIds.Add(woRef.Id);
                if (reqRef != null) requirementIds.Add(reqRef.Id);
            }

            // All work orders are recalculated first, then the requirements. Each call is given
            // run.Statuses.
            foreach (var id in workOrderIds)
                run.WorkOrderStatus.Recalculate(id, run.Statuses);
            foreach (var id in requirementIds)
                run.Requirements.RecalculateFromBookings(id, run.Statuses);
        }
    }

    /// <summary>
    /// "Book Crew" Custom API: books the crew for the requirement in the given window.
    /// </summary>
    public class BookCrew : OfsPlugin
    {
        public BookCrew(string unsecure, string secure) : base(typeof(BookCrew)) { }

        protected override void Execute(Run run)
        {
            var inputs = run.Context.InputParameters;
            // UpdateMembers is optional: when it is absent or holds a non-bool value, it counts as
            // false.
            var updateMembers = inputs.Contains("UpdateMembers") && inputs["UpdateMembers"] is bool b && b;

            // RequirementId, CrewId, StartTime and EndTime are required: a missing one fails at
            // the indexer and a wrong type fails at the cast. ToUniversalTime treats a DateTime of
            // Unspecified kind as local time.
            var result = new Crews(run.User, run.System).Book(
                (System.Guid)inputs["RequirementId"],
                (System.Guid)inputs["CrewId"],
                ((System.DateTime)inputs["StartTime"]).ToUniversalTime(),
                ((System.DateTime)inputs["EndTime"]).ToUniversalTime(),
                updateMembers,
                run.Settings.Value, run.Statuses);

            // The ids are returned as one comma-separated string; for example, two bookings give
            // "id1,id2" and a BookingCount of 2.
            run.Context.OutputParameters["BookingIds"] =
                string.Join(",", result.BookingIds.Select(id => id.ToString()));
            run.Context.OutputParameters["BookingCount"] = result.BookingIds.Count;
            run.Context.OutputParameters["CanceledCount"] = result.Canceled;
        }
    }

    /// <summary>
    /// Before save of ofs_inspectiondefinition: template checks by the inspection logic.
    /// </summary>
    public class InspectionTemplatePreOperation : OfsPlugin
    {
        public InspectionTemplatePreOperation(string unsecure, string secure)
            : base(typeof(InspectionTemplatePreOperation)) { }

        protected override void Execute(Run run)
        {
            // A new Inspections object is built per call from the system service and the tracing
            // service. The initiating user id is passed along with the target and pre image.
            new Inspections(run.System, run.Local.TracingService).BeforeTemplateSave(
                run.Context.Target(), run.Context.PreImage("pre"), run.Context.InitiatingUserId);
        }
    }

    /// <summary>
    /// After save of ofs_inspectiondefinition: hands the pre and post images to the inspection logic.
    /// </summary>
    public class InspectionTemplatePostOperation : OfsPlugin
    {
        public InspectionTemplatePostOperation(string unsecure, string secure)
            : base(typeof(InspectionTemplatePostOperation)) { }

        protected override void Execute(Run run)
        {
            new Inspections(run.System, run.Local.TracingService).AfterTemplateSave(
                run.Context.PreImage("pre"), run.Context.PostImage("post"));
        }
    }

    /// <summary>
    /// Before save of ofs_workorderservicetask and ofs_servicetasktype: task checks by the inspection logic.
    /// </summary>
    public class ServiceTaskInspectionPreOperation : OfsPlugin
    {
        public ServiceTaskInspectionPreOperation(string unsecure, string secure)
            : base(typeof(ServiceTaskInspectionPreOperation)) { }

        protected override void Execute(Run run)
        {
            // The create flag comes from the message name, so any other message, such as Update,
            // passes false.
            new Inspections(run.System, run.Local.TracingService).BeforeTaskSave(
                run.Context.Target(), run.Context.PreImage("pre"), run.Context.MessageName == "Create");
        }
    }

    /// <summary>
    /// After save of ofs_inspectionresponse: hands the pre and post images to the inspection logic.
    /// </summary>
    public class InspectionResponseCompleted : OfsPlugin
    {
        public InspectionResponseCompleted(string unsecure, string secure)
            : base(typeof(InspectionResponseCompleted)) { }

        protected override void Execute(Run run)
        {
            new Inspections(run.System, run.Local.TracingService).AfterResponseSave(
                run.Context.PreImage("pre"), run.Context.PostImage("post"));
        }
    }

    /// <summary>
    /// Writes the answers of the targeted inspection response.
    /// </summary>
    public class InspectionResponseAnswers : OfsPlugin
    {
        public InspectionResponseAnswers(string unsecure, string secure)
            : base(typeof(InspectionResponseAnswers)) { }

        protected override void Execute(Run run)
        {
            // Without a target reference nothing is written and the call still succeeds.
            var responseRef = run.Context.TargetReference();
            if (responseRef != null)
                new Inspections(run.System, run.Local.TracingService).WriteAnswers(responseRef.Id);
        }
    }

    /// <summary>
    /// PreOperation Create of an incident: defaults Name/Description/EstimatedDuration from
    /// the type (editable), binds the primary requirement of the work order, and makes the
    /// incident primary when the work order has none.
    /// </summary>
    public class IncidentPreCreate : OfsPlugin
    {
        public IncidentPreCreate(string unsecure, string secure) : base(typeof(IncidentPreCreate)) { }

        protected override void Execute(Run run)
        {
            var entity = run.Context.Target();

            var typeRef = entity.GetAttributeValue<EntityReference>("ofs_incidenttype");
            var workOrderRef = entity.GetAttributeValue<EntityReference>("ofs_workorder");

            // These are the same independent defaults as for agreement booking incidents: text
            // fields are filled when empty, and duration is filled when it has no value.
            if (typeRef != null)
            {
                var type = run.System.Retrieve("ofs_incidenttype", typeRef.Id,
                    new ColumnSet("ofs_name", "ofs_description", "ofs_estimatedduration"));
                if (string.IsNullOrEmpty(entity.GetAttributeValue<string>("ofs_name")))
                    entity["ofs_name"] = type.GetAttributeValue<string>("ofs_name");
                if (string.IsNullOrEmpty(entity.GetAttributeValue<string>("ofs_description")))
                    entity["ofs_description"] = type.GetAttributeValue<string>("ofs_description");
                if (!entity.GetAttributeValue<int?>("ofs_estimatedduration").HasValue)
                    entity["ofs_estimatedduration"] = type.GetAttributeValue<int?>("ofs_estimatedduration");
            }

            // Without a work order, neither the requirement nor the primary flag can be resolved,
            // so the step ends after the type defaults.
            if (workOrderRef == null) return;

            // A requirement set by the caller is kept. Otherwise the work order's primary
            // requirement is bound, if one exists.
            if (entity.GetAttributeValue<EntityReference>("ofs_resourcerequirement") == null)
            {
                var primary = run.Requirements.FindPrimary(workOrderRef.Id);
                if (primary != null) entity["ofs_resourcerequirement"] = primary.ToEntityReference();
            }

            // GetAttributeValue<bool> returns false when the flag is absent. An incident created
            // without ofs_isprimary therefore becomes primary exactly when FindPrimary finds none
            // on the work order. A caller's true is kept even if another primary already exists.
            if (!entity.GetAttributeValue<bool>("ofs_isprimary") &&
                run.Incidents.FindPrimary(workOrderRef.Id) == null)
                entity["ofs_isprimary"] = true;
        }
    }
}
