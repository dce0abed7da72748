using System;

namespace Babbel.Services
{
    /// <summary> An error of the device, of its link or of a file, as a BrateviaError. </summary>
    public class BabbelException : Exception
    {
        /// <summary> The error it was thrown with. </summary>
        public BrateviaError Error { get; }

        /// <summary>
        /// The message is the enum name, which is also GetMessage's fallback text.
        /// </summary>
        public BabbelException(BrateviaError error) : base(error.ToString())
        {
            Error = error;
        }
    }
}
