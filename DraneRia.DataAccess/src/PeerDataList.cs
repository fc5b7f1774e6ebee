using System;

namespace DraneRia.DataAccess
{
	/// <summary>
	/// Один пир ассесмент
	/// </summary>
	public class PeerListItem
	{
		public int ProcedureId;
		public PeerStatus	Status;
		/// <summary>
		/// Nullable, so a review can exist before a reviewer or reviewee is set; the Str fields
		/// carry the names to display.
		/// </summary>
		public int? ReviewerId;
		public int? RevieweeId;
		public string ReviewerStr;
		public string RevieweeStr;
		public string Payload;
		public PeerScore	Score;
		public DateTime? ScoreDate;
	}

	/// <summary>
	/// Список всех итемов по которым у пользователя есть информация, для отображения
	/// гридов...
	/// </summary>
	public class PeerDataList
	{
		/// <summary>
		/// Encounters and peer items both go to the grids.
		/// </summary>
		public RadiologyItem[]	Encounters;
		public PeerListItem[]	PeerItems;
	}

	public class QualityReviewData
	{
		/// <summary>
		/// Null when no technician is assigned to the review.
		/// </summary>
		public int? TechnicianId;

		public ReviewScore	Score;

		public string Feedback;
	}
}
