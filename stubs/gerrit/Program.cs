// Stand-in for a Gerrit code-review server, for local runs and tests.
// dotnet run --project stubs/gerrit -- [--data DIR] [--port N] [--account user:password[:Full Name[:email]]]... [--project name]...
using GerritStub;

var app = await StubServer.StartAsync(StubOptions.Parse(args));
Console.WriteLine($"Gerrit stand-in listening on {StubServer.BaseUrl(app)}");
await app.WaitForShutdownAsync();

namespace GerritStub
{
    /// <summary>Where the stand-in keeps its data, its port (0 = any free port) and what to seed.</summary>
    public sealed class StubOptions
    {
        public string DataDir { get; set; } = Path.GetFullPath("gerrit-data");
        public int Port { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("GERRIT_STUB_PORT"), out var port) ? port : 0;
        /// <summary><c>user:password[:Full Name[:email]]</c>, added to (or updating) accounts.json.</summary>
        public List<string> Accounts { get; } = [];
        /// <summary>Project names; each becomes a bare repository with an empty first commit on main.</summary>
        public List<string> Projects { get; } = [];

        public static StubOptions Parse(string[] args)
        {
            var options = new StubOptions();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": options.DataDir = Path.GetFullPath(args[i + 1]); break;
                    case "--port": options.Port = int.Parse(args[i + 1]); break;
                    case "--account": options.Accounts.Add(args[i + 1]); break;
                    case "--project": options.Projects.Add(args[i + 1]); break;
                    default: throw new ArgumentException($"Unknown argument {args[i]}");
                }
            }

            return options;
        }
    }
}
