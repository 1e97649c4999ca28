/*
 * Seeds the starting records on first install and treats any booking setup metadata row as the
 * sign that setup already happened. It also reports whether the solution is installed as managed.
 * Existence checks run through one service, and creates run through the creator service.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Plugins.Logic
{
    public sealed class FirstInstall
    {
        private readonly IOrganizationService _service;
        private readonly IOrganizationService _creator;
        private readonly ITracingService _trace;

        public FirstInstall(IOrganizationService service, IOrganizationService creator, ITracingService trace)
        {
            _service = service;
            _creator = creator;
            _trace = trace;
        }

        /// <summary>Create the starting data — once, and only while its setup metadata doesn't exist yet.</summary>
        public int AddStartingData(out bool alreadySetUp)
        {
            alreadySetUp = Any("ofs_bookingsetupmetadata", null);
            if (alreadySetUp) { _trace?.Trace("Open Field Service is already set up: Booking Setup Metadata exists."); return 0; }

            var created = 0;
            foreach (var record in StartingData.Records())
            {
                // Each starting record is skipped when a row with its id already exists, so no
                // record is created twice.
                if (Any(record.LogicalName, record)) continue;
                _creator.Create(record);
                created++;
            }
            _trace?.Trace("Starting data added: {0} records.", created);
            return created;
        }

        /// <summary>Whether the OpenFieldService solution is installed as managed.</summary>
        public bool IsManaged()
        {
            var query = new QueryExpression("solution") { ColumnSet = new ColumnSet("ismanaged"), TopCount = 1 };
            query.Criteria.AddCondition("uniquename", ConditionOperator.Equal, "OpenFieldService");
            var solutions = _service.RetrieveMultiple(query).Entities;
            // Returns false when no solution with that unique name exists.
            return solutions.Count > 0 && solutions[0].GetAttributeValue<bool>("ismanaged");
        }

        private bool Any(string table, Entity record)
        {
            var query = new QueryExpression(table) { ColumnSet = new ColumnSet(false), TopCount = 1 };
            // With no record, the query asks whether the table has any row at all; otherwise it
            // matches the record's id in the column named by the table plus id.
            if (record != null) query.Criteria.AddCondition(table + "id", ConditionOperator.Equal, record.Id);
            return _service.RetrieveMultiple(query).Entities.Count > 0;
        }
    }
}
