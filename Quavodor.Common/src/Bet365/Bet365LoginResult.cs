/*
 * Receives the login response deserialized from JSON. Login reads authenticationStatus,
 * standardAtTkn and deviceId from it.
 */
namespace Quavodor.Common.Bet365
{
    public class Bet365LoginResult
    {
        public string txtLH { get; set; }
        public string txtTS { get; set; }
        public string txtLS { get; set; }
        public string txtLUN { get; set; }
        public string txtIT { get; set; }
        public string txtdbID { get; set; }
        public string txtSA { get; set; }
        public string txtLHV2 { get; set; }
        public string standardAtTkn { get; set; }
        public string standardAtTknExpires { get; set; }
        public string uqid { get; set; }
        public string countryCode { get; set; }
        public string authenticationStatus { get; set; }
        public string sessionId { get; set; }
        public string deviceId { get; set; }
        public string txtSTKN { get; set; }
        public bool secondaryAuth { get; set; }
        public bool kyc { get; set; }
        public int kycPageId { get; set; }
    }
}
