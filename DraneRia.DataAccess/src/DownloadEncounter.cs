namespace DraneRia.DataAccess
{
    public class DownloadEncounter
    {
        /// <summary>
        /// Идентификатор Радиологии, которая скачивается, либо идентификатор самой подготовки
        /// </summary>
        public int Id;
        /// <summary>
        /// Флаг скачивания отчетов у 5 последних исследований пациента...
        /// </summary>
        public bool HistoryReports;
    }
}
