namespace SOLROTIA.Common.Exceptions
{
    /// <summary>
    /// How an operation (packing, unpacking, decoding) ended.
    /// </summary>
    public enum OpResults
    {
        Success,
        Error,
        Cancel
    }

    /// <summary>
    /// Why an operation ended in Error.
    /// </summary>
    public enum OpErrorTypes
    {
        ApplicationError,
        UnhandledOperationException,
        InputError,
        LocalFileError,
        Network,
        Timeout,
        RemoteServiceDown,
        Security,
        InvalidData,
        InvalidJacketHeader,
        InvalidOperation,
        DivideByZero,
        SHA512_PT_HASH_INVALID
    }
}
