/*
 * Plain data holder with three public fields and no behavior.
 */
namespace ObnoRa.Client.Classes
{
    public class Claim
    {
        public int ProviderId;
        public string ProviderNumber;
        /// <summary>
        /// Left null until a caller assigns it.
        /// </summary>
        public string[] Codes;
    }
}
