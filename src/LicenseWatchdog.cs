/*
 * Re-checks a stored license key every 15 minutes in the background and reports changes through
 * the StateChanged event. Start launches one PeriodicTimer loop, and each tick, like
 * ValidateNowAsync, calls the same LicenseManager and passes the result to ProcessResult. Definite
 * rejections raise their own state. Network-type and unrecognized failures go to
 * ProcessNetworkFailure, which compares the time since the last successful check with a 30-minute
 * grace window. The last success time and the grace flag together decide which event, if any, is
 * raised.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoBex;

public enum LicenseWatchdogState
{
    Checking,
    Valid,
    GracePeriod,
    OfflineGraceExpired,
    Expired,
    MachineMismatch,
    Blocked,
    Invalid
}

public sealed class LicenseWatchdogEventArgs : EventArgs
{
    public LicenseWatchdogState State { get; init; }
    public LicenseResult? Result { get; init; }
    public string Message { get; init; } = "";
}

public sealed class LicenseWatchdog : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromMinutes(30);

    private readonly LicenseManager _licenseManager = new();
    private readonly string _licenseKey;
    private CancellationTokenSource? _cancellation;
    private Task? _monitorTask;
    /// <summary>
    /// Starts at construction time, so the 30-minute offline window counts from creation until the
    /// first successful check.
    /// </summary>
    private DateTimeOffset _lastSuccessfulValidationUtc;
    private bool _disposed;
    /// <summary>
    /// Set once a failure has been reported, so GracePeriod is raised once per outage and a later
    /// success can announce recovery.
    /// </summary>
    private bool _wasInGracePeriod;

    public event EventHandler<LicenseWatchdogEventArgs>? StateChanged;

    public DateTimeOffset LastSuccessfulValidationUtc => _lastSuccessfulValidationUtc;

    public LicenseWatchdog(string licenseKey)
    {
        _licenseKey = LicenseManager.NormalizeKey(licenseKey);
        _lastSuccessfulValidationUtc = DateTimeOffset.UtcNow;
    }

    public void Start()
    {
        // Only the first call starts a loop; because Stop leaves _monitorTask set, calling Start
        // again after Stop does not resume checks.
        if (_monitorTask is not null)
            return;

        _cancellation = new CancellationTokenSource();
        _monitorTask = MonitorLoopAsync(_cancellation.Token);
    }

    public void Stop()
    {
        try
        {
            _cancellation?.Cancel();
        }
        catch
        {
        }
    }

    public async Task<LicenseResult> ValidateNowAsync()
    {
        var result = await _licenseManager.ValidateAsync(_licenseKey);
        ProcessResult(result);
        return result;
    }

    private async Task MonitorLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(CheckInterval);

            // The first check runs one interval after Start, not at once; ValidateNowAsync
            // performs an immediate check.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                var result = await _licenseManager.ValidateAsync(_licenseKey);
                ProcessResult(result);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // ValidateAsync turns its own errors into results, so an exception here comes from
            // elsewhere in the loop, such as a StateChanged handler; it is reported once, and the
            // loop then ends.
            ProcessNetworkFailure("No fue posible comprobar la licencia Beta.");
        }
    }

    private void ProcessResult(LicenseResult result)
    {
        // Success raises Valid only when recovering from a reported failure; routine successes
        // raise nothing.
        if (result.Ok)
        {
            _lastSuccessfulValidationUtc = DateTimeOffset.UtcNow;

            var restoredFromGrace = _wasInGracePeriod;
            _wasInGracePeriod = false;

            if (restoredFromGrace)
            {
                RaiseState(
                    LicenseWatchdogState.Valid,
                    "La conexión con el servidor de licencias fue restablecida.",
                    result);
            }

            return;
        }

        // Expired, MachineMismatch, Blocked and Invalid are raised on each failing check and
        // neither set the grace flag nor stop the loop, so a success after them raises no Valid
        // event unless a network failure set the flag earlier.
        switch (result.Code)
        {
            case "network_error":
            case "timeout":
            case "server_error":
            case "invalid_response":
                ProcessNetworkFailure("No fue posible contactar con el servidor de licencias.", result);
                break;

            case "expired":
                RaiseState(
                    LicenseWatchdogState.Expired,
                    "El período Beta de 30 días ha finalizado.",
                    result);
                break;

            case "machine_mismatch":
                RaiseState(
                    LicenseWatchdogState.MachineMismatch,
                    "Esta licencia Beta está asociada a otra computadora.",
                    result);
                break;

            case "license_blocked":
                RaiseState(
                    LicenseWatchdogState.Blocked,
                    "Esta licencia Beta ha sido bloqueada.",
                    result);
                break;

            case "key_not_found":
                RaiseState(
                    LicenseWatchdogState.Invalid,
                    "La licencia Beta ya no es válida.",
                    result);
                break;

            // Unknown codes, including unknown_error, are treated as a connectivity problem and
            // counted against the grace window.
            default:
                ProcessNetworkFailure(
                    string.IsNullOrWhiteSpace(result.Message)
                        ? "No fue posible comprobar la licencia Beta."
                        : result.Message,
                    result);
                break;
        }
    }

    private void ProcessNetworkFailure(string message, LicenseResult? result = null)
    {
        var offlineDuration = DateTimeOffset.UtcNow - _lastSuccessfulValidationUtc;

        // After a success, a failure about 15 minutes later raises GracePeriod; once 30 minutes or
        // more have passed, every failing check raises OfflineGraceExpired again.
        if (offlineDuration >= OfflineGracePeriod)
        {
            _wasInGracePeriod = true;

            RaiseState(
                LicenseWatchdogState.OfflineGraceExpired,
                "SolviRia Encoder lleva más de 30 minutos sin poder validar la licencia Beta. " +
                "La transmisión será bloqueada hasta recuperar la conexión con el servidor de licencias.",
                result);

            return;
        }

        if (!_wasInGracePeriod)
        {
            _wasInGracePeriod = true;

            RaiseState(
                LicenseWatchdogState.GracePeriod,
                message + " Se inicia un período de gracia temporal.",
                result);
        }
    }

    private void RaiseState(
        LicenseWatchdogState state,
        string message,
        LicenseResult? result)
    {
        // Handlers run synchronously inside this call, so an exception from one propagates to the
        // caller, which in the background loop ends monitoring.
        StateChanged?.Invoke(
            this,
            new LicenseWatchdogEventArgs
            {
                State = state,
                Message = message,
                Result = result
            });
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Cancels and disposes the token source without waiting for the loop; a second call does
        // nothing.
        Stop();
        _cancellation?.Dispose();
    }
}
