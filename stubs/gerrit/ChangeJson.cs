// Stand-in for a Gerrit code-review server, for local runs and tests.
// ChangeInfo and AccountInfo JSON as Gerrit's REST API writes them, with the parts the o= options ask for.
using System.Text.Json.Nodes;

namespace GerritStub;

public static class ChangeJson
{
    public static string Timestamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss.fffffff") + "00";

    public static string Vote(int value) => value > 0 ? "+" + value : value == 0 ? " 0" : value.ToString();

    public static JsonObject Account(StubStore store, int id, bool detailed)
    {
        var json = new JsonObject { ["_account_id"] = id };
        if (detailed && store.FindAccount(id) is { } account)
        {
            json["name"] = account.Name;
            json["email"] = account.Email;
            json["username"] = account.Username;
        }

        return json;
    }

    /// <summary>
    /// LABELS / DETAILED_LABELS (with votes, values, permitted_labels and reviewers), CURRENT_REVISION /
    /// ALL_REVISIONS, CURRENT_COMMIT / ALL_COMMITS, MESSAGES and DETAILED_ACCOUNTS are honoured.
    /// </summary>
    public static JsonObject Change(StubStore store, Change change, ISet<string> options, Account? caller, string baseUrl)
    {
        var detailedAccounts = options.Contains("DETAILED_ACCOUNTS");
        JsonObject Person(int id) => Account(store, id, detailedAccounts);
        var json = new JsonObject
        {
            ["id"] = $"{Uri.EscapeDataString(change.Project)}~{Uri.EscapeDataString(change.Branch)}~{change.ChangeId}",
            ["project"] = change.Project,
            ["branch"] = change.Branch,
            ["change_id"] = change.ChangeId,
            ["subject"] = change.Subject,
            ["status"] = change.Status,
            ["created"] = Timestamp(change.Created),
            ["updated"] = Timestamp(change.Updated),
            ["_number"] = change.Number,
            ["owner"] = Person(change.Owner),
            ["hashtags"] = new JsonArray([.. change.Hashtags.Select(h => JsonValue.Create(h))]),
        };
        if (change.Topic is not null) json["topic"] = change.Topic;
        if (change.Wip) json["work_in_progress"] = true;
        if (change.Private) json["is_private"] = true;

        var detailedLabels = options.Contains("DETAILED_LABELS");
        if (detailedLabels || options.Contains("LABELS"))
        {
            var labels = new JsonObject();
            foreach (var (name, min, max) in StubStore.Labels)
            {
                var votes = change.Votes.GetValueOrDefault(name) ?? [];
                var label = new JsonObject();
                var pick = votes.Any(v => v.Value == min) ? ("rejected", min) : votes.Any(v => v.Value == max) ? ("approved", max)
                    : votes.Any(v => v.Value < 0) ? ("disliked", votes.Values.Min()) : votes.Any(v => v.Value > 0) ? ("recommended", votes.Values.Max()) : default;
                if (pick.Item1 is not null)
                {
                    label[pick.Item1] = Person(votes.First(v => v.Value == pick.Item2).Key);
                }

                if (pick.Item1 == "rejected") label["blocking"] = true;
                if (detailedLabels)
                {
                    var voters = change.Reviewers.Keys.Where(id => change.Reviewers[id] == "REVIEWER").Union(votes.Keys);
                    label["all"] = new JsonArray([.. voters.Select(id => { var v = Person(id); v["value"] = votes.GetValueOrDefault(id); return v; })]);
                    label["values"] = new JsonObject(Enumerable.Range(min, max - min + 1).Select(v => KeyValuePair.Create(Vote(v), (JsonNode?)JsonValue.Create(v == 0 ? "No score" : $"{name} {Vote(v)}"))));
                    label["default_value"] = 0;
                }

                labels[name] = label;
            }

            json["labels"] = labels;
            if (detailedLabels)
            {
                if (caller is not null && change.Status == "NEW")
                {
                    // Every signed-in caller is offered each label's whole range on any open
                    // change here, while Gerrit fills permitted_labels from the caller's own
                    // voting rights, so it can list a narrower range or leave a label out.
                    json["permitted_labels"] = new JsonObject(StubStore.Labels.Select(l => KeyValuePair.Create(l.Name,
                        (JsonNode?)new JsonArray([.. Enumerable.Range(l.Min, l.Max - l.Min + 1).Select(v => JsonValue.Create(Vote(v)))]))));
                }

                json["reviewers"] = new JsonObject(change.Reviewers.GroupBy(r => r.Value).Select(g => KeyValuePair.Create(g.Key,
                    (JsonNode?)new JsonArray([.. g.Select(r => Person(r.Key))]))));
            }
        }

        var allRevisions = options.Contains("ALL_REVISIONS");
        if (allRevisions || options.Contains("CURRENT_REVISION"))
        {
            json["current_revision"] = change.Current.Revision;
            var revisions = new JsonObject();
            foreach (var ps in allRevisions ? change.PatchSets : [change.Current])
            {
                var reference = StubStore.PatchSetRef(change.Number, ps.Number);
                var revision = new JsonObject
                {
                    ["_number"] = ps.Number,
                    ["created"] = Timestamp(ps.Created),
                    ["uploader"] = Person(ps.Uploader),
                    ["ref"] = reference,
                    ["fetch"] = new JsonObject { ["anonymous http"] = new JsonObject { ["url"] = baseUrl + change.Project, ["ref"] = reference } },
                };
                if (options.Contains("ALL_COMMITS") || (options.Contains("CURRENT_COMMIT") && ps == change.Current))
                {
                    revision["commit"] = new JsonObject
                    {
                        ["parents"] = new JsonArray([.. ps.Parents.Select(p => new JsonObject { ["commit"] = p })]),
                        ["author"] = new JsonObject { ["name"] = ps.AuthorName, ["email"] = ps.AuthorEmail, ["date"] = Timestamp(ps.AuthorDate) },
                        ["committer"] = new JsonObject { ["name"] = ps.CommitterName, ["email"] = ps.CommitterEmail, ["date"] = Timestamp(ps.CommitterDate) },
                        ["subject"] = ps.Message.Split('\n')[0],
                        ["message"] = ps.Message,
                    };
                }

                revisions[ps.Revision] = revision;
            }

            json["revisions"] = revisions;
        }

        if (options.Contains("MESSAGES"))
        {
            json["messages"] = new JsonArray([.. change.Messages.Select(m => new JsonObject
            {
                ["id"] = m.Id, ["author"] = Person(m.Author), ["date"] = Timestamp(m.Date), ["message"] = m.Message, ["_revision_number"] = m.PatchSet,
            })]);
        }

        return json;
    }
}
