/*
 * Wraps one provider RadiologyItem for the study grids. Every shown column except
 * IsAddendumRequest is read from Data each time it is asked for. So Update can swap in fresh data
 * and raise one change notice with no name, which refreshes every column of the row. The row keeps
 * its DownloadInfo, IsSharedTaken and ExtData across updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// A study row (one encounter of the provider's lists) with the values the grids show.
    /// </summary>
    public class RadiologyItemModel : ListItemModel
    {
        public RadiologyItemModel(RadiologyItem data, bool isSharedTaken, RadiologyItemKind kind, DownloadState state)
        {
            Data = data;
            IsSharedTaken = isSharedTaken;
            Kind = kind;
            // DownloadInfo is built only here, so the download state survives later Update calls
            // for the same row.
            DownloadInfo = new DownloadInfoModel(data.Encounter.Id, state, true, false);
            // Cached rather than computed, so it is recomputed in Update. A null or empty request
            // list both give false.
            IsAddendumRequest = data.Encounter.AddendumRequests != null && data.Encounter.AddendumRequests.Any();
        }

        public RadiologyItem Data { get; private set; }

        /// <summary>
        /// The study was taken from a shared list into the user's worklist in this session.
        /// </summary>
        public bool IsSharedTaken { get; set; }

        public bool IsAddendumRequest { get; set; }

        /// <summary>
        /// Extra data of the opening row; a peer row puts the clicked procedure id here.
        /// </summary>
        public object ExtData { get; set; }

        public EncounterEmergencyStatus EmergencyCase
        {
            get { return Data.Encounter.EmergencyCase; }
            set
            {
                // Notifies only on a real change. The new value is written into Data's encounter,
                // so a later Update replaces it with whatever the refreshed data holds.
                if (Data.Encounter.EmergencyCase != value)
                {
                    Data.Encounter.EmergencyCase = value;
                    OnPropertyChanged("EmergencyCase");
                }
            }
        }

        public bool IsEmergency
        {
            // Any status other than Regular counts as an emergency.
            get { return Data.Encounter.EmergencyCase != EncounterEmergencyStatus.Regular; }
        }

        public string PatientName
        {
            get { return Data.Patient != null ? Data.Patient.FullName : string.Empty; }
        }

        public string PatientMRN
        {
            get { return Data.Patient != null ? Data.Patient.MedicalRecordNumber : string.Empty; }
        }

        public char PatientGender
        {
            get { return Data.Patient != null ? Data.Patient.Gender : ' '; }
        }

        public DateTime PatientBirthDate
        {
            get { return Data.Patient != null ? Data.Patient.DateOfBirth : DateTime.MinValue; }
        }

        /// <summary>
        /// Age at the encounter date: years, or months under 2 years, or days under 2 months
        /// ("45Y", "14M", "20D").
        /// </summary>
        public string PatientAge
        {
            get
            {
                // A missing patient or a DateTime.MinValue birth date (the value PatientBirthDate
                // uses for no patient) shows no age.
                if (Data.Patient == null || Data.Patient.DateOfBirth == DateTime.MinValue)
                    return string.Empty;
                DateTime birth = Data.Patient.DateOfBirth.Date;
                DateTime date = Data.Encounter.Date.Date;
                // Whole months, less one when the day of the month is not yet reached. Birth
                // 2020-03-15 and encounter 2022-03-10 give 24 + 0 - 1 = 23, which shows as "23M".
                // Birth 2024-01-20 and encounter 2024-03-05 give 1 month, which falls through to
                // days: "45D".
                int months = (date.Year - birth.Year) * 12 + date.Month - birth.Month - (date.Day < birth.Day ? 1 : 0);
                if (months >= 24)
                    return (months / 12) + "Y";
                if (months >= 2)
                    return months + "M";
                // Clamped to zero when the encounter date is before the birth date.
                return Math.Max(0, (int)(date - birth).TotalDays) + "D";
            }
        }

        public DateTime EncounterDate
        {
            get { return Data.Encounter.Date; }
        }

        public string Clinic
        {
            get { return Data.Encounter.Clinic != null ? Data.Encounter.Clinic.Name : string.Empty; }
        }

        public string Modality
        {
            // Procedures without a modality are skipped and repeated codes are shown once, so CT,
            // CT, MR shows as "CT, MR".
            get { return string.Join(", ", Data.Encounter.Procedures.Where(t => t.Modality != null).Select(t => t.Modality.Code).Distinct()); }
        }

        public string Service
        {
            get { return string.Join(", ", Data.Encounter.Procedures.Select(t => t.Title)); }
        }

        public string AccessionNumber
        {
            get { return string.Join(", ", Data.Encounter.Procedures.Select(t => t.AccessionNumber)); }
        }

        public string ReferringPhysician
        {
            get { return Data.Encounter.ReferingPhysician != null ? Data.Encounter.ReferingPhysician.FullName : string.Empty; }
        }

        public List<EncounterNote> Notes
        {
            get { return Data.Encounter.Notes; }
        }

        /// <summary>
        /// Replaces the encounter data after a worklist refresh, keeping the row.
        /// </summary>
        public void Update(RadiologyItem data)
        {
            Data = data;
            IsAddendumRequest = data.Encounter.AddendumRequests != null && data.Encounter.AddendumRequests.Any();
            // A null property name tells bindings that every property of the row changed.
            OnPropertyChanged(null);
        }
    }
}
