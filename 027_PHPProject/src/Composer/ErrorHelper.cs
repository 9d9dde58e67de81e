/*
 * Flattens an exception and its chain of inner exceptions into text, one message per
 * CRLF-terminated line, with a "Caused by:" line before each inner message.
 */
using System;
using System.Text;

namespace PHP.Project.Composer
{
    internal static class ErrorHelper
    {
        public static string GetExceptionDetailsText(Exception e)
        {
            var message = new StringBuilder();

            do
            {
                if (message.Length > 0)
                {
                    message.Append("Caused by:\r\n");
                }
                message.Append(e.Message);
                message.Append("\r\n");

                e = e.InnerException;
            } while (e != null);

            return message.ToString();
        }
    }
}
