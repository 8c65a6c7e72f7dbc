using System;

namespace PrinoMex.Exceptions
{
    /// <summary>
    /// Raised when a native call answers a negative code; the code is one of Constants' errors.
    /// </summary>
    public class DorlaVoException : Exception
    {
        #region Attributes

        public int ErrorCode
        {
            get;
            private set;
        }

        #endregion

        public DorlaVoException(int errorCode)
            : base("DorlaVo call failed with code " + errorCode + ".")
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Hands a non-negative code back unchanged, since some calls return a result that way, and
        /// throws for a negative one.
        /// </summary>
        public static int CheckError(int code)
        {
            if (code < 0)
            {
                throw new DorlaVoException(code);
            }

            return code;
        }
    }
}
