using System;

namespace VD.Core.ErrorManagement
{
    /// <summary>
    /// An error whose message is meant for the user.
    /// </summary>
    [Serializable]
    public class TelmeLinException : Exception
    {
        public TelmeLinException(string message) : base(message)
        {
        }

        public TelmeLinException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A licence key was refused.
    /// </summary>
    [Serializable]
    public class InvalidLicenseException : TelmeLinException
    {
        public InvalidLicenseException(string message) : base(message)
        {
        }

        public InvalidLicenseException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A video site answered with an error or with a page that could not be understood.
    /// </summary>
    [Serializable]
    public class VideoServerException : Exception
    {
        public VideoServerException(string message) : base(message)
        {
        }

        public VideoServerException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
