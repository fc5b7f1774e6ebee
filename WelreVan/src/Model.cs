namespace DraneRia.DataAccess.Model
{
    // Sent by name in the message files to the reporting program.
    public enum CloseReportOption
    {
        Save,
        Discard
    }

    public enum MessageDialogType
    {
        Information,
        Warning,
        Error
    }
}
