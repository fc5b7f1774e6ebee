namespace DraneRia.ViewModels
{
    /// <summary>
    /// Kind of a search tag (FilterElement). The four person strings take 10 to 13 in the order
    /// of SearchStringType.
    /// </summary>
    public enum FilterElementKind
    {
        DateEnum = 0,
        DateTime = 1,
        Emergency = 2,
        TeachingCollect = 3,
        SharedList = 4,
        Patient = 10,
        Referrer = 11,
        Radiologist = 12,
        Technician = 13,
        AccessionNumber = 20
    }
}
