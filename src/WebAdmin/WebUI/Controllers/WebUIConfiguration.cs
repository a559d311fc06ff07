/*
 * Builds the web UI model by loading the server configuration file on every call and combining its
 * encryption flag with the given version and organization name.
 */
using System;
using WebAdmin.Configuration.Controllers;
using WebAdmin.WebUI.Models;

namespace WebAdmin.WebUI.Controllers
{
    public static class WebUIConfiguration
    {
        public static WebUiModel Load(
            string serverVersion,
            string orgName,
            string serverConfFilePath)
        {
            var serverConfig = ServerConfigDataFile.Load(
                serverConfFilePath);

            return new WebUiModel()
            {
                Version = serverVersion,
                OrganizationName = orgName,
                EncryptionEnabled = serverConfig.WebUiEncryptionEnabled
            };
        }
    }
}
