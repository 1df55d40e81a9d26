// Stand-in for a Gerrit code-review server, for local runs and tests.
// The data a Gerrit server keeps: accounts with HTTP passwords (accounts.json), projects as bare git
// repositories (git/<name>.git) and changes with patch sets, votes and messages (changes.json), and
// the step that turns a push to refs/for/<branch> into changes.
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GerritStub;

public sealed class Account
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string HttpPassword { get; set; } = "";
}

public sealed class PatchSet
{
    public int Number { get; set; }
    public string Revision { get; set; } = "";
    public int Uploader { get; set; }
    public DateTime Created { get; set; }
    public List<string> Parents { get; set; } = [];
    public string AuthorName { get; set; } = "";
    public string AuthorEmail { get; set; } = "";
    public DateTime AuthorDate { get; set; }
    public string CommitterName { get; set; } = "";
    public string CommitterEmail { get; set; } = "";
    public DateTime CommitterDate { get; set; }
    public string Message { get; set; } = "";
}

public sealed class ChangeMessage
{
    public string Id { get; set; } = "";
    public int Author { get; set; }
    public DateTime Date { get; set; }
    public string Message { get; set; } = "";
    public int PatchSet { get; set; }
}

public sealed class Change
{
    public int Number { get; set; }
    public string Project { get; set; } = "";
    public string Branch { get; set; } = "";
    public string ChangeId { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>NEW, MERGED or ABANDONED.</summary>
    public string Status { get; set; } = "NEW";
    public int Owner { get; set; }
    public string? Topic { get; set; }
    public bool Wip { get; set; }
    public bool Private { get; set; }
    public List<string> Hashtags { get; set; } = [];
    public List<PatchSet> PatchSets { get; set; } = [];
    /// <summary>Account id to REVIEWER or CC.</summary>
    public Dictionary<int, string> Reviewers { get; set; } = [];
    /// <summary>Label name to account id to vote, on the current patch set.</summary>
    public Dictionary<string, Dictionary<int, int>> Votes { get; set; } = [];
    public List<ChangeMessage> Messages { get; set; } = [];
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }

    public PatchSet Current => PatchSets[^1];

    public void AddMessage(int author, string text)
    {
        Updated = DateTime.UtcNow;
        Messages.Add(new ChangeMessage { Id = Guid.NewGuid().ToString("n"), Author = author, Date = Updated, Message = text, PatchSet = Current.Number });
    }
}

/// <summary>The stand-in's state; requests use it one at a time (<see cref="Gate"/>).</summary>
public sealed partial class StubStore
{
    /// <summary>The labels every project has, with their lowest and highest vote.</summary>
    public static readonly (string Name, int Min, int Max)[] Labels = [("Code-Review", -2, 2), ("Verified", -1, 1)];

    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };
    private readonly string _accountsFile;
    private readonly string _changesFile;

    public StubStore(string dataDir)
    {
        GitRoot = Path.Combine(dataDir, "git");
        Directory.CreateDirectory(GitRoot);
        _accountsFile = Path.Combine(dataDir, "accounts.json");
        _changesFile = Path.Combine(dataDir, "changes.json");
        if (File.Exists(_accountsFile))
        {
            Accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(_accountsFile)) ?? [];
        }

        if (File.Exists(_changesFile))
        {
            Changes = JsonSerializer.Deserialize<List<Change>>(File.ReadAllText(_changesFile)) ?? [];
        }

        for (var i = 0; i < Accounts.Count; i++)
        {
            Accounts[i].Id = Accounts[i].Id != 0 ? Accounts[i].Id : 1000000 + i;
        }

        foreach (var project in Projects())
        {
            EnsureProject(project);
        }
    }

    public SemaphoreSlim Gate { get; } = new(1, 1);
    public string GitRoot { get; }
    public List<Account> Accounts { get; } = [];
    public List<Change> Changes { get; } = [];

    /// <summary>Pushes are taken one at a time, so two pushes cannot claim one change number.</summary>
    public SemaphoreSlim PushGate { get; } = new(1, 1);

    /// <summary>Adds or updates <c>user:password[:Full Name[:email]]</c> and saves accounts.json.</summary>
    public void AddAccount(string spec)
    {
        var parts = spec.Split(':');
        var account = Accounts.FirstOrDefault(a => a.Username == parts[0]);
        if (account is null)
        {
            account = new Account { Id = 1000000 + Accounts.Count, Username = parts[0] };
            Accounts.Add(account);
        }

        account.HttpPassword = parts.Length > 1 ? parts[1] : "";
        account.Name = parts.Length > 2 ? parts[2] : parts[0];
        account.Email = parts.Length > 3 ? parts[3] : parts[0] + "@example.com";
        File.WriteAllText(_accountsFile, JsonSerializer.Serialize(Accounts, FileJson));
    }

    public void SaveChanges() => File.WriteAllText(_changesFile, JsonSerializer.Serialize(Changes, FileJson));

    public Account? FindAccount(int id) => Accounts.FirstOrDefault(a => a.Id == id);

    /// <summary>By id, user name, email or full name, as Gerrit resolves an account in a query or a push option.</summary>
    public Account? FindAccount(string text) => Accounts.FirstOrDefault(a =>
        a.Id.ToString() == text || string.Equals(a.Username, text, StringComparison.OrdinalIgnoreCase)
        || string.Equals(a.Email, text, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name, text, StringComparison.OrdinalIgnoreCase));

    public Change? FindChange(string id)
    {
        var number = id.Contains('~') ? id[(id.LastIndexOf('~') + 1)..] : id;
        return int.TryParse(number, out var n)
            ? Changes.FirstOrDefault(c => c.Number == n)
            : Changes.FirstOrDefault(c => c.ChangeId == number);
    }

    public IEnumerable<string> Projects() => Directory.EnumerateDirectories(GitRoot, "*.git", SearchOption.AllDirectories)
        .Select(d => Path.GetRelativePath(GitRoot, d)[..^4].Replace('\\', '/'))
        .Order();

    public string RepositoryPath(string project) => Path.Combine(GitRoot, project + ".git");

    /// <summary>
    /// Creates the bare repository with an empty first commit on main when missing; makes sure it takes
    /// pushes over HTTP with push options and runs the pre-receive hook that hands pushes for review here.
    /// </summary>
    public void EnsureProject(string project)
    {
        var path = RepositoryPath(project);
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            Git(path, null, "init", "-q", "--bare", "-b", "main");
            var tree = Git(path, "", "mktree").Trim();
            var commit = Git(path, null, "-c", "user.name=Gerrit Code Review", "-c", "user.email=gerrit@example.com",
                "commit-tree", tree, "-m", "Initial empty repository").Trim();
            Git(path, null, "update-ref", "refs/heads/main", commit);
        }

        Git(path, null, "config", "http.receivepack", "true");
        Git(path, null, "config", "receive.advertisePushOptions", "true");
        var hook = Path.Combine(path, "hooks", "pre-receive");
        Directory.CreateDirectory(Path.GetDirectoryName(hook)!);
        File.WriteAllText(hook, GitHttp.PreReceiveHook);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(hook, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>
    /// Turns the refs/for/ updates the pre-receive hook spooled into changes: a commit whose Change-Id is
    /// new opens a change, a known one adds a patch set; then the push options apply and refs/for/ goes.
    /// Returns one line per change for the pusher.
    /// </summary>
    public List<string> ProcessPush(string project, Account user, string spool, string baseUrl)
    {
        var path = RepositoryPath(project);
        var lines = File.ReadAllLines(spool);
        var options = lines.Where(l => l.StartsWith("option ", StringComparison.Ordinal)).Select(l => l[7..]).ToList();
        var report = new List<string>();
        foreach (var update in lines.Where(l => l.StartsWith("ref ", StringComparison.Ordinal)).Select(l => l.Split(' ')))
        {
            var (newSha, refName) = (update[2], update[3]);
            var target = refName["refs/for/".Length..].Split('%', 2);
            var branch = target[0];
            var pushOptions = options.Concat(target.Length > 1 ? target[1].Split(',') : []).ToList();
            var touched = new List<Change>();
            var refUpdates = new List<string>();
            foreach (var commit in ReadCommits(path, newSha, branch))
            {
                var changeId = ChangeIdFooter().Matches(commit.Message).LastOrDefault()?.Groups[1].Value ?? "";
                var change = Changes.FirstOrDefault(c => c.Project == project && c.Branch == branch && c.ChangeId == changeId);
                if (change is not null && (change.Status != "NEW" || change.Current.Revision == commit.Revision))
                {
                    continue;
                }

                change = AddPatchSet(change ?? NewChange(project, branch, changeId, user), commit, user);
                change.Votes.Clear();
                refUpdates.Add($"update {PatchSetRef(change.Number, commit.Number)} {commit.Revision}");
                touched.Add(change);
                report.Add($"{baseUrl}c/{change.Number} {change.Subject}");
            }

            foreach (var change in touched)
            {
                ApplyPushOptions(change, user, pushOptions);
            }

            refUpdates.Add($"delete {refName}");
            Git(path, string.Join('\n', refUpdates) + "\n", "update-ref", "--stdin");
        }

        SaveChanges();
        return report;
    }

    private Change NewChange(string project, string branch, string changeId, Account owner)
    {
        var change = new Change
        {
            Number = Changes.Count == 0 ? 1 : Changes.Max(c => c.Number) + 1,
            Project = project, Branch = branch, ChangeId = changeId, Owner = owner.Id, Created = DateTime.UtcNow,
        };
        Changes.Add(change);
        return change;
    }

    /// <summary>Makes <paramref name="commit"/> the change's next patch set (votes stay; a push clears them) with a message.</summary>
    private static Change AddPatchSet(Change change, PatchSet commit, Account user, string? message = null)
    {
        commit.Number = change.PatchSets.Count + 1;
        commit.Uploader = user.Id;
        commit.Created = DateTime.UtcNow;
        change.PatchSets.Add(commit);
        change.Subject = commit.Message.Split('\n')[0];
        change.AddMessage(user.Id, message ?? $"Uploaded patch set {commit.Number}.");
        return change;
    }

    public static string PatchSetRef(int change, int patchSet) => $"refs/changes/{change % 100:D2}/{change}/{patchSet}";

    /// <summary>topic=, r=, cc=, hashtag= (t=), wip, ready, private, remove-private, m= and l= (label+value); the rest are taken and ignored.</summary>
    private void ApplyPushOptions(Change change, Account user, List<string> options)
    {
        foreach (var option in options)
        {
            var (key, value) = option.Split('=', 2) is [var k, var v] ? (k, v) : (option, "");
            switch (key)
            {
                case "topic": change.Topic = value.Length == 0 ? null : value; break;
                case "r" or "cc" when FindAccount(value) is { } account: change.Reviewers[account.Id] = key == "r" ? "REVIEWER" : "CC"; break;
                case "hashtag" or "t": change.Hashtags.Add(value); break;
                case "wip" or "work-in-progress": change.Wip = true; break;
                case "ready": change.Wip = false; break;
                case "private": change.Private = true; break;
                case "remove-private": change.Private = false; break;
                case "m" or "message": change.Messages[^1].Message += "\n\n" + value.Replace('_', ' '); break;
                case "l" or "label":
                    var vote = LabelVote().Match(value);
                    Vote(change, user.Id, vote.Groups[1].Value, vote.Groups[2].Success ? int.Parse(vote.Groups[2].Value) : 1);
                    break;
            }
        }
    }

    /// <summary>Records a vote; a voter other than the owner becomes a reviewer. False when the label or value is not allowed.</summary>
    public bool Vote(Change change, int account, string label, int value)
    {
        var definition = Labels.FirstOrDefault(l => l.Name == label);
        if (definition.Name is null || value < definition.Min || value > definition.Max)
        {
            return false;
        }

        var votes = change.Votes.TryGetValue(label, out var existing) ? existing : change.Votes[label] = [];
        votes[account] = value;
        if (account != change.Owner)
        {
            change.Reviewers[account] = "REVIEWER";
        }

        return true;
    }

    /// <summary>The commits a push for review brings that its branch does not have yet, oldest first.</summary>
    private static List<PatchSet> ReadCommits(string path, string tip, string branch)
    {
        var log = Git(path, null, "log", "--reverse", "-z", "--format=%H%n%P%n%an%n%ae%n%at%n%cn%n%ce%n%ct%n%B", tip, "^refs/heads/" + branch);
        return log.Split('\0', StringSplitOptions.RemoveEmptyEntries).Select(entry =>
        {
            var f = entry.Split('\n', 9);
            return new PatchSet
            {
                Revision = f[0], Parents = [.. f[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)],
                AuthorName = f[2], AuthorEmail = f[3], AuthorDate = DateTime.UnixEpoch.AddSeconds(long.Parse(f[4])),
                CommitterName = f[5], CommitterEmail = f[6], CommitterDate = DateTime.UnixEpoch.AddSeconds(long.Parse(f[7])),
                Message = f[8].TrimEnd() + "\n",
            };
        }).ToList();
    }

    /// <summary>Runs git in <paramref name="directory"/>; returns its output, throws with its error text on failure.</summary>
    public static string Git(string directory, string? input, params string[] args)
    {
        var (code, output, error) = RunGit(directory, input, args);
        return code == 0 ? output : throw new InvalidOperationException($"git {string.Join(' ', args)}: {error}");
    }

    /// <summary>Runs git in <paramref name="directory"/>; returns its exit code, output and error text.</summary>
    private static (int Code, string Output, string Error) RunGit(string directory, string? input, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardInput = input is not null, RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        if (input is not null)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
        }

        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [GeneratedRegex(@"^Change-Id: (I[0-9a-f]{40})\s*$", RegexOptions.Multiline)]
    private static partial Regex ChangeIdFooter();

    /// <summary>A push's label vote, <c>Code-Review+2</c> or <c>Verified</c> (+1); the sign before the last digits splits it.</summary>
    [GeneratedRegex(@"^(.+?)([+-]\d+)?$")]
    private static partial Regex LabelVote();
}
