/*
 * Patient identity, demographics and record numbers, with a display name built from LastName and
 * FirstName.
 */
using System;

namespace DraneRia.DataAccess
{
    public class Patient
    {
        public int Id;

        public string FirstName;
		public string LastName;
		/// <summary>
		/// When FirstName is null or empty this is LastName alone; otherwise it is "LastName,
		/// FirstName".
		/// </summary>
		public string FullName { get { return LastName + (string.IsNullOrEmpty(FirstName) ? "" : ", " + FirstName); } }
		public char Gender; // "Male","Female","Other","Unknown"
        public DateTime DateOfBirth;
        public string InsuranceNumber;
        public string MedicalRecordNumber;
    }
}
