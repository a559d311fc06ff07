using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client-side implementation of IRepositoryHandler. It holds no state beyond the target server
    /// and transport, and forwards each call as one request/response exchange. Any failure raised
    /// by the transport propagates to the caller unchanged.
    /// </summary>
    public class RepositoryHandlerProxy : IRepositoryHandler, IPlasticProtocolProxy
    {
        public RepositoryHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Every method here follows the same order: fill a request message, create an empty
        /// response of the type the method expects, then invoke. The response object must be
        /// created before the call because the transport fills it in place. Its fields are only
        /// meaningful after InvokeMethod returns.
        /// </summary>
        RepositoryInfo IRepositoryHandler.CreateRepository(string repositoryName)
        {
            CreateRepositoryMessage request = 
                new CreateRepositoryMessage();
            request.RepName = repositoryName;
    
            RepositoryInfoResponseMessage response = 
                new RepositoryInfoResponseMessage();
    
            // PlasticMethods.CreateRepository selects the server-side operation. The request type,
            // response type and method id must agree, or the server reply will not map onto the
            // response fields.
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.CreateRepository, 
                request, 
                response);
    
            return response.RepInfo;
        }

        void IRepositoryHandler.AddRepository(string repositoryDb, string repositoryName)
        {
            AddRepositoryMessage request = 
                new AddRepositoryMessage();
            request.RepositoryDb = repositoryDb;
            request.RepName = repositoryName;
    
            // Operations with no result still pass a VoidMessage so the transport always has a
            // response object to read the reply into.
            VoidMessage response = new VoidMessage();;
    
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.AddRepository, 
                request, 
                response);
        }

        void IRepositoryHandler.DeleteRepository(long repId)
        {
            DeleteRepositoryMessage request = 
                new DeleteRepositoryMessage();
            request.RepId = repId;
    
            VoidMessage response = new VoidMessage();;
    
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.DeleteRepository, 
                request, 
                response);
        }

        RepositoryInfo IRepositoryHandler.RenameRepository(long repId, string newName)
        {            
            RenameRepositoryMessage request = 
                new RenameRepositoryMessage();
            request.RepId = repId;
            request.NewName = newName;
    
            VoidMessage response =
                new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.RenameRepository, 
                request, 
                response);
    
            // The server's reply is read into a VoidMessage, so it carries no repository data
            // back. This method returns null whatever the server did, and callers must look the
            // repository up again if they need its new state.
            return null;
        }

        RepositoryInfo[] IRepositoryHandler.GetRepositoryList()
        {
            VoidMessage request = new VoidMessage();
    
            RepositoryListInfoResponseMessage response =
                new RepositoryListInfoResponseMessage();
            
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.GetRepositoryList, 
                request, 
                response);
            
            return response.RepInfoArray;
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(long repId)
        {
            GetRepositoryInfoByRepIdMessage request =
                new GetRepositoryInfoByRepIdMessage();
            request.RepId = repId;
    
            RepositoryInfoResponseMessage response =
                new RepositoryInfoResponseMessage();
            
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.GetRepositoryInfoByRepId, 
                request, 
                response);
            
            return response.RepInfo;
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(string name)
        {
            GetRepositoryInfoByNameMessage request =
                new GetRepositoryInfoByNameMessage();
            request.RepName = name;
    
            RepositoryInfoResponseMessage response =
                new RepositoryInfoResponseMessage();
            
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.GetRepositoryInfoByName, 
                request, 
                response);
            
            return response.RepInfo;
        }

        long IRepositoryHandler.GetRepositoryByName(string name)
        {
            // This is built on the by-name lookup, so it costs one round trip and yields only the
            // Id of the returned info. Routing through the interface cast sends the call through
            // this class's explicit implementation.
            return ((IRepositoryHandler)this).GetRepositoryInfo(name).Id;
        }

        /// <summary>
        /// The transaction is identified only by its Guid. Commit and rollback send the same shape
        /// of request and differ only in message type and method id.
        /// </summary>
        void IRepositoryHandler.RepCommitTransaction(Guid trId)
        {
            RepCommitTransactionMessage request = 
                new RepCommitTransactionMessage();
            request.TrId = trId;
    
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.RepCommitTransaction, 
                request, 
                response);
        }

        void IRepositoryHandler.RepRollbackTransaction(Guid trId)
        {
            RepRollbackTransactionMessage request = 
                new RepRollbackTransactionMessage();
            request.TrId = trId;
    
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.RepRollbackTransaction, 
                request, 
                response);
        }

        RepositoryServerInfo IRepositoryHandler.GetRepositoryServerInfo()
        {
            VoidMessage request = new VoidMessage();
    
            RepositoryServerInfoResponseMessage response =
                new RepositoryServerInfoResponseMessage();
    
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.GetRepositoryServerInfo, 
                request, 
                response);
    
            return response.RepServerInfo;
        }

        /// <summary>
        /// The returned list is whatever the server reports for the whole repository server
        /// database. CheckRepositoryDB below limits the check to one repository.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryServerDB()
        {
            VoidMessage request = new VoidMessage();
    
            DbErrorListResponseMessage response =
                new DbErrorListResponseMessage();
    
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.CheckRepositoryServerDB, 
                request, 
                response);
    
            return response.ErrorList;
        }

        IList IRepositoryHandler.CheckRepositoryDB(long repId)
        {
            CheckRepositoryDbMessage request = 
                new CheckRepositoryDbMessage();
            request.RepId = repId;
    
            DbErrorListResponseMessage response =
                new DbErrorListResponseMessage();
    
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.CheckRepositoryDB, 
                request, 
                response);
    
            return response.ErrorList;
        }

        /// <summary>
        /// The parameterless overload asks about the server itself. The string overload sends a
        /// repository name and uses a different method id.
        /// </summary>
        bool IRepositoryHandler.CheckConnection()
        {
            VoidMessage request = new VoidMessage();
    
            BoolResponseMessage response =
                new BoolResponseMessage();
    
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.CheckConnection, 
                request, 
                response);
    
            return response.Response;
        }

        bool IRepositoryHandler.CheckConnection(string repName)
        {
            CheckConnectionToRepositoryMessage request = 
                new CheckConnectionToRepositoryMessage();
            request.RepName = repName;
    
            BoolResponseMessage response =
                new BoolResponseMessage();
    
            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.CheckConnectionToRepository, 
                request, 
                response);
    
            return response.Response;
        }

        /// <summary>
        /// Exposes the transport this proxy was built with, so callers can reuse the same
        /// connection.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
