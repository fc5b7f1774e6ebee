/*
 * Identifies the interactive tool active on a tile, with None = 0 meaning no tool. The numbers do
 * not line up with ShortCutOperation: RulerTool is 6 while ShortCutOperation.Ruler is 2. Convert
 * between the two enums with an explicit mapping, not a cast.
 */
namespace DraneRia.Layout
{
    public enum ToolElementKind
    {
        None=0,
        PanTool=1,
        ZoomTool=2,
        MagnifyGlassTool=3,
        BrightnessContrastTool=4,
        WindowLevelTool=5,
        RulerTool=6,
        AngleTool=7,
        CobbAngleTool=8,
        PathLengthTool=9,
        CalibrationTool = 10,
        ReimerTool=11,
        AcetabularIndexTool= 12,
        SharpAngleTool=13,
        CenterEdgeAngleTool=14,
        DopplerVelocityTool=15,
        DopplerDecelerationTool=16,
        DopplerTraceTool=17,
        AreaVolumeTool=18,
        DopplerTimeTool=19,
        StackSeriesTool=20,
        StackFramesTool=21,
        EllipseTool=22,
        ArrowTool=23,
        TextTool=24,
        ProtocolScrollTool=25,
        Cursor3DTool = 26,
        FusionTool =27,
        VolumeROITool=28
    }
}
