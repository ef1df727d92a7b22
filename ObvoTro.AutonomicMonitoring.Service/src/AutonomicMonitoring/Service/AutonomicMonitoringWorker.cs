/*
 * Runs the agent's loop. Each tick loads settings and tokens; RunTickAsync then serves one queued
 * manual request, runs a scheduled monitoring or inventory collection when due, and finally
 * uploads every queued package. Every package passes through AgentOutbox before upload, so a
 * failed upload leaves it for a later tick. Progress and errors go to the status store, and manual
 * requests get their own collecting, queued, failed and sent states. The last-run times and the
 * pending manual package path live only in this instance's fields.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using ObvoTro.AutonomicMonitoring.Common;
using ObvoTro.HardwareMonitoring.Service;

namespace ObvoTro.AutonomicMonitoring.Service;

/// <summary>
/// Every 15 seconds loads the settings and tokens, runs manual and scheduled collections, queues
/// their packages and uploads the outbox oldest first. A failed tick is logged, becomes lastError,
/// and the next tick tries again.
/// </summary>
internal sealed class AutonomicMonitoringWorker(
    AgentConfigurationStore configurationStore,
    AgentOutbox outbox,
    AgentRuntimeStatusStore statusStore,
    AutonomicHardwareCollector collector) : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Tokens are refreshed this long before the access token expires.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// These stay null until the first scheduled run, which makes both runs due on the first
    /// configured tick after start.
    /// </summary>
    private DateTimeOffset? _lastMonitoringAt;
    private DateTimeOffset? _lastInventoryAt;
    /// <summary>
    /// Path of the last manually requested package, cleared when that package is uploaded.
    /// </summary>
    private string? _manualPackagePath;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        TechnicalLog.Write("Service started.");
        using var timer = new PeriodicTimer(TickInterval);
        // A do-while runs the first tick at once instead of after the first 15-second wait.
        do
        {
            AgentConfiguration configuration;
            AgentTokens? tokens;
            try
            {
                configuration = configurationStore.Load();
                tokens = configurationStore.LoadTokens();
            }
            catch (Exception exception)
            {
                Fail(exception);
                // continue jumps to the loop condition, so the next attempt still waits for the
                // timer.
                continue;
            }

            await RunTickAsync(configuration, tokens, stoppingToken);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>
    /// The part of a tick that runs once settings and tokens are loaded.
    /// </summary>
    internal async Task RunTickAsync(AgentConfiguration configuration, AgentTokens? tokens, CancellationToken cancellationToken)
    {
        try
        {
            // Nothing is collected or uploaded until both a configuration and tokens exist.
            if (!configuration.IsConfigured || tokens is null)
            {
                statusStore.Update(status => status with { State = "not_configured", LastError = null, QueuedPackages = outbox.Count });
                TechnicalLog.Write("The agent is not configured yet; waiting for settings and sign-in.");
                return;
            }

            // At most one manual request is taken per tick. A failure in it is rethrown and ends
            // the tick before scheduled collection and upload.
            if (ManualCollectionRequestStore.TakeNext() is { } request)
            {
                await CollectManualAsync(configuration, request, cancellationToken);
            }

            var now = DateTimeOffset.UtcNow;
            // Example: with InventoryIntervalHours 6 and the last inventory at 10:00, a tick at
            // 16:00:05 finds inventory due.
            var inventoryDue = _lastInventoryAt is null || now - _lastInventoryAt >= TimeSpan.FromHours(configuration.InventoryIntervalHours);
            var monitoringDue = _lastMonitoringAt is null || now - _lastMonitoringAt >= TimeSpan.FromMinutes(configuration.MonitoringIntervalMinutes);
            // An inventory package carries the monitoring collections too, so it also counts as
            // the monitoring run.
            if (inventoryDue || monitoringDue)
            {
                await EnqueueAsync(configuration, inventoryDue, cancellationToken);
                // The times move only after EnqueueAsync returns, so a failed collection is
                // retried on the next tick.
                _lastMonitoringAt = now;
                if (inventoryDue) _lastInventoryAt = now;
            }

            await UploadAsync(configuration, tokens, cancellationToken);
            var queued = outbox.Count;
            statusStore.Update(status => status with { State = "running", LastError = null, QueuedPackages = queued });
            TechnicalLog.Write($"Tick complete; {queued} package(s) queued.");
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            Fail(exception);
        }
    }

    private async Task CollectManualAsync(AgentConfiguration configuration, ManualCollectionRequest request, CancellationToken cancellationToken)
    {
        var operation = request.Kind == ManualCollectionKind.Inventory ? "inventory" : "monitoring";
        UpdateManual(operation, "collecting", "Сбор данных выполняется.", null);
        try
        {
            // The path is kept so that UploadAsync can tell when this package is sent.
            _manualPackagePath = await EnqueueAsync(configuration, request.Kind == ManualCollectionKind.Inventory, cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            UpdateManual(operation, "failed", exception.Message, null);
            throw;
        }

        UpdateManual(operation, "queued", "Пакет поставлен в очередь отправки.", _manualPackagePath);
    }

    private async Task<string> EnqueueAsync(AgentConfiguration configuration, bool includeInventory, CancellationToken cancellationToken)
    {
        var batch = await collector.CollectAsync(includeInventory, cancellationToken);
        // Property names follow the web serializer defaults, so they are written in camelCase.
        var package = JsonSerializer.SerializeToElement(new
        {
            SchemaVersion = 1,
            configuration.DeviceId,
            AgentConstants.AgentType,
            AgentConstants.PlatformProfile,
            AgentVersion = typeof(AutonomicMonitoringWorker).Assembly.GetName().Version?.ToString() ?? "unknown",
            Hostname = Environment.MachineName,
            Kind = includeInventory ? "inventory" : "monitoring",
            batch.CapturedAt,
            batch.Collections,
            batch.Legacy
        }, JsonOptions);
        var path = outbox.Enqueue(package);
        statusStore.Update(status => status with { LastCollectionAt = batch.CapturedAt, QueuedPackages = outbox.Count });
        TechnicalLog.Write($"Queued {(includeInventory ? "inventory" : "monitoring")} package {Path.GetFileName(path)}.");
        return path;
    }

    private async Task UploadAsync(AgentConfiguration configuration, AgentTokens tokens, CancellationToken cancellationToken)
    {
        using var client = new PortalApiClient(configuration.PortalUrl);
        foreach (var item in outbox.ReadOldestFirst())
        {
            // The check runs before each upload. Example: a token expiring in 90 seconds is inside
            // the 2-minute margin, so it is refreshed and the new pair saved before the upload.
            if (tokens.AccessTokenExpiresAt - DateTimeOffset.UtcNow < RefreshMargin)
            {
                tokens = (await client.RefreshAsync(tokens.RefreshToken, cancellationToken)).Tokens;
                configurationStore.SaveTokens(tokens);
            }

            // If the upload throws, the package stays in the outbox, the loop ends and the tick
            // fails; the remaining packages wait, in order, for the next tick.
            await client.UploadAsync(tokens.AccessToken, item.Package, cancellationToken);
            // A package is deleted only after UploadAsync returns without throwing.
            outbox.Remove(item);
            statusStore.Update(status => status with { LastSuccessfulConnectionAt = DateTimeOffset.UtcNow, QueuedPackages = outbox.Count });
            if (item.Path == _manualPackagePath)
            {
                _manualPackagePath = null;
                UpdateManual(null, "sent", "Данные отправлены на портал.", item.Path);
            }
        }
    }

    /// <summary>
    /// Passing null as the operation keeps the operation already stored, as the sent state does.
    /// </summary>
    private void UpdateManual(string? operation, string state, string message, string? packagePath) =>
        statusStore.Update(status => status with
        {
            ManualOperation = operation ?? status.ManualOperation,
            ManualState = state,
            ManualMessage = message,
            ManualUpdatedAt = DateTimeOffset.UtcNow,
            ManualPackagePath = packagePath
        });

    /// <summary>
    /// Records the failure as the error state and keeps the queue count current.
    /// </summary>
    private void Fail(Exception exception)
    {
        TechnicalLog.Write("Service tick failed.", exception);
        statusStore.Update(status => status with { State = "error", LastError = exception.Message, QueuedPackages = outbox.Count });
    }
}
