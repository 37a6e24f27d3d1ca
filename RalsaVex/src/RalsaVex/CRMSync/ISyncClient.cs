/*
 * Defines the contract each practice-software reader meets: it is given configuration and a
 * logger, and RunSync returns the clients it read. ISyncClientFactory builds a reader for a CRM
 * name.
 */
using Garvaria.Core.DatabaseModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace RalsaVex.CRMSync
{
    /// <summary>
    /// Reads the phone clients of one practice software.
    /// </summary>
    public interface ISyncClient
    {
        event EventHandler<List<PhoneClient>> ClientUpdate;

        List<PhoneClient> RunSync();

        void SetupConfiguration(IConfiguration configuration);

        void SetupLogger(ILogger logger);
    }

    public interface ISyncClientFactory
    {
        ISyncClient Create(string crmName, ILogger logger);
    }
}
