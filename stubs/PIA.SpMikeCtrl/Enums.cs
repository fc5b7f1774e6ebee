// Stand-in for the enums of the SpeechMike SDK's interop assembly PIA.SpMikeCtrl: the members the viewer uses.
namespace PIA.SpMikeCtrl
{
    /// <summary>
    /// A SpeechMike button event; spmcdevNone (0) is "no button".
    /// </summary>
    public enum spmControlDeviceEvent
    {
        spmcdevNone = 0,
        spmcdevF1,
        spmcdevF2,
        spmcdevF3,
        spmcdevF4,
        spmcdevF11,
        spmDevEvtRecord,
        spmDevEvtRecordReleased,
        spmDevEvtPlay,
        spmDevEvtPlayReleased,
        spmDevEvtStop,
        spmDevEvtStopReleased,
        spmDevEvtRecordToggle,
        spmDevEvtRecordToggleReleased,
        spmDevEvtPlayToggle,
        spmDevEvtPlayToggleReleased,
        spmDevEvtAdvanceBack,
        spmDevEvtAdvanceBackReleased,
        spmDevEvtAdvanceForward,
        spmDevEvtAdvanceForwardReleased,
    }

    public enum spmLEDState
    {
        spmLEDStateOff = 0,
        spmLEDStateOn,
    }

    public enum spmLEDColor
    {
        spmLEDColorRGB = 0,
    }
}
