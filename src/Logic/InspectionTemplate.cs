/*
 * Parses a survey template's JSON into a flat, ordered list of TemplateQuestion records plus
 * readable problem messages. Read walks the pages and their elements and hands each element to
 * ReadElement. ReadElement checks type, name and choices, then either records a problem or calls
 * Add. A repeating table (matrixdynamic) becomes one question per valid column. Add numbers
 * questions in the order they are accepted and turns their choices into a value-to-label map. A
 * bad element is skipped rather than stopping the read, so one template can give both questions
 * and problems.
 */
namespace OpenFieldService.Plugins.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using OpenFieldService.Plugins.Common;

	/// <summary>
	/// One question a field tech can be asked on a work order.
	/// </summary>
	public sealed class TemplateQuestion
	{
		/// <summary>Unique within the template; table cells are "table.column".</summary>
		public string Name;
		/// <summary>Name of the answer in the tech's survey.</summary>
		public string Key;
		/// <summary>The question's own name when it's one column of a repeating table.</summary>
		public string TableName;
		/// <summary>What the tech reads on the form.</summary>
		public string Title;
		public int Type; // a Choice value
		/// <summary>value → label. Null when the question isn't a set of choices.</summary>
		public Dictionary<string, string> Choices;
		/// <summary>
		/// True only when the question has at least one choice and every choice value parses as an
		/// invariant-culture number; Add sets it.
		/// </summary>
		public bool NumericChoices;
		/// <summary>
		/// 1-based position among accepted questions; skipped elements leave no gap in the
		/// numbering.
		/// </summary>
		public int Order;
	}

	/// <summary>
	/// Reads a survey template's JSON into its questions, and collects what's
	/// wrong with it.
	/// </summary>
	public sealed class InspectionTemplate
	{
		/// <summary>
		/// Top-level types that ReadElement accepts; any other type is reported and that element is
		/// skipped.
		/// </summary>
		public static readonly string[] QuestionTypes = new[]
		{
			"text", "comment", "radiogroup", "dropdown", "checkbox", "file", "matrixdynamic"
		};

		/// <summary>Inside a repeating table, <c>file</c> and the rest have no cell form to render.</summary>
		public static readonly string[] CellTypes =
			new[] { "text", "comment", "radiogroup", "dropdown", "checkbox" };

		/// <summary>
		/// Types that must carry choices: their own, a table's shared list, or a
		/// choicesFromQuestion reference.
		/// </summary>
		static readonly string[] ChoiceTypes = new[] { "radiogroup", "dropdown", "checkbox" };

		public List<TemplateQuestion> Questions { get; } = new List<TemplateQuestion>();
		/// <summary>
		/// Messages for each skipped element or unreadable template, in the order found.
		/// </summary>
		public List<string> Problems { get; } = new List<string>();

		/// <summary>
		/// A template that gives some questions and some problems returns both, so callers need to
		/// look at both lists.
		/// </summary>
		public static InspectionTemplate Read(string json)
		{
			var result = new InspectionTemplate();

			object root;
			try
			{
				root = Json.Parse(json);
			}
			catch (FormatException ex)
			{
				result.Problems.Add("The template isn't valid JSON: " + ex.Message);
				return result;
			}

			// A root that isn't a JSON object gives null here and gets the same message as a
			// template with no pages.
			var pages = (root as JsonObject)?.Array("pages");
			if (pages == null || pages.Count == 0)
			{
				result.Problems.Add("The template has no pages.");
				return result;
			}

			var names = new HashSet<string>(StringComparer.Ordinal);
			int pageNo = 0;

			foreach (object p in pages)
			{
				// Counted before the checks, so a page that isn't an object or has no elements
				// still advances the number, and messages keep matching the page's 1-based
				// position.
				pageNo++;
				var page = p as JsonObject;
				var elements = page?.Array("elements");
				if (elements == null) continue;

				foreach (object e in elements)
				{
					result.ReadElement(e as JsonObject, pageNo, names);
				}
			}

			// Added only when nothing else was reported, so an all-invalid template shows the real
			// causes instead of this generic one.
			if (result.Questions.Count == 0 && result.Problems.Count == 0)
				result.Problems.Add("The template has no questions.");

			return result;
		}

		/// <summary>
		/// Checks run in a fixed order and the first failure returns: null element, missing type,
		/// unsupported type, missing name, duplicate name. A name is claimed only after the type
		/// checks pass, so an unsupported element doesn't block a later valid question with the
		/// same name.
		/// </summary>
		void ReadElement(JsonObject q, int pageNo, HashSet<string> names)
		{
			if (q == null)
			{
				Problems.Add($"Page {pageNo} has an element that isn't a question.");
				return;
			}

			string type = q.Text("type");
			string name = q.Text("name");
			string where = string.IsNullOrEmpty(name)
				? $"A question on page {pageNo}"
				: $"Question \"{name}\"";

			if (string.IsNullOrEmpty(type))
			{
				Problems.Add($"{where} has no type.");
				return;
			}
			if (Array.IndexOf(QuestionTypes, type) < 0)
			{
				Problems.Add($"{where}: the type \"{type}\" isn't supported.");
				return;
			}
			if (string.IsNullOrWhiteSpace(name))
			{
				Problems.Add($"A {type} question on page {pageNo} has no name.");
				return;
			}
			// names holds top-level names across all pages; the second use of a name is reported
			// and dropped while the first stays.
			if (!names.Add(name))
			{
				Problems.Add($"The name \"{name}\" is used by two questions. " +
					"Each question needs its own name.");
				return;
			}

			if (type == "matrixdynamic")
			{
				var columns = q.Array("columns");
				if (columns == null || columns.Count == 0)
				{
					Problems.Add($"{where} is a repeating table without columns.");
					return;
				}

				// Each column becomes a question of its own.
				string table = Title(q["title"]) ?? name;
				// Columns without their own cellType default to dropdown, which then needs choices
				// from the column or the table.
				string cellType = q.Text("cellType") ?? "dropdown";
				var shared = q.Array("choices");
				// Column names need only be unique within one table; the same column name in two
				// tables gives distinct names such as "a.x" and "b.x".
				var columnNames = new HashSet<string>(StringComparer.Ordinal);

				foreach (object c in columns)
				{
					var column = c as JsonObject;
					string key = column?.Text("name");
					if (string.IsNullOrWhiteSpace(key))
					{
						Problems.Add($"{where} has a column without a name.");
						continue;
					}
					if (!columnNames.Add(key))
					{
						Problems.Add($"{where}: the column name \"{key}\" is used twice.");
						continue;
					}

					string colType = column.Text("cellType") ?? cellType;
					// A bad column is skipped with a message, and its sibling columns are still
					// read.
					if (Array.IndexOf(CellTypes, colType) < 0)
					{
						Problems.Add($"{where}, column \"{key}\": the type \"{colType}\" isn't supported.");
						continue;
					}
					// A column's own choices replace the table's shared list entirely; the two are
					// not merged.
					var cellChoices = column.Array("choices") ?? shared;
					if (Array.IndexOf(ChoiceTypes, colType) >= 0 &&
						(cellChoices == null || cellChoices.Count == 0) &&
						!column.Has("choicesFromQuestion"))
					{
						Problems.Add($"{where}, column \"{key}\" has no choices.");
						continue;
					}

					// For a table "parts" titled "Parts used" with a column "qty" and no column
					// title, this gives Name "parts.qty", Key "qty", TableName "parts" and Title
					// "Parts used › qty".
					Add(new TemplateQuestion
					{
						Name = name + "." + key,
						Key = key,
						TableName = name,
						Title = table + " › " + (Title(column["title"]) ?? key),
						Type = TypeOf(colType, column.Text("inputType")),
					}, cellChoices);
				}
				// The table itself is never added as a question; only its columns are.
				return;
			}

			var itemChoices = q.Array("choices");
			// A non-choice type that has a choices array still passes it to Add, so its Choices is
			// filled too.
			if (Array.IndexOf(ChoiceTypes, type) >= 0 &&
				(itemChoices == null || itemChoices.Count == 0) &&
				!q.Has("choicesFromQuestion"))
			{
				Problems.Add($"{where} has no choices.");
				return;
			}

			Add(new TemplateQuestion
			{
				Name = name,
				Key = name,
				Title = Title(q["title"]) ?? name,
				Type = TypeOf(type, q.Text("inputType")),
			}, itemChoices);
		}

		/// <summary>
		/// Takes the next order number, then builds the value-to-label map; a null or empty list
		/// leaves Choices null.
		/// </summary>
		void Add(TemplateQuestion question, List<object> choices)
		{
			question.Order = Questions.Count + 1;

			if (choices != null && choices.Count > 0)
			{
				question.Choices = new Dictionary<string, string>(StringComparer.Ordinal);
				bool numeric = true;

				// A choice is either an object with value and text, or a plain value.
				foreach (object c in choices)
				{
					string value, label;
					var obj = c as JsonObject;
					if (obj != null)
					{
						value = Json.Scalar(obj["value"]);
						label = Title(obj["text"]) ?? value;
					}
					else
					{
						value = Json.Scalar(c);
						label = value;
					}

					// Choices without a usable value are dropped and don't affect NumericChoices;
					// a repeated value keeps its last label.
					if (value == null) continue;

					question.Choices[value] = label;
					numeric &= double.TryParse(value, NumberStyles.Float,
						CultureInfo.InvariantCulture, out _);
				}

				// Values "1" and "2.5" give true, while "1" and "n/a" give false. If every value
				// was dropped, Choices stays an empty map and this is false.
				question.NumericChoices = numeric && question.Choices.Count > 0;
			}

			Questions.Add(question);
		}

		/// <summary>
		/// A title is a string, or a LocalizableString (<c>{"default": ...}</c> plus
		/// a translation per language). Pick the default one; whatever there is if
		/// there isn't one. Null when there's no title at all.
		/// </summary>
		static string Title(object value)
		{
			// Blank strings count as no title, so callers fall back to the name.
			if (value is string s) return string.IsNullOrWhiteSpace(s) ? null : s;

			var loc = value as JsonObject;
			if (loc != null)
			{
				string def = loc.Text("default");
				if (!string.IsNullOrWhiteSpace(def)) return def;

				// Falls back to the first non-blank string in the order Items gives them.
				foreach (var kv in loc.Items)
				{
					if (kv.Value is string t && !string.IsNullOrWhiteSpace(t)) return t;
				}
			}
			return null;
		}

		/// <summary>
		/// The question type decides first, and inputType is looked at only for types not listed,
		/// which here means text. For example, text with inputType "number" gives 583120002, while
		/// text with "email" or no inputType gives 583120000.
		/// </summary>
		static int TypeOf(string type, string inputType)
		{
			switch (type)
			{
				case "comment": return 583120001;
				case "radiogroup": return 583120006;
				case "dropdown": return 583120008;
				case "checkbox": return 583120007;
				case "file": return 583120009;
			}
			switch (inputType)
			{
				case "number": return 583120002;
				case "date": return 583120003;
				case "datetime-local": return 583120004;
				case "time": return 583120005;
			}
			return 583120000;
		}
	}
}
