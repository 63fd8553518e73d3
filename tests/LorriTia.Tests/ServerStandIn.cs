using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Common;
using FenvabexServer;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Extensions.Http;

namespace LorriTia.Tests
{
    /// <summary>
    /// Starts the vendor's server stand-in on a copy of its data folder before any test runs, and points
    /// every client of the program at it: nothing a test does reaches an outside address.
    /// </summary>
    internal static class ServerStandIn
    {
        public static StandInServer Server { get; private set; }

        /// <summary>The program's named client, built as App builds it, trusting the stand-in's certificate.</summary>
        public static IHttpClientFactory HttpClientFactory { get; private set; }

        public static WebProxy Proxy { get; private set; }

        /// <summary>
        /// Runs when the test assembly loads, so the proxy defaults are set before any test creates
        /// a client.
        /// </summary>
        [ModuleInitializer]
        internal static void Start()
        {
            // A new directory per run lets the server write without touching the shipped data
            // folder.
            string root = Directory.CreateTempSubdirectory("lorritia-tests-").FullName;
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "data"), Path.Combine(root, "data"));
            Server = new StandInServer(Path.Combine(root, "data"), Path.Combine(root, "received"));
            Proxy = new WebProxy("127.0.0.1", Server.Start(0));
            HttpClient.DefaultProxy = Proxy;
            WebRequest.DefaultWebProxy = Proxy;

            var services = new ServiceCollection();
            services.AddHttpClient(AppConsts.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(AppConsts.RequestsTimeoutInSeconds))
                    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                    {
                        Proxy = Proxy,
                        ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => certificate.Thumbprint == Server.Certificate.Thumbprint
                    })
                    .AddPolicyHandler(HttpPolicyExtensions
                        .HandleTransientHttpError()
                        .WaitAndRetryAsync(Backoff.DecorrelatedJitterBackoffV2(TimeSpan.FromSeconds(AppConsts.WaitingTimeBeforeRetryInSeconds), AppConsts.MaximumRetries)));
            HttpClientFactory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        }

        public static string DataFile(string relativePath) => Path.Combine(Server.DataFolder, relativePath);

        public static string ReceivedFile(string relativePath) => Path.Combine(Server.StoreFolder, relativePath);

        private static void CopyFolder(string source, string target)
        {
            // Only files are enumerated, so empty subfolders are not recreated; File.Copy never
            // meets an existing target in the new directory.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }
    }
}
