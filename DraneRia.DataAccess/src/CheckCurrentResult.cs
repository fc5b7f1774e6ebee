
/*
 * Plain field holder pairing a RadiologyItem with a long FileCheckSum.
 */
namespace DraneRia.DataAccess
{
    public class CheckCurrentResult
    {
        public RadiologyItem Data;
        public long FileCheckSum;
    }
}
