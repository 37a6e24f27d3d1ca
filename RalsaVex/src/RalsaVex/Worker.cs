/*
 * Hosts the service loop. It waits for the configuration file to appear, then builds the sync
 * object, connects the broker client, schedules periodic sync requests and, if configured, starts
 * the caller-ID listener. Sync and restart requests are put on the shared static commandsQueue,
 * whether they come from the scheduler job or from the broker client's message handler.
 * ExecuteAsync drains that queue one command at a time, so a sync always runs on the worker loop
 * rather than on the thread that asked for it. The static _mqttClient lets CRMSync publish through
 * the broker client the constructor stores.
 */
using RalsaVex.CallerIDBox;
using RalsaVex.CRMSync;
using RalsaVex.MQTT;
using FluentScheduler;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace RalsaVex
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IConfiguration _configuration;
        private readonly CallerIDBoxListener _callerIdBoxListener;
        /// <summary>
        /// Static so CRMSync can publish through it; it is assigned in the constructor, so it stays
        /// null until the host has created a Worker.
        /// </summary>
        internal static MQTTClient _mqttClient;
        /// <summary>
        /// Filled by HourlyTimerCallback and by the broker client's message handler; only
        /// ExecuteAsync removes items.
        /// </summary>
        internal static ConcurrentQueue<QueueCommands> commandsQueue = new ConcurrentQueue<QueueCommands>();
        private CRMSync.CRMSync sync;
        /// <summary>
        /// Minutes between scheduled syncs; zero or less skips adding the scheduled job in
        /// InitializeScheduler.
        /// </summary>
        private int syncInterval = 60;

        public Worker(
            ILogger<Worker> logger,
            IConfiguration configuration,
            MQTTClient mqttClient,
            CallerIDBoxListener callerIdBoxListener)
        {
            _logger = logger;
            _configuration = configuration;
            _mqttClient = mqttClient;
            _callerIdBoxListener = callerIdBoxListener;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var configPath = Path.Combine(
                 Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                 "Garvaria",
                 "RalsaVex",
                 "Config",
                 "appsettings.json"
             );
            // Polls until the file exists, waiting 60000 ms between checks. If the host cancels
            // during a wait, Task.Delay throws, so shutdown here never reaches the initialisation
            // below.
            while (!File.Exists(configPath) && !stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Configuration file not found at {Path}. Retrying in 1 minute...", configPath);
                await Task.Delay(60000, stoppingToken);
            }

            _logger.LogInformation("Configuration file found. Initializing services…");
            // sync must be set before the loop below dequeues its first Sync command, which
            // arrives almost at once because the scheduled job runs immediately.
            sync = new CRMSync.CRMSync(_configuration, _logger);
            InitializeMqtt();
            InitializeScheduler();
            if (IsCallerIdBoxEnabled())
            {
                _callerIdBoxListener.Start(_logger, _mqttClient);
            }

            // Handles one command per pass and sleeps a second only when the queue is empty, so a
            // backlog is worked off without pauses; commands run synchronously, so a long sync
            // delays every later command.
            while (!stoppingToken.IsCancellationRequested)
            {
                if (commandsQueue.TryDequeue(out var command))
                {
                    ProcessCommand(command);
                }
                else
                {
                    await Task.Delay(1000, stoppingToken);
                }

            }
        }

        private void ProcessCommand(QueueCommands command)
        {
            switch (command.commandType)
            {
                case QueueCommandType.Sync:
                    RunSync();
                    break;
                case QueueCommandType.RestartService:
                    // Launches a separate command shell that stops and then starts the Windows
                    // service named RalsaVex; the shell is its own process, so it can run the start
                    // after this one has been stopped.
                    System.Diagnostics.Process.Start("CMD.exe", "/C net stop \"RalsaVex\"&net start \"RalsaVex\"");
                    break;
                default:
                    break;
            }
        }

        private void RunSync()
        {
            sync.Run();
        }


        private void InitializeMqtt()
        {
            _mqttClient.Connect();
        }

        private void InitializeScheduler()
        {
            JobManager.Initialize();

            // Schedule hourly sync
            if (syncInterval > 0) 
            {
                // ToRunNow queues a sync at start-up, then one every syncInterval minutes (60 by
                // default).
                JobManager.AddJob(HourlyTimerCallback,
                (s) => {
                        s.ToRunNow().AndEvery(syncInterval).Minutes();
                    });
                
            }

            JobManager.JobStart += (info) => Console.WriteLine("Job Started");
            JobManager.Start();
        }

        /// <summary>
        /// Only queues the command; the sync itself runs later on the ExecuteAsync loop.
        /// </summary>
        private void HourlyTimerCallback()
        {
            commandsQueue.Enqueue(new QueueCommands { commandType = QueueCommandType.Sync });
        }

        /// <summary>
        /// Reads PhoneSettings:PhoneSystem; only the exact value CallerIDBox returns true. "None",
        /// any other value or a missing key returns false, and only the two named values are
        /// logged.
        /// </summary>
        private bool IsCallerIdBoxEnabled()
        {
            var phoneType = _configuration.GetSection("PhoneSettings")["PhoneSystem"];
            bool status = false;
            switch (phoneType)
            {
                case "CallerIDBox":
                    _logger.LogInformation("Enabling Caller ID Box");
                    status = true;
                    break;
                case "None":
                    _logger.LogInformation("Not loading any phone system");
                      
                    break;
            }
            return status;
           
        }
    }

    /// <summary>
    /// Item passed through commandsQueue; its one property picks the branch taken in
    /// ProcessCommand.
    /// </summary>
    class QueueCommands
    {
        internal QueueCommandType commandType { get; set; }

    }

}
