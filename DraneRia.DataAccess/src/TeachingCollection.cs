/*
 * A teaching collection, identified by Id and holding a display name.
 */
namespace DraneRia.DataAccess
{
    public class TeachingCollection
    {
        public int Id;

        public string Name;
    }
}
