/*
 * Model types of the database contract. The service reads none of their members, so they stay
 * empty here.
 */
namespace Garvaria.Core.Models
{
    public class Licensing { }

    public class Client { }

    public class ClientCSV { }

    public class CallHistory { }

    public class ClientLocation { }

    public class ClientPhoneSystemInstance { }

    public class PhoneSystem { }

    public class SyncAgent { }

    public class CRMSettings { }

    public class TextMessageTemplate { }
}

namespace Garvaria.Core.settings.PhoneWorker
{
    public class PhoneSystemSettings { }
}

namespace Garvaria.Core.Models.Report
{
    public class CallsByDayReportModel { }

    public class CallsByHourReportModel { }
}
