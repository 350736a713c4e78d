/*
 * Hosts the program as a Windows service. Startup sets the daily log path, starts two background
 * loops that write queued log entries to disk, and registers Worker, which the host runs until it
 * is stopped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorteRex;
using System.Threading.Tasks;
internal class Program
{
    private static void ConfigureWindowsService(WindowsServiceLifetimeOptions options)
    {
        options.ServiceName = "TorteRex"; // Must match your service's name
    }
    private static void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services)
    {
        Logger.LoggerFile();
        Logger.Log("####Application Starting####");

        // Each loop is passed true and so never ends, and Task.Run keeps it off the startup
        // thread.
        Task.Run(() => Logger.UpdateLogFile(true));
        Task.Run(() => Logger.UpdateErrorLogFile(true));

        services.AddHostedService<Worker>();
    }
    private static void Main(string[] args)
    {
        var host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(ConfigureWindowsService)
            .ConfigureServices(ConfigureServices)
            .Build();
        host.Run();
    }
}
