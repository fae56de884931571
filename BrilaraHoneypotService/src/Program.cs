/*
 * Builds a host with one shared HoneypotServer and the DaemonHost wrapper, adds Windows service
 * and systemd support, then runs until shutdown.
 */
using Brilara.Honeypot.Engine.Classes;
using Brilara.Honeypot.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSingleton<HoneypotServer>();
builder.Services.AddHostedService<DaemonHost>(); builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "Brilara.Honeypot.Server";
        }); builder.Services.AddSystemd();
await builder.Build().RunAsync().ConfigureAwait(false);
