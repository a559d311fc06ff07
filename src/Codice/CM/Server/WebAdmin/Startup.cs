/*
 * Builds the ASP.NET Core request pipeline and service registrations for the server's web
 * endpoints from a set of startup flags. Configure adds stats middleware and forwarded-header
 * handling for every request. It then attaches branches depending on the flags: WebSockets, a
 * shared REST setup (error handling, static files, SPA, API v1 and v2, Swagger), web admin, and
 * cloud and GalviLio APIs. Each branch is a MapWhen, so a request runs the first branch whose
 * predicate matches, in registration order, and never returns to the main pipeline.
 * ConfigureServices adds the caller's shared service descriptors first and then the WebAdmin
 * services, using the same flags that Configure reads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;

using Codice.LogWrapper;

using Codice.CM.Server.WebSockets;

using WebAdmin;

using PlasticPipe.Server;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using WebAdmin.Routing;
using Microsoft.AspNetCore.Routing;

namespace Codice.CM.Server.WebAdmin
{
    /// <summary>
    /// The constructor only stores its arguments; Configure reads the flags and ConfigureServices
    /// reads both fields.
    /// </summary>
    public class Startup
    {
        public Startup(
            WebAdminStartupParams startupParams,
            List<ServiceDescriptor> sharedServices)
        {
            mStartupParams = startupParams;
            mSharedServices = sharedServices;
        }

        public void Configure(IApplicationBuilder app, IHostEnvironment env)
        {
            // Added before any branch so it sees every request, including those that a MapWhen
            // branch later takes.
            app.UseMiddleware<WebCallStatsMiddleware>();

            // Runs before every branch so route predicates and handlers see the values rewritten
            // from proxy headers.
            app.UseForwardedHeaders();

            // The WebSocket branch is registered before the REST branches, so its route predicate
            // is tested first.
            if (mStartupParams.StartWebSocket)
                ConfigureWebSocket(app);

            // Both modes share the same REST setup, which puts static files, SPA and API branches
            // ahead of the admin and cloud branches added below.
            if (mStartupParams.StartWebAdmin ||
                mStartupParams.StartCloudRest)
            {
                ConfigureRest(app,
                    env,
                    mStartupParams.UseOrganizations,
                    mStartupParams.AllowedCrossOriginDomain);
                SwaggerSetup.ForApp(app, mStartupParams.AllowedCrossOriginDomain);
            }

            // Added after the REST branches, so SPA and API requests have already been taken; its
            // own predicate also leaves API and cloud API routes alone.
            if (mStartupParams.StartWebAdmin)
                ConfigureWebAdmin(app);

            if (mStartupParams.StartCloudRest)
            {
                // Cloud API routes are excluded by the admin predicate, so they still reach this
                // branch when both modes are on.
                ConfigureCloudRestApi(app);
                ConfigureUnityRestApi(app);
            }
        }

        static void ConfigureRest(
            IApplicationBuilder app,
            IHostEnvironment env,
            bool useOrganizations,
            string allowedCrossOriginDomain)
        {
            // These handlers sit on the main pipeline ahead of the branches below, so they cover
            // exceptions raised inside those branches too.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/error");
            }

            // Placed before the branches, so a request that matches a static file is answered here
            // and never reaches them.
            UseStaticFiles(app, allowedCrossOriginDomain);

            app.MapWhen(Router.IsSpaRoute,
                builder =>
                {
                    builder.UseRouting();
                    builder.UseEndpoints(endpoints =>
                    {
                        Router.BuildSpaRoutes(endpoints, useOrganizations);
                    });
                });

            // The v2 check is excluded here, so v2 requests fall through to the next branch with
            // its own error handling and auth.
            app.MapWhen(
                context =>
                    Router.IsApiRoute(context) &&
                    !Router.IsApiRouteV2(context),
                config =>
                {
                    // CORS is added only when a cross-origin domain is configured.
                    if (!string.IsNullOrEmpty(allowedCrossOriginDomain))
                    {
                        config.UseCors();
                    }

                    // The rewriter runs before routing so endpoint matching sees the rewritten
                    // path.
                    config.UseRewriter(
                        RedirectionBuilder.BuildRewriteOptions());

                    config.UseRouting();

                    config.UseEndpoints(endpoints =>
                    {
                        endpoints.MapControllers();
                    });
                });

            app.MapWhen(
                Router.IsApiRouteV2,
                config =>
                {
                    if (!string.IsNullOrEmpty(allowedCrossOriginDomain))
                    {
                        config.UseCors();
                    }

                    config.UseRewriter(
                        RedirectionBuilder.BuildRewriteOptions());

                    // Turns any exception thrown later in this branch into a problem JSON
                    // response. AllowStatusCode404Response keeps a 404 written by the handler
                    // instead of rethrowing the original exception.
                    config.UseExceptionHandler(new ExceptionHandlerOptions()
                    {
                        AllowStatusCode404Response = true,
                        ExceptionHandler = async context =>
                        {
                            var exHandlerPathFeature =
                                context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerPathFeature>();
                            await ProcessExceptionToProblemJson(exHandlerPathFeature.Error, context);
                        }
                    });

                    // Routing comes before authentication and authorization so they can read the
                    // selected endpoint's metadata, and RepositoryMiddleware runs only after
                    // authorization.
                    config.UseRouting();

                    config.UseAuthentication();

                    config.UseAuthorization();

                    config.UseMiddleware<RepositoryMiddleware>();

                    config.UseEndpoints(endpoints =>
                    {
                        endpoints.MapControllers();
                    });
                });
        }

        /// <summary>
        /// The catch-all for everything not handled earlier; unlike the API branches it enables
        /// sessions before authentication.
        /// </summary>
        static void ConfigureWebAdmin(IApplicationBuilder app)
        {
            app.MapWhen(
                context => !Router.IsApiRoute(context) && !Router.IsCloudApiRoute(context),
                config =>
                {
                    config.UseRouting();

                    config.UseSession();

                    config.UseAuthentication();

                    config.UseAuthorization();

                    config.UseEndpoints(Router.BuildAdminRoutes);
                });
        }

        static void ConfigureUnityRestApi(IApplicationBuilder app)
        {
            app.MapWhen(
                Router.IsGalviLioRouteV1,
                config =>
                {
                    config.UseRouting();

                    config.UseEndpoints(endpoints =>
                    {
                        endpoints.MapControllers();
                    });
                });
        }

        static void ConfigureCloudRestApi(IApplicationBuilder app)
        {
            app.MapWhen(
                Router.IsCloudApiRoute,
                config =>
                {
                    config.UseRouting();

                    config.UseEndpoints(Router.BuildCloudApiRoutes);
                });
        }

        /// <summary>
        /// The keep-alive is 120 seconds and the receive buffer is 4 × 1024 = 4096 bytes;
        /// UseWebSockets sits on the main pipeline ahead of the branch.
        /// </summary>
        static void ConfigureWebSocket(IApplicationBuilder app)
        {
            var websocketOptions = new WebSocketOptions()
            {
                KeepAliveInterval = TimeSpan.FromSeconds(120),
                ReceiveBufferSize = 4 * 1024
            };

            app.UseWebSockets(websocketOptions);

            app.MapWhen(context => Router.IsWebSocketRoute(context), config =>
            {
                // Terminal middleware: it never calls next, so nothing after it in this branch
                // runs.
                config.Use(async (HttpContext context, Func<Task> next) =>
                {
                    System.Net.WebSockets.WebSocket webSocket =
                        await context.WebSockets.AcceptWebSocketAsync();

                    PlasticWebSocketServer wsServer =
                        ServiceGarage.Get().GetWebSocketServer();

                    if (wsServer is null)
                    {
                        context.Response.StatusCode = 503; //Service Unavailable.
                        return;
                    }

                    PlasticWebSocketServer.PlasticWebSocket plasticWebSocket =
                        wsServer.RegisterClient(webSocket);

                    // Awaiting keeps the HTTP request open for as long as the socket runs.
                    await plasticWebSocket.RunAsync();
                });
            });
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // The shared descriptors are added before the WebAdmin registrations.
            mSharedServices.ForEach(services.Add);

            global::WebAdmin.Services.Configure(
                services,
                mStartupParams.UseOrganizations,
                mStartupParams.StartWebAdmin,
                mStartupParams.StartCloudRest,
                mStartupParams.AllowedCrossOriginDomain);
        }

        /// <summary>
        /// Static responses get a single allowed origin. For "a.com,b.com" the header is "a.com"; a
        /// value without a comma is used as is.
        /// </summary>
        static void UseStaticFiles(
            IApplicationBuilder app,
            string allowedCrossOriginDomain)
        {
            // force cors to only be the main domain
            if(allowedCrossOriginDomain != null) {
                string[] requestOrigins= allowedCrossOriginDomain.Split(",");
                if (requestOrigins.Length > 1) {
                    allowedCrossOriginDomain = requestOrigins[0];
                }
            }

            app.UseStaticFiles(new StaticFileOptions()
            {
                OnPrepareResponse = ctx =>
                {
                    ctx.Context.Response.Headers[HeaderNames.AccessControlAllowOrigin] =
                        allowedCrossOriginDomain;

                    // Vary: Origin keeps caches from reusing a response across origins.
                    ctx.Context.Response.Headers[HeaderNames.Vary] = "Origin";

                    // Cache static files for every day
                    ctx.Context.Response.Headers[HeaderNames.CacheControl] =
                     $"public,max-age={(int)CacheDuration.TotalSeconds}";

                    //For legacy clients
                    PlasticMethodCall plasticMethodCall =
                        PlasticMethodCallHttpContextStorage
                        .GetPlasticMethodCallFromHttpContext(ctx.Context);

                    // Requests that carry no PlasticMethodCall in their context end here;
                    // otherwise the call is marked as sent.
                    if (plasticMethodCall is null)
                        return;

                    plasticMethodCall.SetStatus(PlasticMethodCall.Status.Send);
                }
            });
        }
        /// <summary>
        /// The result's status code is used when present, otherwise 500. A bare ActionContext is
        /// built because no controller action produced this result.
        /// </summary>
        static async Task ProcessExceptionToProblemJson(Exception ex, HttpContext context)
        {
            var problemResult = BuildProblemResult.FromException(ex);
            context.Response.StatusCode = problemResult.StatusCode ?? 500;
            await problemResult.ExecuteResultAsync(new ActionContext()
            {
                HttpContext = context,
                RouteData = context.GetRouteData(),
                ActionDescriptor = new ActionDescriptor()
            });
        }

        readonly WebAdminStartupParams mStartupParams;
        readonly List<ServiceDescriptor> mSharedServices;

        /// <summary>
        /// One day, so the header written for static files is "public,max-age=86400".
        /// </summary>
        static readonly TimeSpan CacheDuration = TimeSpan.FromDays(1);

        internal const string CorsPolicyName = "AllowCloudWebApiCrossDomain";

        static readonly ILog mLog = LogManager.GetLogger("WebAdmin");
    }
}
