/*
 * Entry point: creates a ClientWorker, awaits StartClientAsync, and disposes the worker when Main
 * ends, even on an exception.
 */
using Brilara.Honeypot.Client;

namespace Brilara.Honeypot.Client
{
    internal class Program
    {
        private static async Task Main()
        {
            using var worker = new ClientWorker();
            await worker.StartClientAsync().ConfigureAwait(false);
        }
    }
}
