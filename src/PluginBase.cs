/*
 * Provides the common entry point for the Dataverse plug-ins. Execute builds a LocalPluginContext
 * from the service provider and traces entry with the correlation id and the initiating user id.
 * It then calls the overridable ExecuteDataversePlugin. Organization service faults raised inside
 * are traced and rethrown as InvalidPluginExecutionException, and the exit trace is written
 * whether the call succeeds or fails.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.ServiceModel;

namespace OpenFieldService.Plugins
{
    public abstract class PluginBase : IPlugin
    {
        /// <summary>
        /// Holds the full type name given to the constructor; it is used only to label the entry
        /// and exit trace lines.
        /// </summary>
        protected string PluginClassName { get; }

        internal PluginBase(Type pluginClassName)
        {
            PluginClassName = pluginClassName.ToString();
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Throw an invalid plug-in exception.
            if (serviceProvider == null) throw new InvalidPluginExecutionException(nameof(serviceProvider));

            // Create the context
            var localPluginContext = new LocalPluginContext(serviceProvider);

            localPluginContext.Trace($"Entered {PluginClassName}.Execute() " +
                $"Correlation Id: {localPluginContext.PluginExecutionContext.CorrelationId}, " +
                $"Initiating User: {localPluginContext.PluginExecutionContext.InitiatingUserId}");

            // Invoke the custom implementation
            try
            {
                ExecuteDataversePlugin(localPluginContext);
            }

            // Special catch for OrganizationServiceFaults
            catch (FaultException<OrganizationServiceFault> ex)
            {
                localPluginContext.Trace($"Exception: {ex}");
                // The original fault is kept as the inner exception. Exceptions of any other type
                // skip this handler and propagate unchanged, after the finally block traces the
                // exit.
                throw new InvalidPluginExecutionException("OrganizationServiceFault: " + ex.Message, ex);
            }
            finally
            {
                localPluginContext.Trace($"Exiting {PluginClassName}.Execute()");
            }
        }

        /// <summary>
        /// The default does nothing, so a subclass that does not override it produces only the
        /// entry and exit traces.
        /// </summary>
        protected virtual void ExecuteDataversePlugin(ILocalPluginContext localPluginContext)
        {
        }
    }
}
