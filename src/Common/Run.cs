/*
 * One plug-in execution: its context, the system and user services, the scheduling settings and
 * booking statuses (each read once, on first use), and the logic helpers built on the system
 * service. The helpers' derived writes carry the tag that the steps they trigger see.
 */
using System;
using Microsoft.Xrm.Sdk;
using OpenFieldService.Plugins.Logic;

namespace OpenFieldService.Plugins.Common
{
    public sealed class Run
    {
        private BookingStatuses _statuses;
        private Incidents _incidents;
        private Requirements _requirements;
        private Agreements _agreements;
        private WorkOrderStatus _workOrderStatus;

        public Run(ILocalPluginContext local)
        {
            Local = local;
            System = local.OrgSvcFactory.CreateOrganizationService(null);
            Settings = new Lazy<SchedulingSettings>(() => SchedulingSettings.Load(System));
        }

        public ILocalPluginContext Local { get; }
        public IPluginExecutionContext Context => Local.PluginExecutionContext;
        public IOrganizationService System { get; }
        public IOrganizationService User => Local.PluginUserService;
        public bool Tagged => true;
        public Lazy<SchedulingSettings> Settings { get; }

        public BookingStatuses Statuses => _statuses ?? (_statuses = new BookingStatuses(System));
        public Incidents Incidents => _incidents ?? (_incidents = new Incidents(System, Tagged));
        public Requirements Requirements => _requirements ?? (_requirements = new Requirements(System, Settings, Tagged));
        public Agreements Agreements => _agreements ?? (_agreements = new Agreements(System, Settings, Tagged, Local.TracingService));
        public WorkOrderStatus WorkOrderStatus => _workOrderStatus ?? (_workOrderStatus = new WorkOrderStatus(System, Tagged));
    }
}
