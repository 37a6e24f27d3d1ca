/*
 * Runs one sync pass. It reads CRMSettings, picks a practice-software client through
 * SyncClientFactory, and sends every client record that client returns to the broker in bulk
 * chunks. Records the sync client reports through its ClientUpdate event during the pass are sent
 * at once as single add messages. Both paths go through the static Worker._mqttClient, so a Worker
 * must have been constructed first.
 */
using Garvaria.Core;
using Garvaria.Core.DatabaseModels;
using RalsaVex.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace RalsaVex.CRMSync
{
    internal class CRMSync
    {
        private readonly IConfiguration _configuration;
        private string _clientID;
        private readonly ILogger _logger;

        private readonly ISyncClientFactory _syncClientFactory;

        public CRMSync(IConfiguration configuration, ILogger logger)
        {
            _configuration = configuration;
            _logger = logger;
            _syncClientFactory = new SyncClientFactory();
        }

        /// <summary>
        /// Errors anywhere in the pass are caught and logged at information level, including an
        /// unsupported CRM name or a failing sync client, so a failed pass does not stop later
        /// scheduled ones.
        /// </summary>
        internal void Run()
        {
            try
            {
                ServicePointManager.DefaultConnectionLimit = 100;
                string crm = "";


                var crmConfig = _configuration.GetSection("CRMSettings");

                var connSecretSection = _configuration.GetSection("ConnectionSecret");
                var connectionSecret = connSecretSection["Key"];

                if (!string.IsNullOrEmpty(connectionSecret))
                {
                    ClientSecretDecoded connectDetails = ClientSecretHelper.DecodeConnectionSecret(connectionSecret, _logger);
                    // A key that fails to decode yields null here, so the pass ends in the catch
                    // below before any sync runs.
                    _clientID = connectDetails.ClientId;
                }




                crm = crmConfig["CRM"];


                // An empty or missing value, or "none" in any letter case, means no sync: the pass
                // returns before any client is created.
                if (string.IsNullOrEmpty(crm) || crm.ToLower() == "none")
                {
                    return;
                }



                var client = _syncClientFactory.Create(crm, _logger);
                client.SetupConfiguration(_configuration.GetSection("CRMSettings"));
                // Subscribing before RunSync lets records raised during the sync be sent as they
                // arrive; each pass creates and subscribes to a new client.
                client.ClientUpdate += Instance_ClientUpdate;

                var clients = client.RunSync();
                
                var requestData = new RequestData { Data = clients, ClientId = this._clientID };
                // An empty result sends nothing. The bulk send is not awaited, so Run can return
                // before every chunk has been queued.
                if (requestData.Data.Count >= 1)
                {
                    Worker._mqttClient.SendBulkClientUpload(requestData);
                }

            }

            catch (Exception e)
            {
                _logger.LogInformation("Error in Run : " + e.Message);
            }
        }

        /// <summary>
        /// An async void event handler, so its own try/catch is the only place where errors from
        /// the send are handled.
        /// </summary>
        private async void Instance_ClientUpdate(object sender, List<PhoneClient> phoneClients)
        {

            try
            {
              await  Worker._mqttClient.SendClientUpload(new RequestData { ClientId = this._clientID , Data = phoneClients });
            }
            catch (Exception e)
            {
                _logger.LogInformation("Error in Instance ClientUpdate : " + e.Message);
            }

        }
    }
    public class SyncClientFactory : ISyncClientFactory
    {
        public SyncClientFactory()
        {

        }

        /// <summary>
        /// Matches the CRMSettings:CRM value exactly and case-sensitively; any other name throws
        /// NotSupportedException, which Run catches.
        /// </summary>
        public ISyncClient Create(string crmName, ILogger logger)
        {


            return crmName switch
            {
                "AVIMark" => CreateClient(new AVIMark.SyncClient(), logger),
                "Cornerstone" => CreateClient(new Cornerstone.SyncClient(), logger),
                "Impromed" => CreateClient(new Impromed.SyncClient(), logger),
                _ => throw new NotSupportedException($"CRM '{crmName}' is not supported")
            };
        }

        /// <summary>
        /// Gives each new client the logger before returning it.
        /// </summary>
        private ISyncClient CreateClient(ISyncClient client, ILogger logger)
        {
            client.SetupLogger(logger);

            return client;
        }
    }
}
