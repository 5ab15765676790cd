namespace SOLROTIA.Logging
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// LANVADEXLogger's Warn, Error and Fatal skip exceptions of exactly this type. Subclasses are
    /// still logged.
    /// </summary>
    [Serializable]
    public class CancelException : Exception
    {
        public CancelException()
        {
        }

        public CancelException(string message) : base(message)
        {
        }

        protected CancelException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public CancelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
