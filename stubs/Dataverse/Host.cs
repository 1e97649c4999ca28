// Stands in for the Dataverse platform's user front end; it is no part of the plug-ins. Each
// command line creates, updates, deletes or shows rows, or calls a Custom API, as the user "me".
using System.Globalization;
using System.Text;
using Microsoft.Xrm.Sdk;

namespace Dataverse;

public sealed class Host
{
    private readonly Platform _platform;
    private readonly TextWriter _out;
    private readonly IOrganizationService _me;
    private readonly Dictionary<string, Guid> _ids = new();
    private readonly Dictionary<Guid, string> _names = new();

    public Host(Platform platform, TextWriter output)
    {
        _platform = platform;
        _out = output;
        Name("me", platform.Service().Create(new Entity("systemuser") { ["fullname"] = "me" }));
        _me = platform.Service(_ids["me"]);
    }

    public void Run(TextReader input)
    {
        for (var line = input.ReadLine(); line != null; line = input.ReadLine())
        {
            var words = Split(line);
            if (words.Count == 0 || words[0].StartsWith('#')) continue;
            try
            {
                Command(words);
            }
            catch (Exception ex)
            {
                _out.WriteLine("error: " + ex.Message);
            }
        }
    }

    private void Command(List<string> words)
    {
        var table = words.Count > 1 ? words[1] : throw new FormatException("The command needs a table or a name.");
        switch (words[0])
        {
            case "create":
                var named = words.Count > 2 && !words[2].Contains('=');
                var row = Row(table, Guid.Empty, words.Skip(named ? 3 : 2));
                var id = _me.Create(row);
                if (named) Name(Unquote(words[2]), id);
                _out.WriteLine($"created {table} {Label(id)}");
                break;
            case "update":
                _me.Update(Row(table, Id(words[2]), words.Skip(3)));
                _out.WriteLine($"updated {table} {Label(Id(words[2]))}");
                break;
            case "delete":
                _me.Delete(table, Id(words[2]));
                _out.WriteLine($"deleted {table} {Label(Id(words[2]))}");
                break;
            case "call":
                var request = new OrganizationRequest(table);
                var bound = words.Count > 3 && !words[2].Contains('=');
                if (bound) request["Target"] = new EntityReference(words[2], Id(words[3]));
                foreach (var (column, value) in Pairs(words.Skip(bound ? 4 : 2))) request[column] = value;
                foreach (var output in _me.Execute(request).Results) _out.WriteLine($"{output.Key} = {Format(output.Value)}");
                break;
            case "show":
                var one = words.Count > 2 ? Id(words[2]) : (Guid?)null;
                foreach (var shown in _platform.Rows(table).Where(r => one == null || r.Id == one))
                {
                    _out.WriteLine($"{table} {Label(shown.Id)}");
                    foreach (var attribute in shown.Attributes.OrderBy(a => a.Key, StringComparer.Ordinal))
                        _out.WriteLine($"  {attribute.Key} = {Format(attribute.Value)}");
                }
                break;
            default:
                throw new FormatException($"Unknown command {words[0]}.");
        }
    }

    private Entity Row(string table, Guid id, IEnumerable<string> words)
    {
        var row = new Entity(table, id);
        foreach (var (column, value) in Pairs(words)) row[column] = value;
        return row;
    }

    private IEnumerable<(string, object)> Pairs(IEnumerable<string> words) => words.Select(word =>
    {
        var at = word.IndexOf('=');
        if (at <= 0) throw new FormatException($"Expected column=value, not {word}.");
        return (word[..at], Value(word[(at + 1)..]));
    });

    private object Value(string text)
    {
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') return text[1..^1];
        if (text == "null") return null;
        var colon = text.IndexOf(':');
        var rest = colon < 0 ? null : text[(colon + 1)..];
        var invariant = CultureInfo.InvariantCulture;
        switch (colon < 0 ? null : text[..colon])
        {
            case "int": return int.Parse(rest, invariant);
            case "decimal": return decimal.Parse(rest, invariant);
            case "money": return new Money(decimal.Parse(rest, invariant));
            case "bool": return bool.Parse(rest);
            case "option": return new OptionSetValue(int.Parse(rest, invariant));
            case "date": return DateTime.Parse(rest, invariant, DateTimeStyles.RoundtripKind);
            case "guid": return Id(rest);
            case "ref":
                var split = rest.IndexOf(':');
                if (split < 0) throw new FormatException($"Expected ref:<table>:<name-or-id>, not {text}.");
                return new EntityReference(rest[..split], Id(rest[(split + 1)..]));
        }
        return text;
    }

    private string Format(object value) => value switch
    {
        null => "null",
        EntityReference r => $"{r.LogicalName}:{Label(r.Id)}",
        OptionSetValue o => o.Value.ToString(CultureInfo.InvariantCulture),
        Money m => m.Value.ToString(CultureInfo.InvariantCulture),
        DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + (d.Kind == DateTimeKind.Utc ? "Z" : ""),
        bool b => b ? "true" : "false",
        Guid g => Label(g),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private void Name(string name, Guid id)
    {
        _ids[name] = id;
        _names[id] = name;
    }

    private Guid Id(string nameOrId)
    {
        nameOrId = Unquote(nameOrId);
        if (_ids.TryGetValue(nameOrId, out var id) || Guid.TryParse(nameOrId, out id)) return id;
        throw new FormatException($"No row is named {nameOrId}.");
    }

    private string Label(Guid id) => _names.TryGetValue(id, out var name) ? name : id.ToString();

    private static string Unquote(string text) => text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    /// <summary>Words split at spaces outside double quotes; the quotes stay in the word.</summary>
    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var quoted = false;
        foreach (var c in line.Trim())
        {
            if (c == '"') quoted = !quoted;
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (word.Length > 0) words.Add(word.ToString());
                word.Clear();
            }
            else word.Append(c);
        }
        if (word.Length > 0) words.Add(word.ToString());
        return words;
    }
}
