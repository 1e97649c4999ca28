/*
 * Keeps derived values on catalog records current. It walks an asset's parent chain up to its
 * topmost ancestor and pushes that top down through every descendant. It gives a unit group a base
 * unit when the group lacks one, and it totals an incident type's active task durations. Writes go
 * through UpdateDerived with the caller's tagged flag and are skipped when the stored value
 * already matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Plugins.Logic
{
    public static class Catalog
    {
        /// <summary>Set a changed asset's top-level asset from its Parent Asset chain and pass it down to the assets beneath it.</summary>
        public static void UpdateTopLevelAsset(IOrganizationService service, Guid assetId, bool tagged)
        {
            // chain holds every asset seen on the way up; if a parent id repeats, the chain loops
            // and the method returns without writing anything.
            var chain = new HashSet<Guid> { assetId };
            var asset = service.Retrieve("ofs_customerasset", assetId, new ColumnSet("ofs_parentasset", "ofs_masterasset"));
            var parent = asset.GetAttributeValue<EntityReference>("ofs_parentasset");
            EntityReference top = null;
            while (parent != null)
            {
                if (!chain.Add(parent.Id)) return;
                top = parent;
                parent = service.Retrieve("ofs_customerasset", parent.Id, new ColumnSet("ofs_parentasset")).GetAttributeValue<EntityReference>("ofs_parentasset");
            }
            // top stays null when the asset has no parent. For example, for C under B under A, top
            // ends as A, while A itself gets a null top-level asset.
            SetTop(service, asset, top, tagged);

            // Descendants of a root asset point at the root itself, not at null, so every asset
            // below a root names it.
            var topRef = top ?? asset.ToEntityReference();
            var queue = new Queue<Guid>(new[] { assetId });
            var visited = new HashSet<Guid> { assetId };
            // Breadth-first walk over the children, with one query per dequeued asset; visited
            // keeps a looping subtree from being processed twice.
            while (queue.Count > 0)
            {
                var children = new QueryExpression("ofs_customerasset") { ColumnSet = new ColumnSet("ofs_masterasset") };
                children.Criteria.AddCondition("ofs_parentasset", ConditionOperator.Equal, queue.Dequeue());
                foreach (var child in service.RetrieveMultiple(children).Entities)
                {
                    if (!visited.Add(child.Id)) continue;
                    SetTop(service, child, topRef, tagged);
                    queue.Enqueue(child.Id);
                }
            }
        }

        private static void SetTop(IOrganizationService service, Entity asset, EntityReference top, bool tagged)
        {
            if (RecordState.SameValue(asset.GetAttributeValue<EntityReference>("ofs_masterasset"), top)) return;
            service.UpdateDerived(new Entity("ofs_customerasset", asset.Id) { ["ofs_masterasset"] = top }, tagged);
        }

        /// <summary>Make sure a unit group has a base unit, creating one if it has none.</summary>
        public static void CreateBaseUnit(IOrganizationService service, Guid unitGroupId, string baseUnitName)
        {
            var hasBaseUnit = new QueryExpression("ofs_uom") { ColumnSet = new ColumnSet(false), TopCount = 1 };
            hasBaseUnit.Criteria.AddCondition("ofs_uomscheduleid", ConditionOperator.Equal, unitGroupId);
            hasBaseUnit.Criteria.AddCondition("ofs_isschedulebaseuom", ConditionOperator.Equal, true);
            if (service.RetrieveMultiple(hasBaseUnit).Entities.Count > 0) return;

            // The new base unit has quantity 1. Its id is known only once Create returns, so its
            // reference to itself is set by a second update.
            var id = service.Create(new Entity("ofs_uom")
            {
                ["ofs_name"] = string.IsNullOrWhiteSpace(baseUnitName) ? "Primary Unit" : baseUnitName,
                ["ofs_uomscheduleid"] = new EntityReference("ofs_uomschedule", unitGroupId),
                ["ofs_quantity"] = 1m,
                ["ofs_isschedulebaseuom"] = true
            });
            service.Update(new Entity("ofs_uom", id) { ["ofs_baseuom"] = new EntityReference("ofs_uom", id) });
        }

        /// <summary>Sum the incident type's estimated task durations into its own estimated duration.</summary>
        public static void RecalculateIncidentTypeDuration(IOrganizationService service, Guid incidentTypeId, bool tagged)
        {
            var tasks = new QueryExpression("ofs_incidenttypeservicetask") { ColumnSet = new ColumnSet("ofs_estimatedduration") };
            tasks.Criteria.AddCondition("ofs_incidenttype", ConditionOperator.Equal, incidentTypeId);
            tasks.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            tasks.Criteria.AddCondition("ofs_estimatedduration", ConditionOperator.NotNull);
            var durations = service.RetrieveMultiple(tasks).Entities.Select(e => e.GetAttributeValue<int>("ofs_estimatedduration")).ToList();
            // With no active task carrying a duration, the stored total is left as it is rather
            // than reset.
            if (durations.Count == 0) return;

            // For example, active tasks of 30 and 45 give 75. Enumerable.Sum over int is checked,
            // so a total past int.MaxValue throws OverflowException.
            var total = durations.Sum();
            if (service.Retrieve("ofs_incidenttype", incidentTypeId, new ColumnSet("ofs_estimatedduration")).GetAttributeValue<int?>("ofs_estimatedduration") == total) return;
            service.UpdateDerived(new Entity("ofs_incidenttype", incidentTypeId) { ["ofs_estimatedduration"] = total }, tagged);
        }
    }
}
