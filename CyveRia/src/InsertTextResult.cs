namespace CyveRia
{
    public class InsertTextResult
    {
        private Context _originalContext;

        /// <summary>
        /// Contexto semantico original previo a la insercion
        /// Solo se completa para editores que implemntan el comando getsemanticcontext
        /// </summary>
        public Context OriginalContext
        {
            get => _originalContext;
            // Assigning null stores a fresh empty Context, so after any assignment
            // IsOriginalContextSupported is true.
            set => _originalContext = value == null ? new Context() : value;
        }

        /// <summary>
        /// Devuelve true si el editor implementa comandos de contexto semantico
        /// Las aplicaciones legacy devuelven false.
        /// </summary>
        public bool IsOriginalContextSupported => _originalContext != null;

        /// <summary>
        /// Texto insertado
        /// </summary>
        public string InsertedText;

        /// <summary>
        /// Contexto semantico resultante luego de la insercion del texto
        /// Solo se completa para editores que implemntan el comando getsemanticcontext
        /// </summary>
        public Context Context;

        /// <summary>
        /// OriginalContext stays null here, so a new result reports no original-context support
        /// until it is set.
        /// </summary>
        public InsertTextResult()
        {
            Context = new Context();
            InsertedText = string.Empty;
        }
    }
}
