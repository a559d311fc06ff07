using System;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Server.Tests.Start;
using Xunit;
using Xunit.Abstractions;
namespace Server.Tests.ServerCore
{
    [Collection("Server")]
    public class Dbg
    {
        public Dbg(StartedServer s, ITestOutputHelper o) { mS = s; mO = o; }
        [Fact]
        public void D()
        {
            var r = mS.Remote<IRepositoryHandler>();
            var rep = r.CreateRepository("dbg" + Guid.NewGuid().ToString("N").Substring(0,6), RepositoryType.VCS);
            mO.WriteLine("id=" + rep.Id + " name=" + rep.Name + " guid=" + rep.GUID);
            var rep2 = r.GetRepositoryInfo(rep.Name);
            mO.WriteLine("id=" + rep2.Id + " name=" + rep2.Name + " guid=" + rep2.GUID);
            mO.WriteLine("dir=" + mS.Dir); var rep3 = r.CreateRepository("dbg" + Guid.NewGuid().ToString("N").Substring(0,6), RepositoryType.VCS); mO.WriteLine("id3=" + rep3.Id); try { mS.Remote<IMarkerHandler>().CreateMarker(rep3.Id, new MarkerInfo { Name = "BL1", Changeset = 0 }); } catch (Exception e) { mO.WriteLine(e.Message); }
            try { var b = mS.Remote<IBranchHandler>().GetMainBranch(rep2.Id); mO.WriteLine("main=" + (b == null ? "null" : b.Name + " " + b.Id)); } catch (Exception e) { mO.WriteLine(e.ToString()); }
        }
        readonly StartedServer mS; readonly ITestOutputHelper mO;
    }
}
