/*
 * Copies the incident template onto the saved incident by passing the record's id and the tracing
 * service to the run's Incidents helper.
 */
using OpenFieldService.Plugins.Common;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>Copies the template onto the saved incident.</summary>
    public class IncidentTemplateCopy : OfsPlugin
    {
        public IncidentTemplateCopy(string unsecure, string secure) : base(typeof(IncidentTemplateCopy)) { }

        protected override void Execute(Run run)
        {
            run.Incidents.CopyTemplate(run.Context.PrimaryEntityId, run.Local.TracingService);
        }
    }
}
