/*
 * Keeps the honeypot engine running under the generic host: StartAsync starts the server before
 * the base class launches ExecuteAsync, which only waits until shutdown.
 */
using System.Threading;
using System.Threading.Tasks;
using Brilara.Honeypot.Engine.Classes;
using Microsoft.Extensions.Hosting;

namespace Brilara.Honeypot.Service;

/// <summary>
/// Host process service for running with DI
/// </summary>
public sealed class DaemonHost(HoneypotServer engine) : BackgroundService
{
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        engine.StartServer();
        return base.StartAsync(cancellationToken);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A delay of -1 never ends on its own; only cancelling stoppingToken ends it.
        return Task.Delay(-1, stoppingToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        return base.StopAsync(cancellationToken);
    }
}
