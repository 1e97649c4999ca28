/*
 * Runs the first-install routine, which adds the starting data using the system and user services.
 * It reports three things back through output parameters: whether setup had already been done, how
 * many records were created, and whether the install is managed.
 */
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins
{
    /// <summary>Adds the starting data and reports the outcome through the output parameters.</summary>
    public class SetUp : OfsPlugin
    {
        public SetUp(string unsecure, string secure) : base(typeof(SetUp)) { }

        protected override void Execute(Run run)
        {
            var firstInstall = new FirstInstall(run.System, run.User, run.Local.TracingService);
            // A single call returns both the created-record count and the already-set-up flag, so
            // the two outputs always describe the same attempt.
            var recordsCreated = firstInstall.AddStartingData(out var alreadySetUp);

            // These tell the caller what happened.
            var outputs = run.Context.OutputParameters;
            outputs["AlreadySetUp"] = alreadySetUp;
            outputs["RecordsCreated"] = recordsCreated;
            outputs["Managed"] = firstInstall.IsManaged();
        }
    }
}
