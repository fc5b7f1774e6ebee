/*
 * Kinds of drawn annotation or measurement. None is 0 and Custom is 1; the named tools follow from
 * 2.
 */
namespace DraneRia.Images
{
    public enum AnnotationGroup
    {
        None,
        Custom,
        AcetabularIndex,
        Angle,
        AreaVolume,
        Arrow,
        CenterEdgeAngle,
        CobbAngle,
        DopplerDeceleration,
        DopplerTime,
        DopplerTrace,
        DopplerVelocity,
        PathLength,
        Reimer,
        Ruler,
        SharpAngle
    }
}
