/*
 * Keeps the planned visit dates of service agreements in line with their schedules, and turns a
 * due date into a work order with its lines, a resource requirement and, when the setup asks for
 * one, a booking. Saving an agreement or a booking setup rebuilds or cancels dates. The daily pass
 * expires ended agreements, extends each active setup's dates to the horizon and stamps due dates
 * as handed over. GenerateWorkOrder then claims one date, creates the records and links the work
 * order back to the date as its last step. Settings, a record-name cache and a time zone helper
 * are shared state that lives as long as one Agreements instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Plugins.Logic
{
    /// <summary>
    /// Service agreements: the booking dates generated from their booking setups, and the work orders
    /// generated from booking dates. Driven by the agreement saved, the booking setup saved, the "Run Daily Work"
    /// action, work order generation for a booking date and the copying of a booking incident's items.
    /// </summary>
    public sealed class Agreements
    {
        /// <summary>
        /// Every agreement read uses these columns: the status and period for the date logic, the
        /// owner for its time zone, and the two accounts that are copied onto the work order.
        /// </summary>
        private static readonly string[] AgreementColumns = { "ofs_systemstatus", "ofs_startdate", "ofs_enddate", "ownerid",
            "ofs_serviceaccount", "ofs_billingaccount", "ofs_agreementrecordgeneration" };

        /// <summary>
        /// Setup columns that RebuildDates and CreateDates read: the name for each date's label,
        /// the recurrence text, the flexibility days on each side and the state.
        /// </summary>
        private static readonly string[] SetupColumns = { "ofs_name", "ofs_agreement", "ofs_recurrencesettings",
            "ofs_prebookingflexibility", "ofs_postbookingflexibility", "statecode" };

        private static readonly string[] WorkOrderAddress = { "ofs_address1", "ofs_address2", "ofs_address3", "ofs_city",
            "ofs_stateorprovince", "ofs_postalcode", "ofs_country", "ofs_latitude", "ofs_longitude" };

        /// <summary>
        /// Position i holds the same address part as WorkOrderAddress[i]. CopyFrom tests positions
        /// 0, 3, 5, 7 and 8 to decide whether the record has any address at all.
        /// </summary>
        private static readonly string[] AccountAddress = { "address1_line1", "address1_line2", "address1_line3", "address1_city",
            "address1_stateorprovince", "address1_postalcode", "address1_country", "address1_latitude", "address1_longitude" };

        /// <summary>
        /// Cap on the booking dates one Process run stamps as handed over. Any dates left over wait
        /// for the next run.
        /// </summary>
        private const int MaxHandOver = 500;
        /// <summary>
        /// Cap on the dates that one setup's rebuild creates when an agreement or a setup is saved.
        /// </summary>
        private const int MaxDatesPerSave = 100;

        // Cap on the booking dates one run creates before it stops; the next run finishes the rest.
        private const int MaxDatesPerRun = 2000;

        /// <summary>
        /// Every read and write below goes through this service, so it all runs under its user and
        /// transaction.
        /// </summary>
        private readonly IOrganizationService _service;
        /// <summary>
        /// Lazy, so the scheduling settings are read only when a booking needs a default duration
        /// or Requirements needs them.
        /// </summary>
        private readonly Lazy<SchedulingSettings> _scheduling;
        /// <summary>
        /// Passed on unchanged to PluginExtensions.UpdateDerived and to Requirements.
        /// </summary>
        private readonly bool _tagged;
        /// <summary>
        /// May be null: the only use, the trace at the end of Process, goes through a
        /// null-conditional call.
        /// </summary>
        private readonly ITracingService _trace;
        /// <summary>
        /// Resolves an owner's or a resource's zone and the local clock. Every "today" in this
        /// class comes from it.
        /// </summary>
        private readonly TimeZones _zones;

        /// <summary>The Field Service Settings the agreements read, loaded at most once.</summary>
        public sealed class Settings
        {
            /// <summary>
            /// The defaults here match the fallbacks in Load, so a missing settings record and one
            /// with empty fields behave the same.
            /// </summary>
            public int MonthsAhead { get; set; } = 12;
            public int DaysInAdvance { get; set; } = 7;
            /// <summary>
            /// Only the time of day is used. Zero means the generation window opens at local
            /// midnight.
            /// </summary>
            public TimeSpan GenerationTime { get; set; } = TimeSpan.Zero;
            /// <summary>
            /// Process never reads this flag. What it filters on is the setup's own
            /// ofs_autogeneratewo.
            /// </summary>
            public bool AutoGenerateWo { get; set; } = true;
        }

        /// <summary>The counts of a "Run Daily Work" pass.</summary>
        public sealed class RunResult
        {
            /// <summary>
            /// Counted in Process when an Active agreement's end date is before its owner's today.
            /// </summary>
            public int AgreementsExpired { get; set; }
            /// <summary>
            /// Sum of CreateDates results over all setups, which never exceeds MaxDatesPerRun.
            /// </summary>
            public int DatesCreated { get; set; }
            /// <summary>
            /// Number of dates stamped with ofs_processstartedon in this run, at most MaxHandOver.
            /// </summary>
            public int DatesHandedOver { get; set; }
        }

        /// <summary>
        /// Null until the first Load, which fills it for the rest of this instance's life.
        /// </summary>
        private Settings _settings;
        /// <summary>
        /// Filled by NameOf and keyed by record id alone, whatever table the id came from. A null
        /// name is cached too, so it is not read again.
        /// </summary>
        private readonly Dictionary<Guid, string> _names = new Dictionary<Guid, string>();  // record name cache

        /// <summary>
        /// Nothing is read here. Settings and scheduling are fetched only when a trigger needs
        /// them.
        /// </summary>
        public Agreements(IOrganizationService service, Lazy<SchedulingSettings> scheduling, bool tagged, ITracingService trace)
        {
            _service = service;
            _scheduling = scheduling;
            _tagged = tagged;
            _trace = trace;
            _zones = new TimeZones(service);
        }

        /// <summary>
        /// The service settings at their defaults when there is no settings record or one of its
        /// fields was left empty. Loaded on demand and cached: only some triggers need it.
        /// </summary>
        public Settings Load()
        {
            // Any later call returns the same object, so a settings change made during this
            // instance's life is not seen.
            if (_settings != null)
            {
                return _settings;
            }

            // With TopCount 1 and the order by createdon, the oldest active settings record wins
            // when there are several.
            var query = new QueryExpression("ofs_fieldservicesetting")
            {
                ColumnSet = new ColumnSet("ofs_generatebookingdatesxmonthsinadvance", "ofs_generateagreementwoxdaysinadvance",
                    "ofs_agreementrecordgeneration", "ofs_autogeneratewoforagreementbooking"),
                TopCount = 1
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            query.AddOrder("createdon", OrderType.Ascending);

            var row = _service.RetrieveMultiple(query).Entities.FirstOrDefault();
            var settings = new Settings();
            if (row != null)
            {
                // Each field falls back on its own, so a record with only some fields filled mixes
                // stored values with defaults.
                settings.MonthsAhead = row.GetAttributeValue<int?>("ofs_generatebookingdatesxmonthsinadvance") ?? 12;
                settings.DaysInAdvance = row.GetAttributeValue<int?>("ofs_generateagreementwoxdaysinadvance") ?? 7;
                // Only the clock part of the stored date time is kept. Its date part is ignored.
                settings.GenerationTime = row.GetAttributeValue<DateTime?>("ofs_agreementrecordgeneration")?.TimeOfDay ?? TimeSpan.Zero;
                settings.AutoGenerateWo = row.GetAttributeValue<bool?>("ofs_autogeneratewoforagreementbooking") ?? true;
            }
            // The assignment caches and returns in one step.
            return _settings = settings;
        }

        /// <summary>Agreement saved: a dates rebuild (activation, a changed period) or the cancel cascade.</summary>
        public void OnAgreementSaved(Entity pre, Entity post)
        {
            // Without a post image there is nothing to compare, so a delete or an unregistered
            // image does nothing.
            if (post == null)
            {
                return;
            }

            // from is null when there is no pre image (a create) or the status was empty. to is
            // null when the new status is empty.
            var from = pre?.GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value;
            var to = post.GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value;

            // "Save" on an Active agreement regenerates its dates when its period changed.
            if (from == to)
            {
                // A missing pre image counts as "no change", so a save without a pre image never
                // triggers a rebuild through this branch.
                bool periodChanged = pre != null && (!RecordState.SameValue(pre.GetAttributeValue<DateTime?>("ofs_startdate"), post.GetAttributeValue<DateTime?>("ofs_startdate"))
                    || !RecordState.SameValue(pre.GetAttributeValue<DateTime?>("ofs_enddate"), post.GetAttributeValue<DateTime?>("ofs_enddate")));
                if (to == (int)AgreementSystemStatus.Active && periodChanged)
                {
                    Activate(post.Id);
                }
                return;
            }

            // A null or unlisted status matches no case and does nothing. A status change that
            // goes to Active from any other status rebuilds the dates.
            switch ((AgreementSystemStatus?)to)
            {
                case AgreementSystemStatus.Active:
                    Activate(post.Id);
                    break;
                case AgreementSystemStatus.Expired:
                    // Expired only cancels the dates still waiting for work. The agreement record
                    // itself is not changed here.
                    CancelActiveDates(post.Id);
                    break;
                case AgreementSystemStatus.Canceled:
                    CancelActiveDates(post.Id);
                    // The cancel date is the owner's local today, written as a date without Kind.
                    // The update goes through UpdateDerived with _tagged.
                    PluginExtensions.UpdateDerived(_service, new Entity("ofs_agreement", post.Id) { ["ofs_datecanceled"] = DateOnly(Today(post.GetAttributeValue<EntityReference>("ownerid"))) }, _tagged);
                    break;
                case AgreementSystemStatus.Estimate:
                    // A new agreement created as an Estimate has no from and no dates yet, so
                    // nothing is removed.
                    if (from != null)
                    {
                        RemoveUngeneratedDates("ofs_agreement", post.Id);   // back to an estimate: its planned dates go
                    }
                    break;
            }
        }

        /// <summary>
        /// Booking setup saved: when its agreement is Active, the setup's booking dates are rebuilt, so an added or
        /// edited setup takes effect.
        /// </summary>
        public void OnBookingSetupSaved(Guid setupId, Guid agreementId)
        {
            // The agreement is read first, so the setup is not fetched at all unless the agreement
            // is Active.
            var agreement = _service.Retrieve("ofs_agreement", agreementId, new ColumnSet(AgreementColumns));
            if (agreement.GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value != (int)AgreementSystemStatus.Active)
            {
                return;   // "Active" only
            }
            // Only this one setup is rebuilt. The agreement's other setups and their dates are
            // left as they are.
            RebuildDates(_service.Retrieve("ofs_agreementbookingsetup", setupId, new ColumnSet(SetupColumns)), agreement);
        }

        /// <summary>
        /// (Re)generates the booking dates of every setup of an agreement: an inactive setup loses its planned dates,
        /// an active one gets a batch from today up to <c>MonthsAhead</c>. Dates that already have a work order are skipped.
        /// </summary>
        private void Activate(Guid agreementId)
        {
            // All setups are read, inactive ones too, so that an inactive setup still loses its
            // planned dates in RebuildDates.
            var agreement = _service.Retrieve("ofs_agreement", agreementId, new ColumnSet(AgreementColumns));
            foreach (var setup in Setups(agreementId, activeOnly: false))
            {
                RebuildDates(setup, agreement);
            }
        }

        private void RebuildDates(Entity setup, Entity agreement)
        {
            // This runs before the state and period checks, so even an inactive setup, or one
            // whose agreement has no period, is stripped of every date that has no work order and
            // is not WorkOrderGenerated.
            RemoveUngeneratedDates("ofs_bookingsetup", setup.Id);   // a setup that stopped occurring loses its planned dates
            if (setup.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)ActiveState.Active)
            {
                return;   // an inactive setup keeps the rows it already produced
            }

            // The date range is figured in the owner's local calendar, not in UTC.
            var today = Today(agreement.GetAttributeValue<EntityReference>("ownerid"));
            var start = agreement.GetAttributeValue<DateTime?>("ofs_startdate")?.Date;
            var end = agreement.GetAttributeValue<DateTime?>("ofs_enddate")?.Date;
            // When either end of the period is empty, the setup is left with no planned dates,
            // since they were removed above.
            if (start == null || end == null)
            {
                return;
            }

            // The range runs from the later of the start and today to the earlier of the end and
            // today plus MonthsAhead. For example, a start a month ago, an end in two years and 12
            // months ahead give today up to today plus 12 months.
            var from = Max(start.Value, today);
            var to = Min(end.Value, today.AddMonths(Load().MonthsAhead));
            // After the removal above, the dates left on the setup have a work order or the
            // WorkOrderGenerated status. This set keeps the WorkOrderGenerated ones from being
            // created again.
            var existing = DatesOf(setup.Id, (int)AgreementBookingDateStatus.WorkOrderGenerated);
            // A save creates at most MaxDatesPerSave dates. Process extends the rest from the
            // setup's latest date later on.
            CreateDates(setup, agreement, from, to, existing, MaxDatesPerSave);
        }

        /// <summary>Creates the setup's occurrences in the range, skipping those that already have a booking date.</summary>
        private int CreateDates(Entity setup, Entity agreement, DateTime from, DateTime to, HashSet<DateTime> skip, int max)
        {
            // An empty range or a spent budget returns 0 before the recurrence is parsed. Process
            // passes MaxDatesPerRun minus the dates created so far, which reaches 0 once the run's
            // cap is used up.
            if (from > to || max <= 0)
            {
                return 0;
            }
            // Empty or unreadable recurrence text gives null here, and the setup then produces no
            // dates.
            var recurrence = Recurrence.Parse(setup.GetAttributeValue<string>("ofs_recurrencesettings"));
            if (recurrence == null)
            {
                return 0;
            }

            // Read without null checks: both callers have already returned when the start or end
            // date is empty.
            var agreementStart = agreement.GetAttributeValue<DateTime>("ofs_startdate").Date;
            var agreementEnd = agreement.GetAttributeValue<DateTime>("ofs_enddate").Date;
            // The flexibility is in whole days before and after the date. An empty value means no
            // slack on that side.
            var pre = setup.GetAttributeValue<int?>("ofs_prebookingflexibility") ?? 0;
            var post = setup.GetAttributeValue<int?>("ofs_postbookingflexibility") ?? 0;
            var owner = agreement.GetAttributeValue<EntityReference>("ownerid");

            int created = 0;
            // Occurrences are counted from the whole agreement period and then filtered to
            // from..to, so the pattern stays tied to the agreement's start rather than to today.
            foreach (var date in recurrence.Dates(agreementStart, agreementEnd))
            {
                // Only created rows count toward the cap. Occurrences skipped below don't use it
                // up.
                if (created >= max)
                {
                    break;
                }
                // Outside the window, or already present with a work order, means no new row.
                if (date < from || date > to || skip.Contains(date))
                {
                    continue;
                }
                // Example: a setup named "Visit", an occurrence on day D, 2 days pre and 3 days
                // post flexibility. The row is named "Visit" plus D as yyyy-MM-dd, with an
                // earliest date of D-2 and a latest date of D+3, each written without a Kind.
                var booking = new Entity("ofs_agreementbookingdate")
                {
                    ["ofs_name"] = string.Format("{0} {1:yyyy-MM-dd}", setup.GetAttributeValue<string>("ofs_name"), date),
                    ["ofs_agreement"] = agreement.ToEntityReference(),
                    ["ofs_bookingsetup"] = setup.ToEntityReference(),
                    ["ofs_bookingdate"] = DateOnly(date),
                    ["ofs_earliestdate"] = DateOnly(date.AddDays(-pre)),
                    ["ofs_latestdate"] = DateOnly(date.AddDays(post)),
                    ["ofs_status"] = new OptionSetValue((int)AgreementBookingDateStatus.Generated)
                };
                // The date takes the agreement's owner when one is set. Otherwise Dataverse
                // applies its own default owner on create.
                if (owner != null)
                {
                    booking["ownerid"] = owner;
                }
                // One Create per date with no batching, so a failure partway leaves the rows made
                // so far in place.
                _service.Create(booking);
                created++;
            }
            return created;
        }

        /// <summary>
        /// Dates are kept as Canceled rather than deleted, so the agreement still shows which
        /// visits were dropped.
        /// </summary>
        private void CancelActiveDates(Guid agreementId)
        {
            var query = new QueryExpression("ofs_agreementbookingdate") { ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition("ofs_agreement", ConditionOperator.Equal, agreementId);
            query.Criteria.AddCondition("ofs_status", ConditionOperator.Equal, (int)AgreementBookingDateStatus.Generated);
            query.Criteria.AddCondition("ofs_workorder", ConditionOperator.Null);   // a date with a work order is history
            // All pages the query matches are read. Each row is then updated on its own.
            foreach (var date in All(query))
            {
                _service.Update(new Entity("ofs_agreementbookingdate", date.Id) { ["ofs_status"] = new OptionSetValue((int)AgreementBookingDateStatus.Canceled) });
            }
        }

        /// <summary>
        /// Called with ofs_bookingsetup from RebuildDates and with ofs_agreement when an agreement
        /// goes back to Estimate. It deletes every date of that parent that has no work order and
        /// isn't WorkOrderGenerated, Canceled ones included.
        /// </summary>
        private void RemoveUngeneratedDates(string parentColumn, Guid parentId)
        {
            var query = new QueryExpression("ofs_agreementbookingdate") { ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition(parentColumn, ConditionOperator.Equal, parentId);
            query.Criteria.AddCondition("ofs_workorder", ConditionOperator.Null);
            query.Criteria.AddCondition("ofs_status", ConditionOperator.NotEqual, (int)AgreementBookingDateStatus.WorkOrderGenerated);
            foreach (var date in All(query))
            {
                _service.Delete("ofs_agreementbookingdate", date.Id);
            }
        }

        /// <summary>
        /// "Run Daily Work": expires the Active agreements past their end date, extends the date horizon of
        /// the rest, and marks the booking dates whose work-generation window has opened as handed over.
        /// </summary>
        public RunResult Process()
        {
            // Runs in three steps in order: expire, extend, hand over. Expiring first keeps an
            // ended agreement out of the extension step.
            var result = new RunResult();
            var settings = Load();

            // ---- Agreements: expire the ended ones, extend the rest.
            var agreementQuery = new QueryExpression("ofs_agreement") { ColumnSet = new ColumnSet(AgreementColumns) };
            agreementQuery.Criteria.AddCondition("ofs_systemstatus", ConditionOperator.Equal, (int)AgreementSystemStatus.Active);
            agreementQuery.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            // The list is read in full before any status update, so changing ofs_systemstatus
            // below can't shift the pages of a query that filters on it.
            var active = All(agreementQuery).ToList();

            // Agreements still in force, keyed by id, so the setup loop can find its agreement
            // without another read.
            var extendable = new Dictionary<Guid, Entity>();
            foreach (var agreement in active)
            {
                var end = agreement.GetAttributeValue<DateTime?>("ofs_enddate")?.Date;
                // The comparison is strict, so an agreement whose end date is the owner's today
                // stays active through that day. An empty end date never expires.
                if (end != null && end.Value < Today(agreement.GetAttributeValue<EntityReference>("ownerid")))
                {
                    // Only the status is written here. The agreement's dates are not touched by
                    // this loop.
                    PluginExtensions.UpdateDerived(_service, new Entity("ofs_agreement", agreement.Id) { ["ofs_systemstatus"] = new OptionSetValue((int)AgreementSystemStatus.Expired) }, _tagged);
                    result.AgreementsExpired++;
                    continue;
                }
                extendable[agreement.Id] = agreement;
            }

            if (extendable.Count > 0)
            {
                // One aggregate query for all setups, instead of one query per setup.
                var last = LastDatePerSetup();
                // This list also holds setups of agreements that expired a moment ago, and the
                // extendable lookup below skips them.
                foreach (var setup in ActiveSetupsOfActiveAgreements())
                {
                    var link = setup.GetAttributeValue<EntityReference>("ofs_agreement");
                    if (link == null || !extendable.TryGetValue(link.Id, out var agreement))
                    {
                        continue;
                    }
                    var start = agreement.GetAttributeValue<DateTime?>("ofs_startdate")?.Date;
                    var end = agreement.GetAttributeValue<DateTime?>("ofs_enddate")?.Date;
                    if (start == null || end == null)
                    {
                        continue;
                    }
                    var today = Today(agreement.GetAttributeValue<EntityReference>("ownerid"));
                    var from = Max(start.Value, today);
                    // Starting the day after the setup's latest existing date makes an empty skip
                    // set enough. Example: dates up to 11 months ahead and MonthsAhead 12 means
                    // only the twelfth month's occurrences are created.
                    if (last.TryGetValue(setup.Id, out var prior))
                    {
                        from = Max(from, prior.AddDays(1));
                    }
                    var to = Min(end.Value, today.AddMonths(settings.MonthsAhead));
                    // The remaining budget shrinks with every setup, so later setups may get
                    // nothing once MaxDatesPerRun dates exist.
                    result.DatesCreated += CreateDates(setup, agreement, from, to, new HashSet<DateTime>(), MaxDatesPerRun - result.DatesCreated);
                }
            }

            // ---- Booking dates: hand the due ones to the work generator, one transaction apiece.
            var now = DateTime.UtcNow;
            var dueQuery = new QueryExpression("ofs_agreementbookingdate")
            {
                ColumnSet = new ColumnSet("ofs_bookingdate", "ofs_postponegenerationuntil", "ofs_processstartedon")
            };
            dueQuery.Criteria.AddCondition("ofs_status", ConditionOperator.Equal, (int)AgreementBookingDateStatus.Generated);
            // A date that already has a work order is never handed over again.
            dueQuery.Criteria.AddCondition("ofs_workorder", ConditionOperator.Null);
            dueQuery.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            // The rough window is read on the UTC date. The exact days-in-advance check per owner
            // is done in the loop.
            dueQuery.Criteria.AddCondition("ofs_bookingdate", ConditionOperator.OnOrBefore, now.Date.AddDays(367));

            // A date whose attempt crashed early is retried an hour after it was taken rather than at once.
            var notInProcess = new FilterExpression(LogicalOperator.Or);
            notInProcess.AddCondition("ofs_processstartedon", ConditionOperator.Null);
            // Example: a date stamped 50 minutes ago is left out, and one stamped 61 minutes ago
            // is read again.
            notInProcess.AddCondition("ofs_processstartedon", ConditionOperator.LessThan, now.AddHours(-1));
            dueQuery.Criteria.AddFilter(notInProcess);

            // The setup's own days in advance and postponement.
            var setupLink = dueQuery.AddLink("ofs_agreementbookingsetup", "ofs_bookingsetup", "ofs_agreementbookingsetupid");
            setupLink.EntityAlias = "s";
            setupLink.Columns = new ColumnSet("ofs_generatewodaysinadvance", "ofs_postponegenerationuntil");
            setupLink.LinkCriteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            setupLink.LinkCriteria.AddCondition("ofs_autogeneratewo", ConditionOperator.Equal, true);

            // Each date is judged in the zone of its agreement's owner.
            var agreementLink = dueQuery.AddLink("ofs_agreement", "ofs_agreement", "ofs_agreementid");
            agreementLink.EntityAlias = "a";
            agreementLink.Columns = new ColumnSet("ownerid", "ofs_agreementrecordgeneration");
            agreementLink.LinkCriteria.AddCondition("ofs_systemstatus", ConditionOperator.Equal, (int)AgreementSystemStatus.Active);
            // Earliest dates come first, so when MaxHandOver cuts the run short, the most urgent
            // ones have been taken.
            dueQuery.AddOrder("ofs_bookingdate", OrderType.Ascending);

            foreach (var due in All(dueQuery))
            {
                if (result.DatesHandedOver >= MaxHandOver)
                {
                    break;
                }
                // The aliased owner can be null if it didn't come back. OwnerZone then decides the
                // zone.
                var owner = Aliased<EntityReference>(due, "a.ownerid");
                var zone = _zones.OwnerZone(owner);
                var local = _zones.LocalNow(zone);
                var today = local.Date;

                // The setup's days in advance win over the settings. Zero is a real value that
                // means "on the day itself".
                var days = Aliased<int?>(due, "s.ofs_generatewodaysinadvance") ?? settings.DaysInAdvance;
                var date = due.GetAttributeValue<DateTime>("ofs_bookingdate").Date;
                // Example: booking date D with 7 days in advance opens on D-7. With today at D-8
                // the date is skipped. On D-7 or later it goes on.
                if (date.AddDays(-days) > today)
                {
                    continue;   // its window has not opened yet
                }
                // The agreement's own generation time wins over the settings' time. Only its clock
                // part is used.
                var generationTime = Aliased<DateTime?>(due, "a.ofs_agreementrecordgeneration")?.TimeOfDay ?? settings.GenerationTime;
                // Example: a generation time of 06:00 and a local time of 05:30 skips the date
                // until a later run on the same day.
                if (local.TimeOfDay < generationTime)
                {
                    continue;   // today's window has not opened yet
                }

                var postponed = due.GetAttributeValue<DateTime?>("ofs_postponegenerationuntil")?.Date;
                var setupPostponed = Aliased<DateTime?>(due, "s.ofs_postponegenerationuntil")?.Date;
                // A postponement that ends today no longer blocks. Either the date's own
                // postponement or the setup's one is enough to skip.
                if ((postponed != null && postponed.Value > today) || (setupPostponed != null && setupPostponed.Value > today))
                {
                    continue;   // postponed
                }

                // The hand-over is only this stamp. The work order itself is made by
                // GenerateWorkOrder, and the stamp keeps the date out of the next hour's runs.
                _service.Update(new Entity("ofs_agreementbookingdate", due.Id) { ["ofs_processstartedon"] = now });
                result.DatesHandedOver++;
            }

            // A single trace line per run, with the three counts.
            _trace?.Trace("Agreements: {0} expired, {1} booking dates created, {2} handed over.", result.AgreementsExpired, result.DatesCreated, result.DatesHandedOver);
            return result;
        }

        /// <summary>
        /// Generates the work order, work order lines and resource requirement for a booking date, and a
        /// booking for the preferred resource when the setup asks for one. Used both for a date the work generator
        /// handed over and for a date handed over by hand, where a stopping condition is a sentence for the user
        /// rather than a back-office failure.
        /// </summary>
        public Guid? GenerateWorkOrder(Guid bookingDateId, bool byHand)
        {
            // The row version that comes back with this read is what the claim below checks
            // against.
            var date = _service.Retrieve("ofs_agreementbookingdate", bookingDateId, new ColumnSet("ofs_status", "ofs_workorder",
                "ofs_bookingdate", "ofs_earliestdate", "ofs_latestdate", "ofs_bookingsetup", "ofs_agreement", "statecode"));
            var existing = date.GetAttributeValue<EntityReference>("ofs_workorder");
            // Calling this again for a date that is done returns the same work order without
            // creating anything.
            if (existing != null)
            {
                return existing.Id;
            }
            // A date left in WorkOrderGenerated with no work order, from an attempt that failed
            // after its claim, also stops here, with the same message.
            if (date.GetAttributeValue<OptionSetValue>("ofs_status")?.Value != (int)AgreementBookingDateStatus.Generated
                || date.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)ActiveState.Active)
            {
                return Stop(byHand, "This booking date is canceled, so no work order is generated for it.");
            }

            // The agreement is read with the shared columns. The owner, both accounts and the
            // status all come from this read.
            var agreement = _service.Retrieve("ofs_agreement", date.GetAttributeValue<EntityReference>("ofs_agreement").Id, new ColumnSet(AgreementColumns));
            if (agreement.GetAttributeValue<OptionSetValue>("ofs_systemstatus")?.Value != (int)AgreementSystemStatus.Active)
            {
                return Stop(byHand, "Work orders are generated only for Active agreements (BL16.11).");
            }

            var setup = _service.Retrieve("ofs_agreementbookingsetup", date.GetAttributeValue<EntityReference>("ofs_bookingsetup").Id,
                new ColumnSet("ofs_workordertype", "ofs_priority", "ofs_workordersummary", "ofs_worklocation", "ofs_autogeneratebooking", "ofs_preferredresource", "ofs_preferredstarttime", "ofs_estimatedduration", "statecode"));

            var owner = agreement.GetAttributeValue<EntityReference>("ownerid");
            // Only a user owner is checked. A team owner goes on without a check.
            if (owner?.LogicalName == "systemuser")
            {
                var user = _service.Retrieve("systemuser", owner.Id, new ColumnSet("isdisabled"));
                if (user.GetAttributeValue<bool>("isdisabled"))
                {
                    return Stop(byHand, "The agreement's owner is a disabled user, who can't own the work order. Assign the agreement to someone else (BL16.15).");
                }
            }

            // Claim the date before anything is created, so two runs can't generate it twice. The row version is
            // the concurrency check: a date already taken fails this update.
            var claim = new Entity("ofs_agreementbookingdate", date.Id) { RowVersion = date.RowVersion, ["ofs_status"] = new OptionSetValue((int)AgreementBookingDateStatus.WorkOrderGenerated) };
            // When the row version is missing, the update runs with the default behaviour and no
            // version check, so the claim then can't detect a second run.
            _service.Execute(new UpdateRequest
            {
                Target = claim,
                ConcurrencyBehavior = string.IsNullOrEmpty(date.RowVersion) ? ConcurrencyBehavior.Default : ConcurrencyBehavior.IfRowVersionMatches
            });

            var bookingDate = date.GetAttributeValue<DateTime>("ofs_bookingdate").Date;
            // Active incidents in creation order. The list is kept because it is used both for the
            // location and for the lines.
            var incidents = Children("ofs_agreementbookingincident", setup.Id, "ofs_name", "ofs_incidenttype", "ofs_description",
                "ofs_estimatedduration", "ofs_customerasset", "ofs_functionallocation");
            // The first incident with a functional location provides the work order's location,
            // and with it the first choice of address.
            var location = incidents.Select(i => i.GetAttributeValue<EntityReference>("ofs_functionallocation")).FirstOrDefault(l => l != null);
            var account = agreement.GetAttributeValue<EntityReference>("ofs_serviceaccount");

            var workOrder = new Entity("ofs_workorder")
            {
                ["ofs_workordertype"] = setup.GetAttributeValue<EntityReference>("ofs_workordertype"),
                ["ofs_priority"] = setup.GetAttributeValue<EntityReference>("ofs_priority"),
                ["ofs_workordersummary"] = setup.GetAttributeValue<string>("ofs_workordersummary"),
                ["ofs_serviceaccount"] = account,
                ["ofs_billingaccount"] = agreement.GetAttributeValue<EntityReference>("ofs_billingaccount"),
                ["ofs_agreement"] = agreement.ToEntityReference(),
                ["ofs_functionallocation"] = location
            };
            // Fills the address columns before the create, so the work order is saved with them in
            // a single call.
            CopyAddress(workOrder, location, account);
            if (owner != null)
            {
                workOrder["ownerid"] = owner;
            }
            // The id is needed right away by every line and by the requirement lookup below.
            var workOrderId = _service.Create(workOrder);
            var workOrderRef = new EntityReference("ofs_workorder", workOrderId);

            // Filled as each work order incident is created. The product, service and task lines
            // depend on it, so incidents must be created first.
            var incidentMap = new Dictionary<Guid, EntityReference>();   // booking incident -> work order incident, for the lines below

            // Returns the work order incident made from a line's booking incident. It gives null
            // when the line has none, or when that incident was inactive and so was not copied.
            EntityReference IncidentFor(Entity line)
            {
                var bookingIncident = line.GetAttributeValue<EntityReference>("ofs_agreementbookingincident");
                if (bookingIncident == null || !incidentMap.TryGetValue(bookingIncident.Id, out var mapped))
                {
                    return null;
                }
                return mapped;
            }

            foreach (var incident in incidents)
            {
                var line = new Entity("ofs_workorderincident")
                {
                    ["ofs_workorder"] = workOrderRef,
                    ["ofs_incidenttype"] = incident.GetAttributeValue<EntityReference>("ofs_incidenttype"),
                    ["ofs_name"] = incident.GetAttributeValue<string>("ofs_name"),
                    ["ofs_description"] = incident.GetAttributeValue<string>("ofs_description"),
                    ["ofs_estimatedduration"] = incident.GetAttributeValue<int?>("ofs_estimatedduration"),
                    ["ofs_customerasset"] = incident.GetAttributeValue<EntityReference>("ofs_customerasset"),
                    ["ofs_functionallocation"] = incident.GetAttributeValue<EntityReference>("ofs_functionallocation"),
                    ["ofs_agreementbookingincident"] = incident.ToEntityReference()
                };
                if (owner != null)
                {
                    line["ownerid"] = owner;
                }
                // The map is keyed by the booking incident's id and holds a reference to the new
                // work order incident.
                incidentMap[incident.Id] = new EntityReference("ofs_workorderincident", _service.Create(line));
            }

            foreach (var line in Children("ofs_agreementbookingproduct", setup.Id, "ofs_name", "ofs_product", "ofs_unit", "ofs_quantity",
                "ofs_qtytobill", "ofs_unitamount", "ofs_customerasset", "ofs_lineorder", "ofs_agreementbookingincident"))
            {
                // An empty quantity becomes 1, and that one value is written as both the estimate
                // quantity and the quantity.
                var quantity = line.GetAttributeValue<decimal?>("ofs_quantity") ?? 1;
                var row = new Entity("ofs_workorderproduct")
                {
                    ["ofs_name"] = line.GetAttributeValue<string>("ofs_name") ?? NameOf("ofs_product", line.GetAttributeValue<EntityReference>("ofs_product")),
                    ["ofs_workorder"] = workOrderRef,
                    ["ofs_product"] = line.GetAttributeValue<EntityReference>("ofs_product"),
                    ["ofs_unit"] = line.GetAttributeValue<EntityReference>("ofs_unit"),
                    ["ofs_linestatus"] = new OptionSetValue((int)LineStatus.ToBe),
                    ["ofs_estimatequantity"] = quantity,
                    ["ofs_quantity"] = quantity,
                    ["ofs_qtytobill"] = line.GetAttributeValue<decimal?>("ofs_qtytobill"),
                    ["ofs_unitamount"] = line.GetAttributeValue<Money>("ofs_unitamount"),
                    ["ofs_customerasset"] = line.GetAttributeValue<EntityReference>("ofs_customerasset"),
                    ["ofs_lineorder"] = line.GetAttributeValue<int?>("ofs_lineorder"),
                    ["ofs_workorderincident"] = IncidentFor(line),
                    ["ofs_agreementbookingproduct"] = line.ToEntityReference()
                };
                if (owner != null)
                {
                    row["ownerid"] = owner;
                }
                _service.Create(row);
            }

            foreach (var line in Children("ofs_agreementbookingservice", setup.Id, "ofs_name", "ofs_service", "ofs_unit", "ofs_duration",
                "ofs_durationtobill", "ofs_unitamount", "ofs_customerasset", "ofs_lineorder", "ofs_agreementbookingincident"))
            {
                var row = new Entity("ofs_workorderservice")
                {
                    ["ofs_name"] = line.GetAttributeValue<string>("ofs_name") ?? NameOf("ofs_product", line.GetAttributeValue<EntityReference>("ofs_service")),
                    ["ofs_workorder"] = workOrderRef,
                    ["ofs_service"] = line.GetAttributeValue<EntityReference>("ofs_service"),
                    ["ofs_unit"] = line.GetAttributeValue<EntityReference>("ofs_unit"),
                    ["ofs_linestatus"] = new OptionSetValue((int)LineStatus.ToBe),
                    ["ofs_estimateduration"] = line.GetAttributeValue<int?>("ofs_duration"),
                    ["ofs_duration"] = line.GetAttributeValue<int?>("ofs_duration"),
                    ["ofs_durationtobill"] = line.GetAttributeValue<int?>("ofs_durationtobill"),
                    ["ofs_unitamount"] = line.GetAttributeValue<Money>("ofs_unitamount"),
                    ["ofs_customerasset"] = line.GetAttributeValue<EntityReference>("ofs_customerasset"),
                    ["ofs_lineorder"] = line.GetAttributeValue<int?>("ofs_lineorder"),
                    ["ofs_workorderincident"] = IncidentFor(line),
                    ["ofs_agreementbookingservice"] = line.ToEntityReference()
                };
                if (owner != null)
                {
                    row["ownerid"] = owner;
                }
                _service.Create(row);
            }

            foreach (var line in Children("ofs_agreementbookingservicetask", setup.Id, "ofs_name", "ofs_tasktype", "ofs_description",
                "ofs_estimatedduration", "ofs_customerasset", "ofs_lineorder", "ofs_agreementbookingincident", "ofs_inspection"))
            {
                var taskType = line.GetAttributeValue<EntityReference>("ofs_tasktype");
                var row = new Entity("ofs_workorderservicetask")
                {
                    ["ofs_name"] = line.GetAttributeValue<string>("ofs_name") ?? NameOf("ofs_servicetasktype", line.GetAttributeValue<EntityReference>("ofs_tasktype")),
                    ["ofs_workorder"] = workOrderRef,
                    ["ofs_tasktype"] = line.GetAttributeValue<EntityReference>("ofs_tasktype"),
                    ["ofs_description"] = line.GetAttributeValue<string>("ofs_description"),
                    ["ofs_estimatedduration"] = line.GetAttributeValue<int?>("ofs_estimatedduration"),
                    ["ofs_percentcomplete"] = 0m,
                    ["ofs_customerasset"] = line.GetAttributeValue<EntityReference>("ofs_customerasset"),
                    ["ofs_lineorder"] = line.GetAttributeValue<int?>("ofs_lineorder"),
                    ["ofs_workorderincident"] = IncidentFor(line),
                    ["ofs_agreementbookingservicetask"] = line.ToEntityReference(),
                    ["ofs_inspection"] = line.GetAttributeValue<EntityReference>("ofs_inspection")
                        ?? (taskType == null ? null
                            : _service.Retrieve("ofs_servicetasktype", taskType.Id, new ColumnSet("ofs_inspection")).GetAttributeValue<EntityReference>("ofs_inspection"))
                };
                if (owner != null)
                {
                    row["ownerid"] = owner;
                }
                _service.Create(row);
            }

            // One resource requirement per work order, with the date's window.
            var requirement = new Requirements(_service, _scheduling, _tagged).FindPrimary(workOrderId, "ofs_duration");
            if (requirement != null)
            {
                _service.Update(new Entity("ofs_resourcerequirement", requirement.Id)
                {
                    ["ofs_fromdate"] = DateOnly(date.GetAttributeValue<DateTime?>("ofs_earliestdate") ?? bookingDate),
                    ["ofs_todate"] = DateOnly(date.GetAttributeValue<DateTime?>("ofs_latestdate") ?? bookingDate),
                    ["ofs_worklocation"] = setup.GetAttributeValue<OptionSetValue>("ofs_worklocation")
                });
            }

            // Collects the final values for the booking date, so that the link to the work order
            // is written in a single update at the end.
            var complete = new Entity("ofs_agreementbookingdate", date.Id) { ["ofs_workorder"] = workOrderRef };
            var preferred = setup.GetAttributeValue<EntityReference>("ofs_preferredresource");
            var preferredStart = setup.GetAttributeValue<DateTime?>("ofs_preferredstarttime");
            // A booking is made only when all four are present. Otherwise the work order just
            // waits to be scheduled.
            if (setup.GetAttributeValue<bool>("ofs_autogeneratebooking") && preferred != null && preferredStart != null && requirement != null)
            {
                // The preferred start time is a clock time on the date, in the resource's zone, falling back to the owner's.
                var zone = _service.Retrieve("ofs_bookableresource", preferred.Id, new ColumnSet("ofs_timezone")).GetAttributeValue<int?>("ofs_timezone")
                    ?? _zones.OwnerZone(owner);
                // Example: booking date D and a preferred start of 08:30 give D 08:30 on the
                // zone's clock, turned into UTC.
                var start = _zones.ToUtc(bookingDate + preferredStart.Value.TimeOfDay, zone);
                // The duration is the setup's estimate, then the requirement's duration, then the
                // scheduling default, then 60 minutes.
                var duration = setup.GetAttributeValue<int?>("ofs_estimatedduration")
                    ?? _service.Retrieve("ofs_resourcerequirement", requirement.Id, new ColumnSet("ofs_duration")).GetAttributeValue<int?>("ofs_duration")
                    ?? _scheduling.Value.DefaultBookingDuration ?? 60;

                var booking = new Entity("ofs_bookableresourcebooking")
                {
                    ["ofs_resourcerequirement"] = requirement.ToEntityReference(),
                    ["ofs_resource"] = preferred,
                    ["ofs_starttime"] = start,
                    ["ofs_endtime"] = start.AddMinutes(Math.Max(1, duration))
                };
                if (owner != null)
                {
                    booking["ownerid"] = owner;
                }
                _service.Create(booking);
                // The date records the resource only when a booking was actually created.
                complete["ofs_resource"] = preferred;
            }

            // Last: if any of the above throws, the booking date keeps its claim with no work order.
            _service.Update(complete);
            return workOrderId;
        }

        /// <summary>
        /// When run by hand, the exception carries the message to the user. In the automatic path
        /// the method returns null and the date is left as it is.
        /// </summary>
        private static Guid? Stop(bool byHand, string message)
        {
            if (byHand)
            {
                throw new InvalidPluginExecutionException(message);
            }
            return null;
        }

        /// <summary>
        /// Only the first source that has an address is used, so address parts are never mixed from
        /// two records.
        /// </summary>
        private void CopyAddress(Entity workOrder, EntityReference location, EntityReference account)
        {
            // The nearest address the agreement has: its functional location, then its service account.
            if (location != null && CopyFrom(workOrder, _service.Retrieve("ofs_functionallocation", location.Id, new ColumnSet(WorkOrderAddress)), WorkOrderAddress))
            {
                return;
            }
            if (account != null)
            {
                CopyFrom(workOrder, _service.Retrieve("account", account.Id, new ColumnSet(AccountAddress)), AccountAddress);
            }
        }

        /// <summary>
        /// Value treats a column that didn't come back the same as an empty one. Has also counts
        /// blank strings as empty.
        /// </summary>
        private static bool CopyFrom(Entity workOrder, Entity source, string[] columns)
        {
            object Value(int i) => source.Contains(columns[i]) ? source[columns[i]] : null;
            bool Has(int i) => !(Value(i) is string s ? string.IsNullOrWhiteSpace(s) : Value(i) == null);
            if (!Has(0) && !Has(3) && !Has(5) && !(Has(7) && Has(8)))
            {
                return false;   // no address at all to speak of
            }
            // All nine columns are copied, empty ones included, so a blank source column is
            // written as null on the work order.
            for (int i = 0; i < columns.Length; i++)
            {
                workOrder[WorkOrderAddress[i]] = Value(i);
            }
            return true;
        }

        // ---------------------------------------------------------------------------
        // Copying a booking incident's items into its agreement: once per incident, from its type's templates.

        public void CopyIncidentItems(Guid incidentId)
        {
            // The copied flag and the state are read with the incident, so the guard below needs
            // no further read.
            var incident = _service.Retrieve("ofs_agreementbookingincident", incidentId, new ColumnSet("ofs_incidenttype", "ofs_agreement",
                "ofs_agreementbookingsetup", "ofs_customerasset", "ofs_incidentitemscopied", "ownerid", "statecode"));
            // The flag makes the copy happen once per incident. An inactive incident gets nothing.
            if (incident.GetAttributeValue<bool>("ofs_incidentitemscopied") || incident.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)ActiveState.Active)
            {
                return;
            }
            var type = incident.GetAttributeValue<EntityReference>("ofs_incidenttype");
            if (type == null)
            {
                return;
            }
            // The incident type has to opt in, or nothing is copied.
            if (!_service.Retrieve("ofs_incidenttype", type.Id, new ColumnSet("ofs_copyincidentitemstoagreement")).GetAttributeValue<bool>("ofs_copyincidentitemstoagreement"))
            {
                return;
            }

            // Values that every copied line shares. Null ones are left off the new rows by New
            // rather than written as null.
            var common = new Dictionary<string, object>
            {
                ["ofs_agreement"] = incident.GetAttributeValue<EntityReference>("ofs_agreement"),
                ["ofs_agreementbookingsetup"] = incident.GetAttributeValue<EntityReference>("ofs_agreementbookingsetup"),
                ["ofs_agreementbookingincident"] = incident.ToEntityReference(),
                ["ofs_customerasset"] = incident.GetAttributeValue<EntityReference>("ofs_customerasset"),
                ["ofs_iscopied"] = true,
                ["ownerid"] = incident.GetAttributeValue<EntityReference>("ownerid")
            };
            // Builds a row for the given table with the shared values already set.
            Entity New(string table)
            {
                var e = new Entity(table);
                foreach (var pair in common)
                {
                    if (pair.Value != null)
                    {
                        e[pair.Key] = pair.Value;
                    }
                }
                return e;
            }

            foreach (var template in Template("ofs_incidenttypeproduct", type.Id, "ofs_product", "ofs_unit", "ofs_quantity", "ofs_lineorder"))
            {
                var product = template.GetAttributeValue<EntityReference>("ofs_product");
                // The price and name come from the current product, not from the template, so the
                // agreement line carries today's price.
                var current = product == null ? null : _service.Retrieve("ofs_product", product.Id, new ColumnSet("ofs_name", "ofs_price", "statecode"));
                if (current == null || current.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)ActiveState.Active)
                {
                    continue;   // the product was deleted or deactivated
                }
                var line = New("ofs_agreementbookingproduct");
                line["ofs_name"] = current.GetAttributeValue<string>("ofs_name");
                line["ofs_product"] = product;
                line["ofs_unit"] = template.GetAttributeValue<EntityReference>("ofs_unit");
                // A template with no quantity gives a quantity of 1.
                line["ofs_quantity"] = template.GetAttributeValue<decimal?>("ofs_quantity") ?? 1;
                line["ofs_unitamount"] = current.GetAttributeValue<Money>("ofs_price");
                line["ofs_lineorder"] = template.GetAttributeValue<int?>("ofs_lineorder");
                _service.Create(line);
            }

            foreach (var template in Template("ofs_incidenttypeservice", type.Id, "ofs_service", "ofs_unit", "ofs_duration", "ofs_lineorder"))
            {
                var service = template.GetAttributeValue<EntityReference>("ofs_service");
                // A service's current record is read from ofs_product, the same table that holds
                // products.
                var current = service == null ? null : _service.Retrieve("ofs_product", service.Id, new ColumnSet("ofs_name", "ofs_price", "statecode"));
                if (current == null || current.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)ActiveState.Active)
                {
                    continue;
                }
                var line = New("ofs_agreementbookingservice");
                line["ofs_name"] = current.GetAttributeValue<string>("ofs_name");
                line["ofs_service"] = service;
                line["ofs_unit"] = template.GetAttributeValue<EntityReference>("ofs_unit");
                line["ofs_duration"] = template.GetAttributeValue<int?>("ofs_duration");
                line["ofs_unitamount"] = current.GetAttributeValue<Money>("ofs_price");
                line["ofs_lineorder"] = template.GetAttributeValue<int?>("ofs_lineorder");
                _service.Create(line);
            }

            foreach (var template in Template("ofs_incidenttypeservicetask", type.Id, "ofs_name", "ofs_tasktype", "ofs_estimatedduration",
                "ofs_description", "ofs_lineorder", "ofs_inspection"))
            {
                var taskType = template.GetAttributeValue<EntityReference>("ofs_tasktype");
                // The task type is read for its state and as the fallback for the name, duration,
                // description and inspection.
                var current = taskType == null ? null
                    : _service.Retrieve("ofs_servicetasktype", taskType.Id, new ColumnSet("ofs_name", "ofs_estimatedduration", "ofs_description", "statecode", "ofs_inspection"));
                if (current == null || current.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)ActiveState.Active)
                {
                    continue;
                }
                var line = New("ofs_agreementbookingservicetask");
                // Each template value wins when it is set. Otherwise the task type's value is
                // used.
                line["ofs_name"] = template.GetAttributeValue<string>("ofs_name") ?? current.GetAttributeValue<string>("ofs_name");
                line["ofs_tasktype"] = taskType;
                line["ofs_estimatedduration"] = template.GetAttributeValue<int?>("ofs_estimatedduration") ?? current.GetAttributeValue<int?>("ofs_estimatedduration");
                line["ofs_description"] = template.GetAttributeValue<string>("ofs_description") ?? current.GetAttributeValue<string>("ofs_description");
                line["ofs_lineorder"] = template.GetAttributeValue<int?>("ofs_lineorder");
                // Template beats type here too.
                line["ofs_inspection"] = template.GetAttributeValue<EntityReference>("ofs_inspection") ?? current.GetAttributeValue<EntityReference>("ofs_inspection");
                _service.Create(line);
            }

            // The flag is set only after every line has been created.
            _service.Update(new Entity("ofs_agreementbookingincident", incidentId) { ["ofs_incidentitemscopied"] = true });
        }

        // ---------------------------------------------------------------------------
        // Queries and small helpers

        private IEnumerable<Entity> Setups(Guid agreementId, bool activeOnly)
        {
            // With activeOnly false, inactive setups come back too. Activate depends on that so
            // their dates can be removed.
            var query = new QueryExpression("ofs_agreementbookingsetup") { ColumnSet = new ColumnSet(SetupColumns) };
            query.Criteria.AddCondition("ofs_agreement", ConditionOperator.Equal, agreementId);
            if (activeOnly)
            {
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            }
            return All(query);
        }

        /// <summary>
        /// The setups whose booking dates need extending: an active setup, of an Active agreement (a setup's state
        /// doesn't follow the agreement's, so each is checked).
        /// </summary>
        private IEnumerable<Entity> ActiveSetupsOfActiveAgreements()
        {
            // Each setup's state is checked on its own row, and the agreement's status through the
            // link.
            var query = new QueryExpression("ofs_agreementbookingsetup") { ColumnSet = new ColumnSet(SetupColumns) };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            var link = query.AddLink("ofs_agreement", "ofs_agreement", "ofs_agreementid");
            link.LinkCriteria.AddCondition("ofs_systemstatus", ConditionOperator.Equal, (int)AgreementSystemStatus.Active);
            return All(query);
        }

        /// <summary>The latest booking date of each setup of an Active agreement, in one round trip.</summary>
        private Dictionary<Guid, DateTime> LastDatePerSetup()
        {
            // Takes the latest booking date per setup, over dates of any status, for Active
            // agreements only.
            var fetch = string.Format(@"<fetch aggregate='true'>
  <entity name='ofs_agreementbookingdate'>
    <attribute name='ofs_bookingsetup' alias='setup' groupby='true' />
    <attribute name='ofs_bookingdate' alias='last' aggregate='max' />
    <link-entity name='ofs_agreement' from='ofs_agreementid' to='ofs_agreement'>
      <filter><condition attribute='ofs_systemstatus' operator='eq' value='{0}' /></filter>
    </link-entity>
  </entity>
</fetch>", (int)AgreementSystemStatus.Active);
            var result = new Dictionary<Guid, DateTime>();
            foreach (var row in _service.RetrieveMultiple(new FetchExpression(fetch)).Entities)
            {
                var setup = Aliased<EntityReference>(row, "setup");
                var last = Aliased<DateTime?>(row, "last");
                if (setup != null && last != null)
                {
                    // A setup that has no dates does not appear, and Process then starts from the
                    // later of the start and today.
                    result[setup.Id] = last.Value.Date;
                }
            }
            return result;
        }

        /// <summary>The dates at which a setup has booking dates of a status, to leave out when generating.</summary>
        private HashSet<DateTime> DatesOf(Guid setupId, int status)
        {
            // Only the date part is kept, so the set matches the midnight values that CreateDates
            // compares against.
            var query = new QueryExpression("ofs_agreementbookingdate") { ColumnSet = new ColumnSet("ofs_bookingdate") };
            query.Criteria.AddCondition("ofs_bookingsetup", ConditionOperator.Equal, setupId);
            query.Criteria.AddCondition("ofs_status", ConditionOperator.Equal, status);
            return new HashSet<DateTime>(All(query).Select(d => d.GetAttributeValue<DateTime>("ofs_bookingdate").Date));
        }

        /// <summary>
        /// Active children of a setup, sorted by line order when the table has one and then by
        /// creation time. Returned as a list so it can be walked more than once.
        /// </summary>
        private List<Entity> Children(string table, Guid setupId, params string[] columns)
        {
            var query = new QueryExpression(table) { ColumnSet = new ColumnSet(columns) };
            query.Criteria.AddCondition("ofs_agreementbookingsetup", ConditionOperator.Equal, setupId);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            if (columns.Contains("ofs_lineorder"))
            {
                query.AddOrder("ofs_lineorder", OrderType.Ascending);
            }
            query.AddOrder("createdon", OrderType.Ascending);
            return All(query).ToList();
        }

        /// <summary>An incident type's active templates, in the admin's order.</summary>
        private IEnumerable<Entity> Template(string table, Guid incidentTypeId, params string[] columns)
        {
            // Active templates of an incident type, in the same order as Children, read with a
            // single RetrieveMultiple call.
            var query = new QueryExpression(table) { ColumnSet = new ColumnSet(columns) };
            query.Criteria.AddCondition("ofs_incidenttype", ConditionOperator.Equal, incidentTypeId);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)ActiveState.Active);
            if (columns.Contains("ofs_lineorder"))
            {
                query.AddOrder("ofs_lineorder", OrderType.Ascending);
            }
            query.AddOrder("createdon", OrderType.Ascending);
            return _service.RetrieveMultiple(query).Entities;
        }

        /// <summary>
        /// Returns null for a null reference. Otherwise the ofs_name column of the given table is
        /// read once per id and then served from the cache.
        /// </summary>
        private string NameOf(string table, EntityReference reference)
        {
            if (reference == null)
            {
                return null;
            }
            if (!_names.TryGetValue(reference.Id, out var name))
            {
                name = _service.Retrieve(table, reference.Id, new ColumnSet("ofs_name")).GetAttributeValue<string>("ofs_name");
                _names[reference.Id] = name;
            }
            return name;
        }

        /// <summary>
        /// The date in the agreement owner's zone's local clock: a date boundary is a local midnight, so the
        /// comparisons read its clock rather than the Dataverse user's zone.
        /// </summary>
        private DateTime Today(EntityReference owner) => _zones.LocalNow(_zones.OwnerZone(owner)).Date;

        /// <summary>The column date time values are written without a Kind: "2025-10-09T00:00:00Z" becomes "2025-10-09T00:00:00".</summary>
        private static DateTime DateOnly(DateTime day) => DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified);

        /// <summary>
        /// Used to clip the generation window on both ends.
        /// </summary>
        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
        private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

        /// <summary>The value of an aliased attribute, or the default when it didn't come back or has another type.</summary>
        private static T Aliased<T>(Entity e, string name) => e.Contains(name) && e[name] is AliasedValue a && a.Value is T t ? t : default(T);

        /// <summary>
        /// A lazy iterator: the paging state is set when enumeration starts, and each page is
        /// fetched only as the caller reads on.
        /// </summary>
        private IEnumerable<Entity> All(QueryExpression query)
        {
            // 5000 is the page size. Each new enumeration starts again at page 1.
            query.PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 };
            while (true)
            {
                var page = _service.RetrieveMultiple(query);
                foreach (var e in page.Entities)
                {
                    yield return e;
                }
                if (!page.MoreRecords)
                {
                    break;
                }
                // The next page is requested with the cookie of the previous one, which keeps the
                // reads in order over large result sets.
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
        }
    }
}
