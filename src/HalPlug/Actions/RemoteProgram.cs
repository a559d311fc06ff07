/*
 * Holds the server-config keys that name each stage's remote program. GetArg looks up a key's path
 * in the server's localpath section and turns it into a remotepath argument.
 */
using HalPlug.Actions.Commands;

namespace HalPlug.Actions
{
    internal static class RemoteProgram
    {
        //Keys of the server config
        internal const string StagePlasticProgram1 = "STAGE_1_PROGRAM";
        internal const string StagePlasticProgram1Short = "STAGE_1_PROGRAM_SHORT";
        internal const string StagePlasticProgram1Long = "STAGE_1_PROGRAM_LONG";
        internal const string StagePlasticProgram2 = "STAGE_2_PROGRAM";
        internal const string StagePlasticReleaseProgram = "STAGE_RELEASE_PROGRAM";
        internal const string StagePlasticReleaseWithCarnageProgram = "STAGE_RELEASE_CARNAGE_PROGRAM";

        internal static string GetArg(
            string halClientExe, string halServer, string programKey)
        {
            string remoteProgramPath =
                HalCommands.GetServerConfigValue(
                    halClientExe, halServer, "localpath", programKey);

            // A looked-up path of /progs/stage1 becomes remotepath:/progs/stage1.
            return string.Format("remotepath:{0}", remoteProgramPath);
        }
    }
}
