/*
 * Drives work orders through the platform. It covers territory lookup on create, the primary
 * requirement and incident added after create, completion stamping and reopening, and what
 * cancelling and posting do to bookings, requirements and invoices. It also covers how an incident
 * copies its type and keeps one primary per work order mirrored onto the work order, and how
 * durations add up on the requirement and the incident type. Tests that need the booking and
 * requirement statuses call SetUp first.
 */
namespace OpenFieldService.Tests;

public class WorkOrderTests : PlatformTest
{
    /// <summary>
    /// Values of a work order's ofs_systemstatus used by the tests below.
    /// </summary>
    private const int Open = 583120000, InProgress = 583120002, Completed = 583120003, Posted = 583120004, Cancelled = 583120005;

    /// <summary>
    /// Single throws if the work order has no requirement flagged primary, or more than one.
    /// </summary>
    private EntityReference PrimaryRequirement(Guid workOrder) =>
        Rows("ofs_resourcerequirement", "ofs_workorder", workOrder).Single(r => r.GetAttributeValue<bool>("ofs_isprimary")).ToEntityReference();

    [Fact]
    public void WorkOrderTerritoryComesFromThePostalCodeElseTheServiceAccount()
    {
        var north = Create("ofs_territory", "ofs_name", "North");
        var south = Create("ofs_territory", "ofs_name", "South");
        Create("ofs_postalcode", "ofs_name", "AB1 2CD", "ofs_serviceterritory", Ref("ofs_territory", north));
        var account = Ref("account", Create("account", "ofs_serviceterritory", Ref("ofs_territory", south)));

        // The untidy code " ab1 2cd" still matches "AB1 2CD" once normalised. "ZZ9 9ZZ" matches no
        // postal code, so the territory comes from the service account.
        var byCode = Create("ofs_workorder", "ofs_postalcode", " ab1 2cd", "ofs_serviceaccount", account);
        var byAccount = Create("ofs_workorder", "ofs_postalcode", "ZZ9 9ZZ", "ofs_serviceaccount", account);
        // This postal code carries a country and the work order gives none, yet it still matches
        // by code alone.
        Create("ofs_postalcode", "ofs_name", "CD3 4EF", "ofs_country", "UK", "ofs_serviceterritory", Ref("ofs_territory", north));
        var noCountry = Create("ofs_workorder", "ofs_postalcode", "CD3 4EF", "ofs_serviceaccount", account);

        Assert.Equal(north, Get("ofs_workorder", byCode).GetAttributeValue<EntityReference>("ofs_serviceterritory").Id);
        Assert.Equal(north, Get("ofs_workorder", noCountry).GetAttributeValue<EntityReference>("ofs_serviceterritory").Id);
        Assert.Equal(south, Get("ofs_workorder", byAccount).GetAttributeValue<EntityReference>("ofs_serviceterritory").Id);
    }

    [Fact]
    public void WorkOrderPostCreateAddsThePrimaryRequirementAndIncident()
    {
        SetUp();
        var priority = Ref("ofs_priority", Create("ofs_priority", "ofs_name", "High"));
        var territory = Ref("ofs_territory", Create("ofs_territory", "ofs_name", "North"));
        var type = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak"));

        // The priority, territory and primary incident type set on the work order are copied to
        // the requirement and the incident created with it; the requirement also takes the work
        // order's name.
        var workOrder = Create("ofs_workorder", "ofs_name", "WO-1", "ofs_priority", priority,
            "ofs_serviceterritory", territory, "ofs_primaryincidenttype", type);

        var requirement = Assert.Single(Rows("ofs_resourcerequirement", "ofs_workorder", workOrder));
        Assert.True(requirement.GetAttributeValue<bool>("ofs_isprimary"));
        Assert.Equal("WO-1", requirement.GetAttributeValue<string>("ofs_name"));
        Assert.Equal(priority.Id, requirement.GetAttributeValue<EntityReference>("ofs_priority").Id);
        Assert.Equal(territory.Id, requirement.GetAttributeValue<EntityReference>("ofs_territory").Id);
        var incident = Assert.Single(Rows("ofs_workorderincident", "ofs_workorder", workOrder));
        Assert.True(incident.GetAttributeValue<bool>("ofs_isprimary"));
        Assert.Equal(type.Id, incident.GetAttributeValue<EntityReference>("ofs_incidenttype").Id);
    }

    [Fact]
    public void WorkOrderPreUpdateStampsCompletionAndReopens()
    {
        SetUp();
        // The closing fields are set at creation so that the reopen below can show them cleared.
        var workOrder = Create("ofs_workorder", "ofs_name", "WO-1", "ofs_closedby", Ref("systemuser", Me), "ofs_timeclosed", Today);

        Update("ofs_workorder", workOrder, "ofs_systemstatus", Option(Completed));
        Assert.NotNull(Get("ofs_workorder", workOrder).GetAttributeValue<DateTime?>("ofs_completedon"));

        // Asking for InProgress on a completed work order lands on Open instead, and the closed-by
        // and time-closed fields are removed.
        Update("ofs_workorder", workOrder, "ofs_systemstatus", Option(InProgress));
        var reopened = Get("ofs_workorder", workOrder);
        Assert.Equal(Open, reopened.GetAttributeValue<OptionSetValue>("ofs_systemstatus").Value);
        Assert.False(reopened.Contains("ofs_closedby"));
        Assert.False(reopened.Contains("ofs_timeclosed"));
    }

    [Fact]
    public void WorkOrderPostUpdateCancelsBookingsAndRequirementsAndInvoicesOnPosting()
    {
        SetUp();
        var cancelled = Create("ofs_workorder", "ofs_name", "WO-1");
        var booking = Create("ofs_bookableresourcebooking", "ofs_resourcerequirement", PrimaryRequirement(cancelled),
            "ofs_resource", Ref("ofs_bookableresource", Create("ofs_bookableresource", "ofs_name", "Ann")),
            "ofs_starttime", Today.AddHours(9), "ofs_endtime", Today.AddHours(10));

        // Cancelling moves the booking to booking status 4 and the primary requirement to
        // requirement status 3, both matched by the Guids that Status builds.
        Update("ofs_workorder", cancelled, "ofs_systemstatus", Option(Cancelled));

        Assert.Equal(Status("ofs_bookingstatus", 4).Id, Get("ofs_bookableresourcebooking", booking).GetAttributeValue<EntityReference>("ofs_bookingstatus").Id);
        Assert.Equal(Status("ofs_requirementstatus", 3).Id, Get("ofs_resourcerequirement", PrimaryRequirement(cancelled).Id).GetAttributeValue<EntityReference>("ofs_status").Id);

        var posted = Ref("ofs_workorder", Create("ofs_workorder", "ofs_name", "WO-2"));
        var valve = Ref("ofs_product", Create("ofs_product", "ofs_name", "Valve"));
        // Both lines with line status 583120001 reach the invoice; the Spare line, with 583120000,
        // does not.
        Create("ofs_workorderproduct", "ofs_workorder", posted, "ofs_product", valve, "ofs_name", "Copper valve", "ofs_linestatus", Option(583120001),
            "ofs_quantity", 2m, "ofs_unitamount", new Money(10m));
        Create("ofs_workorderservice", "ofs_workorder", posted, "ofs_name", "Labour", "ofs_linestatus", Option(583120001), "ofs_duration", 90);
        Create("ofs_workorderproduct", "ofs_workorder", posted, "ofs_name", "Spare", "ofs_linestatus", Option(583120000), "ofs_quantity", 1m);
        // The work order is completed before posting, because posting straight from open is
        // refused.
        Update("ofs_workorder", posted.Id, "ofs_systemstatus", Option(Completed));
        Update("ofs_workorder", posted.Id, "ofs_systemstatus", Option(Posted));

        var invoice = Assert.Single(Rows("ofs_invoice", "ofs_workorder", posted.Id));
        var lines = Rows("ofs_invoicedetail", "ofs_invoiceid", invoice.Id);
        // The product line keeps its quantity of 2, and the 90-minute service becomes 1.5, that is
        // 90 divided by 60.
        Assert.Equal(new[] { 2m, 1.5m }, lines.Select(l => l.GetAttributeValue<decimal>("ofs_quantity")));
        // The product line's name comes from its product, Valve, not from the line's own name
        // "Copper valve".
        Assert.Equal(new[] { "Valve", "Labour" }, lines.Select(l => l.GetAttributeValue<string>("ofs_invoicedetailname")));
    }

    [Fact]
    public void IncidentPreCreateTakesTheTypeAndTheRequirementAndBecomesPrimary()
    {
        SetUp();
        var type = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak", "ofs_description", "Find the leak", "ofs_estimatedduration", 40));
        var workOrder = Create("ofs_workorder", "ofs_name", "WO-1");

        // The incident takes its name, description and 40-minute duration from its type, links to
        // the work order's primary requirement, and becomes primary as the work order's first
        // incident.
        var incident = Get("ofs_workorderincident", Create("ofs_workorderincident", "ofs_workorder", Ref("ofs_workorder", workOrder), "ofs_incidenttype", type));

        Assert.Equal("Leak", incident.GetAttributeValue<string>("ofs_name"));
        Assert.Equal("Find the leak", incident.GetAttributeValue<string>("ofs_description"));
        Assert.Equal(40, incident.GetAttributeValue<int>("ofs_estimatedduration"));
        Assert.Equal(PrimaryRequirement(workOrder).Id, incident.GetAttributeValue<EntityReference>("ofs_resourcerequirement").Id);
        Assert.True(incident.GetAttributeValue<bool>("ofs_isprimary"));
    }

    [Fact]
    public void IncidentTemplateCopyAddsTheActiveLinesAndNotesTheInactiveOne()
    {
        var type = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak"));
        var valve = Ref("ofs_product", Create("ofs_product", "ofs_name", "Valve", "ofs_price", new Money(10m)));
        // Old valve has statecode 1, so it is left off the work order and named in a note on it
        // instead.
        var old = Ref("ofs_product", Create("ofs_product", "ofs_name", "Old valve", "statecode", Option(1)));
        var labour = Ref("ofs_product", Create("ofs_product", "ofs_name", "Labour"));
        var check = Ref("ofs_servicetasktype", Create("ofs_servicetasktype", "ofs_name", "Check", "ofs_estimatedduration", 15));
        Create("ofs_incidenttypeproduct", "ofs_incidenttype", type, "ofs_product", valve);
        Create("ofs_incidenttypeproduct", "ofs_incidenttype", type, "ofs_product", old);
        Create("ofs_incidenttypeservice", "ofs_incidenttype", type, "ofs_service", labour, "ofs_duration", 30);
        Create("ofs_incidenttypeservicetask", "ofs_incidenttype", type, "ofs_tasktype", check);
        var workOrder = Create("ofs_workorder", "ofs_name", "WO-1");

        // Creating the incident copies the type's lines: the Valve product, the 30-minute service,
        // and a task whose 15 minutes come from its task type.
        Create("ofs_workorderincident", "ofs_workorder", Ref("ofs_workorder", workOrder), "ofs_incidenttype", type);

        Assert.Equal(valve.Id, Assert.Single(Rows("ofs_workorderproduct", "ofs_workorder", workOrder)).GetAttributeValue<EntityReference>("ofs_product").Id);
        Assert.Equal(30, Assert.Single(Rows("ofs_workorderservice", "ofs_workorder", workOrder)).GetAttributeValue<int>("ofs_duration"));
        Assert.Equal(15, Assert.Single(Rows("ofs_workorderservicetask", "ofs_workorder", workOrder)).GetAttributeValue<int>("ofs_estimatedduration"));
        Assert.Contains("product Old valve", Assert.Single(Rows("annotation", "objectid", workOrder)).GetAttributeValue<string>("notetext"));
    }

    [Fact]
    public void IncidentPostOperationMirrorsThePrimaryAndReplacesItWhenDeleted()
    {
        var leak = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak"));
        var noise = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Noise"));
        var asset = Ref("ofs_customerasset", Create("ofs_customerasset", "ofs_name", "Boiler"));
        var workOrder = Ref("ofs_workorder", Create("ofs_workorder", "ofs_name", "WO-1"));

        var primary = Create("ofs_workorderincident", "ofs_workorder", workOrder, "ofs_incidenttype", leak,
            "ofs_description", "Dripping", "ofs_estimatedduration", 20, "ofs_customerasset", asset);
        // The second incident doesn't displace the first, so the work order mirrors the first
        // incident's type, description, duration and asset.
        var next = Create("ofs_workorderincident", "ofs_workorder", workOrder, "ofs_incidenttype", noise);

        var mirrored = Get("ofs_workorder", workOrder.Id);
        Assert.Equal(leak.Id, mirrored.GetAttributeValue<EntityReference>("ofs_primaryincidenttype").Id);
        Assert.Equal("Dripping", mirrored.GetAttributeValue<string>("ofs_primaryincidentdescription"));
        Assert.Equal(20, mirrored.GetAttributeValue<int>("ofs_primaryincidentestimatedduration"));
        Assert.Equal(asset.Id, mirrored.GetAttributeValue<EntityReference>("ofs_customerasset").Id);

        // Deleting the primary makes the remaining incident primary and mirrors its type onto the
        // work order.
        Service.Delete("ofs_workorderincident", primary);

        Assert.True(Get("ofs_workorderincident", next).GetAttributeValue<bool>("ofs_isprimary"));
        Assert.Equal(noise.Id, Get("ofs_workorder", workOrder.Id).GetAttributeValue<EntityReference>("ofs_primaryincidenttype").Id);
    }

    [Fact]
    public void IncidentPostOperationClearsTheSiblingsOfAReactivatedOrMovedPrimary()
    {
        var leak = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Leak"));
        var noise = Ref("ofs_incidenttype", Create("ofs_incidenttype", "ofs_name", "Noise"));
        var first = Ref("ofs_workorder", Create("ofs_workorder", "ofs_name", "WO-1"));
        var second = Ref("ofs_workorder", Create("ofs_workorder", "ofs_name", "WO-2"));
        var primary = Create("ofs_workorderincident", "ofs_workorder", first, "ofs_incidenttype", leak);
        var other = Create("ofs_workorderincident", "ofs_workorder", first, "ofs_incidenttype", noise);
        Update("ofs_workorderincident", other, "statecode", Option(1));
        // other is flagged primary while inactive; its reactivation below is what clears the
        // sibling's flag and updates the work order's mirror.
        Update("ofs_workorderincident", other, "ofs_isprimary", true);

        Update("ofs_workorderincident", other, "statecode", Option(0));

        Assert.False(Get("ofs_workorderincident", primary).GetAttributeValue<bool>("ofs_isprimary"));
        Assert.Equal(noise.Id, Get("ofs_workorder", first.Id).GetAttributeValue<EntityReference>("ofs_primaryincidenttype").Id);

        // stays becomes the second work order's first incident before other moves there.
        var stays = Create("ofs_workorderincident", "ofs_workorder", second, "ofs_incidenttype", leak);
        // Moving the primary other to the second work order clears stays there. It also makes
        // primary the first work order's primary again, with leak mirrored back onto the first
        // work order.
        Update("ofs_workorderincident", other, "ofs_workorder", second);

        Assert.False(Get("ofs_workorderincident", stays).GetAttributeValue<bool>("ofs_isprimary"));
        Assert.Equal(noise.Id, Get("ofs_workorder", second.Id).GetAttributeValue<EntityReference>("ofs_primaryincidenttype").Id);
        Assert.True(Get("ofs_workorderincident", primary).GetAttributeValue<bool>("ofs_isprimary"));
        Assert.Equal(leak.Id, Get("ofs_workorder", first.Id).GetAttributeValue<EntityReference>("ofs_primaryincidenttype").Id);
    }

    [Fact]
    public void WorkOrderServiceDurationAddsServicesToTheRequirement()
    {
        var workOrder = Create("ofs_workorder", "ofs_name", "WO-1");
        // The incident's 30 minutes are added to the primary requirement's duration.
        Create("ofs_workorderincident", "ofs_workorder", Ref("ofs_workorder", workOrder), "ofs_estimatedduration", 30);

        // The service's 45 minutes are added to the incident's 30, giving 75 on the primary
        // requirement.
        Create("ofs_workorderservice", "ofs_workorder", Ref("ofs_workorder", workOrder), "ofs_estimateduration", 45);

        Assert.Equal(75, Get("ofs_resourcerequirement", PrimaryRequirement(workOrder).Id).GetAttributeValue<int>("ofs_duration"));
    }

    [Fact]
    public void IncidentTypeDurationSumsItsTasks()
    {
        var type = Create("ofs_incidenttype", "ofs_name", "Leak");

        // The two tasks add up on their incident type: 30 plus 45 gives 75.
        Create("ofs_incidenttypeservicetask", "ofs_incidenttype", Ref("ofs_incidenttype", type), "ofs_estimatedduration", 30);
        Create("ofs_incidenttypeservicetask", "ofs_incidenttype", Ref("ofs_incidenttype", type), "ofs_estimatedduration", 45);

        Assert.Equal(75, Get("ofs_incidenttype", type).GetAttributeValue<int>("ofs_estimatedduration"));
    }
}
