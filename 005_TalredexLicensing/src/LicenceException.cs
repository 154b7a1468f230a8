/*
 * Exception carrying a licence error message plus two optional extras: the retryable argument,
 * read back through Offline, and the badge string, read back through Code.
 */
using System;

namespace Talredex.Licensing
{
    public sealed class LicenceException : Exception
    {
        private readonly bool offline;
        private readonly string code;
        /// <summary>
        /// Omitted extras leave Offline false and Code null.
        /// </summary>
        public LicenceException(string message, bool retryable = false, string badge = null) : base(message)
        {
            this.offline = retryable;
            this.code = badge;
        }
        public bool Offline {
            get {
                return offline;
            }
        }
        public string Code {
            get {
                return code;
            }
        }
    }
}
