/*
 * Enforces publishing rules on inspection templates, pins service tasks to a template version, and
 * turns completed responses into per-question rows. BeforeTemplateSave checks the template and
 * stamps ofs_version and ofs_publishedon before the save. AfterTemplateSave then creates the
 * version row and its ofs_question rows, but only when ofs_version differs between the pre- and
 * post-image. BeforeTaskSave uses DefaultVersion to pin a task to a version row, and a response
 * later references that row. WriteAnswers reads the response, that version's JSON and the task's
 * context, and derives deterministic row ids through AnswerRowId, so repeated runs update rows
 * rather than duplicate them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using OpenFieldService.Plugins.Common;

namespace OpenFieldService.Plugins.Logic
{
    /// <summary>
    /// Inspection capture. A template (ofs_inspectiondefinition) is published
    /// as versions (ofs_version + ofs_jsoncontent), a task is pinned to one
    /// version, and the answers of a response (ofs_responsejsoncontent on the
    /// ofs_inspectionresponse table) are written as one ofs_questionresponse
    /// row per answered field.
    /// </summary>
    public sealed class Inspections
    {
        /// <summary>
        /// Upper bounds passed to Cut for the ofs_response and ofs_name of answer rows. Longer text
        /// is trimmed to exactly this many characters, including the trailing ellipsis.
        /// </summary>
        private const int MaxResponseText = 4000;
        private const int MaxQuestionTitle = 850;
        /// <summary>
        /// Rows per CreateMultiple call in CreateMany: 250 new rows go out as calls of 100, 100 and
        /// 50.
        /// </summary>
        private const int BatchSize = 100;

        // Namespace of the deterministic answer row ids: a re-save of the same
        // response, question name and row hits the same row.
        private static readonly Guid AnswerRowNamespace =
            new Guid("6f1a0017-0010-4000-8000-000000000000");

        /// <summary>
        /// Shared by every method. _trace may be null, so each Trace call goes through the
        /// null-conditional operator.
        /// </summary>
        private readonly IOrganizationService _service;
        private readonly ITracingService _trace;

        public Inspections(IOrganizationService service, ITracingService trace)
        {
            _service = service;
            _trace = trace;
        }

        // ---- template -----------------------------------------------------

        // Before an ofs_inspectiondefinition save: refuse to publish a broken
        // template; when a template becomes published, stamp ofs_version (max
        // sibling version + 1) and ofs_publishedon (today in the user's time
        // zone); and refuse to change the template of one already published
        // (revise it first, which sets it back to Draft).
        public void BeforeTemplateSave(Entity target, Entity pre, Guid userId)
        {
            // The new state comes from the target when the save sets it, otherwise from the
            // pre-image. A create with no state falls back to 583120000, which never counts as
            // publishing.
            Entity e = target.Contains("ofs_state") ? target : pre;
            int state = e?.GetAttributeValue<OptionSetValue>("ofs_state")?.Value
                ?? 583120000;
            // wasPublished needs a pre-image, so on a create it is false, and a template created
            // directly in the published state counts as publishing.
            bool wasPublished = pre != null
                && pre.GetAttributeValue<OptionSetValue>("ofs_state")?.Value
                    == 583120001;
            // The JSON follows the same rule, target first and pre-image otherwise, so publishing
            // without touching the content still checks the stored definition.
            string json = target.Contains("ofs_surveydefinition")
                ? target.GetAttributeValue<string>("ofs_surveydefinition")
                : pre?.GetAttributeValue<string>("ofs_surveydefinition");

            // Blocks only content edits on a template that stays published. Sending the same JSON
            // again passes the ordinal compare, and a save that moves the state away from
            // published may carry new content.
            if (wasPublished && state == 583120001
                && target.Contains("ofs_surveydefinition")
                && !string.Equals(target.GetAttributeValue<string>("ofs_surveydefinition"),
                    pre.GetAttributeValue<string>("ofs_surveydefinition"), StringComparison.Ordinal))
            {
                throw new InvalidPluginExecutionException(
                    "Revise the inspection template before changing it: a published "
                    + "template can't change. Revise sets it back to Draft; tasks keep "
                    + "the version they have.");
            }

            // Publish is the flip into the published state.
            bool publishing = state == 583120001 && !wasPublished;
            // Saves that don't flip into published skip both checking and stamping, so a Draft may
            // hold a definition with problems.
            if (!publishing)
            {
                return;
            }

            InspectionTemplate template = InspectionTemplate.Read(json);
            if (template.Problems.Count > 0)
            {
                // At most eight problems are listed: with 11 problems the message shows eight
                // lines and then "… and 3 more."
                List<string> shown = template.Problems.Take(8).ToList();
                if (template.Problems.Count > shown.Count)
                {
                    shown.Add(string.Format("… and {0} more.",
                        template.Problems.Count - shown.Count));
                }
                throw new InvalidPluginExecutionException(
                    "This inspection template can't be published yet:\n"
                    + string.Join("\n", shown));
            }

            // Version stamp: the highest number among the template's versions
            // plus one. A new template has no versions.
            List<Entity> versions = pre == null
                ? new List<Entity>()
                : Versions(target.Id, "ofs_version", "ofs_jsoncontent");
            // Versions are ordered by createdon descending, so current is the newest active
            // version row, and its ofs_jsoncontent is the content last published.
            Entity current = versions.FirstOrDefault();
            if (current != null
                && string.Equals(current.GetAttributeValue<string>("ofs_jsoncontent"), json,
                    StringComparison.Ordinal))
            {
                // Draft → published with the content of the newest version:
                // keep the version number; genuine changes stamp next+1.
                return;
            }
            // Version strings that don't parse count as 0: versions "1", "3" and "x" give a max of
            // 3 and a next of 4. An empty list goes through DefaultIfEmpty as 0, giving 1.
            int next = versions
                .Select(v => int.TryParse(v.GetAttributeValue<string>("ofs_version"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : 0)
                .DefaultIfEmpty(0).Max() + 1;
            // Writing ofs_version into the target is what lets AfterTemplateSave see a changed
            // version and create the version row. The early return above leaves ofs_version
            // unchanged, so republishing identical content adds no version row.
            target["ofs_version"] = next.ToString(CultureInfo.InvariantCulture);

            // Wall date: today in the user's time zone.
            TimeZones timeZones = new TimeZones(_service);
            // The local calendar date is stored with Unspecified kind, so it is not marked as a
            // UTC instant.
            target["ofs_publishedon"] = DateTime.SpecifyKind(
                timeZones.LocalNow(timeZones.UserZone(userId)).Date, DateTimeKind.Unspecified);
        }

        // After an ofs_inspectiondefinition save that published a new version: create its
        // parallel ofs_inspectiondefinition (the instance tasks reference) and one
        // question row per answerable field (ofs_question). Existing branches keep their
        // question rows untouched.
        public void AfterTemplateSave(Entity pre, Entity post)
        {
            // Runs only when a post-image exists and is in the published state.
            if (post == null
                || post.GetAttributeValue<OptionSetValue>("ofs_state")?.Value
                    != 583120001)
            {
                return;
            }
            if (pre != null
                && pre.GetAttributeValue<OptionSetValue>("ofs_state")?.Value
                    == 583120001)
            {
                return;   // already a version; nothing new published
            }
            string version = post.GetAttributeValue<string>("ofs_version");
            // An ofs_version equal to the pre-image's means BeforeTemplateSave found the content
            // equal to the newest version and skipped stamping, so the existing version row stays
            // in use.
            if (string.IsNullOrEmpty(version)
                || (pre != null && pre.GetAttributeValue<string>("ofs_version") == version))
            {
                return;
            }

            string json = post.GetAttributeValue<string>("ofs_surveydefinition");
            string name = post.GetAttributeValue<string>("ofs_name") ?? "Inspection";
            // The version row copies the JSON, so answers are later read against exactly this
            // content. It points back to the template through ofs_parentinspectionid, which
            // Versions filters on.
            Entity definition = new Entity("ofs_inspectiondefinition")
            {
                ["ofs_name"] = Cut(name + " v" + version, 100),
                ["ofs_parentinspectionid"] = post.ToEntityReference(),
                ["ofs_jsoncontent"] = json,
                ["ofs_version"] = version,
                ["ofs_isdefault"] = true,
            };
            // The owner is copied only when the post-image carries one; otherwise no owner is set
            // explicitly on the create.
            EntityReference owner = post.GetAttributeValue<EntityReference>("ownerid");
            if (owner != null)
            {
                definition["ownerid"] = owner;
            }
            Guid versionId = _service.Create(definition);

            // The new version is the template's one default.
            foreach (Entity other in Versions(post.Id, "ofs_isdefault")
                .Where(v => v.Id != versionId && v.GetAttributeValue<bool>("ofs_isdefault")))
            {
                // Only rows still flagged as default are updated, which leaves the new row as the
                // only active version with the flag set.
                _service.Update(new Entity("ofs_inspectiondefinition", other.Id)
                {
                    ["ofs_isdefault"] = false,
                });
            }

            // The JSON is parsed again here without looking at Problems, because
            // BeforeTemplateSave refused to publish while there were any.
            InspectionTemplate template = InspectionTemplate.Read(json);
            foreach (TemplateQuestion question in template.Questions)
            {
                // WriteAnswersOnce maps answers to these rows by ofs_name within one version, so
                // the question name is the join key. Each row references both the version and the
                // template.
                _service.Create(new Entity("ofs_question")
                {
                    ["ofs_name"] = Cut(question.Name, 200),
                    ["ofs_questiontext"] = Cut(question.Title, 1000),
                    ["ofs_questiontype"] = new OptionSetValue(question.Type),
                    ["ofs_order"] = question.Order,
                    ["ofs_inspectiondefinition"] = new EntityReference(
                        "ofs_inspectiondefinition", versionId),
                    ["ofs_inspection"] = post.ToEntityReference(),
                });
            }
        }

        // ---- task ---------------------------------------------------------

        // Keeps a task's template and version pin consistent:
        // ofs_inspectionenabled follows the template, a task with answers keeps
        // its template, and ofs_inspectiondefinitionid gets the default version
        // of the task's template when it has none or the template changed (and
        // is cleared when the template is removed).
        public void BeforeTaskSave(Entity target, Entity pre, bool isCreate)
        {
            // A task created with a task type but no template takes the
            // type's template.
            if (isCreate && !target.Contains("ofs_inspection")
                && target.LogicalName != "ofs_servicetasktype")
            {
                // Runs only on a create whose target carries no ofs_inspection key at all, so an
                // explicit null template is respected. Task type rows are excluded because they
                // are the source of the template.
                EntityReference taskType =
                    target.GetAttributeValue<EntityReference>("ofs_tasktype");
                if (taskType != null)
                {
                    Entity from = _service.Retrieve("ofs_servicetasktype",
                        taskType.Id, new ColumnSet("ofs_inspection"));
                    EntityReference inspection =
                        from.GetAttributeValue<EntityReference>("ofs_inspection");
                    if (inspection != null)
                    {
                        target["ofs_inspection"] = inspection;
                    }
                }
            }

            // effective is the template after this save. It is the target's value whenever the key
            // is present, even if null, and otherwise the pre-image's value.
            EntityReference effective = target.Contains("ofs_inspection")
                ? target.GetAttributeValue<EntityReference>("ofs_inspection")
                : pre?.GetAttributeValue<EntityReference>("ofs_inspection");

            // ofs_inspectionenabled: whether the task has a template, written
            // whenever the template or the flag is in the save.
            if (isCreate || target.Contains("ofs_inspection")
                || target.Contains("ofs_inspectionenabled"))
            {
                // A create always writes the flag. An update that sends only ofs_inspectionenabled
                // is overwritten with whether a template is actually present, so the flag can't be
                // set by hand.
                target["ofs_inspectionenabled"] = effective != null;
            }

            if (target.LogicalName != "ofs_workorderservicetask")
            {
                return;   // no version pin or responses on the type
            }

            EntityReference previous = pre?.GetAttributeValue<EntityReference>("ofs_inspection");
            // On a create, any template counts as a change. On an update, only a sent
            // ofs_inspection with a different id counts, so resending the same template, or
            // clearing one that is already empty, is no change.
            bool changed = isCreate
                ? effective != null
                : target.Contains("ofs_inspection")
                    && (effective?.Id != previous?.Id);

            // A task whose inspection has answers keeps its inspection template.
            if (!isCreate && changed
                && (target.Contains("ofs_inspectionresponseid")
                        ? target.GetAttributeValue<EntityReference>("ofs_inspectionresponseid")
                        : pre?.GetAttributeValue<EntityReference>("ofs_inspectionresponseid")) != null)
            {
                throw new InvalidPluginExecutionException(
                    "This task's inspection has answers, so its inspection template "
                    + "can't change. Add a new service task for another inspection.");
            }

            // ofs_inspectiondefinitionid: the version the task records answers
            // against.
            EntityReference sent = target.Contains("ofs_inspectiondefinitionid")
                ? target.GetAttributeValue<EntityReference>("ofs_inspectiondefinitionid")
                : pre?.GetAttributeValue<EntityReference>("ofs_inspectiondefinitionid");
            // With no template after the save there is nothing to pin. On a create, a version sent
            // by the caller is left as it is.
            if (effective == null)
            {
                // Only on an explicit ofs_inspection change: a task without a
                // template has no version.
                if (changed && !isCreate)
                {
                    target["ofs_inspectiondefinitionid"] = null;
                }
                return;
            }
            // Two cases get the default version: no version is pinned yet, or the template changed
            // on an update without the caller sending a version. On a create, a sent version is
            // kept as sent. DefaultVersion returns null when the template has no active versions.
            if (sent == null || (!isCreate && changed
                && !target.Contains("ofs_inspectiondefinitionid")))
            {
                // A new template brings its default version unless the caller
                // sent one in the same save.
                target["ofs_inspectiondefinitionid"] = DefaultVersion(effective.Id);
            }
        }

        // ---- version resolution ------------------------------------------

        // The default published version of a template: isdefault first, then
        // the newest created. null when the template has no versions.
        public EntityReference DefaultVersion(Guid templateId)
        {
            // Versions returns active rows newest first, so when no row is flagged the fallback is
            // the most recently created active version. Inactive versions are never chosen.
            List<Entity> versions = Versions(templateId, "ofs_isdefault");
            Entity chosen = versions.FirstOrDefault(
                    v => v.GetAttributeValue<bool>("ofs_isdefault"))
                ?? versions.FirstOrDefault();
            return chosen?.ToEntityReference();
        }

        // ---- response answers --------------------------------------------

        // After an ofs_inspectionresponse save that finished (Completed):
        // the tasks that carry the response are set to 100% complete.
        public void AfterResponseSave(Entity pre, Entity post)
        {
            // Acts only on the transition into ofs_status 583120001. A missing post-image, another
            // status, or a pre-image already at that status returns without touching tasks.
            if (post == null
                || post.GetAttributeValue<OptionSetValue>("ofs_status")?.Value
                    != 583120001)
            {
                return;
            }
            if (pre != null
                && pre.GetAttributeValue<OptionSetValue>("ofs_status")?.Value
                    == 583120001)
            {
                return;
            }

            // Every task pointing at this response is read, not just the first, so several tasks
            // sharing one response are all completed.
            QueryExpression inspectionTasks = new QueryExpression(
                    "ofs_workorderservicetask") {
                ColumnSet = new ColumnSet("ofs_percentcomplete"),
            };
            inspectionTasks.Criteria.AddCondition("ofs_inspectionresponseid",
                ConditionOperator.Equal, post.Id);
            // Only tasks not already at 100 are updated.
            foreach (Entity t in _service.RetrieveMultiple(inspectionTasks).Entities
                .Where(t => t.GetAttributeValue<decimal?>("ofs_percentcomplete")
                    != 100m))
            {
                // The update entity sends only the percentage, leaving the task's other columns
                // untouched. A null percentage also counts as not 100 and gets updated.
                _service.Update(new Entity("ofs_workorderservicetask", t.Id)
                {
                    ["ofs_percentcomplete"] = 100m,
                });
            }
        }

        // Writes the answer rows of a response from its JSON, and writes them
        // again (up to three passes) when the response changed while they were
        // written.
        public void WriteAnswers(Guid responseId)
        {
            // Each pass compares the response as read inside the pass with a fresh read, and equal
            // status and JSON end the loop. After three unequal passes the loop just ends, and the
            // rows reflect what the third pass read.
            const int attempts = 3;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                Entity before = WriteAnswersOnce(responseId);
                Entity after = _service.Retrieve("ofs_inspectionresponse", responseId,
                    new ColumnSet("ofs_status", "ofs_responsejsoncontent"));
                int? beforeStatus = before.GetAttributeValue<OptionSetValue>("ofs_status")?.Value;
                int? afterStatus = after.GetAttributeValue<OptionSetValue>("ofs_status")?.Value;
                // == on strings is an ordinal compare, and a null JSON on both reads counts as
                // unchanged.
                if (beforeStatus == afterStatus
                    && after.GetAttributeValue<string>("ofs_responsejsoncontent")
                        == before.GetAttributeValue<string>("ofs_responsejsoncontent"))
                {
                    return;
                }
                _trace?.Trace("Response {0}: the answers changed while their rows were written; writing them again.", responseId);
            }
        }

        // One pass of WriteAnswers; returns the response as it was read.
        private Entity WriteAnswersOnce(Guid responseId)
        {
            // modifiedon and ownerid are read for the fallback submission time and respondent. The
            // returned entity is what WriteAnswers compares against its second read.
            Entity response = _service.Retrieve("ofs_inspectionresponse", responseId,
                new ColumnSet("ofs_status", "ofs_responsejsoncontent", "ofs_inspectiondefinition",
                    "ownerid", "modifiedon", "statecode"));
            // A response not at status 583120001 gets no writes, and its existing rows are left as
            // they are.
            if (response.GetAttributeValue<OptionSetValue>("ofs_status")?.Value
                    != 583120001)
            {
                return response;
            }
            EntityReference templateRef = response
                .GetAttributeValue<EntityReference>("ofs_inspectiondefinition");
            if (templateRef == null)
            {
                return response;  // orphaned response: nothing to write
            }

            // The version row supplies both the questions (through its JSON) and the template
            // reference written onto each answer row.
            Entity template = _service.Retrieve("ofs_inspectiondefinition", templateRef.Id,
                new ColumnSet("ofs_jsoncontent", "ofs_parentinspectionid"));
            // Questions come from the version's JSON rather than from ofs_question rows, so an
            // answer whose question row is missing still gets a row, with ofs_questionid written
            // as null.
            InspectionTemplate definition =
                InspectionTemplate.Read(template.GetAttributeValue<string>("ofs_jsoncontent"));

            // Question rows of THIS version, by name.
            Dictionary<string, Guid> questionIds = Query("ofs_question",
                    "ofs_inspectiondefinition", templateRef.Id, "ofs_name")
                .GroupBy(q => q.GetAttributeValue<string>("ofs_name") ?? "")
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);

            // answers stays null when the JSON throws a FormatException or parses to something
            // other than an object, such as an array. Both cases lead to deleting every existing
            // row below.
            JsonObject answers = null;
            // A missing answer JSON reads as an empty object. Every question is then unanswered,
            // so all existing rows are deleted as stale and none are created.
            string answerJson = response.GetAttributeValue<string>("ofs_responsejsoncontent") ?? "{}";
            try
            {
                answers = Json.Parse(answerJson) as JsonObject;
            }
            catch (FormatException ex)
            {
                _trace?.Trace(
                    "Response {0}: the answers aren't valid JSON ({1}); no rows written.",
                    responseId, ex.Message);
            }

            // Parent context: the task the response submitted against, its
            // asset, its work order and that order's service account.
            // The respondent is the booking's resource; failing that, the
            // bookable resource of the response's owner when that is a user.
            Dictionary<string, object> parent = new Dictionary<string, object>();
            // QueryFirst takes the oldest active task pointing at this response, so when several
            // tasks share it, only that task supplies the work order, asset and booking.
            Entity task = QueryFirst("ofs_workorderservicetask",
                "ofs_inspectionresponseid", responseId,
                "ofs_workorder", "ofs_customerasset", "ofs_booking");
            EntityReference respondent = null;
            if (task != null)
            {
                parent["ofs_workorderservicetask"] = task.ToEntityReference();
                EntityReference workOrder =
                    task.GetAttributeValue<EntityReference>("ofs_workorder");
                parent["ofs_workorder"] = workOrder;
                parent["ofs_customerasset"] = task.GetAttributeValue<EntityReference>("ofs_customerasset");
                if (workOrder != null)
                {
                    Entity order = _service.Retrieve("ofs_workorder", workOrder.Id,
                        new ColumnSet("ofs_serviceaccount"));
                    parent["ofs_serviceaccount"] =
                        order.GetAttributeValue<EntityReference>("ofs_serviceaccount");
                }
                EntityReference booking = task.GetAttributeValue<EntityReference>("ofs_booking");
                if (booking != null)
                {
                    Entity act = _service.Retrieve("ofs_bookableresourcebooking",
                        booking.Id, new ColumnSet("ofs_resource"));
                    respondent = act.GetAttributeValue<EntityReference>("ofs_resource");
                }
            }
            EntityReference respondentOwner = response.GetAttributeValue<EntityReference>("ownerid");
            // The owner's bookable resource is used only when no booking resource was found and
            // the owner is a user rather than a team. The oldest active ofs_bookableresource for
            // that user is taken.
            if (respondent == null && respondentOwner?.LogicalName == "systemuser")
            {
                respondent = QueryFirst("ofs_bookableresource", "ofs_userid", respondentOwner.Id)?
                    .ToEntityReference();
            }
            // ofs_resource is always written, even as null. The task keys exist only when a task
            // was found, and ofs_serviceaccount only when it has a work order. Keys missing here
            // are not sent, so updated rows keep their old values in those columns.
            parent["ofs_resource"] = respondent;
            parent["ofs_inspection"] = template.GetAttributeValue<EntityReference>("ofs_parentinspectionid");
            parent["ofs_inspectionresponseid"] = response.ToEntityReference();

            // Existing rows are loaded across all pages, and their ids drive the stale delete and
            // the create-or-update split. Min over no values returns null, so a first write falls
            // back to modifiedon, then to the current UTC time.
            List<Entity> existing = Query("ofs_questionresponse",
                    "ofs_inspectionresponseid", responseId, "ofs_submittedon").ToList();
            // Rewritten rows keep the earliest submission time.
            DateTime responseTime = existing
                .Select(r => r.GetAttributeValue<DateTime?>("ofs_submittedon")).Where(d => d.HasValue)
                .Min() ?? response.GetAttributeValue<DateTime?>("modifiedon") ?? DateTime.UtcNow;
            // Unreadable answers: no rows at all.
            if (answers == null)
            {
                // With unreadable answers every existing row is deleted one by one, and the
                // computed responseTime goes unused.
                foreach (Entity row in existing)
                {
                    _service.Delete("ofs_questionresponse", row.Id);
                }
                return response;
            }

            List<Entity> writes = new List<Entity>();

            // Questions are walked in template order. A question without a TableName reads its
            // answer from the top level; one inside a repeater reads it from each member of the
            // array named TableName.
            foreach (TemplateQuestion question in definition.Questions)
            {
                if (question.TableName == null)
                {
                    // Has decides whether a question was answered, so a key present with an empty
                    // value still reaches Row, which drops it when the text is blank.
                    if (!answers.Has(question.Key))
                    {
                        continue;  // unanswered: no row
                    }
                    // The comment is looked up under the key plus "-Comment" (for example
                    // "q1-Comment") and feeds the "Other:" text. The row number is null outside
                    // repeaters.
                    Entity row = Row(question, answers[question.Key],
                        answers.Text(question.Key + "-Comment"), null);
                    if (row != null)
                    {
                        writes.Add(row);
                    }
                    continue;
                }

                List<object> list = answers.Array(question.TableName);
                if (list == null)
                {
                    continue;  // repeater never reached: zero rows
                }
                // Members are numbered from 1, and skipped members keep their position. Answers in
                // members 1 and 3 get rows 1 and 3, and keep their ids when member 2 is filled in
                // later.
                for (int i = 0; i < list.Count; i++)
                {
                    JsonObject member = list[i] as JsonObject;
                    if (member == null || !member.Has(question.Key))
                    {
                        continue;
                    }
                    Entity row = Row(question, member[question.Key],
                        member.Text(question.Key + "-Comment"), i + 1);
                    if (row != null)
                    {
                        writes.Add(row);
                    }
                }
            }

            // Per-response context on every row:
            foreach (Entity row in writes)
            {
                // Every row of one response gets the same context and submission time.
                foreach (KeyValuePair<string, object> field in parent)
                {
                    row[field.Key] = field.Value;
                }
                row["ofs_submittedon"] = responseTime;
                // The full question name, not the cut title, keys both the question lookup and the
                // row id. A name shared by several question rows maps to the first one found.
                string key = row.GetAttributeValue<string>("ofs_name_key") ?? "";
                row["ofs_questionid"] = questionIds.TryGetValue(key, out Guid qid)
                    ? new EntityReference("ofs_question", qid) : null;
                // The same response, name and row always give the same id, so the sets below tell
                // new rows from existing ones by id alone.
                row.Id = AnswerRowId(responseId, key,
                    row.GetAttributeValue<int?>("ofs_row"));
                row["ofs_questionresponseid"] = row.Id;
                // ofs_name_key is the row's identity, not an answer attribute.
                row.Attributes.Remove("ofs_name_key");
            }

            // Answers a re-save no longer contains are deleted.
            HashSet<Guid> keep = new HashSet<Guid>(writes.Select(r => r.Id));
            // Stale rows are those whose id no longer results from the current answers, such as a
            // cleared answer or a removed repeater member. They are deleted before any create.
            foreach (Entity stale in existing.Where(r => !keep.Contains(r.Id)))
            {
                _service.Delete("ofs_questionresponse", stale.Id);
            }

            // New rows are created, existing ones updated.
            HashSet<Guid> had = new HashSet<Guid>(existing.Select(r => r.Id));
            // New ids go through CreateMany in batches, and rows that already exist are updated
            // with one request each.
            CreateMany(writes.Where(r => !had.Contains(r.Id)).ToList());
            foreach (Entity row in writes.Where(r => had.Contains(r.Id)))
            {
                _service.Update(row);
            }
            _trace?.Trace("Response {0}: {1} answer rows written.", responseId, writes.Count);
            return response;
        }

        // One deterministic id per (response, question name, row), so a
        // re-save updates the same rows.
        public static Guid AnswerRowId(Guid responseId, string questionName, int? rowNumber)
        {
            // The seed is the response id in 32-digit N format, "|", the question name, "|", then
            // the row number, with nothing after the last "|" outside a repeater. So "q1" gives
            // "…|q1|" and its second repeater row gives "…|q1|2".
            byte[] seed = Encoding.UTF8.GetBytes(responseId.ToString("N") + "|" + questionName
                + "|" + (rowNumber?.ToString(CultureInfo.InvariantCulture)));
            byte[] hash;
            using (SHA1 sha1 = SHA1.Create())
            {
                // The namespace bytes come before the seed in the SHA-1 input, and only the first
                // 16 of the 20 hash bytes are kept.
                hash = sha1.ComputeHash(AnswerRowNamespace.ToByteArray().Concat(seed).ToArray());
            }
            byte[] bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            // Version 5 (name-based) and the RFC 4122 variant.
            bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
            return new Guid(bytes);
        }

        // The text of an answer: selections and members joined ", ", choices
        // shown by their labels, "other" together with its comment.
        public static string AnswerText(TemplateQuestion question, object value,
            string otherComment = null)
        {
            // A null answer gives null, which Row treats as no text, so no row is written.
            if (value == null)
            {
                return null;
            }
            // "other" + its comment reads as one choice with its own words
            // instead of the stored value, and choices echo as their labels.
            Func<object, string> label = delegate (object i) {
                // Json.Scalar turns one value into its string form, and a null result drops that
                // item from the joined text.
                string slot = Json.Scalar(i);
                if (slot == null)
                {
                    return null;
                }

                // The "Other:" form applies only when the comment has text and the template
                // defines no choice keyed "other". Example: choices {a: Alpha}, answer
                // ["a","other"] and comment "rust" give "Alpha, Other: rust".
                if (slot == "other" && !string.IsNullOrWhiteSpace(otherComment) && (question.Choices == null || !question.Choices.ContainsKey("other")))
                {
                    return "Other: " + otherComment;
                }

                string choice;
                // A value with no matching choice, or a question without choices, echoes the raw
                // value.
                return (question.Choices != null && question.Choices.TryGetValue(slot, out choice)) ? choice : slot;
            };
            List<object> list = value as List<object>;
            if (list != null)
            {
                // Repeaters and multi checklists: members joined ", ".
                if (question.Type == 583120009)   // file: each upload is an object with a name
                {
                    // File items that aren't objects or have no name are dropped. Lists of
                    // other question types go through label instead.
                    return string.Join(", ", list.Select(i =>
                        (i as JsonObject)?.Text("name")).Where(
                        n => !string.IsNullOrEmpty(n)));
                }
                return string.Join(", ", list.Select(label).Where(s => !string.IsNullOrEmpty(s)));
            }
            JsonObject obj = value as JsonObject;
            if (obj == null)
            {
                return label(value);
            }
            // Any other object answer yields null, so it gets no row.
            return null;
        }

        // One question + one answer as a row, or null when the answer holds no text.
        private static Entity Row(TemplateQuestion question, object value,
            string otherComment, int? rowNumber)
        {
            string text = AnswerText(question, value, otherComment);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // ofs_name_key carries the full question name for WriteAnswersOnce, which reads it and
            // removes it before writing. ofs_row stays null outside repeaters.
            return new Entity("ofs_questionresponse")
            {
                ["ofs_name"] = Cut(question.Title, MaxQuestionTitle),
                ["ofs_response"] = Cut(text, MaxResponseText),
                ["ofs_name_key"] = question.Name,
                ["ofs_row"] = rowNumber,
                ["ofs_numericvalue"] = NumberOf(question, value),
                ["ofs_datevalue"] = DateOf(question, value),
            };
        }

        // The numeric reading of a number answer or a numeric rating choice,
        // rounded to 4 decimals; null when the question isn't numeric, the
        // value doesn't parse, is NaN or exceeds 1e11.
        private static decimal? NumberOf(TemplateQuestion question, object value)
        {
            // Only type 583120002 yields a number, plus types 583120006 and 583120008 when the
            // template marks their choices as numeric.
            bool isNumber = question.Type == 583120002;
            bool isRating = question.NumericChoices
                && (question.Type == 583120006 || question.Type == 583120008);
            if (!isNumber && !isRating)
            {
                return null;
            }
            double number;
            // JSON numbers arrive as double, and strings are parsed with the invariant culture, so
            // "3,5" fails while "3.5" and "1e3" pass.
            if (value is double)
            {
                number = (double)value;
            }
            else if (!(value is string text) || !double.TryParse(text,
                NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return null;
            }
            // The 1e11 limit keeps the decimal cast well inside its range and also rejects
            // infinities. For example, 3.14159265 rounds to 3.1416.
            return double.IsNaN(number) || Math.Abs(number) > 1e11
                ? (decimal?)null
                : Math.Round((decimal)number, 4);
        }

        // Date/datetime answers as dates.
        private static DateTime? DateOf(TemplateQuestion question, object value)
        {
            // Only types 583120003 and 583120004 produce a date; other answers leave ofs_datevalue
            // null.
            if (question.Type != 583120003 && question.Type != 583120004)
            {
                return null;
            }
            if (!(value is string text))
            {
                return null;
            }
            // ISO date or datetime answers.
            string[] formats = { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm",
                "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff" };
            // Parsing is exact, so a zone suffix or any shape outside the four formats makes the
            // date null, while the text answer is still stored.
            if (!DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime date))
            {
                return null;
            }
            // The parsed wall time is marked as UTC without being shifted.
            return DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }

        // ---- answer storage plumbing --------------------------------------

        // Active versions of a template: its branches, newest first.
        private List<Entity> Versions(Guid templateId, params string[] columns)
        {
            // Only active rows (statecode 0) whose ofs_parentinspectionid is the template are
            // returned, newest created first, from a single RetrieveMultiple call.
            QueryExpression query = new QueryExpression(
                    "ofs_inspectiondefinition") { ColumnSet = new ColumnSet(columns) };
            query.Criteria.AddCondition("ofs_parentinspectionid", ConditionOperator.Equal, templateId);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.AddOrder("createdon", OrderType.Descending);
            return _service.RetrieveMultiple(query).Entities.ToList();
        }

        // Every match of a simple equals query, page by page.
        private List<Entity> Query(string table, string column, Guid id, params string[] columns)
        {
            QueryExpression query = new QueryExpression(table) { ColumnSet = new ColumnSet(columns) };
            query.Criteria.AddCondition(column, ConditionOperator.Equal, id);
            List<Entity> all = new List<Entity>();
            // Pages of 5000 are read with the paging cookie carried forward until the service
            // reports no more records. Unlike Versions and QueryFirst, this query has no statecode
            // filter, so inactive rows are returned too.
            query.PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 };
            while (true)
            {
                EntityCollection page = _service.RetrieveMultiple(query);
                all.AddRange(page.Entities);
                if (!page.MoreRecords)
                {
                    return all;
                }
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
        }

        // The first (oldest active) match of a simple equals query, or null.
        private Entity QueryFirst(string table, string column, Guid id, params string[] columns)
        {
            // TopCount 1 with ascending createdon picks the oldest active match.
            QueryExpression query = new QueryExpression(table) {
                ColumnSet = new ColumnSet(columns), TopCount = 1,
            };
            query.Criteria.AddCondition(column, ConditionOperator.Equal, id);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.AddOrder("createdon", OrderType.Ascending);
            return _service.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        // Creates answer rows with CreateMultiple in batches of 100.
        private void CreateMany(List<Entity> rows)
        {
            for (int skip = 0; skip < rows.Count; skip += BatchSize)
            {
                // Each chunk is a new list of up to BatchSize rows taken in order.
                List<Entity> chunk = rows.Skip(skip).Take(BatchSize).ToList();
                try
                {
                    _service.Execute(new OrganizationRequest("CreateMultiple")
                    {
                        ["Targets"] = new EntityCollection(chunk)
                        {
                            EntityName = "ofs_questionresponse",
                        },
                    });
                }
                catch (System.ServiceModel.FaultException<OrganizationServiceFault> ex)
                {
                    // A failed batch falls back to one upsert per row.
                    _trace?.Trace(
                        "Creating {0} answer rows failed ({1}); upserting them one by one.",
                        chunk.Count, ex.Message);
                    // The rows already carry their deterministic ids, so each upsert creates the
                    // row when it is missing and updates it when it exists. A failing upsert
                    // throws out of the loop.
                    foreach (Entity row in chunk)
                    {
                        _service.Execute(new UpsertRequest { Target = row });
                    }
                }
            }
        }

        private static string Cut(string s, int max)
        {
            // A string longer than max keeps max - 1 characters plus "…", so the result is exactly
            // max long: a 120-character name cut to 100 keeps 99 characters and the ellipsis. null
            // passes through unchanged.
            return s != null && s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }
    }
}
