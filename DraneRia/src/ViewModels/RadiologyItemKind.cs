/*
 * Declares enumerations for radiology item sources, history view options, image grouping, audio
 * modes, report-bracket handling and search fields.
 */
using System;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// Each value is a distinct power of two, so kinds combine bitwise; for example Worklist |
    /// Search gives 5.
    /// </summary>
    [Flags]
    public enum RadiologyItemKind
    {
        Worklist = 1,
        ToSign = 2,
        Search = 4,
        Peer = 8,
        RadHistory = 16
    }
    [Flags]
    public enum HistoryViewConfigType
    {
        None = 0,
        Border = 1,
        Inverse = 2,
        Year = 4
    }

    public enum GroupImagesType
    {
        Series,
        Study,
        Modality
    }
    public enum AudioState
    {
        Stop,
        Play,
        Record
    }
    public enum RemoveReportBrackets
    {
        Ask,
        Remove,
        NoAction,
        Cancel
    }
    public enum SearchStringType
    {
        Patient,
        [System.ComponentModel.Description("Ref. physician")]
        Referrer,
        [System.ComponentModel.Description("Read. physician")]
        Radiologist,
        Technician
    }
}
