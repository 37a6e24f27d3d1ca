using System.Text.RegularExpressions;

namespace RalsaVex.CallerIDBox
{
    /// <summary>
    /// One call record of a caller-ID unit, as its datagram carries it after the "$":
    /// line, I or O, S or E, duration, checksum, ring type, date, time, number and a name padded to
    /// 15 characters, for example "01 I S 0000 G A1 12/18 09:32 AM 770-263-7111 JOHN SMITH     ".
    /// </summary>
    public class CallRecord
    {
        private static readonly Regex RecordPattern = new Regex(
            @"\$(\d{2}) [IO] [SE] \d{4} [GB] \S+ \d{2}/\d{2} \d{2}:\d{2} [AP]M (\S+) (.*)$",
            RegexOptions.Singleline);

        public int Line { get; }

        public string PhoneNumber { get; }

        public string Name { get; }

        /// <summary>
        /// Throws a FormatException for text that is no call record, such as a unit's shorter
        /// detail records.
        /// </summary>
        public CallRecord(string text, ILogger logger)
        {
            var match = RecordPattern.Match(text ?? "");
            if (!match.Success)
            {
                throw new FormatException("Not a call record: " + text);
            }
            Line = int.Parse(match.Groups[1].Value);
            PhoneNumber = match.Groups[2].Value;
            Name = match.Groups[3].Value.Trim();
            logger?.LogInformation("Call record on line {Line} from {PhoneNumber} {Name}", Line, PhoneNumber, Name);
        }
    }
}
