// Stand-in for a Gerrit code-review server, for local runs and tests.
// Git over smart HTTP through `git http-backend` (CGI), and the two hooks: the pre-receive hook in each
// bare repository (checks pushes for review and spools them for StubStore.ProcessPush) and the
// commit-msg hook the server hands out at /tools/hooks/commit-msg (adds a Change-Id footer).
using System.Diagnostics;
using System.Text;

namespace GerritStub;

public static class GitHttp
{
    /// <summary>
    /// Unlike Gerrit's own hook, this one never reads the gerrit.createChangeId setting, so it
    /// cannot be turned off for a repository.
    /// </summary>
    public const string CommitMsgHook = """
        #!/bin/sh
        # Stand-in for a Gerrit code-review server's commit-msg hook: adds a Change-Id footer.
        msg="$1"
        grep -q '^Change-Id: I[0-9a-f]\{40\}' "$msg" && exit 0
        grep -q '^[^#]' "$msg" || exit 0
        id=$( { git var GIT_COMMITTER_IDENT; git var GIT_AUTHOR_IDENT; cat "$msg"; echo "$$"; date +%s%N; } | git hash-object --stdin)
        git interpret-trailers --in-place --trailer "Change-Id: I$id" "$msg"

        """;

    public const string PreReceiveHook = """
        #!/bin/sh
        # Stand-in for a Gerrit code-review server: refuses a push for review to a missing branch or
        # with a commit lacking a Change-Id, and spools the refs/for/ updates and push options.
        while read old new ref; do
          case "$ref" in refs/for/*)
            branch=${ref#refs/for/}; branch=${branch%%\%*}
            git rev-parse -q --verify "refs/heads/$branch" >/dev/null || { echo "ERROR: branch $branch not found" >&2; exit 1; }
            for c in $(git rev-list "$new" "^refs/heads/$branch"); do
              git log -1 --format=%B "$c" | grep -q '^Change-Id: I[0-9a-f]\{40\}' || { echo "ERROR: commit $c: missing Change-Id in message footer" >&2; exit 1; }
            done
            [ -n "$STUB_SPOOL" ] && echo "ref $old $new $ref" >> "$STUB_SPOOL" ;;
          esac
        done
        i=0
        while [ -n "$STUB_SPOOL" ] && [ "$i" -lt "${GIT_PUSH_OPTION_COUNT:-0}" ]; do
          eval "echo \"option \$GIT_PUSH_OPTION_$i\"" >> "$STUB_SPOOL"; i=$((i + 1))
        done
        exit 0

        """;

    /// <summary>
    /// Runs one smart-HTTP request through git http-backend. After a push the spooled refs/for/ updates
    /// become changes before the response ends, so a finished git push has its changes.
    /// </summary>
    public static async Task ServeAsync(HttpContext context, StubStore store, string project, string suffix, Account? user, string baseUrl)
    {
        var receive = suffix == "/git-receive-pack";
        var start = new ProcessStartInfo("git", "http-backend")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var request = context.Request;
        var env = start.Environment;
        env["GIT_PROJECT_ROOT"] = store.GitRoot;
        env["GIT_HTTP_EXPORT_ALL"] = "1";
        env["PATH_INFO"] = "/" + project + ".git" + suffix;
        env["QUERY_STRING"] = request.QueryString.HasValue ? request.QueryString.Value![1..] : "";
        env["REQUEST_METHOD"] = request.Method;
        env["CONTENT_TYPE"] = request.ContentType ?? "";
        env["REMOTE_ADDR"] = context.Connection.RemoteIpAddress?.ToString() ?? "";
        env["REMOTE_USER"] = user?.Username ?? "";
        env["GIT_PROTOCOL"] = request.Headers["Git-Protocol"].ToString();
        env["HTTP_CONTENT_ENCODING"] = request.Headers.ContentEncoding.ToString();
        if (request.ContentLength is { } length)
        {
            env["CONTENT_LENGTH"] = length.ToString();
        }

        var spool = receive ? Path.Combine(Path.GetTempPath(), "gerrit-stub-" + Guid.NewGuid().ToString("n")) : null;
        env["STUB_SPOOL"] = spool ?? "";
        if (receive)
        {
            await store.PushGate.WaitAsync();
        }

        try
        {
            using var process = Process.Start(start)!;
            var input = Task.Run(async () =>
            {
                await request.Body.CopyToAsync(process.StandardInput.BaseStream);
                process.StandardInput.Close();
            });
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.BaseStream;
            for (var line = await ReadLineAsync(output); line.Length > 0; line = await ReadLineAsync(output))
            {
                var (name, value) = (line[..line.IndexOf(':')], line[(line.IndexOf(':') + 1)..].Trim());
                if (name.Equals("Status", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = int.Parse(value[..3]);
                }
                else
                {
                    context.Response.Headers[name] = value;
                }
            }

            await output.CopyToAsync(context.Response.Body);
            await input;
            await process.WaitForExitAsync();
            if ((await errors).Trim() is { Length: > 0 } text)
            {
                Console.Error.WriteLine(text);
            }

            if (spool is not null && File.Exists(spool) && user is not null)
            {
                await store.Gate.WaitAsync();
                try
                {
                    store.ProcessPush(project, user, spool, baseUrl).ForEach(l => Console.WriteLine("New change: " + l));
                }
                finally
                {
                    store.Gate.Release();
                }
            }
        }
        finally
        {
            if (receive)
            {
                store.PushGate.Release();
                File.Delete(spool!);
            }
        }
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != '\n')
        {
            bytes.Add(one[0]);
        }

        return Encoding.ASCII.GetString([.. bytes]).TrimEnd('\r');
    }
}
