/*
 * Gathers the platform services that one plug-in execution needs into a single object, built once
 * per Execute call from the service provider. The constructor reads the execution context before
 * creating the organization services because both depend on its user ids. One service runs as the
 * step's effective user (UserId) and the other as the user who started the operation
 * (InitiatingUserId). Tracing goes through LocalTracingService, so every message carries the time
 * elapsed since the previous trace.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Extensions;
using Microsoft.Xrm.Sdk.PluginTelemetry;
using System;
using System.Runtime.CompilerServices;

namespace OpenFieldService.Plugins
{
    public class LocalPluginContext : ILocalPluginContext
    {
        public IOrganizationService InitiatingUserService { get; }
        public IOrganizationService PluginUserService { get; }
        public IPluginExecutionContext PluginExecutionContext { get; }
        public IServiceEndpointNotificationService NotificationService { get; }
        public ITracingService TracingService { get; }
        public IServiceProvider ServiceProvider { get; }
        public IOrganizationServiceFactory OrgSvcFactory { get; }
        public ILogger Logger { get; }

        public LocalPluginContext(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
                throw new InvalidPluginExecutionException(nameof(serviceProvider));

            ServiceProvider = serviceProvider;
            Logger = serviceProvider.Get<ILogger>();
            // This must come before the two organization services below, which read UserId and
            // InitiatingUserId from it.
            PluginExecutionContext = serviceProvider.Get<IPluginExecutionContext>();
            TracingService = new LocalTracingService(serviceProvider);
            NotificationService = serviceProvider.Get<IServiceEndpointNotificationService>();
            OrgSvcFactory = serviceProvider.Get<IOrganizationServiceFactory>();

            // UserId and InitiatingUserId can differ when the step runs under impersonation, which
            // is why two separate services are kept.
            PluginUserService = serviceProvider.GetOrganizationService(PluginExecutionContext.UserId);
            InitiatingUserService = serviceProvider.GetOrganizationService(PluginExecutionContext.InitiatingUserId);
        }

        /// <summary>
        /// Writes a trace message to the trace log.
        /// </summary>
        /// <param name="message">Message name to trace.</param>
        public void Trace(string message, [CallerMemberName] string method = default)
        {
            // Null, empty or whitespace-only messages are dropped without tracing anything.
            if (string.IsNullOrWhiteSpace(message) || TracingService == null)
                return;

            // CallerMemberName fills method with the caller's name, so a call from Execute is
            // traced as "[Execute] - message". Only an explicit null method reaches the unprefixed
            // branch.
            if (method != null)
                TracingService.Trace($"[{method}] - {message}");
            else
#pragma warning disable CS0618 // Type or member is obsolete
                TracingService.Trace(message ?? "");
#pragma warning restore CS0618 // Type or member is obsolete
        }
    }
}
