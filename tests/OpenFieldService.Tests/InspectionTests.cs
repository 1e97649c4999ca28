/*
 * Drives the inspection flow through the platform. Creating a template in the Published state
 * stamps version "1" and today's date on it, then adds one child version row that holds the survey
 * JSON and one question row per answer field. A service task copies its type's inspection and pins
 * that version. Completing a response finishes the tasks linked to it. The answers action turns
 * response JSON into one question-response row per answer. RefusalTests also uses the Survey JSON.
 */
namespace OpenFieldService.Tests;

public class InspectionTests : PlatformTest
{
    /// <summary>
    /// Published goes on the template's ofs_state and Completed on the response's ofs_status, so
    /// the shared value belongs to two different columns.
    /// </summary>
    private const int Published = 583120001, Completed = 583120001;

    /// <summary>
    /// Holds one radio question and one repeating table with a single text column, which the
    /// version splits into the questions "color" and "parts.qty".
    /// </summary>
    internal const string Survey = """
        {"pages":[{"elements":[
          {"type":"radiogroup","name":"color","title":"Colour","choices":[{"value":"r","text":"Red"},{"value":"g","text":"Green"}]},
          {"type":"matrixdynamic","name":"parts","title":"Parts","columns":[{"name":"qty","cellType":"text"}]}]}]}
        """;

    /// <summary>
    /// The template is created already published, because publishing is what sets off the stamping
    /// and version creation that the tests read back.
    /// </summary>
    private Guid Template() => Create("ofs_inspectiondefinition", "ofs_name", "Boiler check", "ofs_surveydefinition", Survey, "ofs_state", Option(Published));

    /// <summary>
    /// The version is the row that points at the template through ofs_parentinspectionid;
    /// Assert.Single fails if publishing made none or more than one.
    /// </summary>
    private Entity Version(Guid template) => Assert.Single(Rows("ofs_inspectiondefinition", "ofs_parentinspectionid", template));

    [Fact]
    public void InspectionTemplatePreOperationStampsTheFirstVersion()
    {
        var template = Get("ofs_inspectiondefinition", Template());

        Assert.Equal("1", template.GetAttributeValue<string>("ofs_version"));
        Assert.Equal(Today, template.GetAttributeValue<DateTime>("ofs_publishedon"));
    }

    [Fact]
    public void InspectionTemplatePostOperationCreatesTheVersionAndItsQuestions()
    {
        var template = Template();

        var version = Version(template);
        Assert.Equal(Survey, version.GetAttributeValue<string>("ofs_jsoncontent"));
        // The table column becomes its own question, named after the table and the column joined
        // by a dot, and it follows the radio question.
        Assert.Equal(new[] { "color", "parts.qty" }, Rows("ofs_question", "ofs_inspectiondefinition", version.Id).Select(q => q.GetAttributeValue<string>("ofs_name")));
    }

    [Fact]
    public void ServiceTaskInspectionPreOperationTakesTheTypesInspectionPinnedToItsDefaultVersion()
    {
        var template = Template();
        var type = Ref("ofs_servicetasktype", Create("ofs_servicetasktype", "ofs_name", "Check", "ofs_inspection", Ref("ofs_inspectiondefinition", template)));

        var task = Get("ofs_workorderservicetask", Create("ofs_workorderservicetask", "ofs_name", "Check", "ofs_tasktype", type));

        // The task was created with only a type, so the inspection, the enabled flag and the
        // pinned version all come from that type's inspection.
        Assert.Equal(template, task.GetAttributeValue<EntityReference>("ofs_inspection").Id);
        Assert.True(task.GetAttributeValue<bool>("ofs_inspectionenabled"));
        Assert.Equal(Version(template).Id, task.GetAttributeValue<EntityReference>("ofs_inspectiondefinitionid").Id);
    }

    [Fact]
    public void InspectionResponseCompletedFinishesItsTasks()
    {
        var response = Create("ofs_inspectionresponse", "ofs_name", "Answers");
        var task = Create("ofs_workorderservicetask", "ofs_name", "Check", "ofs_percentcomplete", 0m,
            "ofs_inspectionresponseid", Ref("ofs_inspectionresponse", response));

        // Only the response's status changes here; the task linked through
        // ofs_inspectionresponseid is expected to go from 0 to 100 percent.
        Update("ofs_inspectionresponse", response, "ofs_status", Option(Completed));

        Assert.Equal(100m, Get("ofs_workorderservicetask", task).GetAttributeValue<decimal>("ofs_percentcomplete"));
    }

    [Fact]
    public void InspectionResponseAnswersWritesOneRowPerAnswerAndRewritesTheSameRows()
    {
        var version = Version(Template()).ToEntityReference();
        var response = Ref("ofs_inspectionresponse", Create("ofs_inspectionresponse", "ofs_inspectiondefinition", version, "ofs_status", Option(Completed),
            "ofs_responsejsoncontent", """{"color":"r","parts":[{"qty":"2"},{"qty":"3"}]}"""));

        Call("ofs_InspectionResponseAnswers", "Target", response);
        var rows = Rows("ofs_questionresponse", "ofs_inspectionresponseid", response.Id);
        // The radio answer "r" is stored as its choice text "Red", and each table row's qty gets
        // its own row, giving three rows for two table rows.
        Assert.Equal(new[] { "Red", "2", "3" }, rows.Select(r => r.GetAttributeValue<string>("ofs_response")));
        // The radio answer has no row number, and the table rows are numbered from 1 in order.
        Assert.Equal(new int?[] { null, 1, 2 }, rows.Select(r => r.GetAttributeValue<int?>("ofs_row")));

        Update("ofs_inspectionresponse", response.Id, "ofs_responsejsoncontent", """{"color":"g","parts":[{"qty":"2"},{"qty":"3"}]}""");
        Call("ofs_InspectionResponseAnswers", "Target", response);
        var rewritten = Rows("ofs_questionresponse", "ofs_inspectionresponseid", response.Id);
        // After the colour changes from r to g, the second run keeps the same row ids in the same
        // order and changes only the text, so rows are rewritten in place.
        Assert.Equal(rows.Select(r => r.Id), rewritten.Select(r => r.Id));
        Assert.Equal("Green", rewritten[0].GetAttributeValue<string>("ofs_response"));
    }
}
