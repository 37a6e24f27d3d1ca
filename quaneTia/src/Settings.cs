/*
 * The service's appsettings.json as the configurator writes and reads it: CRMSettings:CRM,
 * CRMSettings:AVIMark:Path, PhoneSettings:PhoneSystem, ConnectionSecret:Key and the rest.
 */
namespace frmServiceConfigurator.Settings;

/// <summary>
/// Each member other than None has a settings class of the same name below, held in CRMSettings.
/// </summary>
public enum CRM
{
    None,
    AVIMark,
    Cornerstone,
    Impromed
}

public enum PhoneSystem
{
    None,
    CallerIDBox
}

public class Root
{
    public CRMSettings CRMSettings { get; set; }
    public PhoneSettings PhoneSettings { get; set; }
    public ConnectionSecretConfig ConnectionSecret { get; set; }
}

public class CRMSettings
{
    /// <summary>
    /// Held as text, not as the CRM enum, so a name that matches no member is kept as written.
    /// </summary>
    public string CRM { get; set; }
    public AVIMark AVIMark { get; set; }
    public Cornerstone Cornerstone { get; set; }
    public Impromed Impromed { get; set; }
}

public class AVIMark
{
    public string Path { get; set; }
    public string NetworkUsername { get; set; }
    public string NetworkPassword { get; set; }
}

public class Cornerstone
{
    public string Server { get; set; }
    public string UID { get; set; }
    public string PWD { get; set; }
}

public class Impromed
{
    public string Server { get; set; }
    public string Database { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}

public class PhoneSettings
{
    public string PhoneSystem { get; set; }
    public CallerIdBox CallerIDBox { get; set; }
}

public class CallerIdBox
{
    public string ListeningIP { get; set; }
    /// <summary>
    /// A string like the rest, so a port that is not a number is not caught when the settings are
    /// read.
    /// </summary>
    public string ListeningPort { get; set; }
}

public class ConnectionSecretConfig
{
    /// <summary>
    /// The test helpers fill this with Base64 of UTF-8 JSON holding ClientId, LocationId, UserName,
    /// Password and Broker.
    /// </summary>
    public string Key { get; set; }
}
