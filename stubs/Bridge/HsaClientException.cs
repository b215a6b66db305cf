// Stand-in for the bridge client library's exception (the hardware service is not on this machine).
using System;

namespace Ixvevo.Bridge.Client.Exceptions
{
    public class HsaClientException : Exception
    {
        public enum ErrorCodes
        {
            SystemError = 1,
            SystemIsNotSupported,
            RpcNotAvailable,
            RpcCallFailed,
        }

        public HsaClientException(ErrorCodes errorCode) : base($"Bridge call failed: {errorCode}")
        {
            HResult = (int)errorCode;
        }
    }
}
