namespace DraneRia.DataAccess
{
	/// <summary>
	/// Представляет один документ 
	/// </summary>
	public class DocumentData
	{
		/// <summary>
		/// Id документа, никогда не передается с сервера, используется для сохранения заметок и аддендума
		/// </summary>
		public int? DocumentId;

		/// <summary>
		/// Id формы
		/// </summary>
		public int FormId;

		/// <summary>
		/// Флаг того что это эддендум
		/// </summary>
		public bool IsAddendum;

		/// <summary>
		/// Текст 
		/// </summary>
		public string TextData;

		/// <summary>
		/// Рисунок в формате FDF
		/// </summary>
		public string DrawData;

		/// <summary>
		/// Отмененный документ, служебный флаг. не передается с сервера...
		/// </summary>
		public bool Canceled;
	}
}
