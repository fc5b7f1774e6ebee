/*
 * Lookup records that pair an integer Id with display data, gathered into Dictionaries, which
 * holds one array per kind. Radiologists and Technicians both use Staff, so one record type serves
 * both lists.
 */
namespace ObnoRa.Client.Classes
{
    public class Clinic
    {
        public int Id;
        public string Name;
        public bool IsObsolete;
    }

    public class Modality
    {
        public int Id;
        public string Name;
        public string Code;
        public bool IsHidden;
    }

    public class TeachingCollection
    {
        public int Id;
        public string Name;
    }

    public class ReadingTeam
    {
        public int Id;
        public string Name;
        public bool IsUserGroup;
    }

    public class Staff
    {
        public int Id;
        public string FirstName;
        public string LastName;
        public string NamePrefix;
        public string Phone;
    }

    public class ProcedureReference
    {
        public int Id;
        public string Name;
        public int[] PartsIds;
    }

    /// <summary>
    /// Each array defaults to null, and under NullValueHandling.Ignore a null array is left out of
    /// the JSON rather than written as null.
    /// </summary>
    public class Dictionaries
    {
        public Clinic[] Clinics;
        public Modality[] Modalities;
        public TeachingCollection[] TeachingCollections;
        public Staff[] Radiologists;
        public ReadingTeam[] ReadingTeams;
        public Staff[] Technicians;
    }
}
