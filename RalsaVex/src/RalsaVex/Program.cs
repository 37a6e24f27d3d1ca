/*
 * Starts the program as a generic host that can run as a Windows service. Main sets up Serilog
 * from a required logging file, makes sure the shared data folder exists, then builds and runs the
 * host. The host adds an optional, reloadable settings file from that folder and registers the
 * MQTT client and caller ID listener as singletons next to the hosted Worker.
 */
using RalsaVex.CRMSync;
using RalsaVex.MQTT;
using RalsaVex.CallerIDBox;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Serilog;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace RalsaVex
{
    public class Program
    {
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            IConfigurationRoot configuration = new ConfigurationBuilder()
                .AddJsonFile("config/logging.json", optional: false)
                .Build();
            // Passing the file sink's assembly lets the configuration reader resolve file sink
            // entries in the logging settings.
            var options = new Serilog.Settings.Configuration.ConfigurationReaderOptions(typeof(Serilog.FileLoggerConfigurationExtensions).Assembly);
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration, options)
                .CreateLogger();

            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var dataDir = Path.Combine(programData, "Garvaria", "RalsaVex");
            // Only the base folder is created here; the Config subfolder may be missing, which the
            // optional settings file allows.
            Directory.CreateDirectory(dataDir);

            CreateHostBuilder(args).UseSerilog()
                .Build()
                .Run();
        }
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // If the thrown object is not an Exception, the cast yields null and only the message
            // is logged.
            Log.Logger.Error(e.ExceptionObject as Exception, "Unhandled Exception");
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureAppConfiguration(builder =>
                {
                    var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    var mainConfigPath = Path.Combine(programData, "Garvaria", "RalsaVex", "Config", "appsettings.json");
                    builder.AddJsonFile(mainConfigPath, optional: true, reloadOnChange: true);
                })
                .ConfigureServices(services =>
                {
                    services.AddSingleton<MQTTClient>();
                    services.AddSingleton<CallerIDBoxListener>();
                    services.AddHostedService<Worker>();
                });
    }
}
