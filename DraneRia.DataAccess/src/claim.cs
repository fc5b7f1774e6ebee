/*
 * Plain field holder: int ProviderId, string ProviderNumber and one Codes string.
 */
namespace DraneRia.DataAccess
{
    public class Claim
    {

        public int ProviderId;
        public string ProviderNumber;
        public string Codes;
    }
}
