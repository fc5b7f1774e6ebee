namespace CyveRia
{
    /// <summary>
    /// Every text property setter turns null into an empty string, so readers never need a null
    /// check; a new instance starts with all four empty.
    /// </summary>
    public class Context
    {
        private string _left = string.Empty;
        private string _right = string.Empty;
        private string _selected = string.Empty;
        private string _selectable = string.Empty;

        /// <summary>
        /// Texto a la izquierda de la selección
        /// </summary>
        public string Left
        {
            get => _left;
            // Null becomes empty here, so Left can be concatenated or measured without a guard.
            set => _left = value == null ? string.Empty : value;
        }

        /// <summary>
        /// Texto a la derecha de la selección
        /// </summary>
        public string Right
        {
            get => _right;
            set => _right = value == null ? string.Empty : value;
        }

        /// <summary>
        /// Texto seleccionado
        /// </summary>
        public string Selected
        {
            get => _selected;
            set => _selected = value == null ? string.Empty : value;
        }

        /// <summary>
        /// Texto seleccionable
        /// </summary>
        public string Selectable
        {
            get => _selectable;
            set => _selectable = value == null ? string.Empty : value;
        }

        public Context()
        {

        }

    }
}
