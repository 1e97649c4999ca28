/*
 * Tests the agreement plug-ins and custom actions end to end. Each test creates agreements,
 * booking setups and related rows through the base class's helpers, then changes a field or calls
 * an action, and reads rows back to check what the plug-ins wrote. Booking dates follow the Weekly
 * recurrence, which repeats every week on today's weekday, so date counts depend only on how many
 * days a range spans.
 */
namespace OpenFieldService.Tests;

public class AgreementTests : PlatformTest
{
    /// <summary>
    /// Option values of the agreement's ofs_systemstatus. 583120002, which the expiry test expects
    /// of an ended agreement, has no name here.
    /// </summary>
    private const int Estimate = 583120000, Active = 583120001, Canceled = 583120003;
    /// <summary>
    /// Option values of a booking date's ofs_status: new dates get Generated, and canceling the
    /// agreement moves them to DateCanceled.
    /// </summary>
    private const int Generated = 583120000, DateCanceled = 583120002;

    /// <summary>Once a week, on today's weekday.</summary>
    private static readonly string Weekly =
        $"<recurrence><pattern><period>weekly</period><weeks every='1'><days>{(int)Today.DayOfWeek}</days></weeks></pattern></recurrence>";

    /// <summary>
    /// Creates an agreement with the status as an option value and returns a reference, which the
    /// other helpers take as the parent.
    /// </summary>
    private EntityReference Agreement(int status, DateTime start, DateTime end) =>
        Ref("ofs_agreement", Create("ofs_agreement", "ofs_systemstatus", Option(status), "ofs_startdate", start, "ofs_enddate", end));

    /// <summary>
    /// Every setup is named Visit, points at the agreement and recurs Weekly; pairs appends further
    /// column and value pairs in the same alternating order Create takes.
    /// </summary>
    private EntityReference Setup(EntityReference agreement, params object[] pairs) =>
        Ref("ofs_agreementbookingsetup", Create("ofs_agreementbookingsetup", new object[]
            { "ofs_name", "Visit", "ofs_agreement", agreement, "ofs_recurrencesettings", Weekly }.Concat(pairs).ToArray()));

    /// <summary>
    /// All booking dates of the agreement, found by their ofs_agreement lookup.
    /// </summary>
    private List<Entity> Dates(EntityReference agreement) => Rows("ofs_agreementbookingdate", "ofs_agreement", agreement.Id);

    private void Settings(int monthsAhead) => Create("ofs_fieldservicesetting", "ofs_generatebookingdatesxmonthsinadvance", monthsAhead);

    [Fact]
    public void AgreementPostOperationCreatesDatesOnActivationAndCancelsThem()
    {
        // A range of 27 days gives weekly dates on days 0, 7, 14 and 21; day 28 falls after the
        // end date.
        var agreement = Agreement(Estimate, Today, Today.AddDays(27));
        Setup(agreement);

        Update("ofs_agreement", agreement.Id, "ofs_systemstatus", Option(Active));
        // Assert.Equal compares in order, so this relies on Rows returning the dates in the order
        // they were made.
        Assert.Equal(new[] { 0, 7, 14, 21 }, Dates(agreement).Select(d => (d.GetAttributeValue<DateTime>("ofs_bookingdate") - Today).Days));
        Assert.All(Dates(agreement), d => Assert.Equal(Generated, d.GetAttributeValue<OptionSetValue>("ofs_status").Value));

        Update("ofs_agreement", agreement.Id, "ofs_systemstatus", Option(Canceled));
        Assert.All(Dates(agreement), d => Assert.Equal(DateCanceled, d.GetAttributeValue<OptionSetValue>("ofs_status").Value));
        // Canceling also stamps the agreement's ofs_datecanceled with today's date.
        Assert.Equal(Today, Get("ofs_agreement", agreement.Id).GetAttributeValue<DateTime>("ofs_datecanceled"));
    }

    [Fact]
    public void AgreementBookingSetupPostOperationCreatesTheNewSetupsDates()
    {
        var agreement = Agreement(Active, Today, Today.AddDays(27));

        var setup = Setup(agreement);

        // The agreement is already active when the setup is made, so the setup's own create
        // produces the four weekly dates, found here by their ofs_bookingsetup lookup.
        Assert.Equal(4, Rows("ofs_agreementbookingdate", "ofs_bookingsetup", setup.Id).Count);
    }

    [Fact]
    public void AgreementChildPreCreateTakesTheAgreementAndTheType()
    {
        var agreement = Agreement(Estimate, Today, Today.AddDays(27));
        var type = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak", "ofs_description", "Find it", "ofs_estimatedduration", 40));

        // The incident names only the setup and the type; the asserts show the pre-create filled
        // the agreement from the setup, and the name, description and duration from the type.
        var incident = Get("ofs_agreementbookingincident", Create("ofs_agreementbookingincident",
            "ofs_agreementbookingsetup", Setup(agreement), "ofs_incidenttype", type));

        Assert.Equal(agreement.Id, incident.GetAttributeValue<EntityReference>("ofs_agreement").Id);
        Assert.Equal("Leak", incident.GetAttributeValue<string>("ofs_name"));
        Assert.Equal("Find it", incident.GetAttributeValue<string>("ofs_description"));
        Assert.Equal(40, incident.GetAttributeValue<int>("ofs_estimatedduration"));
    }

    [Fact]
    public void AgreementBookingIncidentPostCreateCopiesTheTypesItems()
    {
        var agreement = Agreement(Estimate, Today, Today.AddDays(27));
        // ofs_copyincidentitemstoagreement is set, so the post-create copies the type's product,
        // service and service task, each copy found by the agreement and named after the product
        // or task type it links to.
        var type = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak", "ofs_copyincidentitemstoagreement", true));
        Create("ofs_incidenttypeproduct", "ofs_incidenttype", type, "ofs_product", Ref("ofs_product", Create("ofs_product", "ofs_name", "Valve")));
        Create("ofs_incidenttypeservice", "ofs_incidenttype", type, "ofs_service", Ref("ofs_product", Create("ofs_product", "ofs_name", "Labour")));
        Create("ofs_incidenttypeservicetask", "ofs_incidenttype", type, "ofs_tasktype", Ref("ofs_servicetasktype", Create("ofs_servicetasktype", "ofs_name", "Check")));

        var incident = Create("ofs_agreementbookingincident", "ofs_agreementbookingsetup", Setup(agreement), "ofs_incidenttype", type);

        Assert.Equal("Valve", Assert.Single(Rows("ofs_agreementbookingproduct", "ofs_agreement", agreement.Id)).GetAttributeValue<string>("ofs_name"));
        Assert.Equal("Labour", Assert.Single(Rows("ofs_agreementbookingservice", "ofs_agreement", agreement.Id)).GetAttributeValue<string>("ofs_name"));
        Assert.Equal("Check", Assert.Single(Rows("ofs_agreementbookingservicetask", "ofs_agreement", agreement.Id)).GetAttributeValue<string>("ofs_name"));
        Assert.True(Get("ofs_agreementbookingincident", incident).GetAttributeValue<bool>("ofs_incidentitemscopied"));
    }

    [Fact]
    public void ProcessAgreementsExpiresExtendsAndHandsOver()
    {
        Settings(1);
        // Ended yesterday, so the action is expected to expire it.
        var ended = Agreement(Active, Today.AddDays(-60), Today.AddDays(-1));
        var running = Agreement(Active, Today, Today.AddDays(365));
        // ofs_autogeneratewo is what lets the action hand dates over to work orders.
        Setup(running, "ofs_autogeneratewo", true);
        // With one month ahead, the running agreement starts with weekly dates on days 0 to 28,
        // five in all.
        Assert.Equal(5, Dates(running).Count);
        // Raising the setting to two months lets the action add days 35, 42, 49 and 56, the four
        // DatesCreated, for nine dates in all.
        Update("ofs_fieldservicesetting", Rows("ofs_fieldservicesetting").Single().Id, "ofs_generatebookingdatesxmonthsinadvance", 2);

        var counts = Call("ofs_ProcessAgreements");

        // The outputs are compared as boxed ints, so an output of another numeric type would fail
        // the assertion.
        Assert.Equal(new object[] { 1, 4, 2 }, new[] { counts["AgreementsExpired"], counts["DatesCreated"], counts["DatesHandedOver"] });
        Assert.Equal(583120002, Get("ofs_agreement", ended.Id).GetAttributeValue<OptionSetValue>("ofs_systemstatus").Value);
        Assert.Equal(9, Dates(running).Count);
        Assert.Equal(2, Dates(running).Count(d => d.Contains("ofs_workorder")));
    }

    [Fact]
    public void GenerateAgreementWorkOrderBuildsTheWorkOrderOnce()
    {
        // Six days hold one weekly date, today.
        var agreement = Agreement(Active, Today, Today.AddDays(6));
        var setup = Setup(agreement, "ofs_prebookingflexibility", 2);
        var type = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak"));
        var incident = Ref("ofs_agreementbookingincident", Create("ofs_agreementbookingincident", "ofs_agreementbookingsetup", setup, "ofs_incidenttype", type));
        // The product is tied to the incident, so it should come out tied to the work-order
        // incident built from that incident.
        Create("ofs_agreementbookingproduct", "ofs_agreementbookingsetup", setup, "ofs_name", "Valve", "ofs_agreementbookingincident", incident);
        Create("ofs_agreementbookingservice", "ofs_agreementbookingsetup", setup, "ofs_name", "Labour", "ofs_duration", 30);
        var date = Assert.Single(Dates(agreement)).ToEntityReference();

        var workOrder = (Guid)Call("ofs_GenerateAgreementWorkOrder", "Target", date)["WorkOrderId"];

        var workOrderIncident = Assert.Single(Rows("ofs_workorderincident", "ofs_workorder", workOrder));
        Assert.Equal(type.Id, workOrderIncident.GetAttributeValue<EntityReference>("ofs_incidenttype").Id);
        Assert.Equal(workOrderIncident.Id, Assert.Single(Rows("ofs_workorderproduct", "ofs_workorder", workOrder)).GetAttributeValue<EntityReference>("ofs_workorderincident").Id);
        Assert.Single(Rows("ofs_workorderservice", "ofs_workorder", workOrder));
        var requirement = Assert.Single(Rows("ofs_resourcerequirement", "ofs_workorder", workOrder));
        // With a flexibility of 2 the requirement window opens two days before the booking date
        // and closes on it.
        Assert.Equal(Today.AddDays(-2), requirement.GetAttributeValue<DateTime>("ofs_fromdate"));
        Assert.Equal(Today, requirement.GetAttributeValue<DateTime>("ofs_todate"));
        // A second call returns the same work order id instead of building another one.
        Assert.Equal(workOrder, Call("ofs_GenerateAgreementWorkOrder", "Target", date)["WorkOrderId"]);
    }

    [Fact]
    public void AgreementBookingDateGenerateMakesTheWorkOrderOnceProcessingStarts()
    {
        var agreement = Agreement(Active, Today, Today.AddDays(6));
        Setup(agreement);
        var date = Assert.Single(Dates(agreement));

        // Only setting ofs_processstartedon is needed to trigger the work order; no action is
        // called.
        Update("ofs_agreementbookingdate", date.Id, "ofs_processstartedon", DateTime.UtcNow);

        var workOrder = Get("ofs_agreementbookingdate", date.Id).GetAttributeValue<EntityReference>("ofs_workorder");
        Assert.Equal(agreement.Id, Get("ofs_workorder", workOrder.Id).GetAttributeValue<EntityReference>("ofs_agreement").Id);
    }
}
