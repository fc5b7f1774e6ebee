namespace DraneRia.ViewModels
{
    /// <summary>
    /// Holds a name together with its values as one string.
    /// </summary>
    public class BillingItem
    {
        public BillingItem()
        {
        }

        /// <summary>
        /// One line of the billing panel, "Name: values"; a line without a colon is all name.
        /// </summary>
        public BillingItem(string panelInfo)
        {
            int i = (panelInfo ?? string.Empty).IndexOf(':');
            Name = i >= 0 ? panelInfo.Substring(0, i).Trim() : panelInfo;
            Values = i >= 0 ? panelInfo.Substring(i + 1).Trim() : string.Empty;
        }

        public string Name { get; set; }

        public string Values { get; set; }
    }
}
