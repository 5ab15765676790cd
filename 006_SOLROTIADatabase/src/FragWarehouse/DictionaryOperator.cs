/*
 * Base class for objects that act on one dictionary database. It keeps the DictionaryID and passes
 * the canceller to CancellableObject.
 */
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.FragWarehouse
{
    public abstract class DictionaryOperator : CancellableObject
    {
        protected readonly DictionaryID DatabaseID;

        public DictionaryOperator(DictionaryID dbID, OperationCanceller oc) 
            : base(oc)
        {
            this.DatabaseID = dbID;
        }
    }
}
