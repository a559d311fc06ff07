namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public static class ProxyCreator {
      /// <summary>
      /// Builds the proxy for a service name; the names must match exactly, including case.
      /// </summary>
      public static object Create(
          string objectName,
          PlasticServer plasticServer,
          IClientTransport clientTransport)
        {
            // Each proxy gets the same server and transport, so all handlers made from one pair
            // share one connection.
            switch (objectName)
            {
                case "RepositoryHandler" :   
                    return new RepositoryHandlerProxy(plasticServer, clientTransport);

                case "BranchHandler" :
                    return new BranchHandlerProxy(plasticServer, clientTransport);

                case "TriggerHandler":
                    return new TriggerHandlerProxy(plasticServer, clientTransport);

                case "LinkHandler":
                    return new LinkHandlerProxy(plasticServer, clientTransport);

                case "AttributeHandler":
                    return new AttributeHandlerProxy(plasticServer, clientTransport);

                case "MarkerHandler":
                    return new MarkerHandlerProxy(plasticServer, clientTransport);

                case "LockHandler" :
                    return new LockHandlerProxy(plasticServer, clientTransport);

                case "ReviewHandler" :
                    return new ReviewHandlerProxy(plasticServer, clientTransport);

                case "ItemHandler" :
                    return new ItemHandlerProxy(plasticServer, clientTransport);

                case "InfoHandler" :
                    return new InfoHandlerProxy(plasticServer, clientTransport);

                case "SecurityHandler" :
                    return new SecurityHandlerProxy(plasticServer, clientTransport);

                case "CacheHandler" :
                    return new CacheHandlerProxy(plasticServer, clientTransport);

                case "ReplicationHandler":
                    return new ReplicationHandlerProxy(plasticServer, clientTransport);
            }

            // An unknown name returns null rather than throwing, so callers must check the result
            // before casting it.
            return null;
        }
    }
}
