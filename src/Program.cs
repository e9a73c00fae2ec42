using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace KannelClient;

/// <summary>
/// Runs every check of the registry against the gateway named in a JSON settings file.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: KannelClient <settings.json>");
            return 2;
        }

        var configuration = JsonSerializer.Deserialize<Configuration>(File.ReadAllText(args[0]))!;
        using var httpClient = new HttpClient { BaseAddress = new Uri(configuration.BaseUrl) };
        var client = new KannelClient { Configuration = configuration, HttpClient = httpClient };
        return await RunAsync(client, Console.Out, CancellationToken.None);
    }

    /// <summary>
    /// Runs the checks in registry order and writes a line for each, then the counts. Returns 0
    /// when every check passed and 1 otherwise.
    /// </summary>
    public static async Task<int> RunAsync(KannelClient client, TextWriter output, CancellationToken cancellationToken)
    {
        var registry = KannelTests.BuildRegistry();
        var passed = 0;
        foreach (var (id, name, _, run) in registry)
        {
            var outcome = await run(client, client.Configuration, cancellationToken);
            if (outcome.Passed) passed++;
            output.WriteLine($"{id,2} {name}: {(outcome.Passed ? "PASS" : "FAIL")} - {outcome.Detail}");
        }
        output.WriteLine($"{passed} passed, {registry.Count - passed} failed");
        return passed == registry.Count ? 0 : 1;
    }
}
