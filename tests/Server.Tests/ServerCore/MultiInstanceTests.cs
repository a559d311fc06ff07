using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // An instance of a multi-instance server serves the calls other instances forward to it
    // (IForwardHandler, through its trigger interceptor): it answers only for the transactions
    // that run on it.
    [Collection("Server")]
    public class MultiInstanceTests
    {
        [Fact]
        public void ForwardedChangesetLookupIsAnsweredOnlyInATransactionRunningOnTheInstance()
        {
            using (SecondServer instance = new SecondServer(serverConf: "<IsMultiInstanceServer>true</IsMultiInstanceServer>"))
            {
                RepositoryInfo rep = Remote<IRepositoryHandler>(instance.Port).CreateRepository(
                    "fwd" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
                long mainId = Remote<IBranchHandler>(instance.Port).GetMainBranch(rep.Id).Id;
                IItemHandler items = Remote<IItemHandler>(instance.Port);
                long rootRevId = items.GetChangesetTree(rep.Id, 0, "/", TreeOptions.Recursive).RevInfo.Id;
                IForwardHandler forward = Remote<IForwardHandler>(instance.Port);

                try
                {
                    CmCallContext.Current.SetCurrentTransaction(Guid.NewGuid());
                    CheckInResult checkin = items.CheckIn(
                        rep.Id, mainId, rootRevId, new CheckinSource { comment = "in a transaction", parentCset = 0 }, CheckinOptions.None);
                    Assert.Equal(checkin.CreatedChangesetId, forward.TryGetChangesetInfo(rep.Id, checkin.CreatedChangesetId).ChangesetId);

                    CmCallContext.Current.SetCurrentTransaction(Guid.NewGuid());
                    Assert.Null(forward.TryGetChangesetInfo(rep.Id, checkin.CreatedChangesetId));
                }
                finally
                {
                    CmCallContext.Current.CleanCurrentTransaction();
                }
            }
        }

        static T Remote<T>(int port) where T : class
        {
            CmCallContext.Current.SetCredentials(new Credentials(
                new SEID(Environment.UserName, false), SEIDWorkingMode.NameWorkingMode));
            return ServiceLocator.GetRemoteService<T>(PlasticServer.ParseForTesting("127.0.0.1:" + port));
        }
    }
}
