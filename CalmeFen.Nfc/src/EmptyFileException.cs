using System;

namespace CalmeFen.Nfc
{
    /// <summary>
    /// This exception is thrown when attempting to open a file that is empty.
    /// </summary>
    public class EmptyFileException : Exception
    {
        // ------------------------------------------------
        #region Constructors
        // ------------------------------------------------

        public EmptyFileException(string fileName) : base($"The file '{fileName}' is empty which is not valid.")
        {

        }
        
        // ------------------------------------------------
        #endregion
        // ------------------------------------------------
    }
}
