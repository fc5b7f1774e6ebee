using System;

namespace DraneRia.DataAccess
{
	/// <summary>
	/// Типизированный отчет 
	/// </summary>
	public class TypedReport
	{
		/// <summary>
		/// ИД Обработки
		/// </summary>
		public long Id;

		/// <summary>
		/// "С какого пришлось документа"
		/// </summary>
		public int EncounterId;

		/// <summary>
		/// Типизировался ли передаваемый документ на сервере для получения актуального состояния, и документа поиска
		/// </summary>
		public bool IsTyped;

		/// <summary>
		/// "Дата Создания Звука"
		/// </summary>
		public DateTime CreateDate;

		/// <summary>
		/// Текст
		/// </summary>
		public string TextData;

		/// <summary>
		/// Статус дата для документов
		/// </summary>
		public DocumentStatus Status;

		/// <summary>
		/// Статус дата для документов
		/// </summary>
		public DateTime? StatusTime;

		public Staff Radiologist;
	}
}
