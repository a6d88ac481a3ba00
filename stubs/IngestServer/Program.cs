// A stand-in for the ingest server, for local runs and tests; the real server is not part of this
// repository. It listens with HTTPS on 127.0.0.1 only and answers the routes the collector calls:
// batch and gap upload, heartbeat and policy poll. Answers are computed from what it receives and
// kept in memory only.
//
// dotnet run --project stubs/IngestServer -- --port 8443 --cert server.pfx [--cert-password PW]
//   --policy policy.json --source-key source.pem --key-id KEY_ID [--throttle N]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Ralbevia.Foundation;

namespace CylaVan.IngestStub;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
        if (args.Length % 2 != 0 || new[] { "--port", "--cert", "--policy", "--source-key", "--key-id" }.Any(name => !options.ContainsKey(name)))
        {
            Console.Error.WriteLine("Upotreba: --port N --cert server.pfx [--cert-password LOZINKA] --policy policy.json --source-key source.pem --key-id ID [--throttle N]");
            return 2;
        }
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(options["--cert"], options.GetValueOrDefault("--cert-password"));
        using var sourceKey = ECDsa.Create();
        sourceKey.ImportFromPem(File.ReadAllText(options["--source-key"]));
        var policy = JsonSerializer.Deserialize<SignedPolicy>(File.ReadAllBytes(options["--policy"]), PolicyVerifier.JsonOptions)
            ?? throw new ContractException("invalid_policy");
        await using var stub = await IngestServer.Start(int.Parse(options["--port"]), certificate, policy, options["--key-id"], sourceKey,
            int.Parse(options.GetValueOrDefault("--throttle", "0")));
        Console.WriteLine($"Ingest stand-in sluša na https://127.0.0.1:{stub.Port}/v1/ingest/batches (Ctrl+C za kraj).");
        await stub.WaitForShutdown();
        return 0;
    }
}
