// FENSAREN.Api.Contracts example: sign a request as a game server does and check it as the realm does, write and
// read one record with the shared JSON settings, and check a D2R file version against a ladder's build gate.
//   ApiExample [<api-key> [<body> [<d2r-file-version> [<gate>]]]]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FENSAREN.Api.Contracts;
using FENSAREN.Api.Json;
using FENSAREN.Api.Ladders;
using FENSAREN.Api.Lobby;

var key = Encoding.UTF8.GetBytes(args.Length > 0 ? args[0] : "example-server-key");
var body = args.Length > 1 ? args[1] : "{\"region\":\"eu\",\"players\":3}";
var fileVersion = args.Length > 2 ? args[2] : "3.4.95032.0";
var gate = args.Length > 3 ? args[3] : "3.4.95032";

// The game server: canonical request, HMAC with its API key, four headers.
const string method = "POST", pathAndQuery = "/api/servers/heartbeat?region=eu";
var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
var signature = Convert.ToHexStringLower(ServerSignature.Compute(key,
    ServerSignature.Canonical(method, pathAndQuery, time, nonce, ServerSignature.BodyHash(Encoding.UTF8.GetBytes(body)))));
Console.WriteLine($"{method} {pathAndQuery}");
Console.WriteLine($"  {ServerSignature.ServerHeader}: example-server");
Console.WriteLine($"  {ServerSignature.TimeHeader}: {time}");
Console.WriteLine($"  {ServerSignature.NonceHeader}: {nonce}");
Console.WriteLine($"  {ServerSignature.SignatureHeader}: {signature}");

// The realm: strict fields, then the MAC over what arrived.
Check("request as sent", body);
Check("body changed", body + " ");

// One record written and read with the shared JSON settings.
var options = ApiJson.CreateOptions();
var json = JsonSerializer.Serialize<IReadOnlyList<LobbyRegionResponse>>(
    [new LobbyRegionResponse("eu", "Europe", true), new LobbyRegionResponse("us-east", "US East", false)], options);
Console.WriteLine($"regions  {json}");
var regions = JsonSerializer.Deserialize<List<LobbyRegionResponse>>(json, options)!;
Console.WriteLine($"read back {regions.Count} regions: {string.Join(", ", regions.Select(r => $"{r.Name} ({(r.Available ? "online" : "offline")})"))}");

// The client build gate.
Console.WriteLine(D2RBuildGate.IsValid(gate)
    ? $"D2R {fileVersion} {(D2RBuildGate.Matches(gate, fileVersion) ? "passes" : "does not pass")} the gate {gate}"
    : $"{gate} is not a build gate");
return 0;

void Check(string what, string arrived)
{
    var fields = ServerSignature.TryParseTime(time, out _) && ServerSignature.IsNonce(nonce);
    var canonical = ServerSignature.Canonical(method, pathAndQuery, time, nonce,
        ServerSignature.BodyHash(Encoding.UTF8.GetBytes(arrived)));
    Console.WriteLine($"{what}: {(fields && ServerSignature.Matches(key, canonical, signature) ? "matches" : "does not match")}");
}
