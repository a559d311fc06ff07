/*
 * Drives the task-integration and release pipelines for a build by sending a fixed sequence of
 * remote build, wait and test commands, all addressed through the config's client executable and
 * server. RunTaskCycle checks preconditions and then takes one of two paths. It takes a parallel
 * path when remote build agents are enabled and a sequential path otherwise, and both paths end in
 * ContinueTaskCycleFromStage3. RunRelease either rebuilds every stage or reuses the last task
 * build, then uploads and checks in results. The shared Incidents object carries state: steps
 * record failures there, and IsAcceptableTask checks on it decide whether later stages run.
 * Asynchronous steps return action ids that are waited on later, so the order of starts and waits
 * sets how much work overlaps.
 */
namespace HalPlug.Plans
{
    using static HalPlug.Actions.BuildActions;
    using HalPlug.Actions.Commands;
    using Commands = HalPlug.Actions.Commands;
    using HalPlug.Checks;
    using HalBot.Messages;

    using Codice.LogWrapper;
    using System.Threading;
    using System;
    using HalPlug.Actions;
    using System.Linq;

    /// <summary>
    /// Holds no instance state; the only fields are the logger and the timing constants at the end.
    /// Every method therefore depends only on its arguments and on the remote services it calls.
    /// </summary>
    internal static class PlasticPlan
    {
        /// <summary>
        /// Entry point for a task build. It has no return value: every outcome, success or failure,
        /// is reported only through incidents. When the pre-start conditions fail it returns before
        /// cleaning folders or starting any builder.
        /// </summary>
        internal static void RunTaskCycle(
            string objectSpec,
            string comment,
            BuildProperties properties,
            Incidents incidents,
            Config config)
        {
            // The three keys are turned into program arguments by the helper near the end, through
            // RemoteProgram.GetArg, before ConditionsChecker sees them. Every test program the
            // cycle uses later is therefore checked once, up front.
            bool bCanRun = CheckConditionsBeforeStart(
                incidents,
                config,
                "STAGE_1_PROGRAM_SHORT",
                "STAGE_1_PROGRAM_LONG",
                "STAGE_2_PROGRAM");
            if (!bCanRun)
                return;

            // With agents disabled, the non-parallel path runs directly, and its try/finally
            // stops the Mac builder on every exit.
            if (!HalCommands.AreRemoteBuildAgentsEnabled(
                config.HalClientExe,
                config.HalServer))
            {
                try
                {
                    RunTaskCycleNonParallelOptimized(
                        objectSpec, comment, properties, incidents, config);
                }
                finally
                {
                    HalCommands.StopMacBuilder(
                        config.HalClientExe,
                        config.HalServer);
                }

                return;
            }

            // This call has no try/finally around it because the parallel method has its own
            // finally, which stops both the agents and the Mac builder on every exit.
            RunTaskCycleParallelOptimized(
                objectSpec, comment, properties, incidents, config);
        }

        /// <summary>
        /// Overlaps work by starting several builds asynchronously, keeping each action id, and
        /// waiting on each action only when its output is needed. When a start fails, an incident
        /// is built from the server's failure text and the method returns. If the agents are not
        /// ready after stage 1A, it stops them and falls back to the sequential method, which runs
        /// its own cleanup and first stage again.
        /// </summary>
        static void RunTaskCycleParallelOptimized(
            string objectSpec,
            string comment,
            BuildProperties properties,
            Incidents incidents,
            Config config)
        {
            // The finally below runs on every exit, including early returns and the sequential
            // fallback. Stop commands for agents and the Mac builder are therefore always sent,
            // even when they were already stopped earlier in this method.
            try
            {
                // Phase 0: Start and cleanup build agents
                HalCommands.StartRemoteBuildAgents(
                    config.HalClientExe,
                    config.HalServer);

                // Runs after the agents are started but before any build, so every build of this
                // cycle starts from a cleaned aux work folder.
                HalCommands.CleanAuxWorkFolder(
                    config.HalClientExe, config.HalServer);

                // Stage1 A
                bool bBuilt = Plastic.BuildTrunkBasedStage(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    properties.BuildName,
                    objectSpec,
                    Phase.BuildNunitNetFramework,
                    "nunit-netframework");

                // Unlike the asynchronous starts below, no incident is added here on failure; the
                // call already received incidents, and this method simply stops.
                if (!bBuilt)
                    return;

                // The readiness wait comes after the synchronous stage 1A, so the agents can boot
                // while it builds. The result picks between continuing in parallel and the
                // sequential fallback.
                bool bAreAgentsReady = HalCommands.WaitRemoteBuildAgentsReady(
                    config.HalClientExe,
                    config.HalServer);

                if (!bAreAgentsReady)
                {
                    // The agents are stopped before the switch so the sequential path runs without
                    // them. The outer finally still sends one more stop when this method returns.
                    HalCommands.StopRemoteBuildAgents(
                        config.HalClientExe,
                        config.HalServer);

                    // Incidents and properties are handed on unchanged, so any incident stage 1A
                    // already recorded still counts in the fallback's IsAcceptableTask checks.
                    RunTaskCycleNonParallelOptimized(
                        objectSpec, comment, properties, incidents, config);

                    return;
                }

                // Stage1 B
                string buildPlasticDevPlasticPluginsActionId;
                // Starts the plugins build on the current workspace state and returns at once. Its
                // action id is waited on only after all Mac-stage app builds have started, so it
                // runs alongside everything in between.
                bBuilt = Plastic.BuildTrunkBasedStageAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    properties.BuildName,
                    "current_wk_status",
                    Phase.BuildPlasticTrunkBasedDevStage2,
                    "plugins",
                    out buildPlasticDevPlasticPluginsActionId);

                // A false return means the action could not be started. The failure text is
                // fetched from the server using the out action id and stored as a FAILURE incident
                // under this build's phase, and the same pattern repeats for every asynchronous
                // start below.
                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildPlasticTrunkBasedDevStage2,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildPlasticDevPlasticPluginsActionId));

                    return;
                }

                string buildNunitServerActionId;
                // First of four asynchronous .NET Core starts in this block: nunit-server,
                // nunit-client, server-netcore and windows-client. Only the two nunit builds are
                // waited on before tests start; the other two are waited on much later.
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "nunit-server",
                    Phase.BuildNunitServer,
                    properties.BuildName,
                    out buildNunitServerActionId);

                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildNunitServer,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildNunitServerActionId));

                    return;
                }

                // Fixed pause of WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS (1000 * 5 = 5,000 ms)
                // before the next asynchronous start.
                Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

                string buildNunitClientActionId;
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "nunit-client",
                    Phase.BuildNunitClient,
                    properties.BuildName,
                    out buildNunitClientActionId);

                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildNunitClient,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildNunitClientActionId));

                    return;
                }

                Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

                string buildServerNetCoreActionId;
                // This start passes string.Empty where most app builds pass BuildName, as the
                // server-netcore starts in the sequential and release paths also do.
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "server-netcore",
                    Phase.BuildServerNetCore,
                    string.Empty,
                    out buildServerNetCoreActionId);

                // From here on, each failed start returns with earlier asynchronous actions still
                // running. The finally only stops agents and the Mac builder; it does not wait on
                // those actions.
                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildServerNetCore,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildServerNetCoreActionId));

                    return;
                }

                string buildClientNetCoreActionId;
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "windows-client",
                    Phase.BuildWindowsClient,
                    string.Empty,
                    out buildClientNetCoreActionId);

                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildWindowsClient,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildClientNetCoreActionId));

                    return;
                }

                //wait for all the generated programs before running the next stages
                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildNunitServerActionId,
                    incidents,
                    Phase.BuildNunitServer,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS);

                //sufficient for testing the server
                if (!incidents.IsAcceptableTask())
                    return;

                // The long stage-1 tests start as soon as the nunit-server build has been waited
                // on and incidents are still acceptable. Their action id is passed to
                // ContinueTaskCycleFromStage3, which reads the result only near its end, so these
                // tests run through all remaining builds.
                string runTests1PlasticLongRunningActionId;
                bool bTestsRun = TestActions.RunTestsAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    properties.TaskNumber,
                    Phase.TestStage1PlasticLong,
                    "task",
                    properties.BranchHead,
                    comment,
                    RemoteProgram.GetArg(config.HalClientExe, config.HalServer, "STAGE_1_PROGRAM_LONG"),
                    out runTests1PlasticLongRunningActionId);

                // The run is started before any result is known, so only a failure to start is
                // handled here; test failures are collected later by
                // WaitForTestProgramFinishWithRetryOnProvisioningError.
                if (!bTestsRun)
                {
                    incidents.AddIncident(
                        Phase.TestStage1PlasticLong,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            runTests1PlasticLongRunningActionId));

                    return;
                }

                //wait for all the generated programs before running the next stages
                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildNunitClientActionId,
                    incidents,
                    Phase.BuildNunitClient,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS);

                //sufficient for testing the client
                if (!incidents.IsAcceptableTask())
                    return;

                // The short stage-1 tests follow the nunit-client wait in the same way. Both test
                // action ids are read only in the final continuation call, not anywhere else in
                // this method.
                string runTests1PlasticShortRunningActionId;
                bTestsRun = TestActions.RunTestsAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    properties.TaskNumber,
                    Phase.TestStage1PlasticShort,
                    "task",
                    properties.BranchHead,
                    comment,
                    RemoteProgram.GetArg(config.HalClientExe, config.HalServer, "STAGE_1_PROGRAM_SHORT"),
                    out runTests1PlasticShortRunningActionId);

                if (!bTestsRun)
                {
                    incidents.AddIncident(
                        Phase.TestStage1PlasticShort,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            runTests1PlasticShortRunningActionId));

                    return;
                }

                //now blocked for a while waiting for Mac completion

                // Stage3
                HalCommands.StartMacBuilder(
                    config.HalClientExe,
                    config.HalServer);

                // The Mac builder has just been started, before the four client app builds, so it
                // can boot while they start. BuildMacWithRetries in the stage-3 continuation waits
                // for it to be ready before building.
                string buildPlasticDevStage3ActionId;
                // Starts the first of four app builds in this block. They are started one after
                // another with 5-second gaps and all waited on after the plugins wait, each with a
                // one-hour limit.
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "cm",
                    Phase.BuildCm,
                    properties.BuildName,
                    out buildPlasticDevStage3ActionId);

                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildCm,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildPlasticDevStage3ActionId));

                    return;
                }

                // The same 5,000 ms gap separates each of the four app starts in this block.
                Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

                string buildGuiActionId;
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "plasticgui",
                    Phase.BuildPlasticGui,
                    properties.BuildName,
                    out buildGuiActionId);

                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildPlasticGui,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildGuiActionId));

                    return;
                }

                Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

                string buildGluonActionId;
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "gluon",
                    Phase.BuildGluon,
                    properties.BuildName,
                    out buildGluonActionId);

                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildGluon,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildGluonActionId));

                    return;
                }

                Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

                string buildVcsTrayActionId;
                bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    properties.BuildNumber,
                    "current_wk_status",
                    "vcstray",
                    Phase.BuildVcsTray,
                    properties.BuildName,
                    out buildVcsTrayActionId);

                if (!bBuilt)
                {
                    incidents.AddIncident(
                        Phase.BuildVcsTray,
                        IncidentSeverity.FAILURE,
                        HalCommands.GetFailures(
                            config.HalClientExe,
                            config.HalServer,
                            buildVcsTrayActionId));

                    return;
                }

                // Wait for every action
                Plastic.WaitBuildTrunkBasedStage(
                    config.HalClientExe,
                    config.HalServer,
                    buildPlasticDevPlasticPluginsActionId,
                    incidents,
                    Phase.BuildPlasticTrunkBasedDevStage2);

                // Unlike the plugins wait just before it, which takes no limit, every wait from
                // here passes a 3,600,000 ms (1000 * 60 * 60, one hour) limit. None of the return
                // values is checked; the IsAcceptableTask check after the agents are stopped
                // decides whether to go on.
                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildClientNetCoreActionId,
                    incidents,
                    Phase.BuildWindowsClient,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS);

                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildServerNetCoreActionId,
                    incidents,
                    Phase.BuildServerNetCore,
                    MAX_WAIT_TIME_BUILD_SERVER_NETCORE_MILLIS);

                // These four waits reuse Phase.BuildClientNetCore rather than the phases the
                // builds were started with, so whatever the wait records is filed under that
                // phase.
                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildPlasticDevStage3ActionId,
                    incidents,
                    Phase.BuildClientNetCore,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS);

                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildGuiActionId,
                    incidents,
                    Phase.BuildClientNetCore,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS);

                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildGluonActionId,
                    incidents,
                    Phase.BuildClientNetCore,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS);

                Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildVcsTrayActionId,
                    incidents,
                    Phase.BuildClientNetCore,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS);

                // The agents are stopped once every agent-using build has been waited on, and
                // before the acceptability check, so they are not held through stage 3 and the
                // long test waits. The finally sends another stop later.
                HalCommands.StopRemoteBuildAgents(
                    config.HalClientExe,
                    config.HalServer);

                //Yet another task break, because at this point the incidents will never
                //rollback the task. Sufficient for testing the windows client.
                if (!incidents.IsAcceptableTask())
                    return;

                // Continue with integration
                ContinueTaskCycleFromStage3(
                    objectSpec,
                    comment,
                    properties,
                    incidents,
                    runTests1PlasticShortRunningActionId,
                    runTests1PlasticLongRunningActionId,
                    config);
            }
            finally
            {
                // Runs on every exit of the try, whether it returned early, fell back to the
                // sequential method, or ran through to the continuation.
                HalCommands.StopRemoteBuildAgents(
                    config.HalClientExe,
                    config.HalServer);

                // This stop also covers returns from inside ContinueTaskCycleFromStage3, which
                // stops the Mac builder itself only after a successful Mac build.
                HalCommands.StopMacBuilder(
                    config.HalClientExe,
                    config.HalServer);
            }
        }

        /// <summary>
        /// Sequential variant, used when agents are disabled or never became ready. Stages 1A and
        /// 1B are built synchronously, and then both stage-1 test programs are started. After that,
        /// two .NET Core builds and stage 2 are started and waited on before the shared stage-3
        /// continuation. It has no finally of its own: its callers stop the Mac builder.
        /// </summary>
        static void RunTaskCycleNonParallelOptimized(
            string objectSpec,
            string comment,
            BuildProperties properties,
            Incidents incidents,
            Config config)
        {
            // Runs even when this method is the parallel fallback, in which case the aux folder is
            // cleaned a second time and stage 1A is rebuilt.
            HalCommands.CleanAuxWorkFolder(
                config.HalClientExe, config.HalServer);

            // Stage1
            bool bBuilt = Plastic.BuildTrunkBasedStage(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                properties.BuildName,
                objectSpec,
                Phase.BuildNunitNetFramework,
                "trunk-stage1A");

            if (!bBuilt)
                return;

            // Second synchronous stage, on the current workspace state. As with 1A, a false result
            // returns without adding an incident here.
            bBuilt = Plastic.BuildTrunkBasedStage(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                properties.BuildName,
                "current_wk_status",
                Phase.BuildPlasticTrunkBasedDevStage1B,
                "trunk-stage1B");

            if (!bBuilt)
                return;

            // Both stage-1 test programs start right after the synchronous builds, short first and
            // then long. They are not waited on here; their ids go to ContinueTaskCycleFromStage3.
            string runTests1PlasticShortRunningActionId;
            bool bTestsRun = TestActions.RunTestsAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                properties.TaskNumber,
                Phase.TestStage1PlasticShort,
                "task",
                properties.BranchHead,
                comment,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, "STAGE_1_PROGRAM_SHORT"),
                out runTests1PlasticShortRunningActionId);

            if (!bTestsRun)
            {
                incidents.AddIncident(
                    Phase.TestStage1PlasticShort,
                    IncidentSeverity.FAILURE,
                    HalCommands.GetFailures(
                        config.HalClientExe,
                        config.HalServer,
                        runTests1PlasticShortRunningActionId));

                return;
            }

            string runTests1PlasticLongRunningActionId;
            bTestsRun = TestActions.RunTestsAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                properties.TaskNumber,
                Phase.TestStage1PlasticLong,
                "task",
                properties.BranchHead,
                comment,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, "STAGE_1_PROGRAM_LONG"),
                out runTests1PlasticLongRunningActionId);

            if (!bTestsRun)
            {
                incidents.AddIncident(
                    Phase.TestStage1PlasticLong,
                    IncidentSeverity.FAILURE,
                    HalCommands.GetFailures(
                        config.HalClientExe,
                        config.HalServer,
                        runTests1PlasticLongRunningActionId));

                return;
            }

            // Stage3
            HalCommands.StartMacBuilder(
                config.HalClientExe,
                config.HalServer);

            // The Mac builder has just been started, before the .NET Core builds, so it can come
            // up while they and stage 2 run.
            string buildClientNetCoreActionId;
            // Here the single client-netcore target is built, instead of the separate app targets
            // of the parallel path, and it is waited on with
            // MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_MILLIS.
            bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                "current_wk_status",
                "client-netcore",
                Phase.BuildClientNetCore,
                properties.BuildName,
                out buildClientNetCoreActionId);

            if (!bBuilt)
            {
                incidents.AddIncident(
                    Phase.BuildClientNetCore,
                    IncidentSeverity.FAILURE,
                    HalCommands.GetFailures(
                        config.HalClientExe,
                        config.HalServer,
                        buildClientNetCoreActionId));

                return;
            }

            string buildServerNetCoreActionId;
            bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                "current_wk_status",
                "server-netcore",
                Phase.BuildServerNetCore,
                string.Empty,
                out buildServerNetCoreActionId);

            if (!bBuilt)
            {
                incidents.AddIncident(
                    Phase.BuildServerNetCore,
                    IncidentSeverity.FAILURE,
                    HalCommands.GetFailures(
                        config.HalClientExe,
                        config.HalServer,
                        buildServerNetCoreActionId));

                return;
            }

            string stage2ActionId;
            // Stage 2 starts asynchronously after the two .NET Core starts. All three are then
            // waited on: stage 2 without a limit, and the server and client with one hour each.
            bBuilt = Plastic.BuildTrunkBasedStageAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                properties.BuildName,
                "current_wk_status",
                Phase.BuildPlasticTrunkBasedDevStage2,
                "trunk-stage2",
                out stage2ActionId);

            if (!bBuilt)
            {
                incidents.AddIncident(
                    Phase.BuildPlasticTrunkBasedDevStage2,
                    IncidentSeverity.FAILURE,
                    HalCommands.GetFailures(
                        config.HalClientExe,
                        config.HalServer,
                        stage2ActionId));

                return;
            }

            Plastic.WaitBuildTrunkBasedStage(
                config.HalClientExe,
                config.HalServer,
                stage2ActionId,
                incidents,
                Phase.BuildPlasticTrunkBasedDevStage2);

            // As in the parallel path, the wait results are not checked; the acceptability check
            // below is the only gate before stage 3.
            Plastic.WaitBuildTrunkBasedStageWithTimeout(
                config.HalClientExe,
                config.HalServer,
                buildServerNetCoreActionId,
                incidents,
                Phase.BuildServerNetCore,
                MAX_WAIT_TIME_BUILD_SERVER_NETCORE_MILLIS);

            Plastic.WaitBuildTrunkBasedStageWithTimeout(
                config.HalClientExe,
                config.HalServer,
                buildClientNetCoreActionId,
                incidents,
                Phase.BuildClientNetCore,
                MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_MILLIS);

            //sufficient for packaging, because some build failures can occur

            //from now, the last task commit can't be reverted, even though
            //the files imported in the different merge tasks of the skull
            //will always persist. From now, a task failure or incompleteness
            //can't revert it
            if (!incidents.IsAcceptableTask())
                return;

            // Both test action ids started above are passed on; nothing in this method waits for
            // their results.
            ContinueTaskCycleFromStage3(
                objectSpec,
                comment,
                properties,
                incidents,
                runTests1PlasticShortRunningActionId,
                runTests1PlasticLongRunningActionId,
                config);
        }

        /// <summary>
        /// Shared tail of both task paths, also reachable from other code because it is internal.
        /// It starts stage 3, builds the Mac client and server with retries, waits for stage 3,
        /// stops the Mac builder, and collects the short stage-1 tests. It then runs stage 2 when
        /// its hosts are reachable, and collects the long stage-1 tests before judging stage 2.
        /// Each IsAcceptableTask check stops further stages once incidents are unacceptable.
        /// </summary>
        internal static void ContinueTaskCycleFromStage3(
            string objectSpec,
            string comment,
            BuildProperties properties,
            Incidents incidents,
            string runTestsStage1ShortLastingActionId,
            string runTestsStage1LongLastingActionId,
            Config config)
        {
            string buildPlasticDevStage3ActionId;
            // Stage 3 is started asynchronously so the Mac build below overlaps with it; it is
            // waited on only after the Mac build succeeds.
            bool bBuilt = Plastic.BuildTrunkBasedStageAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                properties.BuildName,
                "current_wk_status",
                Phase.BuildPlasticTrunkBasedDevStage3,
                "trunk-stage3",
                out buildPlasticDevStage3ActionId);

            if (!bBuilt)
            {
                incidents.AddIncident(
                    Phase.BuildPlasticTrunkBasedDevStage3,
                    IncidentSeverity.FAILURE,
                    HalCommands.GetFailures(
                        config.HalClientExe,
                        config.HalServer,
                        buildPlasticDevStage3ActionId));

                return;
            }

            // Builds with compilation type trunk-stage2 and a one-hour limit per attempt. A false
            // result returns before stage 3 or either stage-1 test is waited on, and the callers'
            // finally then stops the Mac builder.
            bool bMacBuilt = BuildMacWithRetries(
                config.HalClientExe,
                config.HalServer,
                "mac-client-server-build",
                objectSpec,
                properties.BuildNumber,
                "trunk-stage2",
                incidents,
                properties.BuildName,
                MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_MILLIS);

            if (!bMacBuilt)
                return;

            Plastic.WaitBuildTrunkBasedStage(
                config.HalClientExe,
                config.HalServer,
                buildPlasticDevStage3ActionId,
                incidents,
                Phase.BuildPlasticTrunkBasedDevStage3);

            // Stopped as soon as both the Mac build and stage 3 are done; nothing later in this
            // method uses the Mac builder.
            HalCommands.StopMacBuilder(
                config.HalClientExe,
                config.HalServer);

            if (!incidents.IsAcceptableTask())
                return;

            // The short stage-1 results are read before stage 2 starts, so a failure recorded
            // there makes the next check skip stage 2 entirely.
            WaitForTestProgramFinishWithRetryOnProvisioningError(
                runTestsStage1ShortLastingActionId,
                incidents,
                Phase.TestStage1PlasticShort,
                "STAGE_1_PROGRAM_SHORT",
                config,
                properties,
                comment);

            if (!incidents.IsAcceptableTask())
                return;

            // When the stage-2 hosts are not available, stage 2 is skipped, but the long stage-1
            // tests are still collected so their result reaches incidents before the method
            // returns.
            if (!ConnectionChecker.CheckHostsAvailability(
                config.HalClientExe,
                config.HalServer,
                incidents,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, "STAGE_2_PROGRAM")))
            {
                WaitForTestProgramFinishWithRetryOnProvisioningError(
                    runTestsStage1LongLastingActionId,
                    incidents,
                    Phase.TestStage1PlasticLong,
                    "STAGE_1_PROGRAM_LONG",
                    config,
                    properties,
                    comment);

                return;
            }

            bool bTestTimeout = false;
            string runTests2ActionId;
            bool bSentToRun = TestActions.RunTestsAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                properties.BuildNumber,
                properties.TaskNumber,
                Phase.TestStage2Plastic,
                "task",
                properties.BranchHead,
                comment,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, "STAGE_2_PROGRAM"),
                out runTests2ActionId);

            // True only if the tests were started and then finished successfully. When the start
            // failed, && skips the wait, so bTestTimeout keeps its initial false.
            bool isStage2ok = bSentToRun &&
                TestActions.WaitForTestingFinished(
                    runTests2ActionId, incidents, Phase.TestStage2Plastic, config, out bTestTimeout);

            // The long stage-1 tests are waited on only after stage 2 has finished, so their run
            // overlaps the entire stage-2 run.
            WaitForTestProgramFinishWithRetryOnProvisioningError(
                runTestsStage1LongLastingActionId,
                incidents,
                Phase.TestStage1PlasticLong,
                "STAGE_1_PROGRAM_LONG",
                config,
                properties,
                comment);

            // A retry of stage 2 happens only when incidents are still acceptable, stage 2 did not
            // pass, and its wait did not time out.
            if (!incidents.IsAcceptableTask())
                return;

            if (isStage2ok)
                return;

            if (bTestTimeout)
                return;

            // Passes the stage-2 action id, config.DefaultHardRetriesForTaskTests and the separate
            // TestStage2PlasticRetry phase, so retry outcomes are filed apart from the first run.
            TestActions.RetryFailedTests(
                incidents,
                properties.BuildNumber,
                properties.TaskNumber,
                runTests2ActionId,
                Phase.TestStage2PlasticRetry,
                config.DefaultHardRetriesForTaskTests,
                "task",
                properties.BranchHead,
                comment,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, "STAGE_2_PROGRAM"),
                config);
        }

        /// <summary>
        /// Waits for a started test action and, if it did not succeed, either records a failure or
        /// retries. A retry happens only when the failure text contains the server's retry-all
        /// keyword and the wait did not time out. This method only logs the retry's outcome; any
        /// incidents come from RetryFailedTests itself.
        /// </summary>
        static void WaitForTestProgramFinishWithRetryOnProvisioningError(
            string runTestsActionId,
            Incidents incidents,
            Phase testingPhase,
            string programKey,
            Config config,
            BuildProperties properties,
            string taskComment)
        {
            bool bTimeout;
            bool bTestsSucceeded = TestActions.WaitForTestingFinished(
                runTestsActionId,
                incidents,
                testingPhase,
                config,
                out bTimeout);

            if (bTestsSucceeded)
                return;

            // The failure text is fetched before any decision because it is both logged and, when
            // no retry happens, stored as the incident message.
            string failMessage = HalCommands.GetFailures(
                config.HalClientExe,
                config.HalServer,
                runTestsActionId);

            // The keyword is read from the server's global config on every call, so a change there
            // applies to the next failure that is checked.
            string retryAllKeyword = HalCommands.GetServerConfigValue(
                config.HalClientExe,
                config.HalServer,
                "global",
                "RETRY_ALL_TESTS_KEYWORD");

            // Format argument {4} is Environment.NewLine, so the failure text is logged on its own
            // lines, between the header and whatever follows.
            mLog.InfoFormat("Failures of testing program {0} for build {1} ({2}):{4}{3}{4}",
                programKey, properties.BuildNumber, properties.BranchName, failMessage, Environment.NewLine);

            // Example: text containing the keyword with bTimeout false makes both operands false,
            // so the retry branch runs. A timeout alone, or a missing keyword alone, makes the
            // condition true and records a FAILURE incident instead.
            if (!failMessage.Contains(retryAllKeyword) | bTimeout)
            {
                incidents.AddIncident(
                    testingPhase,
                    IncidentSeverity.FAILURE,
                    failMessage);
                return;
            }

            mLog.WarnFormat("Detected provisioning failures of testing program {0} for build {1} ({2}).  Will perform retries",
                programKey, properties.BuildNumber, properties.BranchName);

            // The retry reuses the program resolved from programKey and the same testing phase as
            // the original run, unlike the stage-2 retry, which uses its own retry phase.
            if (!TestActions.RetryFailedTests(
                incidents,
                properties.BuildNumber,
                properties.TaskNumber,
                runTestsActionId,
                testingPhase,
                config.DefaultHardRetriesForTaskTests,
                "task",
                properties.BranchHead,
                taskComment,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, programKey),
                config))
            {
                mLog.WarnFormat("Retry of testing program {0} for build {1} ({2}) failed!", programKey, properties.BuildNumber, properties.BranchName);
                return;
            }
            mLog.WarnFormat("Retry of testing program {0} for build {1} ({2}) succeeded!", programKey, properties.BuildNumber, properties.BranchName);
        }

        /// <summary>
        /// Release entry point. After pre-start checks for the given release program and cleanup,
        /// it either reuses the last task build or runs the full release pipeline, and then
        /// uploads. Release-notes submission and the result-folder checkins happen only while
        /// incidents stay acceptable. Each return after the build variant cleans the installers
        /// input path.
        /// </summary>
        internal static void RunRelease(
            string objectSpec,
            string comment,
            BuildProperties properties,
            Incidents incidents,
            Config config,
            string releaseProgram)
        {
            bool bCanRun = CheckConditionsBeforeStart(
                incidents, config, releaseProgram);
            if (!bCanRun)
                return;

            HalCommands.CleanAuxWorkFolder(
                config.HalClientExe, config.HalServer);
            // The release backup path is cleaned per build number before either variant runs.
            HalCommands.CleanReleaseResultBackupBasePath(
                config.HalClientExe,
                config.HalServer,
                properties.BuildNumber);

            // An existing installer selects CreateReleaseFromLastTaskBuild, which skips the staged
            // builds; otherwise CreateCompleteRelease builds every stage from scratch.
            bool bMainWindowsInstallerExists = ExistsMainWindowsInstallerOf(
                config.HalClientExe, config.HalServer, properties.BuildNumber);

            if (bMainWindowsInstallerExists)
            {
                try
                {
                    CreateReleaseFromLastTaskBuild(
                        incidents, properties.BuildNumber, properties.BranchHead,
                        comment, properties.BuildName, objectSpec,
                        releaseProgram, config);
                }
                finally
                {
                    // This variant never starts the agents, so only the Mac builder is stopped.
                    HalCommands.StopMacBuilder(
                        config.HalClientExe, config.HalServer);
                }
            }
            else
            {
                try
                {
                    CreateCompleteRelease(
                        incidents, properties.BuildNumber, properties.BranchHead,
                        comment, properties.BuildName, objectSpec,
                        releaseProgram, config);
                }
                finally
                {
                    // The full variant may have started agents, and it returns early in many
                    // places, so both stops belong in this finally.
                    HalCommands.StopRemoteBuildAgents(
                        config.HalClientExe, config.HalServer);

                    HalCommands.StopMacBuilder(
                        config.HalClientExe, config.HalServer);
                }
            }

            // Checked once after the build variant returns, since both variants report only
            // through incidents and return nothing.
            bool bAcceptable = incidents.IsAcceptableTask();
            if (!bAcceptable)
            {
                //S78501 it must not break the release if the file is locked
                //and can't be deleted
                HalCommands.CleanInstallersInputPath(
                    config.HalClientExe, config.HalServer);
                return;
            }

            // uploads releasePackages/* to obs_ftp/releases/[utc date]/
            PlasticReleaseUploadRunner.Upload(
                config.HalClientExe, config.HalServer,
                properties.BuildNumber, incidents);
            // Checked again because the upload is given incidents and can make the task
            // unacceptable after the builds passed.
            bAcceptable = incidents.IsAcceptableTask();
            if (!bAcceptable)
            {
                HalCommands.CleanInstallersInputPath(
                    config.HalClientExe, config.HalServer);
                return;
            }

            // Release notes are submitted only when non-null and non-empty; otherwise this step is
            // skipped without an incident.
            if (!string.IsNullOrEmpty(properties.ReleaseNotes))
            {
                Actions.PostReleaseActions.Plastic.SubmitReleaseNotesFile(
                    config.HalClientExe, config.HalServer,
                    incidents, properties.ReleaseNotes, properties.BuildNumber);
            }

            //S78501 wildly separate methods only for the testing unit, there
            //are two methods actually doing the same, nothing more. Once
            //there is a Unit testing for that use case, both methods must
            //be unified
            Actions.PostReleaseActions.Plastic.CheckoutCheckinPath(
                config.HalClientExe, config.HalServer, incidents,
                HalCommands.GetServerConfigValue(
                    config.HalClientExe,
                    config.HalServer,
                    "localpath",
                    "LOADTESTS_RESULT_FOLDER"));

            // Same checkout and checkin as the call above, for the folder read from the
            // CYCODE_RESULT_FOLDER key under localpath.
            Actions.PostReleaseActions.Plastic.CheckoutCheckinPath(
                config.HalClientExe, config.HalServer, incidents,
                HalCommands.GetServerConfigValue(
                    config.HalClientExe,
                    config.HalServer,
                    "localpath",
                    "CYCODE_RESULT_FOLDER"));

            // Final cleanup on the successful path, matching the cleanups on the two early returns
            // above.
            HalCommands.CleanInstallersInputPath(
                config.HalClientExe, config.HalServer);
        }

        /// <summary>
        /// Full release build: stage 1, two .NET Core apps, stage 2, stage 3 and the Mac build,
        /// then the release build and the release test program with one retry call. This method
        /// never adds an incident itself; every failure just returns, and the steps it calls
        /// receive incidents. Stopping the agents and the Mac builder is left to RunRelease's
        /// finally.
        /// </summary>
        static void CreateCompleteRelease(
            Incidents incidents,
            string buildNumber,
            string branchHeadCset,
            string testRunComments,
            string songParam,
            string scmSpec,
            string releaseProgram,
            Config config)
        {
            if (HalCommands.AreRemoteBuildAgentsEnabled(
                config.HalClientExe,
                config.HalServer))
            {
                HalCommands.StartRemoteBuildAgents(
                    config.HalClientExe,
                    config.HalServer);

                // The readiness result is ignored, so the release continues whether or not the
                // agents came up.
                HalCommands.WaitRemoteBuildAgentsReady(
                    config.HalClientExe,
                    config.HalServer);
            }

            // Stage 1
            bool bBuilt = Plastic.BuildTrunkBasedStage(
                config.HalClientExe,
                config.HalServer,
                incidents,
                buildNumber,
                songParam,
                scmSpec,
                Phase.BuildPlasticTrunkBasedDevStage1,
                "nunit-netframework");

            if (!bBuilt)
                return;

            // The Mac builder starts right after stage 1 so it can boot while the .NET Core builds
            // and stages 2 and 3 run.
            HalCommands.StartMacBuilder(
                config.HalClientExe,
                config.HalServer);

            // 5,000 ms pauses come before, between and after the two asynchronous app starts.
            Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

            string buildClientNetCoreActionId;
            bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    buildNumber,
                    "current_wk_status",
                    "client-netcore",
                    Phase.BuildClientNetCore,
                    songParam,
                    out buildClientNetCoreActionId);

            if (!bBuilt)
                return;

            Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

            string buildServerNetCoreActionId;
            bBuilt = Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    buildNumber,
                    "current_wk_status",
                    "server-netcore",
                    Phase.BuildServerNetCore,
                    string.Empty,
                    out buildServerNetCoreActionId);

            if (!bBuilt)
                return;

            Thread.Sleep(WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS);

            //This wait is intented to quickly detect if the artifact already exists
            bool bWaitSucceed = Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildServerNetCoreActionId,
                    incidents,
                    Phase.BuildServerNetCore,
                    MAX_WAIT_TIME_BUILD_SERVER_NETCORE_MILLIS);

            // If the first server wait fails, server-netcore is started once more under a new
            // action id and waited on with the same one-hour limit. Only a second wait failure
            // ends the release, and the restart's start result is not checked, so its wait
            // decides.
            if (!bWaitSucceed)
            {
                string buildServerNetCoreActionId2;
                Plastic.BuildNetCoreTrunkBasedDevAsync(
                    config.HalClientExe,
                    config.HalServer,
                    incidents,
                    buildNumber,
                    "current_wk_status",
                    "server-netcore",
                    Phase.BuildServerNetCore,
                    string.Empty,
                    out buildServerNetCoreActionId2);

                if (!Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildServerNetCoreActionId2,
                    incidents,
                    Phase.BuildServerNetCore,
                    MAX_WAIT_TIME_BUILD_SERVER_NETCORE_MILLIS))
                {
                    return;
                }
            }

            // Stage 2 is built synchronously while the client-netcore action may still be running;
            // the client is waited on only afterwards.
            bBuilt = Plastic.BuildTrunkBasedStage(
                config.HalClientExe,
                config.HalServer,
                incidents,
                buildNumber,
                songParam,
                "current_wk_status",
                Phase.BuildPlasticTrunkBasedDevStage2,
                "trunk-stage2");

            if (!bBuilt)
                return;

            bBuilt = Plastic.WaitBuildTrunkBasedStageWithTimeout(
                    config.HalClientExe,
                    config.HalServer,
                    buildClientNetCoreActionId,
                    incidents,
                    Phase.BuildClientNetCore,
                    MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_MILLIS);

            if (!bBuilt)
                return;

            //60-80 secs wasted because of a conflict with the build agents
            HalCommands.StopRemoteBuildAgents(
                    config.HalClientExe,
                    config.HalServer);

            // Stage3
            string buildNetCoreActionId;
            // Stage 3 starts asynchronously so the Mac build below overlaps it.
            bool bSentToBuild = Plastic.BuildTrunkBasedStageAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                buildNumber,
                songParam,
                "current_wk_status",
                Phase.BuildPlasticTrunkBasedDevStage3,
                "trunk-stage3",
                out buildNetCoreActionId);

            if (!bSentToBuild)
                return;

            // The Mac builder is stopped here after a successful Mac build; the caller stops it on
            // every other exit. Full release Mac builds use the all-installers timeout of 1 h.
            bool bMacBuilt = BuildMacWithRetries(
                config.HalClientExe,
                config.HalServer,
                "mac-build",
                scmSpec,
                buildNumber,
                "release",
                incidents,
                songParam,
                MAX_WAIT_TIME_BUILD_ALL_MAC_INSTALLERS_MILLIS);

            if (!bMacBuilt)
                return;

            HalCommands.StopMacBuilder(
                config.HalClientExe,
                config.HalServer);

            // Waited on with no limit, after the Mac builder has been stopped.
            bool bWaitSucceed2 = Plastic.WaitBuildTrunkBasedStage(
                    config.HalClientExe,
                    config.HalServer,
                    buildNetCoreActionId,
                    incidents,
                    Phase.BuildPlasticTrunkBasedDevStage3);

            if (!bWaitSucceed2)
                return;

            // Synchronous release build on the current workspace state, run only after every stage
            // has been built and waited on.
            bBuilt = Plastic.BuildRelease(
                config.HalClientExe,
                config.HalServer,
                incidents,
                buildNumber,
                songParam,
                "current_wk_status",
                "release-from-last-task-build");

            if (!bBuilt)
                return;

            string runTestsActionId;
            // Release tests pass string.Empty as the task number and use the "release" kind,
            // unlike the task cycle's "task".
            bool bSentToRun = TestActions.RunTestsAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                buildNumber,
                string.Empty,
                Phase.TestStageReleasePlastic,
                "release",
                branchHeadCset,
                testRunComments,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, releaseProgram),
                out runTestsActionId);

            if (!bSentToRun)
                return;

            bool bTestTimeout;
            var isStage3ok = TestActions.WaitForTestingFinished(
                runTestsActionId,
                incidents,
                Phase.TestStageReleasePlastic,
                config,
                out bTestTimeout);

            // Same retry rule as stage 2: no retry on success or on timeout. Otherwise one
            // RetryFailedTests call runs with config.DefaultHardRetriesForReleaseTests under the
            // release retry phase.
            if (isStage3ok)
                return;

            if (bTestTimeout)
                return;

            TestActions.RetryFailedTests(
                incidents,
                buildNumber,
                string.Empty,
                runTestsActionId,
                Phase.TestStageReleasePlasticRetry,
                config.DefaultHardRetriesForReleaseTests,
                "release",
                branchHeadCset,
                testRunComments,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, releaseProgram),
                config);
        }

        /// <summary>
        /// Shorter release path. It starts the release-from-last-task-build action asynchronously
        /// and builds all Mac edition bundles meanwhile. It then checks the release program's hosts
        /// and starts the release tests before waiting on the release build. The tests can
        /// therefore overlap the end of that build, and their results are read only after its wait
        /// succeeds.
        /// </summary>
        static void CreateReleaseFromLastTaskBuild(
            Incidents incidents,
            string buildNumber,
            string branchHeadCset,
            string testRunComments,
            string songParam,
            string scmSpec,
            string releaseProgram,
            Config config)
        {
            HalCommands.StartMacBuilder(
                config.HalClientExe,
                config.HalServer);

            string buildNetCoreLastActionId;
            // Builds from scmSpec, the object spec given to RunRelease, rather than from the
            // current workspace state used by the full release.
            bool bSentToBuild = Plastic.BuildReleaseAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                buildNumber,
                songParam,
                scmSpec,
                "release-from-last-task-build",
                out buildNetCoreLastActionId);

            if (!bSentToBuild)
                return;

            // Per-attempt limit is MAX_WAIT_TIME_BUILD_ALL_MAC_INSTALLERS_MILLIS, one hour.
            bool bMacBuilt = BuildMacWithRetries(
                config.HalClientExe,
                config.HalServer,
                "mac-all-editions-bundles",
                scmSpec,
                buildNumber,
                "release",
                incidents,
                songParam,
                MAX_WAIT_TIME_BUILD_ALL_MAC_INSTALLERS_MILLIS);

            if (!bMacBuilt)
                return;

            HalCommands.StopMacBuilder(
                config.HalClientExe,
                config.HalServer);

            // When the release program's hosts are unavailable, the method returns before starting
            // tests or waiting on the release build.
            if (!ConnectionChecker.CheckHostsAvailability(
                config.HalClientExe,
                config.HalServer,
                incidents,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, releaseProgram)))
                return;

            string runTestsActionId;
            bool bSentToRun = TestActions.RunTestsAsync(
                config.HalClientExe,
                config.HalServer,
                incidents,
                buildNumber,
                string.Empty,
                Phase.TestStageReleasePlastic,
                "release",
                branchHeadCset,
                testRunComments,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, releaseProgram),
                out runTestsActionId);

            // The build wait comes before the bSentToRun check, so even when the tests failed to
            // start, the release build is still waited on first.
            bool bWaitSucceed2 = Plastic.WaitBuildTrunkBasedStage(
                    config.HalClientExe,
                    config.HalServer,
                    buildNetCoreLastActionId,
                    incidents,
                    Phase.BuildRelease);

            if (!bWaitSucceed2)
                return;

            if (!bSentToRun)
                return;

            bool bTestTimeout;
            var isStage3ok = TestActions.WaitForTestingFinished(
                runTestsActionId,
                incidents,
                Phase.TestStageReleasePlastic,
                config,
                out bTestTimeout);

            if (isStage3ok)
                return;

            if (bTestTimeout)
                return;

            TestActions.RetryFailedTests(
                incidents,
                buildNumber,
                string.Empty,
                runTestsActionId,
                Phase.TestStageReleasePlasticRetry,
                config.DefaultHardRetriesForReleaseTests,
                "release",
                branchHeadCset,
                testRunComments,
                RemoteProgram.GetArg(config.HalClientExe, config.HalServer, releaseProgram),
                config);
        }

        /// <summary>
        /// Asks the server whether the Windows installer for buildNumber exists in the installers
        /// input directory read from config. The directory is wrapped in double quotes and passed
        /// as one argument, with the file name as a second. The file name is the build number
        /// between a fixed prefix and the -windows-installer.exe suffix.
        /// </summary>
        static bool ExistsMainWindowsInstallerOf(
            string halClientExe, string halServer, string buildNumber)
        {
            return HalCommands.CheckFileExists(
                halClientExe, halServer,
                new string[] {
                    "\"" + HalCommands.GetServerConfigValue(
                        halClientExe, halServer,
                        "localpath", "INSTALLERS_INPUT_PATH") + "\"",
                    "PlasticSCM-" + buildNumber + "-windows-installer.exe"
                });
        }

        /// <summary>
        /// Maps each program key to its argument through RemoteProgram.GetArg, making one server
        /// lookup per key, and passes the array to ConditionsChecker. With keys A and B, the
        /// checker receives [GetArg(A), GetArg(B)] in that order.
        /// </summary>
        static bool CheckConditionsBeforeStart(
            Incidents incidents, Config config, params string[] programs)
        {
            return ConditionsChecker.CheckConditionsBeforeStart(
                incidents,
                config,
                programs.Select(n => RemoteProgram.GetArg(config.HalClientExe, config.HalServer, n)).ToArray());
        }

        /// <summary>
        /// Makes up to MAX_RETRIES_MAC_BUILDING (3) attempts. If the builder is not ready, or the
        /// build fails, the builder is restarted and the next attempt begins. A restart is a stop,
        /// 10 s, a start, then 3 s. Returns true on the first successful build; otherwise it logs
        /// an error and returns false.
        /// </summary>
        static bool BuildMacWithRetries(
            string halClientExe,
            string halServer,
            string macComponents,
            string branchSpec,
            string buildNumber,
            string compilationType,
            Incidents incidents,
            string releaseNameParam,
            int timeoutMillis)
        {
            Phase phase = Phase.BuildMac;
            var wasAvailable = false;
            for (int i = 1; i <= MAX_RETRIES_MAC_BUILDING; i++)
            {
                // Reset at the top of each attempt, so after the loop it reflects only the last
                // attempt. Example: ready on attempts 1 and 2 but not 3 gives false and adds the
                // incident below. Not ready on attempts 1 and 2 but ready on 3 and failing gives
                // true, and no incident is added here.
                wasAvailable = false;
                if (!Commands.HalCommands.WaitMacBuilderReady(halClientExe, halServer))
                {
                    mLog.WarnFormat(
                        "Timeout hit waiting for responsiveness of mac builder machine on attempt [{0}] for build number [{1}] of components [{2}].",
                        i,
                        buildNumber,
                        macComponents);
                    // The restart also runs on the last attempt, adding 13 seconds before the
                    // method returns false.
                    Commands.HalCommands.StopMacBuilder(halClientExe, halServer);
                    Thread.Sleep(10 * 1000);
                    Commands.HalCommands.StartMacBuilder(halClientExe, halServer);
                    Thread.Sleep(3 * 1000);
                    continue;
                }

                wasAvailable = true;
                // A false build result gets no incident here beyond what BuildMacRelease records;
                // the loop logs a warning and restarts the builder.
                if (BuildActions.Plastic.BuildMacRelease(
                    halClientExe,
                    halServer,
                    macComponents,
                    branchSpec,
                    buildNumber,
                    compilationType,
                    phase,
                    incidents,
                    releaseNameParam,
                    timeoutMillis))
                    return true;

                mLog.WarnFormat(
                    "Error building mac components [{2}] on mac builder machine on attempt [{0}] for build number [{1}].",
                    i,
                    buildNumber,
                    macComponents);
                Commands.HalCommands.StopMacBuilder(halClientExe, halServer);
                Thread.Sleep(10 * 1000);
                Commands.HalCommands.StartMacBuilder(halClientExe, halServer);
                Thread.Sleep(3 * 1000);
            }

            // The incident is added only when the builder was not ready on the final attempt; a
            // build that failed on a ready builder gets only the error log below.
            if (!wasAvailable)
            {
                incidents.AddIncident(
                    phase,
                    IncidentSeverity.FAILURE,
                    string.Format("The mac builder bokken vmachine could not be initialized after {0} attempts.", MAX_RETRIES_MAC_BUILDING));
            }
            mLog.ErrorFormat(
                "Error building mac components [{0}] on mac builder machine after [{1}] retries for build number [{2}].",
                macComponents,
                MAX_RETRIES_MAC_BUILDING,
                buildNumber);

            return false;
        }

        /// <summary>
        /// Shared static logger; every message names the program key or Mac components and the
        /// build number.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("PlasticPlan");

        // Big waiting times, but it is a usual pattern in
        // these builds
        const int WAIT_TIME_BETWEEN_NETCORE_APPS_MILLIS = 1000 * 5;
        /// <summary>
        /// Every wait limit below is one hour: 1000 * 60 * 60 = 3,600,000 ms, well within int
        /// range.
        /// </summary>
        const int MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_MILLIS = 1000 * 60 * 60;
        const int MAX_WAIT_TIME_BUILD_SERVER_NETCORE_MILLIS = 1000 * 60 * 60;
        const int MAX_WAIT_TIME_BUILD_CLIENT_NETCORE_SINGLE_APP_MILLIS = 1000 * 60 * 60;

        const int MAX_WAIT_TIME_BUILD_ALL_MAC_INSTALLERS_MILLIS = 1000 * 60 * 60;
        const int MAX_WAIT_TIME_BUILD_PARTIAL_MAC_INSTALLERS_MILLIS = 1000 * 60 * 60;
        /// <summary>
        /// This is a count of attempts, not of extra retries: the loop runs i = 1 to 3, so there
        /// are at most three builds and three restarts.
        /// </summary>
        const int MAX_RETRIES_MAC_BUILDING = 3;
    }
}
