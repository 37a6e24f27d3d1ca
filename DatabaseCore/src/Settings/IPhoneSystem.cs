/*
 * Declares a phone system that raises events for incoming and missed calls and exposes a name, an
 * id and two settings objects. Neither settings interface declares any members.
 */
using System;

namespace Garvaria.Core.Settings
{
    /// <summary>
    /// A phone system that reports calls.
    /// </summary>
    public interface IPhoneSystem
    {
        delegate void Calldelegate(object sender, EventArgs e);

        delegate void MissedCalldelegate(object sender, EventArgs e);

        event Calldelegate IncomingCall;

        event MissedCalldelegate MissedCall;

        string Name { get; }

        Guid Id { get; }

        IPhoneSystemSettings PhoneSettings { get; set; }

        IPhoneWebSettings PhoneWebSettings { get; set; }
    }

    public interface IPhoneSystemSettings
    {
    }

    public interface IPhoneWebSettings
    {
    }
}
