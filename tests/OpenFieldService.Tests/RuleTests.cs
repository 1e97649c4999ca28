/*
 * Calls the plug-ins' rule classes directly, without a platform. It covers recurrence parsing and
 * date expansion, inspection template validation, the JSON parser, work-order status worked out
 * from booking statuses, booking status flags, territory code normalising, crew coverage of a day,
 * answer text, answer row ids and the tracing service. Each theory row pairs an input with its
 * exact expected output.
 */
using System.Globalization;
using System.Reflection;
using OpenFieldService.Plugins;
using OpenFieldService.Plugins.Common;
using OpenFieldService.Plugins.Logic;

namespace OpenFieldService.Tests;

/// <summary>The rules the jobs rest on, called directly.</summary>
public class RuleTests
{
    /// <summary>
    /// Traced examples from these rows: every-2-weeks on day 2 from 1 January gives 13 and 27
    /// January. Day 31 monthly falls back to 28 February and 30 April. Week 5 falls back to the
    /// last such weekday in February and March, which have four. endBy reads 01/03/2026 month first
    /// and stops on 3 January. endAfter 3 from 30 December counts 30 and 31 December and 1 January,
    /// so only 1 January is in the window. The extra date 2026-01-02 is added, but the 2027 one is
    /// outside the window.
    /// </summary>
    [Theory]
    [InlineData("<period>daily</period><days every='2'/>", "", "", "2026-01-01", "2026-01-07", "2026-01-01,2026-01-03,2026-01-05,2026-01-07")]
    [InlineData("<period>daily</period><option>weekdays</option>", "", "", "2026-01-01", "2026-01-06", "2026-01-01,2026-01-02,2026-01-05,2026-01-06")]
    [InlineData("<period>weekly</period><weeks every='2'><days>2</days></weeks>", "", "", "2026-01-01", "2026-01-31", "2026-01-13,2026-01-27")]
    [InlineData("<period>monthly</period><months day='31'/>", "", "", "2026-01-01", "2026-04-30", "2026-01-31,2026-02-28,2026-03-31,2026-04-30")]
    [InlineData("<period>monthly</period><option>weekday</option><months week='2' day='2'/>", "", "", "2026-01-01", "2026-03-31", "2026-01-13,2026-02-10,2026-03-10")]
    [InlineData("<period>monthly</period><option>weekday</option><months week='5' day='5'/>", "", "", "2026-01-01", "2026-03-31", "2026-01-30,2026-02-27,2026-03-27")]
    [InlineData("<period>yearly</period><years month='3' day='15'/>", "", "", "2026-01-01", "2028-12-31", "2026-03-15,2027-03-15,2028-03-15")]
    [InlineData("<period>daily</period>", "<option>endBy</option><end>01/03/2026</end>", "", "2026-01-01", "2026-01-10", "2026-01-01,2026-01-02,2026-01-03")]
    [InlineData("<period>daily</period>", "<start>12/30/2025</start><option>endAfter</option><end>3</end>", "", "2026-01-01", "2026-01-10", "2026-01-01")]
    [InlineData("<period>weekly</period><weeks><days>2</days></weeks>", "", "<data>2026-01-02</data><data>2027-01-01</data>", "2026-01-01", "2026-01-07", "2026-01-02,2026-01-06")]
    public void RecurrenceDates(string pattern, string range, string extra, string from, string to, string expected)
    {
        // Each row's pattern, range and extra dates are wrapped into one recurrence document; an
        // empty range puts no end on the dates, as the first rows show.
        var rule = Recurrence.Parse($"<recurrence><pattern>{pattern}</pattern><range>{range}</range><datas>{extra}</datas></recurrence>");

        // Both bounds are inclusive: 2026-01-07 appears in the first row's result.
        var dates = rule.Dates(DateTime.Parse(from, CultureInfo.InvariantCulture), DateTime.Parse(to, CultureInfo.InvariantCulture));

        Assert.Equal(expected, string.Join(",", dates.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not xml")]
    [InlineData("<r><pattern><period>hourly</period></pattern></r>")]
    [InlineData("<r><pattern><period>weekly</period><weeks><days>9</days></weeks></pattern></r>")]
    public void RecurrenceItCantReadIsNull(string xml) => Assert.Null(Recurrence.Parse(xml));

    /// <summary>
    /// Each bad template yields exactly one problem. Only the start of it is checked, so the text
    /// after "isn't valid JSON: " may vary. The last row shows that a column with no cellType is
    /// expected to have choices.
    /// </summary>
    [Theory]
    [InlineData("not json", "The template isn't valid JSON: ")]
    [InlineData("""{"pages":[]}""", "The template has no pages.")]
    [InlineData("""{"pages":[{"elements":[]}]}""", "The template has no questions.")]
    [InlineData("""{"pages":[{"elements":["x"]}]}""", "Page 1 has an element that isn't a question.")]
    [InlineData("""{"pages":[{"elements":[{"name":"a"}]}]}""", "Question \"a\" has no type.")]
    [InlineData("""{"pages":[{"elements":[{"type":"rating","name":"a"}]}]}""", "Question \"a\": the type \"rating\" isn't supported.")]
    [InlineData("""{"pages":[{"elements":[{"type":"text"}]}]}""", "A text question on page 1 has no name.")]
    [InlineData("""{"pages":[{"elements":[{"type":"text","name":"a"}]},{"elements":[{"type":"text","name":"a"}]}]}""", "The name \"a\" is used by two questions. Each question needs its own name.")]
    [InlineData("""{"pages":[{"elements":[{"type":"dropdown","name":"a"}]}]}""", "Question \"a\" has no choices.")]
    [InlineData("""{"pages":[{"elements":[{"type":"matrixdynamic","name":"t"}]}]}""", "Question \"t\" is a repeating table without columns.")]
    [InlineData("""{"pages":[{"elements":[{"type":"matrixdynamic","name":"t","columns":[{"name":"c","cellType":"file"}]}]}]}""", "Question \"t\", column \"c\": the type \"file\" isn't supported.")]
    [InlineData("""{"pages":[{"elements":[{"type":"matrixdynamic","name":"t","columns":[{"name":"c"}]}]}]}""", "Question \"t\", column \"c\" has no choices.")]
    public void InspectionTemplateProblems(string json, string problem) =>
        Assert.StartsWith(problem, Assert.Single(InspectionTemplate.Read(json).Problems));

    /// <summary>
    /// A truncated object, a trailing comma, a misspelled literal, an unclosed string, a missing
    /// colon and a value after the end all throw FormatException.
    /// </summary>
    [Theory]
    [InlineData("{")]
    [InlineData("[1,]")]
    [InlineData("tru")]
    [InlineData("\"open")]
    [InlineData("{\"a\" 1}")]
    [InlineData("1 2")]
    public void JsonParseRefusesBadText(string text) => Assert.Throws<FormatException>(() => Json.Parse(text));

    private static BookingStatusInfo Info(char code) => code switch
    {
        'S' => new BookingStatusInfo { FieldServiceStatus = 583120000 },
        'I' => new BookingStatusInfo { FieldServiceStatus = 583120001 },
        'C' => new BookingStatusInfo { FieldServiceStatus = 583120002, CompletesWorkOrder = true },
        'F' => new BookingStatusInfo { FieldServiceStatus = 583120002 },
        _ => new BookingStatusInfo { FieldServiceStatus = 583120003 }
    };

    [Theory]
    [InlineData("", 583120000)]
    [InlineData("X", 583120000)]
    [InlineData("F", 583120000)]
    [InlineData("XS", 583120001)]
    [InlineData("CX", 583120003)]
    [InlineData("CS", 583120002)]
    [InlineData("IC", 583120002)]
    public void WorkOrderStatusPrecedence(string bookings, int status) =>
        Assert.Equal(status, WorkOrderStatus.Calculate(bookings.Select(Info).ToList()));

    [Fact]
    public void ABookingStatusBothCanceledAndInProgressIsOnlyCanceledAndDone()
    {
        // Status and FieldServiceStatus are set to different values; the flags read canceled and
        // done but not in progress.
        var status = new BookingStatusInfo { Status = 583120002, FieldServiceStatus = 583120001 };
        Assert.Equal((true, false, true), (status.IsCanceled, status.IsInProgress, status.IsDone));
    }

    /// <summary>
    /// Spaces are removed and letters upper-cased, so " ab1 2cd" becomes "AB12CD". Blank or null
    /// input gives null, not an empty string.
    /// </summary>
    [Theory]
    [InlineData(" ab1 2cd", "AB12CD")]
    [InlineData("   ", null)]
    [InlineData(null, null)]
    public void TerritoriesNormalize(string code, string key) => Assert.Equal(key, Territories.Normalize(code));

    [Theory]
    [InlineData("2026-05-03", null, true)]
    [InlineData(null, "2026-05-04", false)]
    [InlineData("2026-05-05T23:00", "2026-05-05T00:00", true)]
    [InlineData("2026-05-06", null, false)]
    public void CrewsCoversTheDay(string from, string to, bool covers)
    {
        // A null string gives a missing bound, and a date-only string parses as midnight.
        DateTime? Day(string d) => d == null ? null : DateTime.Parse(d, CultureInfo.InvariantCulture);
        // Checked against noon on 5 May 2026. From 3 May with no end covers it, and no start with
        // an end on 4 May doesn't. From 23:00 to 00:00 on 5 May still covers it, so only the day
        // counts. From 6 May with no end doesn't cover it.
        Assert.Equal(covers, Crews.Covers(Day(from), Day(to), new DateTime(2026, 5, 5, 12, 0, 0)));
    }

    [Fact]
    public void AnswerTextShowsLabelsOtherWithItsCommentAndFileNames()
    {
        // "other" isn't among the choices, so after the label "Alpha" it prints "Other: " followed
        // by the comment. Once "other" has its own label, that label is shown and the comment is
        // dropped; this second call also passes a single value rather than a list.
        var choice = new TemplateQuestion { Type = 583120007, Choices = new() { ["a"] = "Alpha" } };
        Assert.Equal("Alpha, Other: rust", Inspections.AnswerText(choice, new List<object> { "a", "other" }, "rust"));
        choice.Choices["other"] = "Something else";
        Assert.Equal("Something else", Inspections.AnswerText(choice, "other", "rust"));

        // Of the three items, only the object with a name contributes; the empty object and the
        // plain string add nothing to the text.
        var file = new TemplateQuestion { Type = 583120009 };
        var first = new JsonObject();
        first.Add("name", "Hose");
        Assert.Equal("Hose", Inspections.AnswerText(file, new List<object> { first, new JsonObject(), "x" }));
    }

    [Fact]
    public void AnswerRowIdIsStablePerResponseQuestionAndRow()
    {
        // The same response, question and row give the same id. A different row, or a different
        // response with no row, gives a different id. This is what lets the answers action rewrite
        // the same rows.
        var response = Guid.NewGuid();
        Assert.Equal(Inspections.AnswerRowId(response, "q1", 2), Inspections.AnswerRowId(response, "q1", 2));
        Assert.NotEqual(Inspections.AnswerRowId(response, "q1", 2), Inspections.AnswerRowId(response, "q1", 1));
        Assert.NotEqual(Inspections.AnswerRowId(response, "q1", null), Inspections.AnswerRowId(Guid.NewGuid(), "q1", null));
    }

    [Fact]
    public void LocalTracingServicePrefixesTheElapsedTimeAndRefusesABadFormat()
    {
        var lines = new List<string>();
        // The provider returns itself as the ITracingService and a proxy execution context for any
        // other request; the lines it writes are collected in the list.
        var trace = new LocalTracingService(new Provider(lines));

        trace.Trace("Found {0} rows", 3);
        trace.Trace("{literal}");

        // Each line starts with the elapsed milliseconds in brackets, then " - ". A format given
        // no arguments is passed through as literal text, and a format asking for more arguments
        // than given throws InvalidPluginExecutionException.
        Assert.Matches(@"^\[\+[\d,]+ms\] - Found 3 rows$", lines[0]);
        Assert.EndsWith("ms] - {literal}", lines[1]);
        Assert.Throws<InvalidPluginExecutionException>(() => trace.Trace("{0} {1}", 1));
    }

    private sealed class Provider(List<string> lines) : IServiceProvider, ITracingService
    {
        /// <summary>
        /// Any request other than ITracingService gets a new DispatchProxy that implements
        /// IExecutionContext.
        /// </summary>
        public object GetService(Type type) => type == typeof(ITracingService) ? this : DispatchProxy.Create<IExecutionContext, Now>();
        public void Trace(string format, params object[] args) => lines.Add(string.Format(format, args));
    }

    /// <summary>An execution context created now.</summary>
    public class Now : DispatchProxy
    {
        /// <summary>
        /// Only OperationCreatedOn is answered, with the current UTC time, so the elapsed time
        /// starts near zero; every other member returns null.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) =>
            method.Name == "get_OperationCreatedOn" ? DateTime.UtcNow : null;
    }
}
