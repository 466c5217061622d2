// Stand-in for the maker's licence web service, which cannot be reached here: every call refuses
// with an "ERR=" reply, which its callers show as a failure.
namespace BrabeRa.eu.torlevik.webservice
{
    using System.Text;

    public class ServiceTorlevik
    {
        private const string Refusal = "ERR=The licence service is not available.";

        public string TestLicence(string owner, string product, string serial, string hash)
        {
            return Refusal;
        }

        public byte[] GetCertifSsl(string request)
        {
            return Encoding.UTF8.GetBytes(Refusal);
        }

        public byte[] GetLastCertifSsl(string serial, string hash)
        {
            return Encoding.UTF8.GetBytes(Refusal);
        }
    }
}
