using System;

namespace BRIVONEX.AsyncData
{
    /// <summary>
    /// Its message is fixed whatever caused the error.
    /// </summary>
    class NoSenseZeroBufferError : Exception
    {
        public override string Message
        {
            get
            {
                return "NoSenseCreateError: buffer No Sense with Negative or Zero length";
            }
        }

        public NoSenseZeroBufferError()
            : base()
        {
        }
    }
}
