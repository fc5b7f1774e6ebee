/*
 * Lookup lists of clinics, modalities, teaching collections and radiologists, along with the small
 * records they hold; Staff builds its display name from its name parts.
 */
namespace DraneRia.DataAccess
{
	public class Dictionaries
	{
		public Clinic[] Clinics;
		public Modality[] Modalities;
		public TeachingCollection[] TeachingCollection;
		public Staff[] Radiologists;
	}

	public class Clinic
	{
		public int Id;
		public string Name;
		public bool IsObsolete;

	}

	public class Staff
	{
		public int Id;
		public string FirstName;
		public string LastName;
		public string NamePrefix;
		/// <summary>
		/// Gives "LastName, FirstName", or LastName alone when FirstName is null or empty; for
		/// example, LastName "A" and FirstName "B" give "A, B".
		/// </summary>
		public string FullName { get { return LastName + (string.IsNullOrEmpty(FirstName) ? "" : ", " + FirstName); } }
		public string Phone;
	}

	public class ProcedureBodyPart
	{
		public int Id;
		public string Name;
	}

	public class Modality
	{
		public int Id;
		public string Name;
		public string Code;
		public bool IsHidden;
	}

	public class ProcedureReference
	{
		public int Id;
		public string Name;
	}
}
