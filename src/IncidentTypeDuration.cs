/*
 * Recalculates the duration of each incident type referenced by the saved record's pre or post
 * image through Catalog. Moving a record from one type to another therefore refreshes both the old
 * and the new type.
 */
using System.Collections.Generic;
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>Recalculates the duration of the incident types referenced before and after the save.</summary>
    public class IncidentTypeDuration : OfsPlugin
    {
        public IncidentTypeDuration(string unsecure, string secure) : base(typeof(IncidentTypeDuration)) { }

        protected override void Execute(Run run)
        {
            // The set makes a type named in both images recalculate only once. Null images and
            // empty ofs_incidenttype lookups contribute nothing.
            var ids = new HashSet<System.Guid>();
            foreach (var incidentType in new[] { run.Context.PreImage("pre"), run.Context.PostImage("post") })
            {
                var type = incidentType?.GetAttributeValue<EntityReference>("ofs_incidenttype");
                if (type != null)
                    ids.Add(type.Id);
            }
            foreach (var id in ids)
                Catalog.RecalculateIncidentTypeDuration(run.System, id, run.Tagged);
        }
    }
}
