/*
 * Holds one practice client's name and phone numbers as a sync client read them. Every member is a
 * plain string property, and which ones get filled depends on the practice software that was read.
 */
namespace Garvaria.Core.DatabaseModels
{
    /// <summary>
    /// One practice client with the phone numbers a sync client read for it.
    /// </summary>
    public class PhoneClient
    {
        public string ClientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string CellPhone { get; set; }
        public string CellPhone2 { get; set; }
        public string SpouseCell { get; set; }
        public string FaxNo { get; set; }
        /// <summary>
        /// The Cornerstone and Impromed sync clients put numbers that fit no named field into
        /// USERDEF1 to USERDEF5.
        /// </summary>
        public string USERDEF1 { get; set; }
        public string USERDEF2 { get; set; }
        public string USERDEF3 { get; set; }
        public string USERDEF4 { get; set; }
        public string USERDEF5 { get; set; }
    }
}
