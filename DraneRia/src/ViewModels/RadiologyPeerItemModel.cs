/*
 * Presents one peer-review entry for a radiology item: patient and encounter details come from the
 * parent item, and review status, reviewer, score and comment text come from the PeerListItem. The
 * matching procedure is found by id in the parent encounter's procedures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DraneRia.Layout;
using DraneRia.Utils;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    public class RadiologyPeerItemModel : ListItemModel
    {
        public RadiologyPeerItemModel(RadiologyItemModel data, PeerListItem peerItem)
        {
            Kind = RadiologyItemKind.Peer;
            DownloadInfo = data.DownloadInfo;
            Parent = data;
            PeerData = peerItem;
            // Null when no procedure in the parent encounter has the peer item's procedure id;
            // Modality, Service and AccessionNumber read through this value.
            Procedure = Parent.Data.Encounter.Procedures.FirstOrDefault(t => t.Id == PeerData.ProcedureId);
        }

        public RadiologyItemModel Parent { get; private set; }

        public PeerListItem PeerData { get; private set; }

        public Procedure Procedure { get; private set; }

        public EncounterEmergencyStatus EmergencyCase
        {
            get
            {
                return Parent.EmergencyCase;
            }
        }

        /// <summary>
        /// Overwrites every review field in place on the shared PeerListItem, so other holders of
        /// that object see the new values.
        /// </summary>
        public void Update(PeerStatus status, int? reviewerId, string reviewerStr, int? revieweeId, string revieweeStr, string payload, PeerScore score, DateTime? scoreDate)
        {
            PeerData.Status = status;
            PeerData.ReviewerId = reviewerId;
            PeerData.RevieweeId = revieweeId;
            PeerData.ReviewerStr = reviewerStr;
            PeerData.RevieweeStr = revieweeStr;
            PeerData.Payload = payload;
            PeerData.Score = score;
            PeerData.ScoreDate = scoreDate;
            // Passes null as the property name, which under the INotifyPropertyChanged convention
            // means all properties have changed.
            OnPropertyChanged(null);
        }

        public String PatientAge
        {
            get
            {
                return Parent.PatientAge;
            }
        }

        public DateTime PatientBirthDate
        {
            get
            {
                return Parent.PatientBirthDate;
            }
        }

        public DateTime EncounterDate
        {
            get
            {
                return Parent.EncounterDate;
            }
        }

        public List<EncounterNote> Notes
        {
            get
            {
                return Parent.Notes;
            }
        }

        public bool ReadOnly
        {
            get
            {
                // Read-only once the review has left NewReview. With full peer-list access, a new
                // review is also read-only when it has a reviewer other than the current user.
                // Example: reviewer 7 and user 9 gives read-only; no reviewer leaves it editable.
                return PeerData.Status != PeerStatus.NewReview || (AppManager.Instance.MainViewerModel.PeerList.IsFullAccess && PeerData.ReviewerId.HasValue && PeerData.ReviewerId.Value != (Application.Current as App).User.StaffId);
            }
        }

        public PeerStatus Status
        {
            get
            {
                return PeerData.Status;
            }
        }

        public string StatusText
        {
            get
            {
                return InternalUtils.GetDescription(PeerData.Status);
            }
        }

        public string Payload
        {
            get
            {
                return PeerData.Payload;
            }
        }

        public string Reviewer
        {
            get
            {
                return PeerData.ReviewerStr;
            }
        }

        public string Reviewee
        {
            get
            {
                return PeerData.RevieweeStr;
            }
        }

        public String Modality
        {
            get
            {
                return Procedure.Modality.Code;
            }
        }

        public String Service
        {
            get
            {
                return Procedure.Title;
            }
        }

        public String AccessionNumber
        {
            get
            {
                return Procedure.AccessionNumber;
            }
        }

        public PeerScore Score
        {
            get
            {
                return PeerData.Score;
            }
        }

        public string ScoreText
        {
            get
            {
                // The score description, followed by " - " and the score date as day-month-year
                // when a date is set.
                return InternalUtils.GetDescription(PeerData.Score) + (PeerData.ScoreDate.HasValue ? " - " + PeerData.ScoreDate.Value.ToString("dd-MMM-yyyy") : "");
            }
        }
    }
}
