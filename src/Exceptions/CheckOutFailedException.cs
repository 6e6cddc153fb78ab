/*
 * An exception that carries an integer error code alongside its message, and writes that code into
 * serialization data under the key "flexErrorCode" and reads it back, so the code is not lost when
 * the exception is serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Common.GateKeeper.Exceptions
{
    [Serializable]
    public class CheckOutFailedException : ApplicationException, ISerializable
    {
        int flexErrorCode;
        public int ErrorCode
        {
            get { return flexErrorCode; }
        }

        public CheckOutFailedException(int code, string message) : base(message)
        {
            flexErrorCode = code;
        }

        // This constructor is needed for serialization.
        public CheckOutFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the same key that GetObjectData writes, so the two names must stay in step.
            flexErrorCode = info.GetInt32("flexErrorCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            base.GetObjectData(info, ctxt);
            info.AddValue("flexErrorCode", flexErrorCode);
        }
    }
}
