/*
 * Wraps the remote restore service client so callers get plain methods. A static factory builds
 * the client from a RestoreBinding and the address held by ProxyHelper, and the base constructor
 * receives it together with the credentials. Each method captures its arguments in an anonymous
 * delegate, calls the matching operation on MyProxy inside it, and passes that delegate to the
 * inherited ExecuteServiceCallWithRetry. The delegate returns nothing, so results leave it through
 * a local variable declared before the call.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

using SOLROTIA.Common;
using SOLROTIA.Logging;
using SOLROTIA.Config;
using SOLROTIA.Shared;
using SOLROTIA.ControlServer.Bindings;
using System.Data.Common;

namespace SOLROTIA.ControlServer.ProxyWrapper
{
    // ======================================= RestoreProxyWrapper ======================================
    //
    // Implements all the methods defined by the IRestore interface (see the interface
    // file for documentation about each method).
    //
    // ==================================================================================================

    public class RestoreProxyWrapper : ProxyWrapper<RestoreService.RestoreClient, RestoreService.IRestore>
    {
        /// <summary>
        /// The client has to be built by a static method because an instance member cannot be
        /// called inside the base constructor initializer.
        /// </summary>
        public RestoreProxyWrapper(Credentials creds)
            : base(GetRestoreclient(), creds)
        { }

        /// <summary>
        /// A new client is created for each wrapper, with the binding and endpoint fixed here
        /// rather than taken from the caller.
        /// </summary>
        private static RestoreService.RestoreClient GetRestoreclient()
        {
            return new RestoreService.RestoreClient(new RestoreBinding(), new EndpointAddress(ProxyHelper.RestoreAddress));
        }

        #region IRestore Members

        public RestoreService.ServerRestoreRequest2 CreateRestoreRequest(Guid SourceMachineName)
        {
            // The result stays null unless the delegate runs and assigns it, so callers must
            // handle a null request.
            RestoreService.ServerRestoreRequest2 result = null;
            
            ExecuteServiceCallWithRetry(delegate()
            {
                // The public name differs from the service operation: this wrapper method calls
                // CreateFullRestoreRequest.
                result = MyProxy.CreateFullRestoreRequest(SourceMachineName); 
            });

            return result;
        }

        public  List<RestoreService.RestoreCandidate> GetRestoreCandidates2()
        {
            // The list is created before the call, so a call that adds nothing returns an empty
            // list instead of null.
            List<RestoreService.RestoreCandidate> result = new List<RestoreService.RestoreCandidate>();

            ExecuteServiceCallWithRetry(delegate()
            {
                // AddRange copies the service's items into the list allocated outside the
                // delegate, which is how the data reaches the caller.
                result.AddRange(MyProxy.GetRestoreCandidates2());
            });

            return result;
        }

        public List<RestoreService.StorageTarget2> GetAllStorageTargets2(string machineStorageName)
        {
            List<RestoreService.StorageTarget2> result = new List<RestoreService.StorageTarget2>();

            ExecuteServiceCallWithRetry(delegate()
            {
                result.AddRange(MyProxy.GetAllStorageTargets2(machineStorageName));
            });

            return result;
        }

        public List<RestoreService.StorageTarget2> GetOnlineStorageTargets2(string machineStorageName)
        {
            List<RestoreService.StorageTarget2> result = new List<RestoreService.StorageTarget2>();

            ExecuteServiceCallWithRetry(delegate()
            {
                result.AddRange(MyProxy.GetOnlineStorageTargets2(machineStorageName));
            });

            return result;
        }

        public List<RestoreService.ServerSourceFile2> GetStoredFiles(Guid sourceMachineStorageName, int restoreRequestID, Guid startingPoint)
        {
            List<RestoreService.ServerSourceFile2> result = new List<RestoreService.ServerSourceFile2>();
            
            ExecuteServiceCallWithRetry(delegate()
            {
                // This forwards to the service's GetStoredFiles2, passing the machine, request ID
                // and starting point unchanged.
                result.AddRange(MyProxy.GetStoredFiles2(sourceMachineStorageName, restoreRequestID, startingPoint ));
            });

            return result;
        }

        public  void RestoreHeartbeat3(Guid sourceMachine, RestoreService.RestoreSummaryData3 summary, int restoreRequestID)
        {
            ExecuteServiceCallWithRetry(delegate()
            {
                MyProxy.RestoreHeartbeat3(sourceMachine, summary, restoreRequestID);
            });
        }

        public RestoreService.ServerRestoreRequest2 GetRestoreRequest()
        {
            RestoreService.ServerRestoreRequest2 result = null;

            ExecuteServiceCallWithRetry(delegate()
            {
                // As in CreateRestoreRequest, the request reaches the caller only through the
                // captured local variable.
                result = MyProxy.GetRestoreRequest2(); 
            });

            return result;
        }

        public void UpdateRestoreRequest(int restoreRequestID, int restoreRequestStateID)
        {
            ExecuteServiceCallWithRetry(delegate()
            {
                // The state is passed as a raw integer ID, and its meaning is defined by the
                // service.
                MyProxy.UpdateRestoreRequest(restoreRequestID, restoreRequestStateID);
            });

        }

        public void SubmitRestoreDB(byte[] restoreDB, int restoreRequestID)
        {
            ExecuteServiceCallWithRetry(delegate()
            {
                // The restore database bytes are sent in one call together with the request ID
                // they belong to.
                MyProxy.SubmitRestoreDB(restoreDB, restoreRequestID);
            });
        }

        #endregion
    }

}
