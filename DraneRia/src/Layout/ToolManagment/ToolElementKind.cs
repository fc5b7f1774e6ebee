/*
 * Kinds a tool element can be, with None first so that it is the zero default. Members have
 * implicit values, so inserting one shifts the numbers of every member after it;
 * VolumeROIGraphTool passes VolumeROITool to its base.
 */
namespace DraneRia.Layout.ToolManagment
{
    public enum ToolElementKind
    {
        None,
        PanTool,
        ZoomTool,
        MagnifyGlassTool,
        BrightnessContrastTool,
        WindowLevelTool,
        RulerTool,
        AngleTool,
        CobbAngleTool,
        PathLengthTool,
        CalibrationTool,
        ReimerTool,
        AcetabularIndexTool,
        SharpAngleTool,
        CenterEdgeAngleTool,
        DopplerVelocityTool,
        DopplerDecelerationTool,
        DopplerTraceTool,
        AreaVolumeTool,
        DopplerTimeTool,
        StackSeriesTool,
        StackFramesTool,
        EllipseTool,
        ArrowTool,
        TextTool,
        ProtocolScrollTool,
        Cursor3DTool,
        FusionTool,
        VolumeROITool
    }
}
