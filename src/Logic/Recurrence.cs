/*
 * Reads a recurrence rule from XML and expands it into visit dates inside an agreement. Parse
 * fills the pattern fields for one period, then the range (a start, plus an end-by date or an
 * occurrence count) and any extra dates; it returns null for anything it can't read. Dates asks
 * PatternDates for candidates between the rule's start and its effective end, applies the
 * occurrence count, keeps only dates inside the agreement and adds the extra dates. DayInMonth and
 * NthWeekday place the monthly or yearly occurrence within its month.
 */
namespace OpenFieldService.Plugins.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Xml.Linq;

	/// <summary>
	/// A recurrence rule in XML: a pattern (daily, weekly, monthly or yearly),
	/// a range it runs over, and extra dates added to it.
	///
	/// <para>A rule that doesn't read as one of these patterns is treated the
	/// same as a bad one: <see cref="Parse"/> returns null.</para>
	/// </summary>
	public sealed class Recurrence
	{
		/// <summary>
		/// Parse always overwrites both. Period is lowercased, but Option is only trimmed, so the
		/// checks against "weekdays" and "weekday" are case-sensitive.
		/// </summary>
		public string Period { get; private set; } = "weekly";
		public string Option { get; private set; } = "every";

		/// <summary>
		/// Step size in the period's unit; Parse never stores a value below 1.
		/// </summary>
		public int Every { get; private set; } = 1;
		public HashSet<DayOfWeek> Days { get; } = new HashSet<DayOfWeek>();
		/// <summary>
		/// Day (1 to 31) applies when Option is "day"; Week (1 to 5, where 5 means last) and
		/// Weekday apply when it is "weekday". Month is used only by yearly rules.
		/// </summary>
		public int Day { get; private set; } = 1;
		public int Week { get; private set; } = 1;
		public DayOfWeek Weekday { get; private set; } = DayOfWeek.Monday;
		public int Month { get; private set; } = 1;

		public string EndOption { get; private set; } = "noEnd";
		public DateTime? Start { get; private set; }
		public DateTime? EndBy { get; private set; }
		/// <summary>
		/// Set only for endAfter with a positive count. Occurrences are counted from the rule's
		/// start, not from the agreement start.
		/// </summary>
		public int? EndAfter { get; private set; }

		/// <summary>
		/// Extra dates come on top of the pattern and are limited only by the agreement, never by
		/// EndBy or EndAfter.
		/// </summary>
		public List<DateTime> Extra { get; } = new List<DateTime>();

		/// <summary>
		/// Month first, with or without zero padding, or an ISO date.
		/// </summary>
		static readonly string[] DateFormats = { "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd" };

		/// <returns>null when the rule is missing, unread, or one this doesn't do.</returns>
		public static Recurrence Parse(string xml)
		{
			if (string.IsNullOrWhiteSpace(xml)) return null;

			try
			{
				// Malformed XML throws here and lands in the catch below, which returns null like
				// any other unreadable rule.
				var doc = XElement.Parse(xml);
				var p = doc.Element("pattern");
				if (p == null) return null;

				var r = new Recurrence
				{
					Period = ((string)p.Element("period") ?? "").Trim().ToLowerInvariant(),
					Option = ((string)p.Element("option") ?? "every").Trim(),
				};

				// An unknown or empty period returns null, and so does a weekly rule without a
				// valid day.
				switch (r.Period)
				{
					case "daily":
						r.Every = Positive(p.Element("days")?.Attribute("every"));
						break;

					case "weekly":
						var weeks = p.Element("weeks");
						r.Every = Positive(weeks?.Attribute("every"));
						// days are 0 (Sunday) to 6 (Saturday)
						foreach (var day in weeks?.Elements("days") ?? Enumerable.Empty<XElement>())
						{
							// Values outside 0 to 6, or values that aren't numbers, are ignored
							// rather than failing the rule.
							if (int.TryParse(day.Value.Trim(), out int d) && d >= 0 && d <= 6)
								r.Days.Add((DayOfWeek)d);
						}
						if (r.Days.Count == 0) return null;
						break;

					case "monthly":
						var months = p.Element("months");
						r.Every = Positive(months?.Attribute("every"));
						ReadDay(r, months);
						break;

					case "yearly":
						var years = p.Element("years");
						r.Every = Positive(years?.Attribute("every"));
						// Month is clamped, so 0 becomes January and 13 becomes December.
						r.Month = Clamp(Int(years?.Attribute("month"), 1), 1, 12);
						ReadDay(r, years);
						break;

					default:
						return null;
				}

				var range = doc.Element("range");
				r.Start = ParseDate((string)range?.Element("start"));
				r.EndOption = ((string)range?.Element("option") ?? "noEnd").Trim();

				string end = ((string)range?.Element("end") ?? "").Trim();
				// An endBy date that doesn't parse, or an endAfter count that isn't positive,
				// leaves the rule without an end.
				if (r.EndOption == "endBy")
					r.EndBy = ParseDate(end);
				else if (r.EndOption == "endAfter" &&
					int.TryParse(end, out int after) && after > 0)
					r.EndAfter = after;

				foreach (var item in doc.Element("datas")?.Elements("data") ?? Enumerable.Empty<XElement>())
				{
					var d = ParseDate(item.Value);
					if (d != null) r.Extra.Add(d.Value);
				}

				return r;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Every date the rule plans, inside the agreement once its own end is
		/// taken into account. Ascending and without repeats.
		/// </summary>
		public IList<DateTime> Dates(DateTime agreementStart, DateTime agreementEnd)
		{
			// Dates are compared as whole days; any time of day on the inputs is dropped.
			var start = (Start ?? agreementStart).Date;
			var end = agreementEnd.Date;
			// An endBy date later than the agreement end doesn't extend the agreement.
			if (EndOption == "endBy" && EndBy != null && EndBy.Value.Date < end)
				end = EndBy.Value.Date;

			// SortedSet keeps the result ascending and drops an extra date that equals a pattern
			// date.
			var result = new SortedSet<DateTime>();
			int count = 0;

			foreach (var d in PatternDates(start, end))
			{
				// The count includes pattern dates before the agreement start. With endAfter 3 and
				// a rule whose first two dates fall before the agreement, only the third date can
				// be kept.
				if (EndAfter != null && count >= EndAfter.Value) break;
				count++;

				if (d >= agreementStart.Date && d <= agreementEnd.Date)
					result.Add(d);
			}

			foreach (var d in Extra)
			{
				if (d.Date >= agreementStart.Date && d.Date <= agreementEnd.Date)
					result.Add(d.Date);
			}

			return result.ToList();
		}

		/// <summary>
		/// Yields candidates in ascending order, which Dates relies on when it applies the
		/// occurrence count.
		/// </summary>
		IEnumerable<DateTime> PatternDates(DateTime start, DateTime end)
		{
			// A bounded number of steps, so an odd rule can't run forever.
			int steps = 0;
			// steps counts loop iterations, not returned dates, so a daily rule stops after 20000
			// days, about 54 years.
			const int MaxSteps = 20000;

			switch (Period)
			{
				// With option "weekdays", Every is ignored and every Monday to Friday in range is
				// returned. Otherwise dates step by Every days from start: Every 3 from a Monday
				// gives Monday, Thursday, Sunday.
				case "daily":
					// weekdays only: Monday to Friday
					if (Option == "weekdays")
					{
						for (var d = start; d <= end; d = d.AddDays(1))
						{
							if (steps++ >= MaxSteps) yield break;
							if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
								yield return d;
						}
						yield break;
					}

					for (var d = start; d <= end; d = d.AddDays(Every))
					{
						if (steps++ >= MaxSteps) yield break;
						yield return d;
					}
					break;

				// Weeks start on the Sunday on or before start and advance by Every weeks; days of
				// the first week that fall before start are filtered out. For example, Every 2
				// with Tuesday and a start on a Wednesday gives the Tuesday 13 days later, then
				// one every 14 days.
				case "weekly":
					// Sunday-based weeks
					for (var week = start.AddDays(-(int)start.DayOfWeek); week <= end; week = week.AddDays(7 * Every))
					{
						if (steps++ >= MaxSteps) yield break;
						for (int i = 0; i < 7; i++)
						{
							var d = week.AddDays(i);
							if (d >= start && d <= end && Days.Contains(d.DayOfWeek))
								yield return d;
						}
					}
					break;

				// Months advance from the first of start's month. A computed day that falls before
				// start in that first month is skipped, not moved to the next month.
				case "monthly":
					for (var month = new DateTime(start.Year, start.Month, 1); month <= end; month = month.AddMonths(Every))
					{
						if (steps++ >= MaxSteps) yield break;
						var d = DayInMonth(month.Year, month.Month);
						if (d >= start && d <= end) yield return d;
					}
					break;

				// Years advance by Every from start's year up to end's year; each year gives its
				// date in Month when that date falls within start to end.
				case "yearly":
					for (int year = start.Year; year <= end.Year; year += Every)
					{
						if (steps++ >= MaxSteps) yield break;
						var d = DayInMonth(year, Month);
						if (d >= start && d <= end) yield return d;
					}
					break;
			}
		}

		/// <summary>
		/// A day the month doesn't have falls on the month's last day.
		/// </summary>
		DateTime DayInMonth(int year, int month)
		{
			if (Option == "weekday")
				return NthWeekday(year, month, Week, Weekday);

			// Day 31 gives the 30th in a 30-day month and the 28th or 29th in February.
			return new DateTime(year, month, Math.Min(Day, DateTime.DaysInMonth(year, month)));
		}

		/// <summary>The nth weekday of a month; week 5 is the month's last one.</summary>
		public static DateTime NthWeekday(int year, int month, int week, DayOfWeek weekday)
		{
			// Week 5 counts back from the month's last day. If the month ends on a Friday and the
			// weekday is Monday, (5 - 1 + 7) % 7 = 4 days back.
			if (week >= 5)
			{
				var last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
				return last.AddDays(-(((int)last.DayOfWeek - (int)weekday + 7) % 7));
			}

			var first = new DateTime(year, month, 1);
			// Otherwise it takes the first matching weekday plus whole weeks. In a month starting
			// on a Thursday, Tuesday gives (2 - 4 + 7) % 7 = 5, so the 6th, and week 3 gives the
			// 20th.
			return first.AddDays(((int)weekday - (int)first.DayOfWeek + 7) % 7 + 7 * (week - 1));
		}

		// day ("the 15th") or weekday ("the third Tuesday") from the block's
		// week and day attributes
		static void ReadDay(Recurrence r, XElement element)
		{
			// Only the exact option "weekday" keeps weekday mode; any other value is forced to
			// "day".
			if (r.Option == "weekday")
			{
				r.Week = Clamp(Int(element?.Attribute("week"), 1), 1, 5);
				// In weekday mode the day attribute is a weekday number from 0 to 6; a missing
				// value gives 1, Monday.
				r.Weekday = (DayOfWeek)Clamp(Int(element?.Attribute("day"), 1), 0, (int)DayOfWeek.Saturday);
			}
			else
			{
				r.Option = "day";
				r.Day = Clamp(Int(element?.Attribute("day"), 1), 1, 31);
			}
		}

		/// <remarks>One of <see cref="DateFormats"/>; the time of day is dropped.</remarks>
		static DateTime? ParseDate(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return null;
			// Only these exact formats in the invariant culture are accepted. Anything else gives
			// null, which Parse treats as no date or skips.
			return DateTime.TryParseExact(value.Trim(), DateFormats,
				CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
				? d.Date : (DateTime?)null;
		}

		static int Int(XAttribute attribute, int fallback)
		{
			return int.TryParse((string)attribute, out int i) ? i : fallback;
		}

		static int Positive(XAttribute attribute)
		{
			// A missing, non-numeric, zero or negative value becomes 1.
			return Math.Max(1, Int(attribute, 1));
		}

		static int Clamp(int value, int min, int max)
		{
			return Math.Max(min, Math.Min(max, value));
		}
	}
}
