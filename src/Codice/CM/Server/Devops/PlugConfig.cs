/*
 * One plug's stored start settings: name, type, plug, API key, start flag, and configuration kept
 * as JSON text.
 */
using System;
using System.Reflection;

namespace Codice.CM.Server.Devops
{
    [Obfuscation(Exclude = true)]
    public class PlugConfig
    {
        public string Name;
        public PlugType Type;
        public string Plug;
        public string ApiKey;
        public bool Start;
        public string Configuration;
    }
}
