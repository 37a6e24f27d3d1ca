/*
 * Declares the data-access contract for clients and their phone clients, call history, licensing
 * keys, phone system instances, sync agents, white-label IDs, CRM settings, call reports and
 * message templates. testConnection takes a DatabaseSettings, whose ConnectionString getter builds
 * a SQL Server connection string from Host, User, Password, Database and IntegratedSecurity and
 * puts empty strings in place of null fields. Some members return Task and must be awaited to see
 * their result; the rest complete synchronously. Most lookups are keyed either by a client Guid or
 * by the client's internal name.
 */
using Garvaria.Core.DatabaseModels;
using Garvaria.Core.Models;
using Garvaria.Core.Models.Report;
using Garvaria.Core.settings.PhoneWorker;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Database.Core
{
    public interface IDatabase
    {
        /// <summary>
        /// Settable as well as readable, so the connection target of an implementation can be
        /// changed after it is created.
        /// </summary>
        string ConnectionString { get; set; }


        #region initilize database        

        Task Initialize();

        PhoneClient GetPhoneClient(string id);

        /// <summary>
        /// client defaults to null, so callers can search by phone number alone.
        /// </summary>
        Task<List<PhoneClient>> GetPhoneClients(string phonenumber, string? client=null);

        Task<Licensing> GetLicensingAsync();

        List<Client> GetClients();

        /// <summary>
        /// licenseType is a nullable bool, so callers can pass null as well as true or false.
        /// </summary>
        List<ClientCSV> GetClientsForExport(string clientType, bool? licenseType);

        void testConnection(DatabaseSettings databaseSettings);


        /// <summary>
        /// startTime is nullable while endTime is required, and client defaults to null when no
        /// PhoneClient is passed.
        /// </summary>
        void AddIncomingCallAsync(DateTime? startTime, DateTime endTime, string callerName, string PhoneNumber, bool isKown, string line, string InternalClientName, PhoneClient? client =  null);

        /// <summary>
        /// A call with only ClientName passes limit 1000 and page 0.
        /// </summary>
        List<CallHistory> GetCallHistory(string ClientName, int limit=1000, int page=0);

        List<CallHistory> GetCallHistoryInterval(string clientName, DateTime start, DateTime end);

        void SetLicensingAsync(Licensing licensing);

        Task BulkInsertClients(List<PhoneClient> clients, String ClientId);

        bool AddClient(Client client);

        /// <summary>
        /// Delete a client and all there information
        /// </summary>
        /// <param name="ClientGuid">
        /// GUID of the client to delete.
        /// </param>
        /// <returns> True on success false otherwise</returns>
        bool DeleteClient(Guid ClientGuid);

        /// <summary>
        /// The nullable return means callers must check for null, unlike GetClientByInternalName
        /// below, whose return type carries no such annotation.
        /// </summary>
        Client? GetClientByGuid(Guid guid);

        Client GetClientByInternalName(string internalName);

        List<Client> GetAlLicensing();

        List<Licensing> GetClientLicensing(Guid ClientGuid);

        void AddLicenseToClient(Guid ClientGuid, string lic);

        List<Licensing> GetLicenseKeyByKey(string Key);

        void DeleteClientLicenseKey(Guid ClientGuid, string key);

        List<ClientLocation> getClientLocations(Guid ClientGuid);

        List<ClientPhoneSystemInstance> getClientPhoneSystemInstances(Guid clientGuid);


        PhoneSystemSettings GetClientPhoneSystemSettingsByInternalName(String internalName);

        List<ClientPhoneSystemInstance> getAllClientPhoneSystemInstances();

        List<PhoneSystem> GetAvaliblePhoneSystems();

        void AddPhoneSystemInstance(ClientPhoneSystemInstance phoneSystemInstance);

        void UpdatePhoneSystemInstance(ClientPhoneSystemInstance phoneSystemInstance);

        /// <summary>
        /// Both the owning client Guid and the instance Guid are passed, and the bool reports the
        /// outcome to the caller.
        /// </summary>
        bool DeletePhoneSystemInstance(Guid clientGUID, Guid PhoneSystemInstanceGUID);

        void AddMQTTUser(string username, string password);

        void UpdateClient(Client client);

        void UpdateClientUpdatedByField(Guid ClientGuid, String updatedBy);

        #endregion




        #region SyncAgent functions

        void AddSyncAgent(SyncAgent syncAgent);

        #endregion


        #region whitelabel

        void AddWhiteLabelAtlasID(Client client, string atlasID);

        #endregion





        #region  Client Database 

     

        Task AddPhoneClientAsync(PhoneClient client, String ClientId);

        
        void SaveCRMSettings(Guid clientGUID, string settings, string updatedBy);

        Task<CRMSettings> GetCRMSettings(Guid clientGUID);

        Task<CRMSettings> GetCRMSettingsByClientInteralName(string internalName, bool dev);




        #endregion


        #region reporting

        CallsByDayReportModel GetAverageCallsByDay(string clientName, DateTime start, DateTime end);

        CallsByHourReportModel GetAverageCallsByHour(string clientName, DateTime start, DateTime end);

        #endregion

        #region messaging 
        Task<TextMessageTemplate> GetMessageTemplateByClientInteralName(string clientInternalName);


        #endregion

    }
}
