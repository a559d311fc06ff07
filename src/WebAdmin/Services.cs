/*
 * Registers the web server's dependency-injection services for whichever front ends are enabled:
 * the web admin UI, the cloud REST API, or both. Configure is the single entry point. It returns
 * at once when neither front end starts. Otherwise it sets up forwarded headers, controllers, MVC
 * and JSON settings, authentication and the Web API query services, then adds the cookie and
 * session services only for the web admin and the organization services only for the cloud API.
 * Authentication runs through a policy scheme that sends each request to either a token handler or
 * the cookie scheme. A custom model binder decodes string route parameters using the action's
 * attribute route template.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;

using Newtonsoft.Json;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Controllers.Queries.Impl;
using WebAdmin.WebApi.Controllers.Checkin;
using WebAdmin.WebUI.Controllers.ModelBuilder;
using WebAdmin.CloudApi.Controllers;
using WebAdmin.CloudApi.Controllers.OrganizationMoving;
using WebAdmin.CloudApi.Controllers.Purge;
using WebAdmin.CloudApi.Controllers.Triggers;
using WebAdmin.CloudApi.Controllers.CloudOrganization;
using WebAdmin.CloudApi.Controllers.UnityProjects;
using WebAdmin.GalviLio.Controllers;
using WebAdmin.Routing;

using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Devops;
using Codice.CM.Server.MergeRules;
using Codice.CM.Server.ReadOnly;


namespace WebAdmin
{
    static class Services
    {
        /// <summary>
        /// useOrganizations only reaches the Swagger setup. allowedCrossOriginDomain is a
        /// comma-separated origin list, or null/empty to register no CORS policy.
        /// </summary>
        internal static void Configure(
            IServiceCollection services,
            bool useOrganizations,
            bool startWebAdmin,
            bool startCloudRest,
            string allowedCrossOriginDomain)
        {
            // With neither front end hosted, nothing is registered at all, including controllers
            // and authentication.
            if (!startWebAdmin &&
                !startCloudRest)
                return;

            ConfigureForwardedHeadersOptions(services);

            // The filter is global, so it wraps every controller action from either front end.
            services.AddControllers(options =>
                options.Filters.Add(new WebCallStatsAttribute()));

            ConfigureCommonMvcServices(services, useOrganizations);

            ConfigureAuthenticationServices(services, startWebAdmin);

            ConfigureWebApiServices(services, allowedCrossOriginDomain);

            if (startWebAdmin)
                ConfigureWebAdminServices(services);

            if (startCloudRest)
                ConfigureCloudRestApiServices(services, allowedCrossOriginDomain);
        }

        /// <summary>
        /// Accepts client IP and scheme from X-Forwarded-For and X-Forwarded-Proto, reading at most
        /// 4 proxy hops.
        /// </summary>
        static void ConfigureForwardedHeadersOptions(IServiceCollection services)
        {
            services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;

                options.ForwardLimit = 4;

                // By default only loopback proxies are trusted for these headers; clearing both
                // lists makes forwarded headers from any sender be applied.
                options.KnownNetworks.Clear();
                options.KnownProxies.Clear();
            });
        }

        static void ConfigureCommonMvcServices(
            IServiceCollection services,
            bool useOrganizations)
        {
            // Inserting at index 0 lets the decoding provider claim string path parameters before
            // the built-in simple-type provider does.
            services.AddRouting().AddMvc(options =>
                {
                    options.EnableEndpointRouting = true;
                    options.ModelBinderProviders
                        .Insert(0, new DecodePathStringsBinderProvider());
                 }).AddRazorRuntimeCompilation().
                AddNewtonsoftJson(options =>
                    {
                        // RoundtripKind keeps the DateTimeKind or offset, so UTC values serialize
                        // with a Z and deserialize as UTC.
                        options.SerializerSettings.DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind;
                        // Null properties are left out of responses rather than written as null.
                        options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                        options.SerializerSettings.Converters.Add(new HashAlgorithmTypeJsonConverter());
                        // Enums are written and read as their names, not their integer values.
                        options.SerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
                    });

            services.Configure<KestrelServerOptions>(options =>
            {
                // Kestrel throws on synchronous body reads or writes unless this is set; code that
                // reads or writes request streams synchronously depends on it.
                options.AllowSynchronousIO = true;
            });

            services.Configure<MvcOptions>(options =>
            {
                // Makes validation error keys use the JSON property names from Newtonsoft
                // attributes instead of the C# member names.
                options.ModelMetadataDetailsProviders.Add(new NewtonsoftJsonValidationMetadataProvider());
            });

            SwaggerSetup.ForServices(services, useOrganizations);
        }

        static void ConfigureAuthenticationServices(
            IServiceCollection services,
            bool startWebAdmin)
        {
            // Singletons are shared by all requests for the process lifetime; the OIDC and SAML
            // services are scoped, so each request gets its own instance. AddHttpClient registers
            // IHttpClientFactory.
            services.
                AddSingleton<ITokenBuilder, TokenBuilder>().
                AddSingleton(new ApiKeyStorage(
                    DevopsStoragePath.Get())).
                AddSingleton<RefreshTokenStorage>(
                    RefreshTokenStorage.Build()).
                AddSingleton<StoreAuthenticatedUser>(
                    StoreAuthenticatedUser.Build()).
                AddSingleton<IAuthentication, Authenticate>().
                AddSingleton<IAuthenticateRequest, AuthenticateRequest>().
                AddSingleton<AuthenticationManager, AuthenticationManager>().
                AddScoped<IAuthenticateOidc, AuthenticateOidc>().
                AddScoped<SamlConfigurationBuilder>().
                AddScoped<IAuthorizeSamlSessionCallback, AuthorizeSamlSessionCallback>().
                AddHttpClient();

            services.AddAuthentication(options =>
            {
                // Set a fallback scheme
                options.DefaultScheme = "Plastic_OR_WebAdmin";
                // Both authenticate and challenge go through the policy scheme below, so one
                // selector decides the real scheme for every request.
                options.DefaultChallengeScheme = "Plastic_OR_WebAdmin";
            })
            .AddPolicyScheme("Plastic_OR_WebAdmin", "Plastic_OR_WebAdmin", options =>
            {
                // Example: a request that Router.IsApiRouteV2 recognises is handled by the token
                // scheme, and any other request, such as an admin page, uses the cookie scheme.
                options.ForwardDefaultSelector = context =>
                    Router.IsApiRouteV2(context)
                        ? "PlasticAuthenticationRouteV2"
                        : "CodiceCookieAuthenticationScheme";
            })
            .AddScheme<PlasticAuthenticationRouteV2Options, PlasticAuthenticationRouteV2Handler>(
                "PlasticAuthenticationRouteV2", null);
        }

        static void ConfigureWebAdminServices(IServiceCollection services)
        {
            // Adds the cookie scheme named by the policy selector to the same authentication
            // configuration. Unauthenticated and forbidden users are both redirected to the login
            // page.
            services.AddAuthentication().AddCookie("CodiceCookieAuthenticationScheme",
                opts =>
                {
                    opts.LoginPath = "/account/login";
                    opts.AccessDeniedPath = "/account/login";
                    opts.LogoutPath = "/account/logout";
                });

            // Keys live only in memory, so auth cookies and session data protected by them stop
            // validating after a process restart and users must sign in again.
            services.AddDataProtection()
                .UseEphemeralDataProtectionProvider();

            services.AddSession();
            services.AddRouting();
        }

        static void ConfigureWebApiServices(
            IServiceCollection services,
            string allowedCrossOriginDomain)
        {
            // Runs whenever either front end is enabled, because this method is called
            // unconditionally after the early return.
            SecretToken.Initialize();

            AddAllowedCrossOriginDomains(services, allowedCrossOriginDomain);

            // Scoped registrations give one instance per request, shared by everything resolved
            // within that request.
            services.AddScoped<IRepositoriesQuery, RepositoriesQuery>();
            services.AddScoped<IBranchesQuery, BranchesQuery>();
            services.AddScoped<IChangesetsQuery, ChangesetsQuery>();
            services.AddScoped<ILabelsQuery, LabelsQuery>();
            services.AddScoped<IItemsQuery, ItemsQuery>();
            services.AddScoped<IDiffQuery, DiffQuery>();
            services.AddScoped<IRevisionsQuery, RevisionsQuery>();
            services.AddScoped<ICodeReviewsQuery, CodeReviewsQuery>();
            services.AddScoped<IUsersQuery, UsersQuery>();
            services.AddScoped<IXlinkQuery, XlinkQuery>();
            services.AddScoped<IHistoryQuery, HistoryQuery>();
            services.AddScoped<IAnnotateQuery, AnnotateQuery>();
            services.AddScoped<ILocksQuery, LocksQuery>();
            services.AddScoped<ILockRulesQuery, LockRulesQuery>();
            services.AddScoped<IPermissionsQuery, PermissionsQuery>();
            services.AddScoped<IAttributesQuery, AttributesQuery>();
            services.AddScoped<IServerVersion, ServerVersion>();
            // Scoped factory: each request resolves the merge-rules store through the static Get
            // call rather than constructing one.
            services.AddScoped<IStoreMergeRules>((_) =>
                StoreMergeRulesService.Get());
            services.AddScoped<ISeidNameResolver, SeidNameResolver>();
            // MVC looks up IActionResultExecutor<T> for the result type, so a
            // RevisionContentResult returned by an action is executed by this class.
            services.AddSingleton<IActionResultExecutor<RevisionContentResult>, RevisionContentResultExecutor>();
            services.AddScoped<ISubscriptionsQuery, SubscriptionsQuery>();
            services.AddScoped<IUploadCheckinData, UploadCheckinData>();
            services.AddScoped<ICheckinOperation, CheckinOperation>();
            services.AddScoped<IGetOrganizationInfo, GetOrganization>();
            // When the cloud API is also started, its later transient ITriggersQuery registration
            // is the one resolved for a single dependency.
            services.AddScoped<ITriggersQuery, TriggersQuery>();
            services.AddScoped<IPersonalAccessTokensQuery, PersonalAccessTokensQuery>();
        }

        static void ConfigureCloudRestApiServices(
            IServiceCollection services,
            string allowedCrossOriginDomain)
        {
            // Calling this again with the same value sets the same default policy a second time,
            // so enabling both front ends gives one policy.
            AddAllowedCrossOriginDomains(services, allowedCrossOriginDomain);

            // One Organizations instance backs all ten organization interfaces below, so they
            // share its state.
            Organizations organizations = Organizations.Get();

            services.AddTransient<IUpdateOutgoingOrganizationStatus, UpdateOutgoingOrganizationStatus>();
            services.AddTransient<IEnqueueOutgoingOrganization, EnqueueOutgoingOrganization>();
            services.AddTransient<IEnqueueIncomingOrganization, EnqueueIncomingOrganization>();
            services.AddTransient<ISetOutgoingOrganizationAsMigrated, SetOutgoingOrganizationAsMigrated>();
            services.AddTransient<IRegisterPurge, RegisterPurge>();
            services.AddTransient<IRunPurge, RunPurge>();
            services.AddTransient<IGetPurgeReport, GetPurgeReport>();
            services.AddTransient<IGetPurgeHistory, GetPurgeHistory>();
            services.AddTransient<IUnityProjects, UnityProjects>();
            // Scoped factory that returns whatever OrganizationUsageMonitorService.Get provides,
            // once per request.
            services.AddScoped<OrganizationUsageMonitor>((_) =>
                OrganizationUsageMonitorService.Get());
            services.AddTransient<IEraseOrganization, EraseOrganization>();
            services.AddTransient<IEditOrganization, EditOrganization>();
            services.AddTransient<IUsageSubmitNumber, UsageSubmitNumber>();
            services.AddTransient<IOrganizationUsage, OrganizationUsage>();
            services.AddTransient<ITriggersQuery, TriggersQuery>();
            services.AddTransient<IResetOrganizationPermissions, ResetOrganizationPermissions>();
            services.AddTransient<INewOrganization, NewOrganization>();
            services.AddTransient<ISetOrganizationReadonlyMode, SetOrganizationReadonlyMode>();
            services.AddTransient<IOrganizationIsInReadonlyMode, OrganizationIsInReadOnlyMode>();
            services.AddSingleton<IDeleteOrganization>(organizations);
            services.AddSingleton<IChangeOrganizationUnityOrgId>(organizations);
            services.AddSingleton<IChangeOrganizationStatus>(organizations);
            services.AddSingleton<IGetOrganizationUnityOrgId>(organizations);
            services.AddSingleton<IGetOrganizationStatus>(organizations);
            services.AddSingleton<IRenameOrganization>(organizations);
            services.AddSingleton<IOrganizationExists>(organizations);
            services.AddSingleton<IGetOrganizationName>(organizations);
            services.AddSingleton<IGetOrganizationId>(organizations);
            services.AddSingleton<IAddOrganization>(organizations);
            services.AddSingleton<ICloudSEIDProviderFactory>(
                new CloudSEIDProviderFactory());
            services.AddSingleton<IAuthenticatePlasticCloudRequest>(
                new AuthenticatePlasticCloudRequest());
            services.AddSingleton<IRepositoryControl, RepositoryControl>();
            services.AddSingleton<IMigrateOrganization, MigrateOrganization>();

            // Adds a typed-client registration that is resolved after the transient one above, so
            // the service receives an HttpClient created by the factory.
            services.AddHttpClient<
                    ISetOutgoingOrganizationAsMigrated,
                    SetOutgoingOrganizationAsMigrated>();
        }

        static void AddAllowedCrossOriginDomains(
            IServiceCollection services,
            string allowedCrossOriginDomain)
        {
            // A null or empty setting skips AddCors entirely, so no default CORS policy exists.
            if (!string.IsNullOrEmpty(allowedCrossOriginDomain))
            {
                string[] origins = allowedCrossOriginDomain.Split(',');

                services.AddCors(options =>
                {
                    options.AddDefaultPolicy(builder =>
                    {
                        builder.SetIsOriginAllowedToAllowWildcardSubdomains()
                           .WithOrigins(origins)
                           .AllowAnyHeader()
                           .AllowAnyMethod();
                    });
                });
            }
        }
    }

    /// <summary>
    /// Routes string parameters bound from the URL path to the decoding binder below.
    /// </summary>
    public class DecodePathStringsBinderProvider
        : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context.Metadata.ModelType == typeof(string) &&
                context.BindingInfo.BindingSource == BindingSource.Path)
                return new BinderTypeModelBinder(typeof(DecodePathStringsBinder));

            // Returning null lets later providers bind every other parameter as usual.
            return null;
        }
    }

    public class DecodePathStringsBinder : IModelBinder
    {
        /// <summary>
        /// Binds a string path parameter to its decoded form, recording the original route text
        /// alongside it in ModelState.
        /// </summary>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            string modelName = bindingContext.ModelName;

            ValueProviderResult valueProviderResult =
                bindingContext.ValueProvider.GetValue(modelName);

            // FirstValue is null when the route has no value under this name.
            string requestValue = valueProviderResult.FirstValue;

            // Missing or empty values bind as an empty string, not null, so actions never receive
            // null for these parameters.
            if (string.IsNullOrEmpty(requestValue))
            {
                bindingContext.Result = ModelBindingResult.Success(string.Empty);
                return Task.CompletedTask;
            }

            string template = bindingContext.
                ActionContext.
                ActionDescriptor.
                AttributeRouteInfo?.Template;

            // Conventionally routed actions have no attribute template, so the value provider's
            // string is used unchanged.
            if (template == null)
            {
                bindingContext.ModelState.SetModelValue(
                    modelName, requestValue, requestValue);
                bindingContext.Result = ModelBindingResult.Success(requestValue);
                return Task.CompletedTask;
            }

            (string DecodedValue, string OriginalRouteValue)? routeValues =
                DecodePathStrings.GetRouteValue(
                    bindingContext.HttpContext, template, modelName);

            // Leaves Result unset, so MVC treats the parameter as not bound.
            if (routeValues == null)
                return Task.CompletedTask;

            (string decodedValue, string originalRouteValue) = routeValues.Value;

            // The decoded text is stored as the raw value and the original route text as the
            // attempted value, which is what validation messages display.
            bindingContext.ModelState.SetModelValue(
                modelName, decodedValue, originalRouteValue);
            bindingContext.Result = ModelBindingResult.Success(decodedValue);

            return Task.CompletedTask;
        }
    }
}
