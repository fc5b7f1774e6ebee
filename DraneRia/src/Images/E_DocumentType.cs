/*
 * DICOM Structured Report document types. DT_invalid is 0, so an uninitialized field reads as
 * invalid; the remaining types count up from 1 in declaration order, so inserting a member shifts
 * every value after it.
 */
namespace DraneRia.Images
{
    public enum E_DocumentType
    {
        DT_invalid = 0,
        DT_BasicTextSR,
        DT_EnhancedSR,
        DT_ComprehensiveSR,
        DT_KeyObjectSelectionDocument,
        DT_MammographyCadSR,
        DT_ChestCadSR,
        DT_ColonCadSR,
        DT_ProcedureLog,
        DT_XRayRadiationDoseSR,
        DT_SpectaclePrescriptionReport,
        DT_MacularGridThicknessAndVolumeReport,
        DT_ImplantationPlanSRDocument
    }
}
