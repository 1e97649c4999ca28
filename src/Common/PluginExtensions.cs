/*
 * Small helpers over the SDK. UpdateDerived saves a value derived from another record, tagged so
 * that the steps it triggers can tell it from a user's save (IsDerived). The context helpers read
 * the registered images and the Target. The two Adds let queries be written as collection
 * initializers.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace OpenFieldService.Plugins.Common
{
    public static class PluginExtensions
    {
        /// <summary>The value of the optional request parameter "tag" on a derived save.</summary>
        public const string DerivedTag = "OpenFieldService.Derived";

        public static void UpdateDerived(this IOrganizationService service, Entity entity, bool tagged)
        {
            if (!tagged)
            {
                service.Update(entity);
                return;
            }
            var request = new UpdateRequest { Target = entity };
            request.Parameters["tag"] = DerivedTag;
            service.Execute(request);
        }

        public static bool IsDerived(this IPluginExecutionContext context) =>
            context.SharedVariables.TryGetValue("tag", out var tag) && DerivedTag.Equals(tag);

        public static Entity PreImage(this IPluginExecutionContext context, string name) =>
            context.PreEntityImages.TryGetValue(name, out var image) ? image : null;

        public static Entity PostImage(this IPluginExecutionContext context, string name) =>
            context.PostEntityImages.TryGetValue(name, out var image) ? image : null;

        public static Entity Target(this IPluginExecutionContext context) =>
            context.InputParameters.TryGetValue("Target", out var target) ? target as Entity : null;

        public static EntityReference TargetReference(this IPluginExecutionContext context) =>
            context.InputParameters.TryGetValue("Target", out var target) ? target as EntityReference : null;

        public static RecordState State(this IPluginExecutionContext context) =>
            new RecordState(context.Target(), context.PreImage("pre"));

        public static void Add(this DataCollection<ConditionExpression> conditions, string column, ConditionOperator op, object value) =>
            conditions.Add(new ConditionExpression(column, op, value));

        public static void Add(this DataCollection<OrderExpression> orders, string column, OrderType order) =>
            orders.Add(new OrderExpression(column, order));
    }
}
