using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaLia.EmailManager.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        ///     Format inner exceptions in a nice readable way, of exceptions thrown inside a task, use AggregateException as its
        ///     the root exception. Could also use .InnerException to get the exception thrown in the task.
        /// </summary>
        public static string Format(this Exception exception, bool includeStackTrace = true)
        {
            var sb = new StringBuilder();
            // Lookup is by exact type. Subclasses fall back to the Exception formatter.
            if (_formatters.TryGetValue(exception.GetType(), out var format))
            {
                format(sb, exception, includeStackTrace);
            }
            else
            {
                _formatters[typeof(Exception)].Invoke(sb, exception, includeStackTrace);
            }
            return sb.ToString();
        }

        private static readonly IDictionary<Type, Action<StringBuilder, Exception, bool>> _formatters = new Dictionary<Type, Action<StringBuilder, Exception, bool>>
        {
            { typeof(Exception), Format}       
        };

        /// <summary>
        /// Writes "Type: message", then the optional stack trace, then each inner exception
        /// recursively, separated by a blank line.
        /// </summary>
        private static void Format(StringBuilder sb, Exception exception, bool includeStackTrace)
        {
            sb.Append(exception.GetType().Name);
            sb.Append(": ");
            sb.AppendLine(exception.Message);

            if (includeStackTrace)
            {
                sb.AppendLine(exception.StackTrace);
            }

            if (exception.InnerException != null)
            {
                sb.AppendLine();
                Format(sb, exception.InnerException, includeStackTrace);
            }
        }
        
        /// <summary>
        ///     Scan through nested exceptions until one without an InnerException is found and return its message
        /// </summary>
        public static string InnermostExceptionMessage(this Exception exception)
        {
            // A null exception yields an empty string.
            if (exception == null)
            {
                return string.Empty;
            }

            if (exception.InnerException != null)
            {
                return InnermostExceptionMessage(exception.InnerException);
            }

            return exception.Message;
        }
    }
}
