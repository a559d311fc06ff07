/*
 * Turns each IRepositoryHandler call into a server request. It fills a request message from the
 * arguments and creates an empty response message of the matching type. It then hands both, with a
 * PlasticMethods id, to the shared IInvokeMethod against the stored PlasticServer, and returns the
 * field read back from the response. The proxy's only state is the server and invoker given to the
 * constructor, both readonly, so it keeps nothing between calls and needs no call order. Three
 * members never reach the server and throw MethodNotFoundException at once. GetInvokeMethod
 * exposes the same invoker to code that works through IPlasticProtocolProxy.
 */
using System;
using System.Collections;
using Codice.Utils;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IRepositoryHandler: each call is one request and response with the server.
    /// </summary>
    public class RepositoryHandlerProxy : IRepositoryHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// No argument is checked here; a null invokeMethod only shows up as a
        /// NullReferenceException when the first server-backed member runs, and the three throwing
        /// members never touch either field.
        /// </summary>
        public RepositoryHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The protocol has no request for these three: the server answers them as methods it
        /// does not serve, and so does the proxy.
        /// </summary>
        bool IRepositoryHandler.CheckRepositoryExists(string repositoryName)
        {
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.CheckRepositoryExists);
        }

        /// <summary>
        /// Throws before any message is built, so the caller's Guid and type are never sent.
        /// </summary>
        RepositoryInfo IRepositoryHandler.CreateRepositoryWithGuid(string repositoryName, Guid repGuid, RepositoryType type)
        {
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.CreateRepositoryWithGuid);
        }

        /// <summary>
        /// Passes the generic Unknow id rather than a method id of its own, unlike the two members
        /// above.
        /// </summary>
        RepositoryInfo IRepositoryHandler.UndeleteRepository(Guid guid, string newName)
        {
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.Unknow);
        }

        /// <summary>
        /// Returns the RepositoryInfo that Invoke leaves in the response; a new response object is
        /// created for each call, so no value carries over from an earlier call.
        /// </summary>
        RepositoryInfo IRepositoryHandler.CreateRepository(string repositoryName, RepositoryType type)
        {
            CreateRepositoryMessage request = new CreateRepositoryMessage();
            request.RepName = repositoryName;
            request.Type = type;

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateRepository, request, response);

            return response.RepInfo;
        }

        void IRepositoryHandler.AddRepository(string repositoryDb, string repositoryName)
        {
            AddRepositoryMessage request = new AddRepositoryMessage();
            request.RepositoryDb = repositoryDb;
            request.RepName = repositoryName;

            // Nothing comes back, but Invoke is still given a VoidMessage as the response, the
            // same shape every void member here uses.
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.AddRepository, request, response);
        }

        void IRepositoryHandler.DeleteRepository(RepId repId)
        {
            DeleteRepositoryMessage request = new DeleteRepositoryMessage();
            request.RepId = repId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteRepository, request, response);
        }

        void IRepositoryHandler.RenameRepository(RepId repId, string newName)
        {
            RenameRepositoryMessage request = new RenameRepositoryMessage();
            request.RepId = repId;
            request.NewName = newName;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RenameRepository, request, response);
        }

        /// <summary>
        /// The request carries no type: the server lists its VCS repositories.
        /// </summary>
        RepositoryInfo[] IRepositoryHandler.GetRepositoryList(RepositoryType type)
        {
            VoidMessage request = new VoidMessage();

            RepositoryListInfoResponseMessage response = new RepositoryListInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositoryList, request, response);

            return response.RepInfoArray;
        }

        /// <summary>
        /// The three GetRepositoryInfo overloads differ only in the key they send, and each kind of
        /// key goes to its own method id: by RepId, by name and by Guid.
        /// </summary>
        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(RepId repId)
        {
            GetRepositoryInfoByRepIdMessage request = new GetRepositoryInfoByRepIdMessage();
            request.RepId = repId;

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositoryInfoByRepId, request, response);

            return response.RepInfo;
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(string name)
        {
            GetRepositoryInfoByNameMessage request = new GetRepositoryInfoByNameMessage();
            request.RepName = name;

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositoryInfoByName, request, response);

            return response.RepInfo;
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(Guid guid)
        {
            GetRepositoryInfoByGuidMessage request = new GetRepositoryInfoByGuidMessage();
            request.RepGuid = guid;

            RepositoryInfoResponseMessage response = new RepositoryInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositoryInfoByGuid, request, response);

            return response.RepInfo;
        }

        /// <summary>
        /// Returns the HashAlgorithmType read from the response; SetRepositoryHashingAlgorithm
        /// below sends a RepId and algorithm under its own method id.
        /// </summary>
        HashAlgorithmType IRepositoryHandler.GetRepositoryHashingAlgorithm(RepId repId)
        {
            GetRepositoryHashingAlgorithmMessage request = new GetRepositoryHashingAlgorithmMessage();
            request.RepId = repId;

            HashAlgorithmTypeResponseMessage response = new HashAlgorithmTypeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositoryHashingAlgorithm, request, response);

            return response.HashAlgorithm;
        }

        void IRepositoryHandler.SetRepositoryHashingAlgorithm(RepId repId, HashAlgorithmType algorithm)
        {
            SetRepositoryHashingAlgorithmMessage request = new SetRepositoryHashingAlgorithmMessage();
            request.RepId = repId;
            request.HashAlgorithm = algorithm;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetRepositoryHashingAlgorithm, request, response);
        }

        /// <summary>
        /// Commit and rollback carry only the transaction Guid; the proxy keeps no record of open
        /// transactions, so which transaction ends depends wholly on the trId passed.
        /// </summary>
        void IRepositoryHandler.RepCommitTransaction(Guid trId)
        {
            RepCommitTransactionMessage request = new RepCommitTransactionMessage();
            request.TrId = trId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RepCommitTransaction, request, response);
        }

        void IRepositoryHandler.RepRollbackTransaction(Guid trId)
        {
            RepRollbackTransactionMessage request = new RepRollbackTransactionMessage();
            request.TrId = trId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RepRollbackTransaction, request, response);
        }

        /// <summary>
        /// Sends an empty VoidMessage as the request, as the other argument-free calls below also
        /// do.
        /// </summary>
        RepositoryServerInfo IRepositoryHandler.GetRepositoryServerInfo()
        {
            VoidMessage request = new VoidMessage();

            RepositoryServerInfoResponseMessage response = new RepositoryServerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositoryServerInfo, request, response);

            return response.RepServerInfo;
        }

        /// <summary>
        /// Both database checks read the same DbErrorListResponseMessage and return its ErrorList
        /// as a non-generic IList; this one sends no arguments, while CheckRepositoryDB below
        /// narrows the check to one RepId.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryServerDB()
        {
            VoidMessage request = new VoidMessage();

            DbErrorListResponseMessage response = new DbErrorListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckRepositoryServerDB, request, response);

            return response.ErrorList;
        }

        IList IRepositoryHandler.CheckRepositoryDB(RepId repId)
        {
            CheckRepositoryDbMessage request = new CheckRepositoryDbMessage();
            request.RepId = repId;

            DbErrorListResponseMessage response = new DbErrorListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckRepositoryDB, request, response);

            return response.ErrorList;
        }

        /// <summary>
        /// The parameterless overload uses the CheckConnection method id, while the overload taking
        /// repName below uses the separate CheckConnectionToRepository id.
        /// </summary>
        bool IRepositoryHandler.CheckConnection()
        {
            VoidMessage request = new VoidMessage();

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckConnection, request, response);

            return response.Response;
        }

        SEIDWorkingMode IRepositoryHandler.GetWorkingMode()
        {
            VoidMessage request = new VoidMessage();

            SEIDWorkingModeResponseMessage response = new SEIDWorkingModeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetWorkingMode, request, response);

            return response.SEIDWorkingMode;
        }

        bool IRepositoryHandler.CheckConnection(string repName)
        {
            CheckConnectionToRepositoryMessage request = new CheckConnectionToRepositoryMessage();
            request.RepName = repName;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckConnectionToRepository, request, response);

            return response.Response;
        }

        /// <summary>
        /// Hands out the same invoker object every member here uses, so code working through
        /// IPlasticProtocolProxy reaches the server over the same path.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Target passed to every Invoke call; it is fixed at construction, so one proxy always
        /// addresses one server.
        /// </summary>
        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
