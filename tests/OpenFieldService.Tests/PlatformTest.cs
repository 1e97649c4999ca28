/*
 * Base for the platform tests. Each test instance gets its own Platform. It creates a systemuser
 * row through a service that is given no user, and then works through a service that acts as that
 * user. Its helpers build rows from alternating column and value arguments, read rows straight
 * from the platform's store, call actions by name, and return the message of a refused save.
 */
using System.ServiceModel;
using Dataverse;

namespace OpenFieldService.Tests;

/// <summary>A fresh platform with the registrations from src/, used as one user.</summary>
public abstract class PlatformTest
{
    /// <summary>
    /// Plug-in trace output goes to TextWriter.Null, so tests print nothing.
    /// </summary>
    protected readonly Platform Platform = new() { Trace = TextWriter.Null };
    protected readonly IOrganizationService Service;
    protected readonly Guid Me;
    protected static readonly DateTime Today = DateTime.UtcNow.Date;

    protected PlatformTest()
    {
        // No user exists yet, so the user row is created through the parameterless service; every
        // helper below then goes through Service, which acts as Me.
        Me = Platform.Service().Create(new Entity("systemuser") { ["fullname"] = "me" });
        Service = Platform.Service(Me);
    }

    /// <summary>Creates a row from column, value pairs.</summary>
    protected Guid Create(string table, params object[] pairs) => Service.Create(Row(table, Guid.Empty, pairs));

    protected void Update(string table, Guid id, params object[] pairs) => Service.Update(Row(table, id, pairs));

    protected Entity Get(string table, Guid id) => Service.Retrieve(table, id, new ColumnSet(true));

    /// <summary>
    /// Reads the platform directly rather than through Service. With no column, every row of the
    /// table comes back. Otherwise only rows whose reference in that column has the given id are
    /// returned, so a null id matches the rows that lack the column.
    /// </summary>
    protected List<Entity> Rows(string table, string column = null, Guid? id = null) =>
        Platform.Rows(table).Where(r => column == null || r.GetAttributeValue<EntityReference>(column)?.Id == id).ToList();

    protected static EntityReference Ref(string table, Guid id) => new(table, id);

    protected static OptionSetValue Option(int value) => new(value);

    protected ParameterCollection Call(string api, params object[] pairs)
    {
        var request = new OrganizationRequest(api);
        // Arguments are read two at a time as name then value; an odd count runs past the end of
        // the array on the last name.
        for (var i = 0; i < pairs.Length; i += 2) request[(string)pairs[i]] = pairs[i + 1];
        return Service.Execute(request).Results;
    }

    protected void SetUp() => Call("ofs_SetUp");

    /// <summary>The message of the fault the action ends in.</summary>
    protected static string Refusal(Action action) =>
        Assert.Throws<FaultException<OrganizationServiceFault>>(action).Message;

    /// <summary>
    /// Builds the Guid from a pattern: the first group ends in 1 for ofs_bookingstatus and in 2 for
    /// any other table, and n becomes the final digit. So n must be a single digit from 0 to 9, or
    /// the text is too long to parse.
    /// </summary>
    protected static EntityReference Status(string table, int n) =>
        new(table, new Guid($"6f1a000{(table == "ofs_bookingstatus" ? 1 : 2)}-0000-4000-8000-00000000000{n}"));

    private static Entity Row(string table, Guid id, object[] pairs)
    {
        var row = new Entity(table, id);
        for (var i = 0; i < pairs.Length; i += 2) row[(string)pairs[i]] = pairs[i + 1];
        return row;
    }
}
