using Garvaria.Core.DatabaseModels;
using System;
using System.Collections.Generic;

namespace Garvaria.Core
{
    /// <summary>
    /// Payload of the client add and bulk add messages.
    /// </summary>
    public class RequestData
    {
        public string ClientId { get; set; }
        public List<PhoneClient> Data { get; set; }
    }

    /// <summary>
    /// Payload of the incoming call message.
    /// </summary>
    public class IncomingCallMQTT
    {
        public DateTime? _startTime { get; set; }
        public DateTime? _endTime { get; set; }
        public Guid Guid { get; set; }
        public string CallerID { get; set; }
        public string ClientID { get; set; }
        public string Line { get; set; }
        public string Number { get; set; }
    }
}
