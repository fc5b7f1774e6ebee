using System;

namespace DraneRia.DataAccess
{
	public class FileSpec
	{
		public long FileId;
		public DateTime CreateDate;
		public bool IsDocument;

		/// <summary>
		/// Для документов - путь к файлу rtf
		/// Для файлов звуковых взависимости от доступа - prepared file (alaw) с path или file stream в во внутреннем источнике
		/// </summary>
		public string FilePath;
		public FileType DocType;
		public DocumentStatus DocumentStatus;
		public DateTime? StatusTime;
		public Staff Radiologist;
		public int FileEncounterId;
		public int[] ProcedureIds;
	}

	/// <summary>
	/// Видео файлы пациента
	/// </summary>
	public class EncounterFiles
	{
		/// <summary>
		/// Потоки или пути к файлам для обработки
		/// </summary>
		public FileSpec[]	Files;

		/// <summary>
		/// MD5 от всей информации в потоках или путях...
		/// </summary>
		public long CheckSum;
	}
}
