using System;

namespace Talredex.Licensing
{
    public sealed class LicenceException : Exception
    {
        private readonly bool offline;
        private readonly string code;
        /// <summary>
        /// Offline defaults to false and Code to null when omitted, so callers must null-check
        /// Code.
        /// </summary>
        public LicenceException(string message, bool offline = false, string code = null) : base(message)
        {
            this.offline = offline;
            this.code = code;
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
