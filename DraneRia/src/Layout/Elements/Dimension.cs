
/*
 * Holds a column count and a row count. The constructor takes columns first, then rows.
 */
namespace DraneRia.Layout.Elements
{
    [System.Serializable]
    public class Dimension
    {
        public int Rows { get; set; }
        public int Columns { get; set; }

        public Dimension(int columns, int rows)
        {
            Rows = rows;
            Columns = columns;
        }
        /// <summary>
        /// The parameterless constructor lets serializers create an instance before setting its
        /// properties.
        /// </summary>
        public Dimension()
        {

        }
    }
}
