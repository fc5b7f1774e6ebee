namespace DraneRia.ViewModels
{
    /// <summary>
    /// Holds a name together with its values as one string.
    /// </summary>
    public class BillingItem
    {
        public string Name { get; set; }

        public string Values { get; set; }
    }
}
