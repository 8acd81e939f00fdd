/*
 * Checks the content-tool request path from end to end. A test writes request.json into the
 * JALLETIX_ContentTools plug-in folder, starts a run from the airport's boarding pass, and reads
 * back the folder named by the request's Id. Request builds that JSON from hashes of the installed
 * runtime assembly and the meadow bundle, so its identity matches what is installed. The second
 * test chains two requests, feeding fields of the exported catalog into a preview request.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using JALLETIX.Library;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace JALLETIX.Tests;

/// <summary>
/// The "Host" collection makes xUnit run these tests one at a time with the other host tests, so
/// they never share the game at once.
/// </summary>
[Collection("Host")]
public sealed class ContentToolTests
{
    private readonly HostFixture host;
    public ContentToolTests(HostFixture host) => this.host = host;

    /// <summary>
    /// Reads the whole file into memory and gives the SHA-256 as 64 lower-case hex characters.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>A catalog request for the test's meadow bundle, built against the installed runtime.</summary>
    private string Request(string id, long expiresUtcTicks)
    {
        // The Id is pasted into the JSON text as it stands, so an id holding a quote or backslash
        // would break the document. Kind is 5 here, and the -1 and empty fields are left for a
        // preview to fill from a catalog.
        string plugins = Path.Combine(host.GameFolder, "BepInEx", "plugins");
        // The runtime's file hash and module MVID tie the request to exactly the library assembly
        // that is loaded.
        string runtime = typeof(Plugin).Assembly.Location;
        return "{\"Schema\":\"JALLETIX/native-content-request/v1\",\"Id\":\"" + id + "\",\"Kind\":5,\"Identity\":{" +
            "\"RuntimeSha256\":\"" + Sha256(runtime) + "\",\"RuntimeMvid\":\"" + typeof(Plugin).Assembly.ManifestModule.ModuleVersionId.ToString("D") +
            "\",\"PeakSha256\":\"\",\"UnityVersion\":\"" + Application.unityVersion + "\",\"BundleFile\":\"meadow.jalletix\",\"BundleSha256\":\"" +
            Sha256(Path.Combine(plugins, "JALLETIX_Biomes", "meadow.jalletix")) + "\"},\"ExpiresUtcTicks\":" + expiresUtcTicks +
            ",\"Configuration\":\"\",\"SeedText\":\"\",\"SlotIndex\":-1,\"OccurrenceRequestIndex\":-1,\"SourceId\":\"\"," +
            "\"NativeRunSettingsSha256\":\"\",\"Ascent\":-1}";
    }

    [Fact]
    public void AnExpiredRequestIsAnsweredCancelledWhenTheRunStarts()
    {
        string tools = Path.Combine(host.GameFolder, "BepInEx", "plugins", "JALLETIX_ContentTools");
        Directory.CreateDirectory(tools);
        // An expiry of 1 tick lies far in the past, so the request has already expired when the
        // run reads it.
        string request = Request("expired-catalog", 1);
        File.WriteAllText(Path.Combine(tools, "request.json"), request);
        MenuTests.GoToAirport();
        try
        {
            // Starting the game throws instead of loading the island; Record.Exception catches the
            // throw so its type can be checked.
            Exception refused = Record.Exception(() => UnityEngine.Object.FindAnyObjectByType<BoardingPass>().StartGame());
            Assert.IsType<OperationCanceledException>(refused);

            string result = File.ReadAllText(Path.Combine(tools, "expired-catalog", "result.json"));
            Assert.Contains("\"Outcome\":\"Cancelled\"", result);
            Assert.Contains("The native content request expired.", result);
            // The request is copied unchanged into its Id folder and removed from the root, so
            // each request is taken only once.
            Assert.Equal(request, File.ReadAllText(Path.Combine(tools, "expired-catalog", "request.json")));
            Assert.False(File.Exists(Path.Combine(tools, "request.json")));
            Assert.Equal("Airport", SceneManager.GetActiveScene().name);
        }
        finally { MenuTests.LeaveAirport(); }
    }

    [Fact]
    public void ACatalogRequestIsExportedFromTheNextRun()
    {
        string tools = Path.Combine(host.GameFolder, "BepInEx", "plugins", "JALLETIX_ContentTools");
        Directory.CreateDirectory(tools);
        // An expiry one hour ahead keeps the request valid for the whole test.
        File.WriteAllText(Path.Combine(tools, "request.json"), Request("catalog", DateTime.UtcNow.AddHours(1).Ticks));
        MenuTests.GoToAirport();
        string result = Path.Combine(tools, "catalog", "result.json");
        try
        {
            UnityEngine.Object.FindAnyObjectByType<BoardingPass>().StartGame();
            // The export is written during the run, so the test keeps advancing until result.json
            // appears.
            RunTests.RunUntil(() => File.Exists(result));
            Assert.Contains("\"Outcome\":\"Exported\"", File.ReadAllText(result));
            Assert.Contains("\"RequestId\":\"catalog\"", File.ReadAllText(Path.Combine(tools, "catalog", "catalog.json")));
            JsonNode catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(tools, "catalog", "catalog.json")));

            // A preview of the catalog's first occurrence is rendered from the next run of its configuration.
            JsonNode preview = JsonNode.Parse(Request("preview", DateTime.UtcNow.AddHours(1).Ticks));
            // Kind 0 with its own seed text. DeepClone is needed because a JsonNode can have only
            // one parent, and reusing the catalog's nodes would throw.
            preview["Kind"] = 0;
            preview["SeedText"] = "preview";
            foreach (string key in new[] { "Configuration", "NativeRunSettingsSha256", "Ascent" })
                preview[key] = catalog[key].DeepClone();
            foreach (string key in new[] { "SlotIndex", "OccurrenceRequestIndex", "SourceId" })
                preview[key] = catalog["Occurrences"][0][key].DeepClone();
            File.WriteAllText(Path.Combine(tools, "request.json"), preview.ToJsonString());
            // Leaving the exported run lets the preview request be picked up when the next run
            // starts.
            Player.LeaveCurrentGame();
            MenuTests.GoToAirport();
            UnityEngine.Object.FindAnyObjectByType<BoardingPass>().StartGame();
            // The island's loading screen, which the capture waits behind, stays up for two real seconds.
            RunTests.RunUntil(() => { Thread.Sleep(1); return File.Exists(Path.Combine(tools, "preview", "result.json")); });
            Assert.Contains("\"Outcome\":\"Rendered\"", File.ReadAllText(Path.Combine(tools, "preview", "result.json")));
            Assert.True(File.Exists(Path.Combine(tools, "preview", "preview.png")));
        }
        finally
        {
            // Leaving the game and running a few frames sends later tests back to a menu state.
            Player.LeaveCurrentGame();
            Host.Program.RunFrames(5);
        }
    }
}
