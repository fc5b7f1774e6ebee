/*
 * DICOM SR content item value types, from text and codes through coordinates and references to
 * containers. VT_invalid is 0, so it is the unset value.
 */
namespace DraneRia.Images
{
    public enum E_ValueType
    {
        VT_invalid = 0,
        VT_Text,
        VT_Code,
        VT_Num,
        VT_DateTime,
        VT_Date,
        VT_Time,
        VT_UIDRef,
        VT_PName,
        VT_SCoord,
        VT_SCoord3D,
        VT_TCoord,
        VT_Composite,
        VT_Image,
        VT_Waveform,
        VT_Container,
        VT_byReference
    }
}
