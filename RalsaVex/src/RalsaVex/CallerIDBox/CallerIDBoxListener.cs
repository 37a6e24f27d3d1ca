/*
 * Receives caller-ID notifications as UDP datagrams and forwards each new one to the broker as an
 * incoming-call message. Start stores the shared broker client, reads the listening address and
 * port, decodes the client id, connects,
 * and launches a background thread that blocks on the socket. Each datagram longer than four bytes
 * is checked against previousReceptions, which maps message text to an age counter that a
 * one-second timer raises and prunes. Text already in the map is not forwarded again; new text is
 * parsed into a CallRecord and sent on its own thread.
 */
using Garvaria.Core;
using Garvaria.Core.Settings;
using RalsaVex.Helper;
using Microsoft.Extensions.Configuration;
using MQTTnet.Extensions.ManagedClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace RalsaVex.CallerIDBox
{
    public class CallerIDBoxListener : IPhoneSystem
    {
        private readonly IConfiguration _configuration;
        private ILogger _logger;
        /// <summary>
        /// Static; set by Start, and DataReceived publishes through it.
        /// </summary>
        internal static RalsaVex.MQTT.MQTTClient _mqttClient;
        private string ListeningPort { get; set; }

        public string ListeningAddress { get; set; }

        public string Name { get; } = "CallerIDBox";

        public Guid Id { get; } = Guid.Empty;

        public event IPhoneSystem.Calldelegate IncomingCall;
        public event IPhoneSystem.MissedCalldelegate MissedCall;

        private string _clientID;

        /// <summary>
        /// Keys are raw message texts already forwarded; each value counts timer ticks since that
        /// text was first seen. The map is used by both the receive thread and the timer thread,
        /// each under a lock on it.
        /// </summary>
        private Dictionary<string, int> previousReceptions = new Dictionary<string, int>();

        public CallerIDBoxListener(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// If the key fails to decode, the null result throws inside this try, so neither the
        /// connect nor the listener runs; Connect restarts the managed client if Worker has already
        /// started it.
        /// </summary>
        public void Start(ILogger logger, RalsaVex.MQTT.MQTTClient mqttClient)
        {
            try
            {
                _mqttClient = mqttClient;
                SetupLogger(logger);
                // Read here, as the settings file stands when Start runs; missing values are filled
                // in later by initialize, with port 3520 and address 0.0.0.0.
                ListeningAddress = _configuration.GetSection("PhoneSettings").GetSection("CallerIDBox")["ListeningIP"];
                ListeningPort = _configuration.GetSection("PhoneSettings").GetSection("CallerIDBox")["ListeningPort"];
                var connSecretSection = _configuration.GetSection("ConnectionSecret");
                var connectionSecret = connSecretSection["Key"];

                if (!string.IsNullOrEmpty(connectionSecret))
                {
                    ClientSecretDecoded connectDetails = ClientSecretHelper.DecodeConnectionSecret(connectionSecret, _logger);
                    _clientID = connectDetails.ClientId;
                }
                _mqttClient.Connect();

              

                initialize();
            }
            catch (Exception e)
            {
                WriteLog("Error in Start Mqtt: " + e.Message);
            }
        }

   



        /// <summary>
        /// Runs the listener on a background thread, so Start returns at once and the thread does
        /// not keep the process alive at shutdown.
        /// </summary>
        public void initialize()
        {
            try 
            {
                if (String.IsNullOrEmpty(ListeningPort)) ListeningPort = "3520";
                if (String.IsNullOrEmpty(ListeningAddress)) ListeningAddress = "0.0.0.0";

                WriteLog("Receiver class initalized");
                Thread InitializeUDPListenerThread = new Thread(InitializeUDPListener);
                InitializeUDPListenerThread.IsBackground = true;
                InitializeUDPListenerThread.Start();
            }
            catch (Exception ex)
            {
                WriteLog("Error in InitializeUDPListener: " + ex.Message);
            }
        }

        public void InitializeUDPListener()
        {
            WriteLog("Inside InitializeUDPListener");
            UdpClient Listener = null;
            try
            {
                // Binds the port on all local addresses; ListeningAddress only seeds the endpoint
                // passed to Receive, which overwrites it with each sender's address. It is parsed
                // before the port is bound, so an address that is no IP ends the listener at once.
                IPEndPoint InComingEndPoint = new IPEndPoint(IPAddress.Parse(ListeningAddress), Convert.ToInt32(ListeningPort));
                Listener = new UdpClient(Convert.ToInt32(ListeningPort));
                bool done = false;
                // Ages previousReceptions once a second on a timer thread.
                var timerPreviousReceptionHandliing = new System.Timers.Timer();
                timerPreviousReceptionHandliing.Enabled = true;
                timerPreviousReceptionHandliing.Interval = 1000;
                timerPreviousReceptionHandliing.Elapsed += timerPreviousReceptionHandliing_Tick;
                timerPreviousReceptionHandliing.Start();
                // Errors for a single datagram are logged in the inner catch, and the socket keeps
                // listening.
                while (!done)
                {

                    try
                    {


                        byte[] receivebyte = Listener.Receive(ref InComingEndPoint);
                        var ReceivedMessage = Encoding.UTF8.GetString(receivebyte, 0, receivebyte.Length);
                        WriteLog("");
                        WriteLog("ReceivedMessage: " + ReceivedMessage);
                        // Datagrams of four bytes or fewer are logged and dropped.
                        if (receivebyte.Length > 4)
                        {

                            // The timer thread changes the map too, so this check and add run under
                            // its lock. A repeat of known text is never forwarded, whichever branch it
                            // takes here. The timer removes an entry after its count passes 4, so a
                            // repeat is suppressed for about five to six seconds after the first
                            // copy.
                            lock (previousReceptions)
                            if (previousReceptions.ContainsKey(ReceivedMessage))
                            {
                                if (previousReceptions[ReceivedMessage] >= 60)
                                {
                                    continue;
                                }

                            }
                            else
                            {
                                // Above 30 entries, the new text is added and then the key the
                                // dictionary enumerates first is removed, so the map stays at
                                // about 31 entries.
                                if (previousReceptions.Count > 30)
                                {
                                    previousReceptions.Add(ReceivedMessage, 0);

                                    string firstKey = "";
                                    foreach (string key in previousReceptions.Keys)
                                    {
                                        firstKey = key;
                                        break;
                                    }
                                    if (!string.IsNullOrEmpty(firstKey))
                                    {
                                        previousReceptions.Remove(firstKey);
                                    }

                                }
                                else
                                {
                                    previousReceptions.Add(ReceivedMessage, 0);
                                }


                                // Parsing and publishing run on a separate background thread, so
                                // the socket is read again immediately.
                                var thread = new Thread(() => { this.DataReceived(ReceivedMessage); });
                                thread.IsBackground = true;
                                thread.Start();


                            }


                        }

                    }
                    catch (Exception e)
                    {
                        WriteLog("Error in UdpIdleReceive:" + e.Message);
                    }
                }

            }

            catch (Exception e)
            {
                // On a failure outside the loop after the port is bound, the socket is closed and
                // the method calls itself to start over. If parsing the address or the UdpClient
                // constructor threw, Listener is still null and no retry happens.
                WriteLog(e.Message);
                if (Listener != null)
                {
                    WriteLog("Closing Listener");
                    Listener.Close();
                    WriteLog("Listener closed");
                    Listener.Dispose();
                    Listener = null;
                    WriteLog("Reinitialising the listener");
                    InitializeUDPListener();
                }
            }
        }

        /// <summary>
        /// Parses the raw text with CallRecord and sends its name, number and line with the decoded
        /// client id; the start time passed is null.
        /// </summary>
        private void DataReceived(string ReceivedMessage)
        {
            try
            {
                CallRecord incomingCall = new CallRecord(ReceivedMessage, this._logger);

                WriteLog("invoking call recieved");
                _mqttClient.SendCallInfo(null, DateTime.UtcNow, incomingCall.Name, incomingCall.PhoneNumber, false, incomingCall.Line.ToString(), this._clientID);



            }
            catch (Exception e)
            {
                WriteLog("Error in herdit errpr" + e.Message);
                WriteLog("Error in herdit Stack" + e.StackTrace);
            }
        }
        /// <summary>
        /// Adds one to each entry per tick and removes an entry once its count is above 4; the keys
        /// are collected first because a dictionary cannot be changed while its keys are being
        /// enumerated. Trace: an entry added at 0 reaches 5 on the fifth tick and is removed on the
        /// sixth.
        /// </summary>
        private void timerPreviousReceptionHandliing_Tick(Object sender, EventArgs e)
        {
            lock (previousReceptions)
            try
            {
                if (previousReceptions.Count < 1) return;
                List<string> RowsToRemove = new List<string>();
                List<string> RowsToIncrease = new List<string>();

                foreach (string value in previousReceptions.Keys)
                {
                    if (previousReceptions[value] > 4)
                    {
                        RowsToRemove.Add(value);

                    }
                    else
                    {
                        RowsToIncrease.Add(value);
                    }
                }
                foreach (string value in RowsToIncrease)
                {
                    previousReceptions[value] = previousReceptions[value] + 1;
                }


                foreach (string value in RowsToRemove)
                {
                    previousReceptions.Remove(value);
                }

            }
            catch (Exception ex)
            {
                WriteLog("Error in timerPreviousReceptionHandliing_Tick: " + ex.Message);
                WriteLog("Error in timerPreviousReceptionHandliing_Tick StackTrace: " + ex.StackTrace);
            }
        }

        public void SetupLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Falls back to the console until Start has called SetupLogger.
        /// </summary>
        private void WriteLog(string msg)
        {
            if (_logger != null)
            {
                _logger.LogInformation(msg);
            }
            else
            {
                Console.WriteLine(msg);
            }
        }

        public IPhoneSystemSettings PhoneSettings { get; set; }
        public IPhoneWebSettings PhoneWebSettings { get; set; }
    }
}
