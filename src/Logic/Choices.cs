/*
 * The choice values the agreement logic names.
 */
namespace OpenFieldService.Plugins.Logic
{
    public enum ActiveState { Active = 0 }

    public enum AgreementSystemStatus { Estimate = 583120000, Active, Expired, Canceled }

    public enum AgreementBookingDateStatus { Generated = 583120000, WorkOrderGenerated, Canceled }

    /// <summary>A work order line still to be used, as Incidents.CopyTemplate writes it.</summary>
    public enum LineStatus { ToBe = 583120000 }
}
