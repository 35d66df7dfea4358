using System;

namespace Common.Email
{
    /// <summary>
    /// Thrown by <see cref="OutlookMailer"/> when Outlook is missing or the mail cannot be sent.
    /// </summary>
    public class OutlookException : Exception
    {
        public OutlookException(string message) : base(message)
        {
        }
    }
}
