/*
 * Holds two fixed HTML error pages as static strings.
 */
using System;

namespace AspHost
{
    internal static class ErrorPages
    {
        /// <summary>
        /// The {0} inside the pre block takes the exception text through string formatting.
        /// </summary>
        public static readonly string RuntimeErrorPage = "<html><head><title>Runtime Error</title></head><body>An exception ocurred:<pre>{0}</pre><hr>Quarino Web Server V" + Environment.NewLine + "</body></html>";
        public static readonly string LengthRequiredPage = "<html><head><title>Length Required</title></head><body>The request must be chunked or have a content length.</body></html>";
    }
}
