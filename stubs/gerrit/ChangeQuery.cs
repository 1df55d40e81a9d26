// Stand-in for a Gerrit code-review server, for local runs and tests.
// The part of Gerrit's change query language the program sends: AND (space), OR, NOT / -, parentheses,
// owner: reviewer: cc: attention: (self, id, user name, email), is: status: change: project: branch:
// topic: hashtag: message:, and free text (subject, message, Change-Id or number).
using System.Text.RegularExpressions;

namespace GerritStub;

/// <summary>A query the stand-in cannot answer; served as 400 like Gerrit's own parse errors.</summary>
public sealed class QueryException(string message) : Exception(message);

public sealed partial class ChangeQuery
{
    private readonly List<string> _tokens;
    private readonly StubStore _store;
    private readonly Account? _self;
    private int _position;

    private ChangeQuery(string query, StubStore store, Account? self)
    {
        _tokens = [.. Token().Matches(query).Select(m => m.Value)];
        _store = store;
        _self = self;
    }

    public static Func<Change, bool> Parse(string query, StubStore store, Account? self)
    {
        var parser = new ChangeQuery(query, store, self);
        var predicate = parser.Or();
        return parser._position == parser._tokens.Count ? predicate : throw new QueryException($"Unexpected '{parser._tokens[parser._position]}' in query");
    }

    private string? Peek => _position < _tokens.Count ? _tokens[_position] : null;

    private Func<Change, bool> Or()
    {
        var left = And();
        while (Peek == "OR")
        {
            _position++;
            var (first, second) = (left, And());
            left = c => first(c) || second(c);
        }

        return left;
    }

    private Func<Change, bool> And()
    {
        var left = Unary();
        while (Peek is { } next && next != "OR" && next != ")")
        {
            if (next == "AND")
            {
                _position++;
            }

            var (first, second) = (left, Unary());
            left = c => first(c) && second(c);
        }

        return left;
    }

    private Func<Change, bool> Unary()
    {
        var token = Peek ?? throw new QueryException("Incomplete query");
        _position++;
        if (token is "NOT" or "-")
        {
            var inner = Unary();
            return c => !inner(c);
        }

        if (token.StartsWith('-'))
        {
            var inner = Term(token[1..]);
            return c => !inner(c);
        }

        if (token == "(")
        {
            var inner = Or();
            if (Peek != ")")
            {
                throw new QueryException("Missing ')' in query");
            }

            _position++;
            return inner;
        }

        return Term(token);
    }

    private Func<Change, bool> Term(string token)
    {
        var colon = token.IndexOf(':');
        if (colon < 0)
        {
            var text = token.Trim('"');
            // Only the subject, the current commit message, the Change-Id and the number are
            // searched, while Gerrit's default text search also reaches further, for instance into
            // file paths.
            return c => c.Subject.Contains(text, StringComparison.OrdinalIgnoreCase) || c.Current.Message.Contains(text, StringComparison.OrdinalIgnoreCase)
                || c.ChangeId == text || c.Number.ToString() == text;
        }

        var (key, value) = (token[..colon].ToLowerInvariant(), token[(colon + 1)..].Trim('"'));
        switch (key)
        {
            case "owner": { var id = AccountId(value); return c => c.Owner == id; }
            case "reviewer": { var id = AccountId(value); return c => c.Reviewers.GetValueOrDefault(id) == "REVIEWER"; }
            case "cc": { var id = AccountId(value); return c => c.Reviewers.GetValueOrDefault(id) == "CC"; }
            case "attention": { var id = AccountId(value); return c => InAttentionSet(c, id); }
            case "status": return Is(value);
            case "is": return Is(value);
            case "change": return c => c.Number.ToString() == value || c.ChangeId == value;
            case "project": return c => c.Project == value;
            case "branch": return c => c.Branch == value || "refs/heads/" + c.Branch == value;
            case "topic": return c => c.Topic == value;
            case "hashtag": return c => c.Hashtags.Contains(value, StringComparer.OrdinalIgnoreCase);
            case "message": return c => c.Current.Message.Contains(value, StringComparison.OrdinalIgnoreCase);
            default: throw new QueryException($"Unsupported operator {key}:{value}");
        }
    }

    private Func<Change, bool> Is(string value) => value.ToLowerInvariant() switch
    {
        "open" or "new" or "pending" => c => c.Status == "NEW",
        "closed" => c => c.Status != "NEW",
        "merged" => c => c.Status == "MERGED",
        "abandoned" => c => c.Status == "ABANDONED",
        "wip" => c => c.Wip,
        "private" => c => c.Private,
        "owner" => Term("owner:self"),
        "reviewer" => Term("reviewer:self"),
        "cc" => Term("cc:self"),
        "attention" => Term("attention:self"),
        // No stars or ignores are kept here, so no change is ignored.
        "ignored" or "starred" => _ => false,
        _ => throw new QueryException($"Unsupported operator is:{value}"),
    };

    private int AccountId(string value)
    {
        if (value == "self")
        {
            return _self?.Id ?? throw new QueryException("Must be signed-in to use this operator");
        }

        return _store.FindAccount(value)?.Id ?? throw new QueryException($"Account '{value}' not found");
    }

    /// <summary>
    /// An open, ready change waits on a reviewer who has not voted on its current patch set, and on its
    /// owner once someone else has written since the last upload.
    /// </summary>
    public static bool InAttentionSet(Change change, int account)
    {
        // The set is worked out here from status, votes and messages on every call, while Gerrit
        // stores the attention set with the change and lets users add or remove accounts, so the
        // two can disagree.
        if (change.Status != "NEW" || change.Wip)
        {
            return false;
        }

        if (account == change.Owner)
        {
            return change.Messages.Any(m => m.Author != account && m.Date >= change.Current.Created);
        }

        return change.Reviewers.GetValueOrDefault(account) == "REVIEWER" && !change.Votes.Values.Any(v => v.ContainsKey(account));
    }

    [GeneratedRegex("""\(|\)|-?[^\s()"]*"[^"]*"|[^\s()]+""")]
    private static partial Regex Token();
}
