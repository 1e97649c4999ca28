/*
 * Wraps the platform tracing service so that each line is prefixed with the milliseconds elapsed
 * since the previous trace. The first interval is measured from the operation's creation time. The
 * field _previousTraceTime is the only state: the constructor seeds it, and each successful Trace
 * call moves it forward.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace OpenFieldService.Plugins
{
    public class LocalTracingService : ITracingService
    {
        private readonly ITracingService _tracingService;
        private DateTime _previousTraceTime;

        public LocalTracingService(IServiceProvider serviceProvider)
        {
            var now = DateTime.UtcNow;
            var operationCreatedOn = ((IExecutionContext)serviceProvider.GetService(typeof(IExecutionContext))).OperationCreatedOn;

            // Clamp to "now": a created-on timestamp ahead of UTC now would give a negative first interval.
            if (operationCreatedOn > now)
                operationCreatedOn = now;

            _tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            _previousTraceTime = operationCreatedOn;
        }

        public void Trace(string message, params object[] args)
        {
            var now = DateTime.UtcNow;
            // For example, a previous trace at 10:00:00.000 and a current time of 10:00:00.250
            // give the prefix "[+250ms] - ". N0 rounds to whole milliseconds and adds group
            // separators for the current culture.
            double timeDiffInMs = now.Subtract(_previousTraceTime).TotalMilliseconds;

            try
            {
                // Without args, the message is passed as a format argument rather than as the
                // format string, so any braces in it are printed literally.
                if (args == null || args.Length == 0)
                {
                    _tracingService.Trace("[+{0:N0}ms] - {1}", timeDiffInMs, message);
                }
                else
                {
                    _tracingService.Trace("[+{0:N0}ms] - {1}", timeDiffInMs, string.Format(message, args));
                }
            }
            catch (FormatException ex)
            {
                // Only a message with args and a bad format string ends up here. The stored time
                // is then not advanced, so the next trace measures from the last successful one.
                throw new InvalidPluginExecutionException($"Failed to write trace message due to error {ex.Message}", ex);
            }

            _previousTraceTime = now;
        }
    }
}
