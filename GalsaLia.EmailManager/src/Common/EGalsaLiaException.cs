/*
 * Application-specific exception type that only passes a message to Exception.
 */
using System;

namespace GalsaLia.EmailManager.Common
{
    public class EGalsaLiaException : Exception
    {
        public EGalsaLiaException(string message) : base(message)
        {
        }
    }
}
