/*
 * A reading team; Title falls back to "Shared worklist " plus Id when Name is empty.
 */
namespace DraneRia.DataAccess
{
    public class ReadingTeam
    {
        public int Id;

        public string Name;
		public string Title => !string.IsNullOrEmpty(Name) ? Name : "Shared worklist " + Id;

		public bool IsUserGroup;
	}
}
