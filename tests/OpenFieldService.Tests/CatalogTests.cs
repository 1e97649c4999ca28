/*
 * Checks three catalog behaviours through the platform. Moving a customer asset under a new parent
 * passes the top asset down to the moved asset and to its existing children. A unit group creates
 * its own base unit. The ofs_SetUp action creates its starting records on the first call and none
 * on a repeat call.
 */
namespace OpenFieldService.Tests;

public class CatalogTests : PlatformTest
{
    [Fact]
    public void CustomerAssetHierarchyGivesTheTopAssetToTheMovedAssetAndItsChildren()
    {
        var top = Ref("ofs_customerasset", Create("ofs_customerasset", "ofs_name", "Plant"));
        var middle = Create("ofs_customerasset", "ofs_name", "Boiler");
        var child = Create("ofs_customerasset", "ofs_name", "Pump", "ofs_parentasset", Ref("ofs_customerasset", middle));

        // Pump already points at Boiler before Boiler is moved, so the assertions show the new top
        // asset reaching an existing child as well as the moved row.
        Update("ofs_customerasset", middle, "ofs_parentasset", top);

        Assert.Equal(top.Id, Get("ofs_customerasset", middle).GetAttributeValue<EntityReference>("ofs_masterasset").Id);
        Assert.Equal(top.Id, Get("ofs_customerasset", child).GetAttributeValue<EntityReference>("ofs_masterasset").Id);
    }

    [Fact]
    public void UnitGroupBaseUnitCreatesTheBaseUnit()
    {
        var group = Create("ofs_uomschedule", "ofs_name", "Count", "ofs_baseuomname", "Each");

        var unit = Assert.Single(Rows("ofs_uom", "ofs_uomscheduleid", group));
        Assert.Equal("Each", unit.GetAttributeValue<string>("ofs_name"));
        Assert.True(unit.GetAttributeValue<bool>("ofs_isschedulebaseuom"));
        Assert.Equal(unit.Id, unit.GetAttributeValue<EntityReference>("ofs_baseuom").Id);
    }

    [Fact]
    public void SetUpCreatesTheStartingRecordsOnce()
    {
        var first = Call("ofs_SetUp");
        // On a fresh platform, the first call reports that setup hadn't been done and that 12
        // records were created, and five booking statuses exist afterwards.
        Assert.Equal(new object[] { false, 12, false }, new[] { first["AlreadySetUp"], first["RecordsCreated"], first["Managed"] });
        Assert.Equal(5, Rows("ofs_bookingstatus").Count);

        var second = Call("ofs_SetUp");
        // The repeat call reports that setup was already done and creates nothing, and the
        // booking-status count stays at five.
        Assert.Equal(new object[] { true, 0 }, new[] { second["AlreadySetUp"], second["RecordsCreated"] });
        Assert.Equal(5, Rows("ofs_bookingstatus").Count);
    }
}
