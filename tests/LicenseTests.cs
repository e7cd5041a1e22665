/*
 * Runs LicenseManager and LicenseWatchdog against a local LicenseServerStub that refuses every
 * key, reached through the URL variable that each test sets. The tests check the request contents,
 * the codes returned for an empty key and for an unreachable server, the mapping from refusal
 * codes to watchdog states, and that repeated network failures raise only one event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CyvoBex.Tests;

/// <summary>
/// LicenseManager and LicenseWatchdog against the licence server stand-in. The tests set the
/// process-wide SOLVIRIA_LICENSE_URL, so they run one at a time.
/// </summary>
[Collection(nameof(LicenseTests))]
public class LicenseTests : IDisposable
{
    private const string UrlVariable = "SOLVIRIA_LICENSE_URL";

    /// <summary>
    /// xUnit creates and disposes an instance per test, so the variable is cleared after each test.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable(UrlVariable, null);

    [Fact]
    public async Task ValidateAsyncSendsNormalizedKeyAndMachineHashAndParsesRefusal()
    {
        using var server = new LicenseServerStub();
        Environment.SetEnvironmentVariable(UrlVariable, server.Url);
        var manager = new LicenseManager();

        // The surrounding spaces and lower case are expected to reach the server trimmed and
        // upper-cased.
        LicenseResult result = await manager.ValidateAsync("  beta-abc-123 ");

        Assert.False(result.Ok);
        Assert.Equal("key_not_found", result.Code);
        Assert.Equal("Licencia rechazada por el servidor de pruebas.", result.Message);
        var (licenseKey, machineHash) = Assert.Single(server.Requests);
        Assert.Equal("BETA-ABC-123", licenseKey);
        // The machine hash must be 64 lowercase hex digits and match what the manager reports.
        Assert.Matches("^[0-9a-f]{64}$", machineHash);
        Assert.Equal(manager.MachineHash, machineHash);

        // A whitespace-only key gives empty_key without any request being sent, so the stub still
        // holds exactly one request.
        Assert.Equal("empty_key", (await manager.ValidateAsync("   ")).Code);
        Assert.Single(server.Requests);

        // A port that was just free has nothing listening, so the connection is refused and the
        // result is network_error.
        Environment.SetEnvironmentVariable(UrlVariable, $"http://127.0.0.1:{LicenseServerStub.FindFreePort()}/");
        Assert.Equal("network_error", (await manager.ValidateAsync("BETA-ABC-123")).Code);
    }

    [Fact]
    public async Task ValidateNowAsyncMapsRefusalsToWatchdogStates()
    {
        var expected = new Dictionary<string, LicenseWatchdogState>
        {
            ["expired"] = LicenseWatchdogState.Expired,
            ["machine_mismatch"] = LicenseWatchdogState.MachineMismatch,
            ["license_blocked"] = LicenseWatchdogState.Blocked,
            ["key_not_found"] = LicenseWatchdogState.Invalid
        };

        foreach (var (code, state) in expected)
        {
            // Each code gets its own stub and watchdog, disposed at the end of the iteration, and
            // must produce exactly one event with the mapped state.
            using var server = new LicenseServerStub(code);
            Environment.SetEnvironmentVariable(UrlVariable, server.Url);
            using var watchdog = new LicenseWatchdog("beta-key");
            var states = new List<LicenseWatchdogState>();
            watchdog.StateChanged += (_, e) => states.Add(e.State);

            await watchdog.ValidateNowAsync();

            Assert.Equal(new[] { state }, states);
        }
    }

    [Fact]
    public async Task UnreachableServerRaisesGracePeriodOnce()
    {
        Environment.SetEnvironmentVariable(UrlVariable, $"http://127.0.0.1:{LicenseServerStub.FindFreePort()}/");
        using var watchdog = new LicenseWatchdog("beta-key");
        var events = new List<LicenseWatchdogEventArgs>();
        watchdog.StateChanged += (_, e) => events.Add(e);

        await watchdog.ValidateNowAsync();
        // The second failure in a row is expected to raise nothing, so exactly one GracePeriod
        // event must carry network_error.
        await watchdog.ValidateNowAsync();

        var grace = Assert.Single(events);
        Assert.Equal(LicenseWatchdogState.GracePeriod, grace.State);
        Assert.Equal("network_error", grace.Result?.Code);
    }
}
