/*
 * A plug's definition as read from its definition file: name, type, built-in flag, display name
 * and description, launch command, template and icon.
 */
using System.Reflection;

namespace Codice.CM.Server.Devops
{
    [Obfuscation(Exclude = true)]
    public class PlugDefinition
    {
        public string Name;
        public PlugType Type;
        public bool BuiltIn;
        public string DisplayName;
        public string Description;
        public string Command;
        public string Template;
        public string Icon;
    }
}
