using System;

namespace CyveRia
{
    /// <summary>
    /// Interop wrapper for scripting (mutli-arg) function return values
    /// </summary>
    public class ScriptingArray
    {
        /// <summary>
        /// Wrapped array of return values
        /// </summary>
        private readonly object[] _array;

        /// <summary>
        /// Length of array (JavaScript style)
        /// </summary>
        public int Length => Count;

        /// <summary>
        /// Number of elements in the array
        /// </summary>
        public int Count
        {
            get { return _array.Length; }
        }

        /// <summary>
        /// Wrap a return value array
        /// </summary>
        /// <param name="array">Array of return values</param>
        public ScriptingArray( object[] array )
        {
            if ( array == null )
            {
                // Null is rejected here, so every later read of the wrapped array can assume it
                // exists.
                throw new ArgumentNullException( nameof( array ) );
            }

            // The caller's array is stored as given, so later changes to it show through this
            // wrapper.
            _array = array;
        }

        /// <summary>
        /// JavaScript compatible access method
        /// </summary>
        /// <param name="index">Index of value to get</param>
        /// <returns><paramref name="index" />th element in array</returns>
        public object GetAt( int index )
        {
            return Get( index );
        }

        /// <summary>
        /// Alternative to C# array indexing, since indexers can't be used
        /// </summary>
        /// <param name="index">Index of value to get</param>
        /// <returns><paramref name="index" />th element in array</returns>
        public object Get( int index )
        {
            object[] array = _array;
            // An index outside 0..Count-1 throws IndexOutOfRangeException rather than returning
            // null.
            return array?[ index ];
        }

        /// <summary>
        /// JavaScript compatible array to string conversion
        /// </summary>
        /// <returns>String representing array in comma separated form</returns>
        public override string ToString()
        {
            // Null elements come out as empty strings, so { 1, null, 3 } gives "1,,3".
            return string.Join( ",", _array );
        }
    }
}
