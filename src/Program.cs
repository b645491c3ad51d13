using System;
using System.Configuration;
using System.Net;
using System.ServiceModel.Description;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk.Client;

namespace PersonalViewManager
{
    static class Program
    {
        /// <summary>
        /// Connects to the organization named in App.config as the Windows user who runs the tool
        /// </summary>
        [STAThread]
        static void Main()
        {
            ClientCredentials credentials = new ClientCredentials();
            credentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
            Uri uri = new Uri(ConfigurationManager.AppSettings["OrganizationServiceUrl"]);
            Run(new OrganizationServiceProxy(uri, null, credentials, null));
        }

        /// <summary>
        /// Opens the main window on a connected organization service
        /// </summary>
        internal static void Run(OrganizationServiceProxy proxy)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(proxy));
        }
    }
}
