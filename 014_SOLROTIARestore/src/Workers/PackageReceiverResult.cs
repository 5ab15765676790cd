/*
 * PackageReceiver's result: paths of the frags unpacked from one package.
 */
namespace SOLROTIA.Restore.Workers
{
    internal class PackageReceiverResult : RestoreWorkResult
    {
        public string[] FragsReceived { get; set; }
    }
}
