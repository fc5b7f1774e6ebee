namespace DraneRia.Images
{
    /// <summary>
    /// One graphic layer of a presentation state (0070,0060 item): name, description and order.
    /// </summary>
    public class DicomGraphLayer
    {
        public string Name;
        public string Description;
        public int Order;
    }
}
