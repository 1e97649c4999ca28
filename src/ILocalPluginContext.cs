/*
 * The platform services of one plug-in execution, as LocalPluginContext gathers them and
 * PluginBase.ExecuteDataversePlugin receives them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.PluginTelemetry;
using System;
using System.Runtime.CompilerServices;

namespace OpenFieldService.Plugins
{
    public interface ILocalPluginContext
    {
        IOrganizationService InitiatingUserService { get; }
        /// <summary>
        /// Run's User property returns this service.
        /// </summary>
        IOrganizationService PluginUserService { get; }
        IPluginExecutionContext PluginExecutionContext { get; }
        IServiceEndpointNotificationService NotificationService { get; }
        ITracingService TracingService { get; }
        IServiceProvider ServiceProvider { get; }
        /// <summary>
        /// Run builds its system service from this factory, passing a null user id.
        /// </summary>
        IOrganizationServiceFactory OrgSvcFactory { get; }
        ILogger Logger { get; }

        /// <summary>
        /// When the caller leaves method out, CallerMemberName fills it with the calling member's
        /// name.
        /// </summary>
        void Trace(string message, [CallerMemberName] string method = default);
    }
}
