/*
 * Sets up OpenAPI generation and serving for the web API. ForServices registers controllers with
 * API-explorer conventions, then configures SwaggerGen with a public v1 document and an internal
 * document, a bearer scheme, operation and document filters, XML comments and custom schema ids.
 * ForApp adds a separate pipeline branch, only for swagger routes, that serves those documents as
 * JSON or YAML plus a UI. The document filters prune each generated document: they drop
 * organization or non-organization API paths, remove hidden HTTP operations and cut the
 * RepositoryType enum down by document and server configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApiExplorer;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;

using Codice.CM.Common;
using Codice.CM.Server;

using WebAdmin.Attributes;
using WebAdmin.Routing;

namespace WebAdmin
{
    internal static class SwaggerSetup
    {
        internal static void ForApp(IApplicationBuilder app, string allowedCrossOriginDomain)
        {
            // MapWhen builds an isolated branch, so only requests that Router.IsSwaggerRoute
            // accepts see this CORS, routing and UI setup.
            app.MapWhen(Router.IsSwaggerRoute, config =>
            {
                // CORS is added only when a cross-origin domain is configured; UseCors with no
                // policy name applies the default policy.
                if (!string.IsNullOrEmpty(allowedCrossOriginDomain))
                    config.UseCors();

                config.UseRouting();
                config.UseEndpoints(endpoints =>
                {
                    // The documentName segment selects a SwaggerDoc key, so
                    // /swagger/internal/swagger.yaml serves the internal document even though the
                    // UI lists only v1.
                    endpoints.MapSwagger("/swagger/{documentName}/swagger.{json|yaml}");
                });

                config.UseSwaggerUI(c =>
                {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "WebAPI V1");
                });
            });
        }

        internal static void ForServices(IServiceCollection services, bool useOrganizations)
        {
            services.AddControllers(options =>
            {
                // These conventions run over the MVC application model before the API explorer
                // reads it, so any explorer settings they change shape what SwaggerGen documents.
                options.Conventions.Add(new InternalApiConvention());
                options.Conventions.Add(new WorkspacesApiExplorerVisibilityBaseOnConfigurationConvention());
                options.Conventions.Add(new WorkbenchesApiExplorerVisibilityBaseOnConfigurationConvention());
                options.Conventions.Add(new StorageApiExplorerVisibilityBaseOnConfigurationConvention());
            });

            services.AddSwaggerGen(c =>
            {
                // Each document key is the name that the route's documentName and the filters'
                // DocumentName checks compare against.
                c.SwaggerDoc(
                    Names.API_V1,
                    new OpenApiInfo
                    {
                        Title = "WebAPI",
                        Version = Names.API_V1
                    });
                c.SwaggerDoc(
                    Names.API_INTERNAL,
                    new OpenApiInfo
                    {
                        Title = "WebAPI (internal)",
                        Version = Names.API_V1
                    });

                // Defined once under the bearer id. Operations only require it through
                // WebApiJwtSecurityFilter; Http type with scheme Bearer makes the UI send an
                // Authorization: Bearer header.
                c.AddSecurityDefinition(
                    Names.BEARER_SECURITY_SCHEMA,
                    new OpenApiSecurityScheme
                    {
                        Description = "JWT Authorization header using the Bearer scheme." +
                                      $" Example: \"Authorization: Bearer {{token}}\"",

                        Flows = new OpenApiOAuthFlows(),

                        In = ParameterLocation.Header,
                        Type = SecuritySchemeType.Http,
                        Scheme = "Bearer"
                    });

                c.OperationFilter<WebApiJwtSecurityFilter>();
                c.OperationFilter<BinaryContentFilter>();
                // The flag is passed as the filter's constructor argument.
                c.DocumentFilter<OrganizationRouteFilter>(useOrganizations);
                c.DocumentFilter<HiddenMethodsFilter>();
                c.DocumentFilter<RepositoryTypeVisibilityFilter>();

                // The XML file must sit beside the app and share the assembly's name, e.g. an
                // assembly named X needs X.xml. Controller summaries are not used for tag
                // descriptions.
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                string xmlFileName = $"{assemblyName}.xml";
                string xmlFilePath = Path.Combine(AppContext.BaseDirectory, xmlFileName);
                c.IncludeXmlComments(xmlFilePath, includeControllerXmlComments: false);

                // Schema ids come from GetSwaggerSchemaId instead of Swashbuckle's default
                // type-name ids.
                c.CustomSchemaIds(t => GetSwaggerSchemaId.FromType(t));
            }).AddSwaggerGenNewtonsoftSupport();
        }

        /// <summary>
        /// Keeps only one family of /api/ routes in the document: organization routes when
        /// organizations are in use, the others when not.
        /// </summary>
        private class OrganizationRouteFilter : IDocumentFilter
        {
            public OrganizationRouteFilter(bool useOrganizations)
            {
                this.mUseOrganizations = useOrganizations;
            }

            public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
            {
                // Keys are copied to a list first, because removing entries while enumerating the
                // dictionary's keys would throw.
                List<string> routesToRemove = swaggerDoc.Paths.Keys
                    .Where(ShouldRemovePath)
                    .ToList();

                foreach (string route in routesToRemove)
                {
                    swaggerDoc.Paths.Remove(route);
                }
            }

            static bool IsApiPath(string path)
            {
                return path.StartsWith("/api/");
            }

            bool ShouldRemovePath(string path)
            {
                if (!IsApiPath(path))
                    return false;

                // With organizations on, /api/v1/repos is removed and
                // /api/v1/organizations/{org}/repos kept; with them off, the reverse. Paths
                // outside /api/, such as /swagger, are always kept.
                return mUseOrganizations
                    ? !path.Contains("/organizations/")
                    : path.Contains("/organizations/"); // remove org routes
            }
            readonly bool mUseOrganizations;
        }

        /// <summary>
        /// Removes, from the document, just the HTTP operations named by HiddenMethodAttribute on
        /// an action, leaving the path's other operations in place.
        /// </summary>
        private class HiddenMethodsFilter : IDocumentFilter
        {
            public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
            {
                foreach (ApiDescription api in context.ApiDescriptions)
                {
                    if (api.RelativePath == null)
                        continue;

                    if (!api.TryGetMethodInfo(out var method))
                        continue;

                    var attrs = method.GetCustomAttributes<HiddenMethodAttribute>().ToArray();
                    if (attrs.Length == 0)
                        continue;

                    // API explorer paths have no leading slash and may end in one, while document
                    // keys start with one: api/v1/repos/ becomes /api/v1/repos.
                    var rel = $"/{api.RelativePath.TrimEnd('/')}";

                    // A path that is not in the document, such as one an earlier filter removed,
                    // is skipped.
                    if (swaggerDoc.Paths.TryGetValue(rel, out var pathItem))
                    {
                        foreach (var attr in attrs)
                            pathItem.Operations.Remove(attr.OperationType);
                    }
                }
            }
        }

        /// <summary>
        /// Trims the values of the RepositoryType enum schema to the types each document may show.
        /// </summary>
        private class RepositoryTypeVisibilityFilter : IDocumentFilter
        {
            const string REPOSITORY_TYPE_SCHEMA_ID = "RepositoryType";
            static readonly string[] PUBLIC_REPOSITORY_TYPES = new[]
            {
                RepositoryType.Unknown.ToString(),
                RepositoryType.VCS.ToString(),
                RepositoryType.Project.ToString(),
            };
            static readonly string[] ALWAYS_VISIBLE_INTERNAL_REPOSITORY_TYPES = new[]
            {
                RepositoryType.Unknown.ToString(),
                RepositoryType.VCS.ToString(),
                RepositoryType.BuildArtifacts.ToString(),
                RepositoryType.BuildCache.ToString(),
                RepositoryType.Project.ToString(),
                RepositoryType.UnityPipeline.ToString(),
            };

            public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
            {
                // The schema exists only if some documented operation uses the type; otherwise
                // there is nothing to trim.
                if (!swaggerDoc.Components.Schemas.TryGetValue(
                        REPOSITORY_TYPE_SCHEMA_ID,
                        out OpenApiSchema repositoryTypeSchema))
                {
                    return;
                }

                HashSet<string> visibleTypes = GetVisibleRepositoryTypes(context.DocumentName);
                // Order is kept, and any value that is not an OpenApiString, such as an integer
                // enum value, is dropped too.
                repositoryTypeSchema.Enum = repositoryTypeSchema.Enum
                    .Where(value => IsVisible(value, visibleTypes))
                    .ToList();
            }

            static HashSet<string> GetVisibleRepositoryTypes(
                string documentName)
            {
                // Every document other than internal, v1 included, shows only Unknown, VCS and
                // Project.
                if (documentName != Names.API_INTERNAL)
                    return new HashSet<string>(PUBLIC_REPOSITORY_TYPES);

                HashSet<string> visibleTypes =
                    new HashSet<string>(ALWAYS_VISIBLE_INTERNAL_REPOSITORY_TYPES);
                // Server configuration is read each time the filter runs, adding Workbench,
                // WorkspaceStorage or AssetsStorage only when that feature is enabled.
                var serverConf = ServerConf.Get();
                if (serverConf.AreWorkbenchesEnabled())
                    visibleTypes.Add(RepositoryType.Workbench.ToString());
                if (serverConf.AreWorkspacesEnabled())
                    visibleTypes.Add(RepositoryType.WorkspaceStorage.ToString());
                if (serverConf.IsStorageApiEnabled())
                    visibleTypes.Add(RepositoryType.AssetsStorage.ToString());
                return visibleTypes;
            }

            static bool IsVisible(IOpenApiAny value, HashSet<string> visibleTypes)
            {
                return value is OpenApiString item
                    && visibleTypes.Contains(item.Value);
            }
        }

        /// <summary>
        /// Marks every operation in the v1 and internal documents, except those whose relative path
        /// contains login, as requiring the bearer scheme.
        /// </summary>
        private class WebApiJwtSecurityFilter : IOperationFilter
        {
            public void Apply(
                OpenApiOperation operation,
                OperationFilterContext context)
            {
                if (context.DocumentName != Names.API_V1 &&
                    context.DocumentName != Names.API_INTERNAL)
                    return;

                // Skip login, login is the only method that doesn't need authentication
                if (context.ApiDescription.RelativePath.Contains("login"))
                    return;

                // Existing requirements are kept; a list is created only if none exists.
                operation.Security ??= new List<OpenApiSecurityRequirement>();
                var openApiSecurityRequirement = new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            // The reference id must equal the id given to AddSecurityDefinition,
                            // or the requirement points at no scheme; HTTP bearer schemes take no
                            // scopes, hence the empty array.
                            Reference = new OpenApiReference
                            {
                                Id = Names.BEARER_SECURITY_SCHEMA,
                                Type = ReferenceType.SecurityScheme
                            }
                        },
                        Array.Empty<string>()
                    }
                };
                operation.Security.Add(openApiSecurityRequirement);
            }
        }

        /// <summary>
        /// For actions marked directly with BinaryContentAttribute, documents the request body as a
        /// required raw octet-stream upload.
        /// </summary>
        public class BinaryContentFilter : IOperationFilter
        {
            public void Apply(OpenApiOperation operation, OperationFilterContext context)
            {
                var memberAttributes = context.MethodInfo
                    .GetCustomAttributes(typeof(BinaryContentAttribute), inherit: false).FirstOrDefault();
                if (memberAttributes == null)
                    return;

                // Replaces any body Swashbuckle inferred from parameters, so the operation shows
                // only the binary content type.
                operation.RequestBody = new OpenApiRequestBody
                {
                    Required = true,
                };
                operation.RequestBody.Content.Add("application/octet-stream", new OpenApiMediaType
                {
                    Schema = new OpenApiSchema
                    {
                        Type = "string",
                        Format = "binary",
                    },
                });
            }
        }

        /// <summary>
        /// API_V1 must match the v1 segment in the UI's /swagger/v1/swagger.json endpoint.
        /// </summary>
        internal static class Names
        {
            internal const string API_V1 = "v1";
            internal const string API_INTERNAL = "internal";
            internal const string BEARER_SECURITY_SCHEMA = "bearer";
        }
    }
}
