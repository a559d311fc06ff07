/*
 * Runs a full-screen terminal monitor that polls a process over a ProcessChannel and shows its
 * load, traffic, active requests and either open connections or per-method statistics. Run
 * initialises Terminal.Gui, builds the widgets through CreateUi, reads static info once with
 * GetInfo, and then hands the widgets to an Updater whose OnTimer fires every second. Each refresh
 * writes a shell command and reads its reply through ProcessResponse, which collects lines until a
 * "-cmdresult" line. The menu and status bar change shared static state (display mode, sort order,
 * the Updater) that the next OnTimer call reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;
using Terminal.Gui;

using Codice.CM.Common.Serialization;
using static Codice.CM.Server.Shell.HtopStatsCommand;
using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Loader.Shell.Htop
{
    /// <summary>
    /// Static entry point. The menu and status-bar handlers reach the Updater and the view and sort
    /// settings through its static fields.
    /// </summary>
    static class Htop
    {
        /// <summary>
        /// Set in Run before Application.Run starts the event loop, so the status-bar handlers that
        /// call it only run after it exists.
        /// </summary>
        static Updater mUpdater;

        /// <summary>
        /// Blocks until the user quits: the UI is built, version info is fetched, a one-second
        /// refresh timer is registered and then the Terminal.Gui main loop runs.
        /// </summary>
        internal static void Run(Codice.CM.Server.WatchDog.ProcessChannel channel)
        {
            // Must come before CreateUi.Create, which reads Application.Top and creates views that
            // depend on the initialised driver.
            Application.Init();

            CreateUi.Create(
                out Progress threads,
                out Progress enqueued,
                out Progress networkRecv,
                out Progress networkSent,
                out Progress requestsLastMinute,
                out Progress loadIndex,
                out ReadOnlyTextView activeRequests,
                out ReadOnlyTextView activeConnections,
                out Label versionLabel,
                out Label uptimeLabel,
                out Label trafficLabel,
                out Label requestsLastHourLabel,
                out Label processTimeLabel,
                out Label networkTimeLabel,
                out FrameView requestsArea,
                out FrameView connsArea);

            // Synchronous round trip on the channel; the process start time it returns is the base
            // for uptime and all averages that follow.
            HtopInfo info = GetInfo(channel);

            versionLabel.Text = info.Version;

            // The Updater keeps every widget it refreshes, so the widget set from CreateUi must
            // match what it writes on each tick.
            mUpdater = new Updater(
                info.ProcessStartTime,
                channel,
                threads,
                enqueued,
                networkRecv,
                networkSent,
                requestsLastMinute,
                loadIndex,
                activeRequests,
                activeConnections,
                uptimeLabel,
                trafficLabel,
                requestsLastHourLabel,
                processTimeLabel,
                networkTimeLabel,
                requestsArea,
                connsArea);

            // The first refresh happens one second after start; until then the labels keep the
            // placeholder text set in CreateUi.
            Application.MainLoop.AddTimeout(
                TimeSpan.FromMilliseconds(1000), mUpdater.OnTimer);

            // Runs until top.Running is set to false by the quit handlers in the status bar or the
            // File menu.
            Application.Run();
        }

        /// <summary>
        /// Holds the widgets and the counters kept between ticks (previous byte totals, time of the
        /// previous sample, peak rates) and redraws everything in OnTimer.
        /// </summary>
        class Updater
        {
            internal Updater(
                DateTime processStartTime,
                ProcessChannel channel,
                Progress threads,
                Progress enqueued,
                Progress networkRecv,
                Progress networkSent,
                Progress requestsLastMinute,
                Progress loadIndex,
                ReadOnlyTextView activeRequests,
                ReadOnlyTextView activeConnections,
                Label uptimeLabel,
                Label trafficLabel,
                Label requestsLastHourLabel,
                Label processTimeLabel,
                Label networkTimeLabel,
                FrameView requestsArea,
                FrameView connsArea)
            {
                mProcessStartTime = processStartTime;

                mChannel = channel;
                mThreads = threads;
                mEnqueued = enqueued;
                mNetworkRecv = networkRecv;
                mNetworkSent = networkSent;
                mRequestsLastMinute = requestsLastMinute;
                mLoadIndex = loadIndex;
                mActiveRequests = activeRequests;
                mActiveConnections = activeConnections;
                mUptimeLabel = uptimeLabel;
                mTrafficLabel = trafficLabel;
                mRequestsLastHourLabel = requestsLastHourLabel;
                mProcessTimeLabel = processTimeLabel;
                mNetworkTimeLabel = networkTimeLabel;
                mRequestsArea = requestsArea;
                mConnsArea = connsArea;
            }

            /// <summary>
            /// Called from the main loop every second and from Refresh. Commands are written and
            /// their replies read one after another on the same channel, so each reply must be
            /// fully read by ProcessResponse before the next command is sent. Returns true so the
            /// timer keeps repeating.
            /// </summary>
            internal bool OnTimer(MainLoop caller)
            {
                // While paused the tick does nothing, except when Refresh sets mForceRefresh to
                // force one update.
                if (mPaused && !mForceRefresh)
                    return true;

                // The request list is always refreshed, whichever mode the right-hand pane is in.
                ShellChannel.WriteCommand(mChannel, "showmethodlist-noheader");

                int lineCount;
                // The cursor row is read before the text is replaced so it can be restored
                // afterwards.
                int selectedRow = mActiveRequests.CurrentRow;

                mActiveRequests.Text = ProcessResponse(mChannel, out lineCount);

                // The title shows one less than the number of lines read, clamped at zero: 5 lines
                // give "Active requests (4)", 0 lines give "(0)".
                mRequestsArea.Title = string.Format(
                    "Active requests ({0})",
                    lineCount - 1 < 0 ? 0 : lineCount - 1);

                // Restores the previous cursor row, but no further than the new line count, so a
                // shorter list pulls the cursor up.
                mActiveRequests.CurrentRow = Math.Min(lineCount, selectedRow);

                // mDisplayMode is changed by the View menu; the switch takes effect on this tick.
                if (mDisplayMode == DisplayMode.OpenNetworkConnections)
                {
                    selectedRow = mActiveConnections.CurrentRow;
                    ShellChannel.WriteCommand(mChannel, "conns-noheader");
                    mActiveConnections.Text = ProcessResponse(mChannel, out lineCount);
                    mActiveConnections.CurrentRow = Math.Min(lineCount, selectedRow);
                    mConnsArea.Title = string.Format(
                        "Open connections ({0})",
                        lineCount - 1 < 0 ? 0 : lineCount - 1);
                }
                else
                {
                    selectedRow = mActiveConnections.CurrentRow;

                    // The reply is JSON, not table lines, so the line count from ProcessResponse
                    // is replaced by the number of deserialised items below.
                    ShellChannel.WriteCommand(mChannel, "htop-requests-last-hour");

                    string resultMethods = ProcessResponse(mChannel, out lineCount);
                    var methodStats = JsonConvert.DeserializeObject<PlasticPipe.Server.MonitorStats.MethodList>(resultMethods);
                    // The title uses Items.Count minus one, clamped at zero, the same formula as
                    // the other panes; 3 items give "Method stats (2)".
                    lineCount = methodStats.Items.Count;

                    mConnsArea.Title = string.Format(
                        "Method stats ({0})",
                        lineCount - 1 < 0 ? 0 : lineCount - 1);

                    // Descending hour process time is the starting order; the switch below
                    // replaces it for every other sort choice, so LastHourProcessTime needs no
                    // case of its own.
                    IOrderedEnumerable<PlasticPipe.Server.MonitorStats.MethodInfo> items =
                        methodStats.Items.OrderByDescending(m => m.LastHourProcessTimeMsec);

                    switch (mMethodStastsSortOrder)
                    {
                        case MethodStatsSortOrder.LastHourRequestCount:
                            items = methodStats.Items.OrderByDescending(m => m.LastHourRequestCount);
                            break;
                        case MethodStatsSortOrder.LastMinProcessTime:
                            items = methodStats.Items.OrderByDescending(m => m.LastMinProcessTimeMsec);
                            break;
                        case MethodStatsSortOrder.LastMinRequestCount:
                            items = methodStats.Items.OrderByDescending(m => m.LastMinRequestCount);
                            break;
                        case MethodStatsSortOrder.LastHourAvg:
                            items = methodStats.Items.OrderByDescending(m => m.LastHourProcAvg);
                            break;
                        case MethodStatsSortOrder.LastMinAvg:
                            items = methodStats.Items.OrderByDescending(m => m.LastMinProcAvg);
                            break;
                    }

                    var sb = new System.Text.StringBuilder();
                    // Header widths match the row format below; the column that matches the
                    // current sort order is wrapped in asterisks by MarkSelected.
                    string format = "{0, -45}  {1, 7}  {2, 8}  {3, 9}  {4, 6}  {5, 9}  {6, 9}";
                    sb.AppendLine(string.Format(
                        format,
                        "Name",
                        MarkSelected("# min", mMethodStastsSortOrder == MethodStatsSortOrder.LastMinRequestCount),
                        MarkSelected("prt (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastMinProcessTime),
                        MarkSelected("avg (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastMinAvg),
                        MarkSelected("#hour", mMethodStastsSortOrder == MethodStatsSortOrder.LastHourRequestCount),
                        MarkSelected("prt (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastHourProcessTime),
                        MarkSelected("avg (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastHourAvg)));

                    // Row format: counts are printed as integers and time values in seconds with
                    // two decimals.
                    format = "{0, -45}  {1, 7}  {2,9:0.00}  {3,9:0.00}  {4, 6}  {5,9:0.00}  {6,9:0.00}";

                    foreach (PlasticPipe.Server.MonitorStats.MethodInfo method in items)
                    {
                        // Items whose MethodName is not a defined PlasticMethods value are
                        // skipped, so the printed rows can be fewer than the count in the title.
                        if (!Enum.IsDefined(typeof(PlasticPipe.PlasticProtocol.Messages.PlasticMethods), method.MethodName))
                            continue;

                        // Times come in milliseconds and are divided by 1000 for seconds: 2500 ms
                        // prints as 2.50.
                        sb.AppendLine(string.Format(
                            format,
                            PlasticPipe.Server.CallLog.MethodNameToString(method.MethodName),
                            method.LastMinRequestCount,
                            method.LastMinProcessTimeMsec / 1000F,
                            method.LastMinProcAvg / 1000F,
                            method.LastHourRequestCount,
                            method.LastHourProcessTimeMsec / 1000F,
                            method.LastHourProcAvg / 1000F));
                    }

                    // The method table is written to the same text view used for connections; only
                    // the data source and the title change with the mode.
                    mActiveConnections.Text = sb.ToString();

                    mActiveConnections.CurrentRow = Math.Min(lineCount, selectedRow);
                }

                // Local helper for the header: MarkSelected("# min", true) returns "*# min*"; with
                // false the text comes back unchanged.
                string MarkSelected(string input, bool cond)
                {
                    if (!cond)
                        return input;

                    return '*' + input + '*';
                }

                // The stats reply is JSON deserialised into HtopStats and feeds every bar and
                // label from here to the end of the tick.
                ShellChannel.WriteCommand(mChannel, "htop-stats");

                var info = JsonConvert.DeserializeObject<HtopStats>(
                    ProcessResponse(mChannel, out lineCount));

                // Busy threads are created minus free: 30 created and 10 free with a maximum of 40
                // shows "20/40 threads".
                mThreads.Label.Text = string.Format(
                    "{0}/{1} threads",
                    info.ThreadsCreated - info.ThreadsFree, info.ThreadsMax);
                // The fraction is busy over maximum, capped at 1: 20/40 gives 0.5.
                mThreads.Bar.Fraction = Math.Min(
                    1f,
                    (float)(info.ThreadsCreated - info.ThreadsFree) / (float)info.ThreadsMax);

                mEnqueued.Label.Text = string.Format(
                    "{0} enqueued",
                    info.EnqueuedRequests);

                // Queue length is scaled against twice ThreadsMax: 20 enqueued with a maximum of
                // 40 gives 20/80 = 0.25, and it is capped at 1.
                mEnqueued.Bar.Fraction = Math.Min(
                    1f,
                    (float)info.EnqueuedRequests / (float)(info.ThreadsMax * 2));

                // Uptime is local now minus the process start time from GetInfo; ts is reused
                // below for the averages and for the windows of the rates.
                TimeSpan ts = DateTime.Now - mProcessStartTime;
                mUptimeLabel.Text = string.Format(
                    "{0} days {1:00}:{2:00}:{3:00}",
                    ts.Days,
                    ts.Hours,
                    ts.Minutes,
                    ts.Seconds);

                mTrafficLabel.Text = string.Format(
                    "Sent: {0}. Recv: {1}",
                    TransferStats.GetDesc(info.SentBytes),
                    TransferStats.GetDesc(info.RecvBytes));

                mRequestsLastHourLabel.Text = info.Current.LastHourRequestCount.ToString();

                // Millisecond totals are turned into minutes: 90000 ms shows as 1.50 min.
                mProcessTimeLabel.Text = string.Format(
                    "{0:0.00} min last hour. {1:0.00} min last min",
                    info.Current.LastHourProcTime / 1000F / 60F,
                    info.Current.LastMinuteProcTime / 1000F / 60F);

                // The percentages are network time over process time for the same window: 30000 of
                // 120000 ms gives 25.00%.
                mNetworkTimeLabel.Text = string.Format(
                    "{0:0.00} min last hour ({1:0.00}%). {2:0.00} min last min ({3:0.00}%)",
                    info.Current.LastHourNetworkTime / 1000F / 60F,
                    100F * info.Current.LastHourNetworkTime / info.Current.LastHourProcTime,
                    info.Current.LastMinuteNetworkTime / 1000F / 60F,
                    100F * info.Current.LastMinuteNetworkTime / info.Current.LastMinuteProcTime);

                // On the first tick there is no previous sample, so rates and network bars are
                // skipped and only the counters below are stored.
                if (mPrevDateTime != DateTime.MinValue)
                {
                    double elapsedMs = (DateTime.Now - mPrevDateTime).TotalMilliseconds;

                    var mbpsSent = CalculateMbps(
                        mPrevSent, info.SentBytes, elapsedMs);

                    var mbpsRecv = CalculateMbps(
                        mPrevRecv, info.RecvBytes, elapsedMs);

                    // Averages use zero as the starting byte count and the whole uptime as the
                    // interval, giving the mean rate since the process started.
                    var avgMbpsSent = CalculateMbps(
                        0, info.SentBytes, ts.TotalMilliseconds);

                    var avgMbpsRecv = CalculateMbps(
                        0, info.RecvBytes, ts.TotalMilliseconds);

                    mNetworkSent.Label.Text = string.Format(
                        "{0:0.00} mbps out. Avg: {1:0.00}",
                        mbpsSent,
                        avgMbpsSent);

                    mNetworkRecv.Label.Text = string.Format(
                        "{0:0.00} mbps in.  Avg: {1:0.00}",
                        mbpsRecv,
                        avgMbpsRecv);

                    // Peaks start at 100 and only grow, so each bar shows the current rate against
                    // the highest seen, never against less than 100: 50 mbps with a peak of 100
                    // gives 0.5.
                    mMaxMbpsSent = Math.Max(mMaxMbpsSent, mbpsSent);
                    mMaxMbpsRecv = Math.Max(mMaxMbpsRecv, mbpsRecv);

                    mNetworkRecv.Bar.Fraction = (float)(mbpsRecv / mMaxMbpsRecv);
                    mNetworkSent.Bar.Fraction = (float)(mbpsSent / mMaxMbpsSent);
                }
                // Stored on every tick, including the first, so the next tick measures only the
                // bytes moved since this one.
                mPrevSent = info.SentBytes;
                mPrevRecv = info.RecvBytes;
                mPrevDateTime = DateTime.Now;

                // Divides the hour count by uptime minutes, capped at 60, so a process younger
                // than an hour is not averaged over time it did not run: 1200 requests after 30
                // minutes gives 40 per minute.
                int requestsAvg = (int)Math.Round(
                   info.Current.LastHourRequestCount /
                   Math.Min(60, ts.TotalMinutes));

                mRequestsLastMinute.Label.Text = string.Format(
                    "req/m: {0} / avg: {1}",
                    info.Current.LastMinuteRequestCount,
                    requestsAvg);

                // Compares the last minute with the average: 30 requests against an average of 40
                // gives 0.75; Math.Min then caps the bar at 1.
                float reqsPerMinuteFraction =
                    (float)info.Current.LastMinuteRequestCount / (float)requestsAvg;

                mRequestsLastMinute.Bar.Fraction =
                    Math.Min(1, reqsPerMinuteFraction);

                // The window is one minute, or the uptime if that is shorter, in milliseconds.
                float totalProcMin = (float)Math.Min(ts.TotalMilliseconds, 60000);

                float procMinute =
                    info.Current.LastMinuteProcTime / totalProcMin;

                float procHour =
                    info.Current.LastHourProcTime / (float)Math.Min(ts.TotalMilliseconds, 3600000);

                // Thread-milliseconds available in the window: 40 threads over 60000 ms is
                // 2,400,000.
                float possibleThreadsMin = info.ThreadsMax * totalProcMin;

                // Busy share of the thread pool: 120000 ms of processing in that window gives
                // 0.05, capped at 1.
                mLoadIndex.Bar.Fraction = (float)Math.Min(
                    1.0f,
                    info.Current.LastMinuteProcTime / possibleThreadsMin);

                // The label shows processing time per elapsed time, about the average number of
                // busy threads: 120000 ms in a 60000 ms window prints 2.00; the hour figure uses a
                // window capped at 3,600,000 ms.
                mLoadIndex.Label.Text = string.Format(
                    "{0:0.00} load index. Hour: {1:0.00}",
                    procMinute,
                    procHour);

                return true;
            }

            /// <summary>
            /// Flipped by Ctrl-P; while set, timer ticks return without updating.
            /// </summary>
            internal void TogglePause()
            {
                mPaused = !mPaused;
            }

            /// <summary>
            /// Runs one update at once, even when paused, by raising mForceRefresh around a direct
            /// OnTimer call; the flag is cleared afterwards so the pause holds for later ticks. The
            /// null caller is not read by OnTimer.
            /// </summary>
            internal void Refresh()
            {
                mForceRefresh = true;
                OnTimer(null);
                mForceRefresh = false;
            }

            /// <summary>
            /// Peak receive and send rates seen so far, in mbps; they scale the network bars.
            /// </summary>
            double mMaxMbpsSent = 100d;
            double mMaxMbpsRecv = 100d;

            /// <summary>
            /// Byte totals and time of the previous sample; DateTime.MinValue marks that no sample
            /// exists yet.
            /// </summary>
            long mPrevRecv = 0;
            long mPrevSent = 0;
            DateTime mPrevDateTime = DateTime.MinValue;

            /// <summary>
            /// mPaused is toggled by TogglePause; mForceRefresh is only true for the duration of a
            /// Refresh call.
            /// </summary>
            bool mPaused = false;
            bool mForceRefresh = false;

            ProcessChannel mChannel;
            Progress mThreads;
            Progress mEnqueued;
            Progress mNetworkRecv;
            Progress mNetworkSent;
            Progress mRequestsLastMinute;
            Progress mLoadIndex;

            ReadOnlyTextView mActiveRequests;
            ReadOnlyTextView mActiveConnections;

            Label mUptimeLabel;
            Label mTrafficLabel;
            Label mRequestsLastHourLabel;
            Label mProcessTimeLabel;
            Label mNetworkTimeLabel;

            FrameView mRequestsArea;
            FrameView mConnsArea;

            DateTime mProcessStartTime;
        }

        /// <summary>
        /// Converts a byte delta over an interval to megabits per second using 1024*1024 bits per
        /// megabit: 13,107,200 bytes over 1000 ms gives 100.
        /// </summary>
        static double CalculateMbps(
            long prevBytes, long currBytes, double ellapsedMs)
        {
            // Bytes times 8 for bits, then twice divided by 1024.
            double mb = ((currBytes - prevBytes) * 8f / 1024f / 1024f);
            double secs = ellapsedMs / 1000;
            return mb / secs;
        }

        /// <summary>
        /// Pairs a bar with the label beside it; OnTimer sets both.
        /// </summary>
        class Progress
        {
            internal HtopProgressBar Bar;
            internal Label Label;
        }

        /// <summary>
        /// Builds the layout: a load pane and an info pane side by side on top, the request list
        /// and connection/method pane side by side below, plus a menu and a status bar.
        /// </summary>
        static class CreateUi
        {
            /// <summary>
            /// Every widget that OnTimer or Run updates is returned through an out parameter;
            /// purely decorative captions stay local.
            /// </summary>
            internal static void Create(
                out Progress threads,
                out Progress enqueued,
                out Progress networkRecv,
                out Progress networkSent,
                out Progress requestsLastMinute,
                out Progress loadIndex,
                out ReadOnlyTextView activeRequests,
                out ReadOnlyTextView activeConnections,
                out Label versionLabel,
                out Label uptimeLabel,
                out Label trafficLabel,
                out Label requestsLastHourLabel,
                out Label processTimeLabel,
                out Label networkTimeLabel,
                out FrameView requestsArea,
                out FrameView connsArea)
            {
                // Requires Application.Init to have run, otherwise Top is not available.
                Toplevel top = Application.Top;

                Rect frame = top.Frame;

                // The menu handlers change the static display mode and sort order read by OnTimer.
                top.Add(CreateMenu(top));

                View progressBarsArea = CreateProgressBarsArea(
                    out threads,
                    out enqueued,
                    out networkRecv,
                    out networkSent,
                    out requestsLastMinute,
                    out loadIndex);

                requestsArea = CreateListArea(
                    "Active requests", out activeRequests);

                connsArea = CreateListArea(
                    "Active connections", out activeConnections);

                View infoArea = CreateInfoArea(
                    "Info",
                    out versionLabel,
                    out uptimeLabel,
                    out trafficLabel,
                    out requestsLastHourLabel,
                    out processTimeLabel,
                    out networkTimeLabel);

                // One cell of margin; the top row takes 30% of the height, the bottom row fills
                // the rest down to the margin.
                const int MARGIN = 1;

                progressBarsArea.X = MARGIN;
                progressBarsArea.Y = MARGIN;
                // Left panes take half the width minus the margin; the right panes copy that width
                // and sit just to the right.
                progressBarsArea.Width = Dim.Percent(50) - MARGIN;
                progressBarsArea.Height = Dim.Percent(30) - MARGIN;

                // Sized from the progress pane so both top panes always match.
                infoArea.X = Pos.Right(progressBarsArea);
                infoArea.Y = MARGIN;
                infoArea.Width = Dim.Width(progressBarsArea);
                infoArea.Height = Dim.Height(progressBarsArea);

                requestsArea.X = MARGIN;
                requestsArea.Y = Pos.Bottom(progressBarsArea);
                requestsArea.Width = Dim.Percent(50) - MARGIN;
                // Dim.Fill(MARGIN) stretches the lower panes to one cell short of the bottom edge.
                requestsArea.Height = Dim.Fill(MARGIN);

                connsArea.X = Pos.Right(requestsArea);
                connsArea.Y = Pos.Bottom(progressBarsArea);
                connsArea.Width = Dim.Width(requestsArea);
                connsArea.Height = Dim.Fill(MARGIN);

                var greenScheme = new ColorScheme()
                {
                    Normal = Terminal.Gui.Attribute.Make(Color.White, Color.Black),
                };

                top.Add(
                    progressBarsArea,
                    infoArea,
                    requestsArea,
                    connsArea);

                // Read before the frame schemes are changed; its HotFocus is put back on both text
                // views below.
                var originalColorScheme = activeRequests.ColorScheme;

                progressBarsArea.ColorScheme = greenScheme;
                infoArea.ColorScheme = greenScheme;
                requestsArea.ColorScheme.Normal = greenScheme.Normal;
                connsArea.ColorScheme.Normal = greenScheme.Normal;

                // HotFocus of both text views is set from the scheme object read above, after the
                // Normal colours of the frames were overwritten.
                activeRequests.ColorScheme.HotFocus = originalColorScheme.HotFocus;
                activeConnections.ColorScheme.HotFocus = originalColorScheme.HotFocus;

                // Esc asks for confirmation before stopping the loop; Ctrl-P and F5 go to the
                // static mUpdater, which Run assigns before the loop starts.
                StatusBar statusBar = new StatusBar(new StatusItem[] {
                    new StatusItem(Key.Esc, "~ESC~ Quit", () =>
                    {
                        // Setting Running to false on the top level makes Application.Run return,
                        // which ends Run.
                        if (Quit())
                            top.Running = false;
                    }),
                    new StatusItem(Key.CtrlMask | Key.P, "~Ctrl-P~ Toggle Pause", () =>
                    {
                        mUpdater.TogglePause();
                    }),
                    new StatusItem(Key.F5, "~F5~ Refresh", () =>
                    {
                        mUpdater.Refresh();
                    }) });

                top.Add(statusBar);
            }

            /// <summary>
            /// The View menu switches the right-hand pane between open connections and method
            /// stats; the Sort menu picks the column used to order method stats. None of them
            /// redraw; the change shows on the next tick or on F5.
            /// </summary>
            static MenuBar CreateMenu(Toplevel top)
            {
                var menu = new MenuBar(new MenuBarItem [] {
                    new MenuBarItem ("_File", new MenuItem [] {
                        new MenuItem ("_Quit", "", () =>
                        {
                            if (Quit())
                                top.Running = false;
                        }),
                    }),
                    new MenuBarItem ("_View", new MenuItem []
                        {
                            new MenuItem ("Method stats", "", () =>
                            {
                                // The method stats table is read as JSON and built by OnTimer from
                                // the next tick on.
                                mDisplayMode = DisplayMode.MethodStats;
                            }),
                            new MenuItem ("Open conns", "", () =>
                            {
                                mDisplayMode = DisplayMode.OpenNetworkConnections;
                            }),
                        }),
                    new MenuBarItem ("_Sort", new MenuItem [] {
                        new MenuBarItem ("Method stats", new MenuItem [] {
                            new MenuItem ("Hour request count", "", () =>
                            {
                                // Each Sort item stores one order; the matching header column gets
                                // asterisks on the next redraw.
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastHourRequestCount;
                            }),
                            new MenuItem ("Minute request count", "", () =>
                            {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastMinRequestCount;
                            }),
                            new MenuItem ("Hour proc time", "", () =>
                            {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastHourProcessTime;
                            }),
                            new MenuItem ("Min proc time", "", () =>
                            {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastMinProcessTime;
                            }),
                            new MenuItem ("Hour proc avg", "", () =>
                            {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastHourAvg;
                            }),
                            new MenuItem ("Min proc avg", "", () =>
                            {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastMinAvg;
                            }),
                            })
                    })
                });
                return menu;
            }

            /// <summary>
            /// Six rows, each a bar at 70% of the pane width and a label to its right at 30%; every
            /// row sits below the previous one.
            /// </summary>
            static View CreateProgressBarsArea(
                out Progress threads,
                out Progress enqueued,
                out Progress networkRecv,
                out Progress networkSent,
                out Progress requestsLastMinute,
                out Progress loadIndex)
            {
                ColorScheme greenScheme = new ColorScheme()
                {
                    Normal = Terminal.Gui.Attribute.Make(Color.BrightGreen, Color.Black),
                    Focus = Terminal.Gui.Attribute.Make(Color.White, Color.DarkGray)
                };

                ColorScheme cyanScheme = new ColorScheme()
                {
                    Normal = Terminal.Gui.Attribute.Make(Color.BrightCyan, Color.Black),
                };

                List<HtopProgressBar> foo = new List<HtopProgressBar>();

                FrameView area = new FrameView("Load");

                threads = new Progress();

                // The two percentages add up to 100, with one extra cell of gap between bar and
                // label.
                const int serverStatusTextWidthPerc = 70;
                const int serverStatusLblWidthPerc = 30;

                threads.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = 0,
                    Height = 1,
                    Width = Dim.Percent(serverStatusTextWidthPerc),
                    ColorScheme = greenScheme
                };

                // The starting texts are placeholders that OnTimer replaces; the network labels
                // are first replaced on the second tick, because the first tick has no rate.
                threads.Label = new Label("Thr:")
                {
                    X = Pos.Right(threads.Bar) + 1,
                    Y = 0,
                    Width = Dim.Percent(serverStatusLblWidthPerc),
                    ColorScheme = cyanScheme
                };

                enqueued = new Progress();

                enqueued.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(threads.Bar),
                    Height = 1,
                    Width = Dim.Percent(serverStatusTextWidthPerc),
                    ColorScheme = greenScheme
                };

                enqueued.Label = new Label("Enqueued")
                {
                    X = Pos.Right(enqueued.Bar) + 1,
                    Y = Pos.Bottom(threads.Label),
                    Width = Dim.Percent(serverStatusLblWidthPerc),
                    ColorScheme = cyanScheme
                };

                networkRecv = new Progress();

                networkRecv.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(enqueued.Bar),
                    Height = 1,
                    Width = Dim.Percent(serverStatusTextWidthPerc),
                    ColorScheme = greenScheme
                };

                networkRecv.Label = new Label("recv")
                {
                    X = Pos.Right(networkRecv.Bar) + 1,
                    Y = Pos.Bottom(enqueued.Label),
                    Width = Dim.Percent(serverStatusLblWidthPerc),
                    ColorScheme = cyanScheme
                };

                networkSent = new Progress();
                networkSent.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(networkRecv.Bar),
                    Height = 1,
                    Width = Dim.Percent(serverStatusTextWidthPerc),
                    ColorScheme = greenScheme
                };

                networkSent.Label = new Label("sent")
                {
                    X = Pos.Right(networkSent.Bar) + 1,
                    Y = Pos.Bottom(networkRecv.Label),
                    Width = Dim.Percent(serverStatusLblWidthPerc),
                    ColorScheme = cyanScheme
                };

                requestsLastMinute = new Progress();
                requestsLastMinute.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(networkSent.Bar),
                    Height = 1,
                    Width = Dim.Percent(serverStatusTextWidthPerc),
                    ColorScheme = greenScheme
                };

                requestsLastMinute.Label = new Label("sent")
                {
                    X = Pos.Right(requestsLastMinute.Bar) + 1,
                    Y = Pos.Bottom(networkSent.Label),
                    Width = Dim.Percent(serverStatusLblWidthPerc),
                    ColorScheme = cyanScheme
                };

                loadIndex = new Progress();
                loadIndex.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(requestsLastMinute.Bar),
                    Height = 1,
                    Width = Dim.Percent(serverStatusTextWidthPerc),
                    ColorScheme = greenScheme
                };

                loadIndex.Label = new Label("sent")
                {
                    X = Pos.Right(loadIndex.Bar) + 1,
                    Y = Pos.Bottom(requestsLastMinute.Label),
                    Width = Dim.Percent(serverStatusLblWidthPerc),
                    ColorScheme = cyanScheme
                };

                // Bars and labels are added to the frame as pairs in row order.
                area.Add(
                    threads.Bar,
                    threads.Label,
                    enqueued.Bar,
                    enqueued.Label,
                    networkRecv.Bar,
                    networkRecv.Label,
                    networkSent.Bar,
                    networkSent.Label,
                    requestsLastMinute.Bar,
                    requestsLastMinute.Label,
                    loadIndex.Bar,
                    loadIndex.Label
                    );

                return area;
            }

            /// <summary>
            /// Six rows, each a cyan caption at 20% width and a value label filling the rest; only
            /// the value labels are returned.
            /// </summary>
            static View CreateInfoArea(
                string title,
                out Label version,
                out Label uptime,
                out Label traffic,
                out Label requestsLastHour,
                out Label processTime,
                out Label networkTime)
            {
                ColorScheme lightBlueScheme = new ColorScheme()
                {
                    Normal = Terminal.Gui.Attribute.Make(Color.BrightCyan, Color.Black),
                };

                ColorScheme greenScheme = new ColorScheme()
                {
                    Normal = Terminal.Gui.Attribute.Make(Color.White, Color.Black),
                };

                FrameView area = new FrameView(title);

                // Each caption sits below the previous caption and each value label below the
                // previous value label, so the two columns stack side by side.
                Label versionLabel = new Label("Version:")
                {
                    X = 0,
                    Y = 0,
                    Width = Dim.Percent(20),
                    ColorScheme = lightBlueScheme
                };

                // Left empty; Run fills it with the version and OnTimer fills the other value
                // labels.
                version = new Label("")
                {
                    X = Pos.Right(versionLabel) + 1,
                    Y = 0,
                    Width = Dim.Fill(),
                    ColorScheme = greenScheme
                };

                Label uptimeLabel = new Label("Uptime:")
                {
                    X = 0,
                    Y = Pos.Bottom(versionLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = lightBlueScheme
                };

                uptime = new Label("")
                {
                    X = Pos.Right(uptimeLabel) + 1,
                    Y = Pos.Bottom(version),
                    Width = Dim.Fill(),
                    ColorScheme = greenScheme
                };

                Label trafficLabel = new Label("Traffic:")
                {
                    X = 0,
                    Y = Pos.Bottom(uptimeLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = lightBlueScheme
                };

                traffic = new Label("")
                {
                    X = Pos.Right(trafficLabel) + 1,
                    Y = Pos.Bottom(uptime),
                    Width = Dim.Fill(),
                    ColorScheme = greenScheme
                };

                Label requestsLastHourLabel = new Label("Requests last hour:")
                {
                    X = 0,
                    Y = Pos.Bottom(trafficLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = lightBlueScheme
                };

                requestsLastHour = new Label("")
                {
                    X = Pos.Right(requestsLastHourLabel) + 1,
                    Y = Pos.Bottom(traffic),
                    Width = Dim.Fill(),
                    ColorScheme = greenScheme
                };

                Label processTimeLabel = new Label("Process time:")
                {
                    X = 0,
                    Y = Pos.Bottom(requestsLastHourLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = lightBlueScheme
                };

                processTime = new Label("")
                {
                    X = Pos.Right(requestsLastHourLabel) + 1,
                    Y = Pos.Bottom(requestsLastHour),
                    Width = Dim.Fill(),
                    ColorScheme = greenScheme
                };

                Label networkTimeLabel = new Label("Network time:")
                {
                    X = 0,
                    Y = Pos.Bottom(processTimeLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = lightBlueScheme
                };

                networkTime = new Label("")
                {
                    X = Pos.Right(networkTimeLabel) + 1,
                    Y = Pos.Bottom(processTime),
                    Width = Dim.Fill(),
                    ColorScheme = greenScheme
                };

                // Captions and value labels are added in row order.
                area.Add(
                    versionLabel, version,
                    uptimeLabel, uptime,
                    trafficLabel, traffic,
                    requestsLastHourLabel, requestsLastHour,
                    processTimeLabel, processTime,
                    networkTimeLabel, networkTime
                    );

                return area;
            }

            /// <summary>
            /// Creates a frame holding a read-only text view that fills it; OnTimer replaces the
            /// whole text on every refresh.
            /// </summary>
            static FrameView CreateListArea(
                string title,
                out ReadOnlyTextView textView)
            {
                textView = new ReadOnlyTextView() {
                    Width = Dim.Fill(),
                    Height = Dim.Fill(),
                    ReadOnly = true
                };

                FrameView area = new FrameView(title);
                area.Add(textView);
                return area;
            }
        }

        /// <summary>
        /// Chooses what the right-hand pane shows; starts with open connections and changes only
        /// through the View menu.
        /// </summary>
        enum DisplayMode { OpenNetworkConnections, MethodStats }
        static DisplayMode mDisplayMode = DisplayMode.OpenNetworkConnections;

        /// <summary>
        /// Columns the method stats table can be sorted by, always in descending order.
        /// </summary>
        enum MethodStatsSortOrder
        {
            LastHourRequestCount,
            LastMinRequestCount,
            LastHourProcessTime,
            LastMinProcessTime,
            LastHourAvg,
            LastMinAvg
        }
        /// <summary>
        /// Default sort is requests in the last minute; written by the Sort menu, read by OnTimer.
        /// </summary>
        static MethodStatsSortOrder mMethodStastsSortOrder = MethodStatsSortOrder.LastMinRequestCount;

        /// <summary>
        /// Sends "htop-info" and deserialises the whole reply as JSON; blocks until the reply ends.
        /// </summary>
        static HtopInfo GetInfo(ProcessChannel channel)
        {
            ShellChannel.WriteCommand(channel, "htop-info");

            int lineCount;
            return JsonConvert.DeserializeObject<HtopInfo>(
                ProcessResponse(channel, out lineCount));
        }

        /// <summary>
        /// Shows a yes/no dialog; MessageBox.Query returns the index of the button pressed.
        /// </summary>
        static bool Quit()
        {
            int value = Terminal.Gui.MessageBox.Query(
                50, 7, "Quit", "Are you sure you want to quit htop?", "Yes", "No");

            // Index 0 is "Yes"; "No" or closing the dialog returns false and the program keeps
            // running.
            return value == 0;
        }

        /// <summary>
        /// Collects the reply to the last written command: every line until one whose Command ends
        /// in "-cmdresult" is appended with a newline, and lineCount counts them. The end line
        /// itself is not included. Because OnTimer calls this from the main loop, the UI does not
        /// redraw while it waits.
        /// </summary>
        static string ProcessResponse(ProcessChannel channel, out int lineCount)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            lineCount = 0;

            ProcessChannel.Line line = null;
            while (true)
            {
                // A null line means nothing has arrived yet, not that the reply is over.
                line = ShellChannel.GetNextLine(channel);

                if (line == null)
                {
                    // Polls every 100 ms with no time limit until the end line arrives.
                    Thread.Sleep(100);
                    continue;
                }

                // The end line stops the loop and leaves the channel ready for the next command.
                if (line.Command.EndsWith("-cmdresult"))
                    break;

                // Only ExtraInfo is kept; it carries the text or JSON that the callers parse.
                sb.AppendLine(line.ExtraInfo);
                lineCount++;
            }

            return sb.ToString();
        }
    }
}
