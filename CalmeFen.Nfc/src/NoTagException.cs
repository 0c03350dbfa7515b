using System;

namespace CalmeFen.Nfc
{
    /// <summary>
    /// This exception is thrown when the user attempts a tag operation but has not placed a tag
    /// on the reader.
    /// </summary>
    class NoTagException : Exception
    {
        // ------------------------------------------------
        #region Constructors
        // ------------------------------------------------

        public NoTagException(string message) : base(message)
        {

        }
        
        // ------------------------------------------------
        #endregion
        // ------------------------------------------------
    }
}
