/*
 * Base for enumerators that load an in-memory page of items and then yield them one at a time. A
 * subclass's MoveNext fills TCache, sets TCacheEnum to its enumerator and advances it. Current, in
 * both its generic and non-generic form, only reads TCacheEnum. Cancellation state comes from
 * CancellableObject through the canceller passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Paging
{
    public abstract class BasePageEnumerator<T> : CancellableObject, IEnumerator<T>, IEnumerator
    {
        #region IDisposable Members

        public abstract void Dispose();

        #endregion

        #region IEnumerator Members

        #region Current

        /// <summary>
        /// Valid only after MoveNext has returned true; until a page is loaded TCacheEnum is unset.
        /// </summary>
        public virtual T Current
        {
            get { return TCacheEnum.Current; }
        }

        #region IEnumerator.Current

        object IEnumerator.Current
        {
            get { return TCacheEnum.Current; }
        }

        #endregion

        #endregion

        #region MoveNext()

        public abstract bool MoveNext();

        #endregion

        #region Reset()

        public abstract void Reset();

        #endregion

        #endregion

        #region Properties

        #region TCache

        protected IEnumerable<T> TCache { get; set; }

        #endregion

        #region TCacheEnum

        protected IEnumerator<T> TCacheEnum { get; set; }

        #endregion

        #region MaxPageSize

        protected int MaxPageSize { get; set; }

        #endregion

        #endregion

        #region Constructor

        public BasePageEnumerator(int maxPageSize, OperationCanceller opCanceller) : base(opCanceller)
        {
            MaxPageSize = maxPageSize;
        }

        #endregion
    }
}
