/*
 * Defines serializable configuration that lists which components to create and how to wire them
 * together, and loads them. Load first creates each configured object: it loads the object's
 * assembly from the server path, instantiates its class by name and keys the instance by object
 * name. It then chains objects, passing each destination object and an interface name to its
 * source object's Chain. Components exposes the resulting map once Load has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.Loader;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    [Serializable]
    public class ObjectConfig
    {
        public string Name;
        public string Assembly;
        public string ClassName;

        public ObjectConfig()
        {
        }

        public ObjectConfig(
            string name,
            string assembly,
            string classname)
        {
            Name = name;
            Assembly = assembly;
            ClassName = classname;
        }
    }

    [Serializable]
    public class ServiceConfig
    {
        public string ObjectName;
        public string ServiceName;

        public ServiceConfig()
        {
        }

        public ServiceConfig(
            string objectname,
            string servicename)
        {
            ObjectName = objectname;
            ServiceName = servicename;
        }
    }

    [Serializable]
    public class ChainConfig
    {
        public string SrcObject;
        public string DstObject;
        public string InterfaceName;

        public ChainConfig()
        {
        }

        public ChainConfig(
            string srcobject,
            string dstobject,
            string interfacename)
        {
            SrcObject = srcobject;
            DstObject = dstobject;
            InterfaceName = interfacename;
        }
    }

    [Serializable]
    public class LoaderConfig
    {
        public ObjectConfig[] Objects;
        public ServiceConfig[] Services;
        public ServiceConfig[] InternalServices;
        public ChainConfig[] Chains;
    }

    public class ComponentLoader
    {
        public Dictionary<string, ICmService> Components
        {
            get { return mComponents; }
        }

        /// <summary>
        /// Order matters because chaining looks objects up by name, so every chain's source and
        /// destination must already be in the map. A missing name throws KeyNotFoundException, and
        /// a source that does not implement IChain throws InvalidCastException.
        /// </summary>
        public void Load(LoaderConfig config)
        {
            mComponents = LoadComponents(config);

            mLog.InfoFormat("{0} components loaded", mComponents.Count);

            ChainObjects(config, mComponents);
        }

        void ChainObjects(LoaderConfig config, Dictionary<string, ICmService> objects)
        {
            // Chains is optional, and a null array skips wiring entirely.
            if (config.Chains != null)
                foreach (ChainConfig c in config.Chains)
                    ((IChain)objects[c.SrcObject]).Chain(objects[c.DstObject], c.InterfaceName);
        }

        Dictionary<string, ICmService> LoadComponents(LoaderConfig config)
        {
            Dictionary<string, ICmService> objects = new Dictionary<string, ICmService>();

            foreach (ObjectConfig s in config.Objects)
            {
                // Assembly names resolve against ServerPath.Get(), in the load context of the
                // loader's own assembly, so a server loaded in a context of its own loads its
                // components there.
                Assembly sAssembly = AssemblyLoadContext.GetLoadContext(
                    typeof(ComponentLoader).Assembly).LoadFromAssemblyPath(Path.Combine(
                    ServerPath.Get(), s.Assembly));
                // Dictionary.Add throws on a duplicate Name. CreateInstance returns null for an
                // unknown class and the as cast yields null for a non-ICmService, so either case
                // stores null here instead of failing.
                objects.Add(s.Name, sAssembly.CreateInstance(s.ClassName) as ICmService);
            }

            return objects;
        }

        /// <summary>
        /// This is null until Load runs.
        /// </summary>
        Dictionary<string, ICmService> mComponents;
        static readonly ILog mLog = LogManager.GetLogger(typeof(ComponentLoader));
    }
}
