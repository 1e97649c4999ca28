using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Tests;

/// <summary>Refusals reach the caller as the plug-in's message, and the refused save leaves nothing.</summary>
public class RefusalTests : PlatformTest
{
    /// <summary>
    /// Values of a work order's ofs_systemstatus used in the assertions below.
    /// </summary>
    private const int InProgress = 583120002, Completed = 583120003, Posted = 583120004, Cancelled = 583120005;

    /// <summary>
    /// Returns null when the work order has no system status, which is how a new work order reads
    /// here.
    /// </summary>
    private int? SystemStatus(Guid workOrder) => Get("ofs_workorder", workOrder).GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value;

    /// <summary>
    /// Each call creates a new resource named Ann. The extra pairs come after the defaults, so a
    /// later pair for the same column replaces the default, as the null resource and the 8:00 end
    /// time below rely on.
    /// </summary>
    private Guid Booking(EntityReference requirement, params object[] pairs) => Create("ofs_bookableresourcebooking", new object[]
        { "ofs_resourcerequirement", requirement, "ofs_resource", Ref("ofs_bookableresource", Create("ofs_bookableresource", "ofs_name", "Ann")),
          "ofs_starttime", Today.AddHours(9), "ofs_endtime", Today.AddHours(10) }.Concat(pairs).ToArray());

    [Fact]
    public void WorkOrderStatusChangesThatAreRefused()
    {
        SetUp();
        var open = Create("ofs_workorder", "ofs_name", "WO-1");
        // Posting a work order that was never completed is refused, and its status stays null
        // afterwards.
        Assert.Contains("Only a completed work order can be posted", Refusal(() => Update("ofs_workorder", open, "ofs_systemstatus", Option(Posted))));
        Assert.Null(SystemStatus(open));

        Update("ofs_workorder", open, "ofs_systemstatus", Option(Completed));
        // Completing first allows posting; after that, the move back to Completed is refused and
        // Posted stays.
        Update("ofs_workorder", open, "ofs_systemstatus", Option(Posted));
        Assert.Contains("A posted work order can't change status", Refusal(() => Update("ofs_workorder", open, "ofs_systemstatus", Option(Completed))));
        Assert.Equal(Posted, SystemStatus(open));

        var busy = Create("ofs_workorder", "ofs_name", "WO-2");
        // The new work order's single requirement is booked with booking status 2. After that the
        // work order reads as InProgress, and cancelling it is refused.
        Booking(Assert.Single(Rows("ofs_resourcerequirement", "ofs_workorder", busy)).ToEntityReference(), "ofs_bookingstatus", Status("ofs_bookingstatus", 2));
        Assert.Contains("in progress", Refusal(() => Update("ofs_workorder", busy, "ofs_systemstatus", Option(Cancelled))));
        Assert.Equal(InProgress, SystemStatus(busy));
    }

    [Fact]
    public void BookingsThatAreRefused()
    {
        SetUp();
        var requirement = Assert.Single(Rows("ofs_resourcerequirement", "ofs_workorder", Create("ofs_workorder", "ofs_name", "WO-1"))).ToEntityReference();
        // Each override breaks one rule, and the refusal text must match exactly.
        Assert.Equal("A booking needs Resource (BL05.1).", Refusal(() => Booking(requirement, "ofs_resource", null)));
        Assert.Equal("End Time must be after Start Time (BL05.1).", Refusal(() => Booking(requirement, "ofs_endtime", Today.AddHours(8))));
        // A fault from the platform inside a step comes back through PluginBase as its message.
        Assert.StartsWith("OrganizationServiceFault: ofs_resourcerequirement With Id",
            Refusal(() => Booking(Ref("ofs_resourcerequirement", Guid.NewGuid()))));
        // None of the three refused bookings left a row.
        Assert.Empty(Rows("ofs_bookableresourcebooking"));

        var ann = Create("ofs_bookableresource", "ofs_name", "Ann");
        var crew = Create("ofs_bookableresource", "ofs_name", "Crew", "ofs_resourcetype", Option(583120006));
        // Builds the action arguments for booking the given resource on the same requirement from
        // 9 to 10 today.
        object[] Book(Guid resource) => new object[] { "RequirementId", requirement.Id, "CrewId", resource, "StartTime", Today.AddHours(9), "EndTime", Today.AddHours(10) };
        // Ann was created without a resource type, and the action refuses her by name.
        Assert.Equal("Ann isn't a crew.", Refusal(() => Call("ofs_BookCrew", Book(ann))));
        // Crew has the resource type value but no members were added, so the refusal names Crew.
        Assert.StartsWith("No one is on Crew on", Refusal(() => Call("ofs_BookCrew", Book(crew))));
        // Neither refused crew booking left a booking row.
        Assert.Empty(Rows("ofs_bookableresourcebooking"));
    }

    [Fact]
    public void WorkOrdersThatAreNotGeneratedForADate()
    {
        var agreement = Ref("ofs_agreement", Create("ofs_agreement", "ofs_systemstatus", Option(583120000)));
        var setup = Ref("ofs_agreementbookingsetup", Create("ofs_agreementbookingsetup", "ofs_agreement", agreement));
        // Each call creates a new booking date for today on the same agreement and setup, with the
        // given status.
        EntityReference Date(int status) => Ref("ofs_agreementbookingdate", Create("ofs_agreementbookingdate", "ofs_agreement", agreement,
            "ofs_bookingsetup", setup, "ofs_bookingdate", Today, "ofs_status", Option(status)));

        // The agreement keeps the status it was created with. A date with status 583120002 is
        // refused as canceled, and one with 583120000 is refused because the agreement isn't
        // active.
        Assert.StartsWith("This booking date is canceled", Refusal(() => Call("ofs_GenerateAgreementWorkOrder", "Target", Date(583120002))));
        Assert.StartsWith("Work orders are generated only for Active agreements", Refusal(() => Call("ofs_GenerateAgreementWorkOrder", "Target", Date(583120000))));
        // Neither refused call produced a work order.
        Assert.Empty(Rows("ofs_workorder"));
    }

    [Fact]
    public void InspectionChangesThatAreRefused()
    {
        // The refusal message has a heading, then the problems each on a new line; here "{}" has
        // no pages. The refused create leaves no template.
        Assert.StartsWith("This inspection template can't be published yet:\nThe template has no pages.", Refusal(() =>
            Create("ofs_inspectiondefinition", "ofs_surveydefinition", "{}", "ofs_state", Option(583120001))));
        Assert.Empty(Rows("ofs_inspectiondefinition"));

        var template = Create("ofs_inspectiondefinition", "ofs_surveydefinition", InspectionTests.Survey, "ofs_state", Option(583120001));
        // Changing the survey of a published template is refused with a prompt to revise it, and
        // the stored survey is unchanged.
        Assert.StartsWith("Revise the inspection template", Refusal(() => Update("ofs_inspectiondefinition", template, "ofs_surveydefinition", "{}")));
        Assert.Equal(InspectionTests.Survey, Get("ofs_inspectiondefinition", template).GetAttributeValue<string>("ofs_surveydefinition"));

        var other = Create("ofs_inspectiondefinition", "ofs_surveydefinition", InspectionTests.Survey, "ofs_state", Option(583120001));
        var task = Create("ofs_workorderservicetask", "ofs_inspection", Ref("ofs_inspectiondefinition", template),
            "ofs_inspectionresponseid", Ref("ofs_inspectionresponse", Create("ofs_inspectionresponse", "ofs_name", "Answers")));
        // The task already has a response, so pointing it at another template is refused and its
        // inspection reference stays on the first template.
        Assert.Contains("has answers", Refusal(() => Update("ofs_workorderservicetask", task, "ofs_inspection", Ref("ofs_inspectiondefinition", other))));
        Assert.Equal(template, Get("ofs_workorderservicetask", task).GetAttributeValue<EntityReference>("ofs_inspection").Id);
    }

    [Fact]
    public void ADerivedSaveIsSeenAsDerivedAndAUsersSaveIsNot()
    {
        var derived = Create("ofs_workorder", "ofs_name", "WO-1");
        var users = Create("ofs_workorder", "ofs_name", "WO-2");

        // UpdateDerived is given true for the first work order and false for the second. Only the
        // second, handled like a user's save, gets ofs_completedon stamped.
        Service.UpdateDerived(new Entity("ofs_workorder", derived) { ["ofs_systemstatus"] = Option(Completed) }, true);
        Service.UpdateDerived(new Entity("ofs_workorder", users) { ["ofs_systemstatus"] = Option(Completed) }, false);

        Assert.False(Get("ofs_workorder", derived).Contains("ofs_completedon"));
        Assert.True(Get("ofs_workorder", users).Contains("ofs_completedon"));
    }

    [Fact]
    public void WriteAnswersDeletesTheRowOfAClearedAnswer()
    {
        var template = Create("ofs_inspectiondefinition", "ofs_surveydefinition", InspectionTests.Survey, "ofs_state", Option(583120001));
        var version = Assert.Single(Rows("ofs_inspectiondefinition", "ofs_parentinspectionid", template)).ToEntityReference();
        var response = Ref("ofs_inspectionresponse", Create("ofs_inspectionresponse", "ofs_inspectiondefinition", version,
            "ofs_status", Option(583120001), "ofs_responsejsoncontent", """{"color":"r","parts":[{"qty":"2"}]}"""));
        // The first run writes a row for color and a row for the single table row.
        Call("ofs_InspectionResponseAnswers", "Target", response);

        // The new JSON drops "color", so the second run deletes that answer's row and leaves only
        // the table row with "2".
        Update("ofs_inspectionresponse", response.Id, "ofs_responsejsoncontent", """{"parts":[{"qty":"2"}]}""");
        Call("ofs_InspectionResponseAnswers", "Target", response);

        Assert.Equal("2", Assert.Single(Rows("ofs_questionresponse", "ofs_inspectionresponseid", response.Id)).GetAttributeValue<string>("ofs_response"));
    }
}
