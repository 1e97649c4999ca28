/*
 * Tests the booking plug-ins and the crew-booking action. Each test calls SetUp, creates a work
 * order, takes the one resource requirement that creating it produced, books resources against
 * that requirement and reads back what the plug-ins filled in or changed. Booking and requirement
 * status rows are picked by number with Status.
 */
namespace OpenFieldService.Tests;

public class BookingTests : PlatformTest
{
    /// <summary>
    /// Option value of ofs_resourcetype that the test gives to the crew resource.
    /// </summary>
    private const int Crew = 583120006;

    /// <summary>
    /// Creating a work order must produce exactly one resource requirement, or Assert.Single fails
    /// here.
    /// </summary>
    private (Guid WorkOrder, EntityReference Requirement) WorkOrder(string name = "WO-1")
    {
        var workOrder = Create("ofs_workorder", "ofs_name", name);
        return (workOrder, Assert.Single(Rows("ofs_resourcerequirement", "ofs_workorder", workOrder)).ToEntityReference());
    }

    private EntityReference Resource(string name, params object[] pairs) =>
        Ref("ofs_bookableresource", Create("ofs_bookableresource", new object[] { "ofs_name", name }.Concat(pairs).ToArray()));

    [Fact]
    public void BookingPreOperationFillsDurationWorkOrderNameAndStatus()
    {
        SetUp();
        var (workOrder, requirement) = WorkOrder();

        var booking = Get("ofs_bookableresourcebooking", Create("ofs_bookableresourcebooking", "ofs_resourcerequirement", requirement,
            "ofs_resource", Resource("Ann"), "ofs_starttime", Today.AddHours(9), "ofs_endtime", Today.AddHours(10.5)));

        // 9:00 to 10:30 gives 90 minutes.
        Assert.Equal(90, booking.GetAttributeValue<int>("ofs_duration"));
        Assert.Equal(workOrder, booking.GetAttributeValue<EntityReference>("ofs_workorder").Id);
        Assert.Equal("WO-1", booking.GetAttributeValue<string>("ofs_name"));
        Assert.Equal(Status("ofs_bookingstatus", 1).Id, booking.GetAttributeValue<EntityReference>("ofs_bookingstatus").Id);
    }

    [Fact]
    public void BookingPostOperationMovesTheWorkOrderAndCompletesTheRequirement()
    {
        SetUp();
        var (workOrder, requirement) = WorkOrder();
        var booking = Create("ofs_bookableresourcebooking", "ofs_resourcerequirement", requirement,
            "ofs_resource", Resource("Ann"), "ofs_starttime", Today.AddHours(9), "ofs_endtime", Today.AddHours(10));

        // Booking status 2 moves the work order's system status; booking status 3 then sets the
        // requirement to requirement status 2.
        Update("ofs_bookableresourcebooking", booking, "ofs_bookingstatus", Status("ofs_bookingstatus", 2));
        Assert.Equal(583120002, Get("ofs_workorder", workOrder).GetAttributeValue<OptionSetValue>("ofs_systemstatus").Value);

        Update("ofs_bookableresourcebooking", booking, "ofs_bookingstatus", Status("ofs_bookingstatus", 3));
        Assert.Equal(Status("ofs_requirementstatus", 2).Id, Get("ofs_resourcerequirement", requirement.Id).GetAttributeValue<EntityReference>("ofs_status").Id);
    }

    [Fact]
    public void BookCrewBooksTheMembersOfTheDayAndCancelsOneWhoLeft()
    {
        SetUp();
        var (_, requirement) = WorkOrder();
        var crew = Resource("Crew", "ofs_resourcetype", Option(Crew));
        var ann = Resource("Ann");
        var bob = Resource("Bob");
        // Ann joined ten days ago with no end, Bob has no dates, and Cy left yesterday, so only
        // Ann and Bob are members today and two bookings are made.
        Create("ofs_bookableresourcegroup", "ofs_parentresource", crew, "ofs_childresource", ann, "ofs_fromdate", Today.AddDays(-10));
        var bobOnCrew = Create("ofs_bookableresourcegroup", "ofs_parentresource", crew, "ofs_childresource", bob);
        Create("ofs_bookableresourcegroup", "ofs_parentresource", crew, "ofs_childresource", Resource("Cy"), "ofs_todate", Today.AddDays(-1));
        object[] call = { "RequirementId", requirement.Id, "CrewId", crew.Id, "StartTime", Today.AddHours(9), "EndTime", Today.AddHours(12) };

        Assert.Equal(2, Call("ofs_BookCrew", call)["BookingCount"]);
        // Assert.Equal compares in order, so this relies on Rows giving Ann's booking before
        // Bob's.
        Assert.Equal(new[] { ann.Id, bob.Id }, Rows("ofs_bookableresourcebooking").Select(b => b.GetAttributeValue<EntityReference>("ofs_resource").Id));

        Update("ofs_bookableresourcegroup", bobOnCrew, "ofs_todate", Today.AddDays(-1));
        // Bob's membership now ends yesterday, so with UpdateMembers the call cancels his booking
        // instead of making a new one.
        Assert.Equal(1, Call("ofs_BookCrew", call.Concat(new object[] { "UpdateMembers", true }).ToArray())["CanceledCount"]);
        var bobs = Assert.Single(Rows("ofs_bookableresourcebooking", "ofs_resource", bob.Id));
        // Bob's booking keeps its row and only changes to booking status 4.
        Assert.Equal(Status("ofs_bookingstatus", 4).Id, bobs.GetAttributeValue<EntityReference>("ofs_bookingstatus").Id);
    }
}
