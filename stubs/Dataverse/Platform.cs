// Stands in for the Dataverse platform, the host that loads the plug-ins; it is no part of them.
// It keeps rows by table, answers queries from them and runs the registered steps of every save
// and Custom API call, reading what runs where from the registrations (steps.json).
using System.Reflection;
using System.ServiceModel;
using System.Text.Json;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Dataverse;

public sealed class Platform
{
    public const int MaxDepth = 8;
    public static readonly Guid SystemUserId = new Guid("ffffffff-0000-0000-0000-000000000001");

    private Dictionary<string, Dictionary<Guid, Entity>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Step> _steps = new();
    private readonly Dictionary<string, Step> _apis = new(StringComparer.OrdinalIgnoreCase);
    private long _sequence;
    private long _version;
    private DateTime _clock = DateTime.MinValue;
    private int _depth;

    public TextWriter Trace { get; set; } = Console.Error;

    public Platform(string registrations = null)
    {
        registrations ??= Path.Combine(System.AppContext.BaseDirectory, "steps.json");
        using var file = JsonDocument.Parse(File.ReadAllText(registrations));
        var root = file.RootElement;
        var assembly = Assembly.Load(root.GetProperty("assembly").GetString());
        Type TypeOf(JsonElement step) => assembly.GetType(step.GetProperty("plugin").GetString(), true);
        foreach (var step in root.GetProperty("steps").EnumerateArray())
        {
            int stage = step.GetProperty("stage").GetString() == "pre-operation" ? 20 : 40;
            var images = step.GetProperty("images").EnumerateArray().Select(i => i.GetString()).ToList();
            foreach (var message in step.GetProperty("messages").EnumerateArray())
                foreach (var table in step.GetProperty("tables").EnumerateArray())
                    _steps.Add(new Step(TypeOf(step), message.GetString(), table.GetString(), stage, images));
        }
        foreach (var api in root.GetProperty("customApis").EnumerateArray())
        {
            var name = api.GetProperty("name").GetString();
            var bound = api.TryGetProperty("boundTable", out var t) ? t.GetString() : null;
            _apis[name] = new Step(TypeOf(api), name, bound, 30, new List<string>());
        }
    }

    /// <summary>A service acting as the user; null is the system.</summary>
    public IOrganizationService Service(Guid? userId = null) => new OrganizationService(this, userId ?? SystemUserId);

    /// <summary>Copies of the table's rows, oldest first.</summary>
    public IEnumerable<Entity> Rows(string table) => Stored(table).Select(Clone);

    /// <summary>The stored rows themselves, oldest first, for reading only.</summary>
    internal IEnumerable<Entity> Stored(string table) =>
        Table(table).Values.OrderBy(r => r.GetAttributeValue<DateTime>("createdon"));

    internal Dictionary<Guid, Entity> Table(string table)
    {
        if (!_tables.TryGetValue(table, out var rows)) _tables[table] = rows = new Dictionary<Guid, Entity>();
        return rows;
    }

    internal static FaultException<OrganizationServiceFault> Fault(string message) =>
        new(new OrganizationServiceFault { Message = message }, new FaultReason(message));

    internal static Entity Clone(Entity row)
    {
        var copy = new Entity(row.LogicalName, row.Id) { RowVersion = row.RowVersion };
        foreach (var attribute in row.Attributes) copy[attribute.Key] = attribute.Value;
        return copy;
    }

    internal Entity Find(string table, Guid id, bool required = true)
    {
        if (Table(table).TryGetValue(id, out var row)) return row;
        if (required) throw Fault($"{table} With Id = {id} Does Not Exist");
        return null;
    }

    internal Entity Retrieve(string table, Guid id, ColumnSet columns) => Query.Project(Find(table, id), columns);

    /// <summary>A row as reads hand it back: each lookup, joined ones too, carries the referenced row's name.</summary>
    internal Entity Named(Entity row)
    {
        foreach (var attribute in row.Attributes.ToList())
            row[attribute.Key] = attribute.Value switch
            {
                EntityReference r => Named(r),
                AliasedValue { Value: EntityReference r } a => new AliasedValue(a.EntityLogicalName, a.AttributeLogicalName, Named(r)),
                var value => value
            };
        return row;
    }

    private EntityReference Named(EntityReference reference) => new(reference.LogicalName, reference.Id)
    {
        Name = Find(reference.LogicalName, reference.Id, false)?.GetAttributeValue<string>(reference.LogicalName == "systemuser" ? "fullname"
            : reference.LogicalName.StartsWith("ofs_", StringComparison.Ordinal) ? "ofs_name" : "name")
    };

    /// <summary>Runs a request, with its steps, as the user. A failed top-level request leaves no change.</summary>
    internal OrganizationResponse Execute(OrganizationRequest request, Guid userId)
    {
        if (_depth + 1 > MaxDepth)
            throw Fault($"This operation is {_depth + 1} calls deep, more than the {MaxDepth} allowed: the steps may be calling each other in a loop.");
        var outer = _depth;
        var snapshot = outer == 0 ? _tables.ToDictionary(t => t.Key, t => t.Value.ToDictionary(r => r.Key, r => Clone(r.Value)), StringComparer.OrdinalIgnoreCase) : null;
        _depth = outer + 1;
        try
        {
            return Dispatch(request, userId);
        }
        catch (Exception ex) when (outer == 0)
        {
            // Only the top-level call restores the snapshot. Here, a step that catches a failed
            // nested call carries on with that call's earlier writes still in place. In Dataverse,
            // the failure aborts the whole transaction.
            _tables = snapshot;
            if (ex is FaultException<OrganizationServiceFault>) throw;
            throw Fault(ex.Message);
        }
        finally
        {
            _depth = outer;
        }
    }

    private OrganizationResponse Dispatch(OrganizationRequest request, Guid userId)
    {
        var tag = request.Parameters.TryGetValue("tag", out var t) ? t : null;
        switch (request.RequestName)
        {
            case "Create":
                var id = Save("Create", (Entity)request["Target"], null, request, userId, tag);
                return new CreateResponse { Results = { ["id"] = id } };
            case "Update":
                Save("Update", (Entity)request["Target"], null, request, userId, tag);
                return new UpdateResponse();
            case "Delete":
                Save("Delete", null, (EntityReference)request["Target"], request, userId, tag);
                return new DeleteResponse();
            case "Upsert":
                var target = (Entity)request["Target"];
                var created = Find(target.LogicalName, target.Id, false) == null;
                var upserted = Save(created ? "Create" : "Update", target, null, request, userId, tag);
                return new UpsertResponse { Results = { ["RecordCreated"] = created, ["Target"] = new EntityReference(target.LogicalName, upserted) } };
            case "CreateMultiple":
                var ids = ((EntityCollection)request["Targets"]).Entities
                    .Select(e => Save("Create", e, null, request, userId, tag)).ToArray();
                return new OrganizationResponse { ResponseName = "CreateMultiple", Results = { ["Ids"] = ids } };
            case "LocalTimeFromUtcTime":
                var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind((DateTime)request["UtcTime"], DateTimeKind.Utc), Zone((int)request["TimeZoneCode"]));
                return new LocalTimeFromUtcTimeResponse { Results = { ["LocalTime"] = local } };
            case "UtcTimeFromLocalTime":
                var utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind((DateTime)request["LocalTime"], DateTimeKind.Unspecified), Zone((int)request["TimeZoneCode"]));
                return new UtcTimeFromLocalTimeResponse { Results = { ["UtcTime"] = utc } };
        }
        if (!_apis.TryGetValue(request.RequestName, out var api))
            throw Fault($"The message {request.RequestName} isn't known.");
        var reference = request.Parameters.TryGetValue("Target", out var r) ? r as EntityReference : null;
        var context = new Context(api.Message, reference?.LogicalName ?? api.Table ?? "none", reference?.Id ?? Guid.Empty, userId, 30, Shared(tag));
        foreach (var parameter in request.Parameters) context.InputParameters[parameter.Key] = parameter.Value;
        RunStep(api, context);
        var response = new OrganizationResponse { ResponseName = request.RequestName };
        foreach (var output in context.OutputParameters) response.Results[output.Key] = output.Value;
        return response;
    }

    private TimeZoneInfo Zone(int code)
    {
        var condition = new QueryExpression("timezonedefinition") { ColumnSet = new ColumnSet("standardname") };
        condition.Criteria.AddCondition("timezonecode", ConditionOperator.Equal, code);
        var row = Query.Run(this, condition).Entities.FirstOrDefault()
            ?? throw Fault($"There is no time zone with the code {code}.");
        return TimeZoneInfo.FindSystemTimeZoneById(row.GetAttributeValue<string>("standardname"));
    }

    /// <summary>Create, Update or Delete with their steps: pre-operation, the write, post-operation.</summary>
    private Guid Save(string message, Entity target, EntityReference reference, OrganizationRequest request, Guid userId, object tag)
    {
        var table = target?.LogicalName ?? reference.LogicalName;
        var id = target?.Id ?? reference.Id;
        if (message == "Create" && id == Guid.Empty && target.GetAttributeValue<Guid?>(table + "id") is Guid given) id = given;
        var before = message == "Create" ? null : Clone(Find(table, id));
        if (message == "Create" && id != Guid.Empty && Find(table, id, false) != null)
            throw Fault($"A {table} with Id = {id} already exists.");
        if (request is UpdateRequest update && update.ConcurrencyBehavior == ConcurrencyBehavior.IfRowVersionMatches
            && target.RowVersion != before.RowVersion)
            throw Fault("The version of the existing record doesn't match the RowVersion property provided.");

        var shared = Shared(tag);
        Context ContextFor(Step step, Entity pre, Entity post)
        {
            var context = new Context(message, table, id, userId, step.Stage, shared);
            foreach (var parameter in request.Parameters)
                if (parameter.Key != "Targets") context.InputParameters[parameter.Key] = parameter.Value;
            context.InputParameters["Target"] = (object)target ?? reference;
            if (pre != null && step.Images.Contains("pre")) context.PreEntityImages["pre"] = Clone(pre);
            if (post != null && step.Images.Contains("post")) context.PostEntityImages["post"] = Clone(post);
            return context;
        }

        foreach (var step in StepsFor(message, table, 20)) RunStep(step, ContextFor(step, before, null));

        var now = Tick();
        // This stub differs from Dataverse here. A new row gets only createdon, ownerid, statecode
        // 0 and statuscode 1 before the target's values, and a delete removes only this row.
        // Dataverse also stamps createdby, modifiedby and the owning business unit, and applies
        // the relationships' cascade rules on delete.
        if (message == "Create")
        {
            if (id == Guid.Empty) id = NewId();
            var row = new Entity(table, id);
            row["createdon"] = now;
            row["ownerid"] = new EntityReference("systemuser", userId);
            row["statecode"] = new OptionSetValue(0);
            row["statuscode"] = new OptionSetValue(1);
            Table(table)[id] = Write(row, target, now);
            target.Id = id;
        }
        else if (message == "Update") Write(Find(table, id), target, now);
        else Table(table).Remove(id);

        var after = message == "Delete" ? null : Clone(Find(table, id));
        foreach (var step in StepsFor(message, table, 40)) RunStep(step, ContextFor(step, before, after));
        return id;
    }

    private Entity Write(Entity row, Entity changes, DateTime now)
    {
        foreach (var attribute in changes.Attributes)
        {
            if (string.Equals(attribute.Key, row.LogicalName + "id", StringComparison.OrdinalIgnoreCase)) continue;
            if (attribute.Value == null) row.Attributes.Remove(attribute.Key);
            else row[attribute.Key] = attribute.Value;
        }
        row["modifiedon"] = now;
        row.RowVersion = (++_version).ToString();
        return row;
    }

    /// <summary>The shared variables of one operation's steps: the request's tag, when it has one.</summary>
    private static ParameterCollection Shared(object tag) => tag == null ? new() : new() { ["tag"] = tag };

    private DateTime Tick()
    {
        var now = DateTime.UtcNow;
        _clock = now > _clock ? now : _clock.AddTicks(1);
        return _clock;
    }

    private Guid NewId() => Guid.Parse($"00000000-0000-0000-0000-{++_sequence:x12}");

    private IEnumerable<Step> StepsFor(string message, string table, int stage) =>
        _steps.Where(s => s.Stage == stage && s.Message == message && string.Equals(s.Table, table, StringComparison.OrdinalIgnoreCase)).ToList();

    private void RunStep(Step step, Context context)
    {
        context.Depth = _depth;
        // Each step is built with null for both configuration strings. Dataverse passes the
        // unsecure and secure configuration registered on the step.
        var plugin = (IPlugin)Activator.CreateInstance(step.Plugin, new object[] { null, null });
        try
        {
            plugin.Execute(new Services(this, context));
        }
        catch (FaultException<OrganizationServiceFault>)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw Fault(ex.Message);
        }
    }

    private sealed record Step(Type Plugin, string Message, string Table, int Stage, List<string> Images);

    private sealed class Services(Platform platform, Context context) : IServiceProvider, ITracingService, IOrganizationServiceFactory
    {
        /// <summary>
        /// Any other service, such as ILogger or IServiceEndpointNotificationService, comes back
        /// null in this stub, while Dataverse supplies them.
        /// </summary>
        public object GetService(Type type) =>
            type == typeof(IPluginExecutionContext) || type == typeof(IExecutionContext) ? context
            : type == typeof(ITracingService) || type == typeof(IOrganizationServiceFactory) ? this
            : null;

        public void Trace(string format, params object[] args) =>
            platform.Trace.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));

        public IOrganizationService CreateOrganizationService(Guid? userId) => platform.Service(userId);
    }
}

/// <summary>A user's organization service: every write runs the registered steps.</summary>
public sealed class OrganizationService(Platform platform, Guid userId) : IOrganizationService
{
    public Guid UserId => userId;

    public Guid Create(Entity entity) => (Guid)Execute(new CreateRequest { Target = entity })["id"];
    public void Update(Entity entity) => Execute(new UpdateRequest { Target = entity });
    public void Delete(string entityName, Guid id) => Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });
    public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => platform.Named(platform.Retrieve(entityName, id, columnSet));
    public EntityCollection RetrieveMultiple(QueryBase query)
    {
        var result = Query.Run(platform, query);
        foreach (var row in result.Entities) platform.Named(row);
        return result;
    }
    public OrganizationResponse Execute(OrganizationRequest request) => platform.Execute(request, userId);

    /// <summary>
    /// Associate and Disassociate throw NotSupportedException here. Dataverse links or unlinks the
    /// records through the relationship.
    /// </summary>
    public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
        throw new NotSupportedException();
    public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
        throw new NotSupportedException();
}

/// <summary>The execution context that one step receives.</summary>
internal sealed class Context(string message, string table, Guid id, Guid userId, int stage, ParameterCollection shared) : IPluginExecutionContext
{
    public int Mode => 0;
    public int IsolationMode => 2;
    public int Depth { get; set; }
    public string MessageName => message;
    public string PrimaryEntityName => table;
    public Guid? RequestId => null;
    public string SecondaryEntityName => "none";
    public ParameterCollection InputParameters { get; } = new();
    public ParameterCollection OutputParameters { get; } = new();
    public ParameterCollection SharedVariables => shared;
    public Guid UserId => userId;
    /// <summary>
    /// InitiatingUserId here always equals UserId. In Dataverse, it stays the calling user when a
    /// step runs as another user.
    /// </summary>
    public Guid InitiatingUserId => userId;
    /// <summary>
    /// BusinessUnitId and OrganizationId are empty GUIDs here, where Dataverse gives the real ones.
    /// </summary>
    public Guid BusinessUnitId => Guid.Empty;
    public Guid OrganizationId => Guid.Empty;
    public string OrganizationName => "OpenFieldService";
    public Guid PrimaryEntityId => id;
    public EntityImageCollection PreEntityImages { get; } = new();
    public EntityImageCollection PostEntityImages { get; } = new();
    public EntityReference OwningExtension => null;
    public Guid CorrelationId { get; } = Guid.NewGuid();
    public bool IsExecutingOffline => false;
    public bool IsOfflinePlayback => false;
    public bool IsInTransaction => true;
    public Guid OperationId { get; } = Guid.NewGuid();
    public DateTime OperationCreatedOn { get; } = DateTime.UtcNow;
    public int Stage => stage;
    /// <summary>
    /// ParentContext is always null here. In Dataverse, a step in a nested operation can reach the
    /// context of the operation that caused it.
    /// </summary>
    public IPluginExecutionContext ParentContext => null;
}
