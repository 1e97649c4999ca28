/*
 * Keeps a work order and its primary job incident consistent in both directions, and fills a newly
 * created incident from its incident type's template. On the order side, a chosen incident type
 * gets a matching primary incident, and other incidents lose the primary flag. The primary's
 * description, duration, asset and type are pushed up to the order, and hand edits on the order
 * are pushed back down. When the primary goes, the oldest active remaining incident is promoted,
 * or the order's primary fields are blanked. The template copy reads the incident fresh, adds
 * active product, service and task lines the incident lacks, and attaches skill characteristics to
 * a requirement. Inactive lines it drops are recorded in a note on the order.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;
using System;
using System.Linq;
using System.Collections.Generic;
namespace OpenFieldService.Plugins.Logic
{
    /// <summary><c>ofs_workorderincident</c>, the root of every job plan, plus the work-order primary
    /// it mirrors and the template it copies.</summary>
    public sealed class Incidents
    {
        /// <summary>
        /// Every query and write in the class goes through this one caller-supplied service.
        /// </summary>
        private readonly IOrganizationService _service;
        /// <summary>
        /// Handed unchanged to every UpdateDerived call; the plain Create calls never use it.
        /// </summary>
        private readonly bool _tagged;
        public Incidents(IOrganizationService service, bool tagged = false) { _service = service; _tagged = tagged; }

        /// <summary>The order's primary incident - the one the order's denormalised nouns mirror.</summary>
        public Entity FindPrimary(Guid workOrderId, params string[] columns) =>
            _service.RetrieveMultiple(new QueryExpression("ofs_workorderincident")
            {
                ColumnSet = new ColumnSet(columns),
                TopCount = 1,
                Criteria = { Conditions =
                {
                    { "ofs_workorder", ConditionOperator.Equal, workOrderId },
                    { "ofs_isprimary", ConditionOperator.Equal, true },
                    { "statecode", ConditionOperator.Equal, 0 }
                } },
                Orders = { { "createdon", OrderType.Ascending } }
            }).Entities.FirstOrDefault();

        /// <summary>Keeps the order's primary pair - the incident type, and the incident that is primary -
        /// in step. An order with a type but no primary incident of that type grows one.</summary>
        public void EnsurePrimaryIncident(Entity workOrder, EntityReference incidentType)
        {
            // Without a type there is nothing to be primary for, so no incident is created and
            // existing ones are left as they are.
            if (incidentType == null) return;

            // Only an active primary counts; if several exist, the oldest by createdon is the one
            // compared.
            var primary = FindPrimary(workOrder.Id, "ofs_incidenttype");
            // A primary of another type, or one with no type (the null-conditional gives null,
            // which never equals an Id), falls through to creation. The old primary is not demoted
            // here: with a type A primary and the order now on type B, a type B primary is added
            // while A keeps its flag.
            if (primary != null
                && primary.GetAttributeValue<EntityReference>("ofs_incidenttype")?.Id == incidentType.Id) return;

            // The customer asset comes from the entity passed in; if that entity lacks the column,
            // GetAttributeValue yields null and the incident gets no asset.
            var incident = new Entity("ofs_workorderincident")
            {
                ["ofs_workorder"] = workOrder.ToEntityReference(),
                ["ofs_incidenttype"] = incidentType,
                ["ofs_isprimary"] = true,
                ["ofs_customerasset"] = workOrder.GetAttributeValue<EntityReference>("ofs_customerasset")
            };

            var owner = workOrder.GetAttributeValue<EntityReference>("ownerid");
            // The owner is set only when the passed entity carries ownerid.
            if (owner != null) incident["ownerid"] = owner;   // incident work carries the order's team

            // A plain Create, so _tagged has no effect on this write.
            _service.Create(incident);
        }

        /// <summary>Clears the primary flag on every other of the order's incidents - there is one.</summary>
        public void ClearOtherPrimaries(Guid workOrderId, Guid primaryIncidentId)
        {
            // Only ids are fetched, and there is no statecode condition, so inactive incidents
            // still flagged primary are cleared as well.
            var others = _service.RetrieveMultiple(new QueryExpression("ofs_workorderincident")
            {
                ColumnSet = new ColumnSet(false),
                Criteria = { Conditions =
                {
                    { "ofs_workorder", ConditionOperator.Equal, workOrderId },
                    { "ofs_isprimary", ConditionOperator.Equal, true },
                    { "ofs_workorderincidentid", ConditionOperator.NotEqual, primaryIncidentId }
                } }
            });

            // Each incident is demoted by its own update; with no other primaries nothing is
            // written.
            foreach (var row in others.Entities)
                _service.UpdateDerived(new Entity("ofs_workorderincident", row.Id) { ["ofs_isprimary"] = false }, _tagged);
        }

        // The nouns a primary incident lends its order.
        private static readonly (string WorkOrder, string Incident)[] PrimaryFields =
        {
            ("ofs_primaryincidentdescription", "ofs_description"),
            ("ofs_primaryincidentestimatedduration", "ofs_estimatedduration"),
            ("ofs_customerasset", "ofs_customerasset")
        };

        /// <summary>Pushes a primary incident's nouns to its work order.</summary>
        public void MirrorPrimaryOntoWorkOrder(Entity incident)
        {
            // An incident not linked to an order has nothing to mirror onto.
            var orderRef = incident.GetAttributeValue<EntityReference>("ofs_workorder");
            if (orderRef == null) return;

            // The order's current values are read so that only columns that differ end up in the
            // update.
            var order = _service.Retrieve("ofs_workorder", orderRef.Id,
                new ColumnSet("ofs_primaryincidenttype", "ofs_primaryincidentdescription",
                    "ofs_primaryincidentestimatedduration", "ofs_customerasset"));

            // The update starts empty, and each Copy adds a column only when the incident's value
            // differs from the order's.
            var update = new Entity("ofs_workorder", orderRef.Id);
            // The incident type is mirrored here but is not in PrimaryFields, so an edit to the
            // order's type is never synced back down.
            Copy(incident, "ofs_incidenttype", order, "ofs_primaryincidenttype", update);
            // A column missing from the passed incident counts as null. If the entity carries only
            // ofs_description, the order's duration and asset are set to null unless they already
            // are.
            Copy(incident, "ofs_description", order, "ofs_primaryincidentdescription", update);
            Copy(incident, "ofs_estimatedduration", order, "ofs_primaryincidentestimatedduration", update);
            Copy(incident, "ofs_customerasset", order, "ofs_customerasset", update);

            // When all four columns already match, no write is made.
            if (update.Attributes.Count > 0)
                _service.UpdateDerived(update, _tagged);
        }

        /// <summary>The order's primary follows the one a user changed by hand, for as long as it
        /// still is the primary: the two are one datum.</summary>
        public void SyncPrimaryFromWorkOrder(Guid workOrderId, Entity pre, Entity post)
        {
            // Without a post image there is nothing to push down.
            if (post == null) return;
            // A field counts as changed when RecordState.SameValue sees its pre and post values as
            // different. With no pre image, every pre value is taken as null, so any field the
            // post image carries with a value counts as changed.
            var changed = PrimaryFields.Where(f => !RecordState.SameValue(
                pre?.Contains(f.WorkOrder) == true ? pre[f.WorkOrder] : null,
                post.Contains(f.WorkOrder) ? post[f.WorkOrder] : null)).ToList();
            if (changed.Count == 0) return;

            // Only the incident columns named in PrimaryFields are fetched, and only for an active
            // primary.
            var primary = FindPrimary(workOrderId, PrimaryFields.Select(f => f.Incident).ToArray());
            // With no active primary, edits on the order stay on the order.
            if (primary == null) return;

            var update = new Entity("ofs_workorderincident", primary.Id);
            // Each changed field is written only if the incident doesn't already hold that value,
            // so a value that came from the incident is not written back to it.
            foreach (var field in changed)
            {
                // A field absent from the post image is pushed down as null.
                var value = post.Contains(field.WorkOrder) ? post[field.WorkOrder] : null;
                if (!RecordState.SameValue(value,
                    primary.Contains(field.Incident) ? primary[field.Incident] : null))
                    update[field.Incident] = value;
            }

            if (update.Attributes.Count > 0)
                _service.UpdateDerived(update, _tagged);
        }

        /// <summary>
        /// Reads the source column and the target's current value, both null when absent, and adds
        /// the source value to the update only when SameValue says they differ.
        /// </summary>
        private static void Copy(Entity from, string fromColumn, Entity current, string toColumn, Entity update)
        {
            var value = from.Contains(fromColumn) ? from[fromColumn] : null;
            var now = current.Contains(toColumn) ? current[toColumn] : null;
            if (!RecordState.SameValue(value, now)) update[toColumn] = value;
        }

        /// <summary>When an order has no primary incident left - the one that was primary was removed -
        /// the next one of its plans is made so; with none left, the order's primary fields clear.</summary>
        public void ReplacePrimary(Guid workOrderId, Guid goneIncidentId)
        {
            // Only existence matters here, so no columns are requested.
            if (FindPrimary(workOrderId) != null) return;   // the primary flag was carried over

            // This takes the oldest active incident of the order. It excludes the gone incident by
            // id, so that one is never picked even if it still reads as active.
            var next = _service.RetrieveMultiple(new QueryExpression("ofs_workorderincident")
            {
                ColumnSet = new ColumnSet(false),
                TopCount = 1,
                Criteria = { Conditions =
                {
                    { "ofs_workorder", ConditionOperator.Equal, workOrderId },
                    { "statecode", ConditionOperator.Equal, 0 },
                    { "ofs_workorderincidentid", ConditionOperator.NotEqual, goneIncidentId }
                } },
                Orders = { { "createdon", OrderType.Ascending } }
            }).Entities.FirstOrDefault();

            // Only the flag is set here; the order's primary fields are not copied by this method.
            if (next != null)
                _service.UpdateDerived(
                    new Entity("ofs_workorderincident", next.Id) { ["ofs_isprimary"] = true }, _tagged);
            else
            {
                // The type is not in PrimaryFields, so it is nulled explicitly. The loop then
                // nulls the description, the duration and the customer asset on the order.
                var update = new Entity("ofs_workorder", workOrderId) { ["ofs_primaryincidenttype"] = null };
                foreach (var (workOrder, incident) in PrimaryFields) update[workOrder] = null;
                _service.UpdateDerived(update, _tagged);
            }
        }

        /// <summary>Create: copies the chosen incident type's template - products, services,
        /// service tasks - into the incident.</summary>
        public void CopyTemplate(Guid incidentId, ITracingService trace)
        {
            // The incident is reread, so the copy works from stored values rather than the
            // caller's entity.
            var incident = _service.Retrieve("ofs_workorderincident", incidentId,
                new ColumnSet("ofs_incidenttype", "ofs_workorder", "ofs_customerasset", "ofs_resourcerequirement",
                    "ofs_agreementbookingincident", "statecode"));
            // An inactive incident, or one whose statecode wasn't returned, gets nothing copied.
            if (incident.GetAttributeValue<OptionSetValue>("statecode")?.Value != 0) return;

            var typeRef = incident.GetAttributeValue<EntityReference>("ofs_incidenttype");
            var orderRef = incident.GetAttributeValue<EntityReference>("ofs_workorder");
            // Both the type (for the template) and the order (for the new lines) are required.
            if (typeRef == null || orderRef == null) return;

            // The owner is read once and reused for every line created below.
            var order = _service.Retrieve("ofs_workorder", orderRef.Id, new ColumnSet("ownerid"));
            var owner = order.GetAttributeValue<EntityReference>("ownerid");
            var customerAsset = incident.GetAttributeValue<EntityReference>("ofs_customerasset");
            // Holds a label for each inactive item dropped; the labels make up the note at the
            // end.
            var skipped = new List<string>();

            // An agreement booking incident whose items were already copied leaves no lines to copy here.
            var agreementBooking = incident.GetAttributeValue<EntityReference>("ofs_agreementbookingincident");
            // This is true only when the agreement booking incident exists and its flag is true. A
            // missing record makes Retrieve return null, so the copy goes ahead.
            bool alreadyScheduled =
                agreementBooking != null && Retrieve("ofs_agreementbookingincident",
                    agreementBooking.Id, "ofs_incidentitemscopied")?.GetAttributeValue<bool>("ofs_incidentitemscopied") == true;

            // Only the product, service and task lines depend on this; characteristics are still
            // copied when items were already copied.
            if (!alreadyScheduled)
            {
                // Skip a type the incident already carries - a second pass recreates nothing.
                var existingProducts = LinesForIncident("ofs_workorderproduct", incidentId, "ofs_product");
                // Template rows come in line order, then creation order. Each product is copied at
                // most once: if the template lists product P twice, the first row creates P and
                // adds it to the set, and the second is skipped.
                foreach (var template in Template("ofs_incidenttypeproduct", typeRef.Id,
                    "ofs_product", "ofs_unit", "ofs_quantity", "ofs_description", "ofs_lineorder", "ofs_name"))
                {
                    var productRef = template.GetAttributeValue<EntityReference>("ofs_product");
                    if (productRef == null || existingProducts.Contains(productRef.Id)) continue;

                    // A missing product comes back null, which IsActive treats as inactive; the
                    // label then falls back to the reference's Name, which may be null.
                    var product = Retrieve("ofs_product", productRef.Id, "ofs_name", "ofs_price", "statecode");
                    if (!IsActive(product)) { skipped.Add("product " + (product?.GetAttributeValue<string>("ofs_name") ?? productRef.Name)); continue; }

                    // The quantity defaults to 1 while the estimate keeps the template's raw
                    // value, which may be null. The unit amount is the product's price at copy
                    // time, and the line status is a fixed option value.
                    var line = new Entity("ofs_workorderproduct")
                    {
                        ["ofs_name"] = product.GetAttributeValue<string>("ofs_name"),
                        ["ofs_workorder"] = orderRef,
                        ["ofs_product"] = productRef,
                        ["ofs_unit"] = template.GetAttributeValue<EntityReference>("ofs_unit"),
                        ["ofs_linestatus"] = new OptionSetValue((int)LineStatus.ToBe),
                        ["ofs_estimatequantity"] = template.GetAttributeValue<decimal?>("ofs_quantity"),
                        ["ofs_quantity"] = template.GetAttributeValue<decimal?>("ofs_quantity") ?? 1m,
                        ["ofs_unitamount"] = product.GetAttributeValue<Money>("ofs_price"),
                        ["ofs_description"] = template.GetAttributeValue<string>("ofs_description"),
                        ["ofs_lineorder"] = template.GetAttributeValue<int?>("ofs_lineorder"),
                        ["ofs_workorderincident"] = incident.ToEntityReference(),
                        ["ofs_customerasset"] = customerAsset
                    };
                    CreateOwned(line, owner);
                    // Recording the id right after creation is what blocks duplicates from later
                    // template rows.
                    existingProducts.Add(productRef.Id);
                }

                // Services follow the product pattern, keyed by the service reference.
                var existingServices = LinesForIncident("ofs_workorderservice", incidentId, "ofs_service");
                foreach (var template in Template("ofs_incidenttypeservice", typeRef.Id,
                    "ofs_service", "ofs_unit", "ofs_duration", "ofs_description", "ofs_lineorder", "ofs_name"))
                {
                    var serviceRef = template.GetAttributeValue<EntityReference>("ofs_service");
                    if (serviceRef == null || existingServices.Contains(serviceRef.Id)) continue;

                    // Services are looked up in the product table, with the same active check.
                    var service = Retrieve("ofs_product", serviceRef.Id, "ofs_name", "ofs_price", "statecode");
                    if (!IsActive(service)) { skipped.Add("service " + (service?.GetAttributeValue<string>("ofs_name") ?? serviceRef.Name)); continue; }

                    var line = new Entity("ofs_workorderservice")
                    {
                        ["ofs_name"] = service.GetAttributeValue<string>("ofs_name"),
                        ["ofs_workorder"] = orderRef,
                        ["ofs_service"] = serviceRef,
                        ["ofs_unit"] = template.GetAttributeValue<EntityReference>("ofs_unit"),
                        ["ofs_linestatus"] = new OptionSetValue((int)LineStatus.ToBe),
                        ["ofs_estimateduration"] = template.GetAttributeValue<int?>("ofs_duration"),
                        ["ofs_duration"] = template.GetAttributeValue<int?>("ofs_duration"),
                        ["ofs_unitamount"] = service.GetAttributeValue<Money>("ofs_price"),
                        ["ofs_description"] = template.GetAttributeValue<string>("ofs_description"),
                        ["ofs_lineorder"] = template.GetAttributeValue<int?>("ofs_lineorder"),
                        ["ofs_workorderincident"] = incident.ToEntityReference(),
                        ["ofs_customerasset"] = customerAsset
                    };
                    CreateOwned(line, owner);
                    existingServices.Add(serviceRef.Id);
                }

                // A service-task line takes its template's inspection, or else its task type's.
                var existingTasks = LinesForIncident("ofs_workorderservicetask", incidentId, "ofs_tasktype");
                // Tasks are keyed by task type, so one task type yields at most one line per
                // incident.
                foreach (var template in Template("ofs_incidenttypeservicetask", typeRef.Id,
                    "ofs_tasktype", "ofs_estimatedduration", "ofs_description", "ofs_lineorder", "ofs_name", "ofs_inspection"))
                {
                    var taskTypeRef = template.GetAttributeValue<EntityReference>("ofs_tasktype");
                    if (taskTypeRef == null || existingTasks.Contains(taskTypeRef.Id)) continue;

                    // The task type's own duration, description and inspection are fetched to fill
                    // gaps in the template.
                    var taskType = Retrieve("ofs_servicetasktype", taskTypeRef.Id,
                        "ofs_name", "ofs_estimatedduration", "ofs_description", "statecode", "ofs_inspection");
                    if (!IsActive(taskType)) { skipped.Add("task type " + (taskType?.GetAttributeValue<string>("ofs_name") ?? taskTypeRef.Name)); continue; }

                    // The template value wins and the task type fills nulls. For example, a
                    // template with no duration and a type with 30 gives 30. Percent complete
                    // always starts at 0.
                    var line = new Entity("ofs_workorderservicetask")
                    {
                        ["ofs_name"] = template.GetAttributeValue<string>("ofs_name") ?? taskType.GetAttributeValue<string>("ofs_name"),
                        ["ofs_workorder"] = orderRef,
                        ["ofs_tasktype"] = taskTypeRef,
                        ["ofs_estimatedduration"] = template.GetAttributeValue<int?>("ofs_estimatedduration") ?? taskType.GetAttributeValue<int?>("ofs_estimatedduration"),
                        ["ofs_description"] = template.GetAttributeValue<string>("ofs_description") ?? taskType.GetAttributeValue<string>("ofs_description"),
                        ["ofs_lineorder"] = template.GetAttributeValue<int?>("ofs_lineorder"),
                        ["ofs_percentcomplete"] = 0m,
                        ["ofs_workorderincident"] = incident.ToEntityReference(),
                        ["ofs_customerasset"] = customerAsset,
                        ["ofs_inspection"] = template.GetAttributeValue<EntityReference>("ofs_inspection") ?? taskType.GetAttributeValue<EntityReference>("ofs_inspection")
                    };
                    CreateOwned(line, owner);
                    existingTasks.Add(taskTypeRef.Id);
                }
            }

            // Requirement characteristics go onto the incident's requirement, or else the order's
            // primary one. Those the incident already has are never duplicated - matched by characteristic.
            var resourceRequirement = incident.GetAttributeValue<EntityReference>("ofs_resourcerequirement");
            // Falls back to the order's primary requirement; the scheduling settings load only if
            // the Lazy is used.
            if (resourceRequirement == null)
                resourceRequirement = new Requirements(_service, new Lazy<SchedulingSettings>(() => SchedulingSettings.Load(_service)), _tagged)
                    .FindPrimary(orderRef.Id)?.ToEntityReference();

            // With no requirement, no characteristics are copied, but a note for skipped lines is
            // still written.
            if (resourceRequirement != null)
            {
                // Existing characteristics are matched by incident, not by requirement, so rows
                // that other incidents added to the same requirement don't stop a copy.
                var existingCharacteristics = LinesForIncident("ofs_requirementcharacteristic", incidentId, "ofs_characteristic");
                foreach (var template in Template("ofs_incidenttypecharacteristic", typeRef.Id, "ofs_characteristic"))
                {
                    var characteristicRef = template.GetAttributeValue<EntityReference>("ofs_characteristic");
                    if (characteristicRef == null || existingCharacteristics.Contains(characteristicRef.Id)) continue;

                    // Characteristics get no active check; a missing one still produces a row,
                    // with a null name.
                    var characteristic = Retrieve("ofs_characteristic", characteristicRef.Id, "ofs_name");
                    _service.Create(new Entity("ofs_requirementcharacteristic")
                    {
                        ["ofs_name"] = characteristic?.GetAttributeValue<string>("ofs_name"),
                        ["ofs_resourcerequirement"] = resourceRequirement,
                        ["ofs_characteristic"] = characteristicRef,
                        ["ofs_workorderincident"] = incident.ToEntityReference()
                    });
                    // As with the lines above, this stops a template that repeats a characteristic
                    // from adding it twice.
                    existingCharacteristics.Add(characteristicRef.Id);
                }
            }

            // The note is attached to the order, not the incident, and lists every skipped item in
            // copy order.
            if (skipped.Count > 0)
            {
                // One note per copy: the template's lines it dropped, so the dispatcher sees them.
                _service.Create(new Entity("annotation")
                {
                    ["objectid"] = orderRef,
                    ["objecttypecode"] = "ofs_workorder",
                    ["subject"] = "Template lines skipped",
                    ["notetext"] = "These lines from the incident type were not copied because they are inactive: " +
                        string.Join(", ", skipped) + "."
                });
                // The same list goes to the trace log.
                trace.Trace("Skipped inactive template lines: {0}", string.Join(", ", skipped));
            }
        }

        /// <summary>
        /// Returns the type's active template rows. They are sorted by line order only when that
        /// column is requested (the characteristic call doesn't ask for it), with creation order
        /// breaking ties or standing alone.
        /// </summary>
        private IEnumerable<Entity> Template(string table, Guid incidentTypeId, params string[] columns)
        {
            var q = new QueryExpression(table) { ColumnSet = new ColumnSet(columns) };
            q.Criteria.AddCondition("ofs_incidenttype", ConditionOperator.Equal, incidentTypeId);
            q.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);   // skip inactive template lines
            if (columns.Contains("ofs_lineorder")) q.AddOrder("ofs_lineorder", OrderType.Ascending);
            q.AddOrder("createdon", OrderType.Ascending);
            return _service.RetrieveMultiple(q).Entities;
        }

        /// <summary>
        /// Collects the key ids of lines already linked to this incident, whatever their state;
        /// lines with an empty key are dropped.
        /// </summary>
        private HashSet<Guid> LinesForIncident(string table, Guid incidentId, string keyColumn)
        {
            var q = new QueryExpression(table) { ColumnSet = new ColumnSet(keyColumn) };
            q.Criteria.AddCondition("ofs_workorderincident", ConditionOperator.Equal, incidentId);
            return new HashSet<Guid>(
                _service.RetrieveMultiple(q).Entities.Select(e => e.GetAttributeValue<EntityReference>(keyColumn)).Where(r => r != null).Select(r => r.Id));
        }

        /// <summary>
        /// A query is used instead of IOrganizationService.Retrieve, so a missing row yields null
        /// rather than an exception. The primary key column is taken as the table name plus "id".
        /// </summary>
        private Entity Retrieve(string table, Guid id, params string[] columns)
        {
            return _service.RetrieveMultiple(new QueryExpression(table)
            {
                ColumnSet = new ColumnSet(columns),
                TopCount = 1,
                Criteria = { Conditions = { { table + "id", ConditionOperator.Equal, id } } }
            }).Entities.FirstOrDefault();
        }

        /// <summary>
        /// Null, a missing statecode, or any state other than 0 counts as inactive.
        /// </summary>
        private static bool IsActive(Entity e) => e != null && e.GetAttributeValue<OptionSetValue>("statecode")?.Value == 0;

        /// <summary>A line carries its order's owner.</summary>
        private void CreateOwned(Entity line, EntityReference owner)
        {
            // The owner is set only when the order had one.
            if (owner != null) line["ownerid"] = owner;
            _service.Create(line);
        }
    }
}
