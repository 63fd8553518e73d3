// Part of the stand-in for the device vendor's web servers: the proxy listener and its certificate.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace FenvabexServer;

/// <summary>
/// Listens on 127.0.0.1 as an HTTP proxy and answers every request itself (it never forwards
/// anything). CONNECT tunnels are answered over TLS with <see cref="Certificate"/>.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Routes routes;
    private TcpListener listener;
    private volatile bool stopped;

    public StandInServer(string dataFolder, string storeFolder)
    {
        DataFolder = Path.GetFullPath(dataFolder);
        StoreFolder = Path.GetFullPath(storeFolder);
        Certificate = CreateCertificate();
        routes = new Routes(DataFolder, StoreFolder);
    }

    public string DataFolder { get; }

    public string StoreFolder { get; }

    public X509Certificate2 Certificate { get; }

    /// <summary>Starts listening (port 0 = any free port) and returns the port in use.</summary>
    public int Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(AcceptLoop);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        stopped = true;
        listener?.Stop();
    }

    private async Task AcceptLoop()
    {
        while (!stopped)
        {
            try
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => HandleConnection(client));
            }
            catch (Exception) when (!stopped)
            {
                // A failed accept does not stop the server.
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    private void HandleConnection(TcpClient client)
    {
        try
        {
            using (client)
            {
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 30000;
                NetworkStream stream = client.GetStream();
                Request request = Request.Read(stream);
                if (request == null)
                {
                    return;
                }

                request.Resolve("http", null, 0);
                if (request.Method != "CONNECT")
                {
                    Answer(request, stream);
                    return;
                }

                byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                stream.Write(established, 0, established.Length);
                using SslStream tls = new SslStream(stream, false);
                tls.AuthenticateAsServer(Certificate);
                Request inner = Request.Read(tls);
                if (inner != null)
                {
                    inner.Resolve("https", request.Host, request.Port);
                    Answer(inner, tls);
                }
            }
        }
        catch (Exception)
        {
            // Any failure only ends this connection.
        }
    }

    private void Answer(Request request, Stream stream)
    {
        Response response = routes.Handle(request);
        response.Write(stream, request.Method == "HEAD");
    }

    private static X509Certificate2 CreateCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest(
            "CN=Fenvabex stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // portal.example is the only host the program reaches over https.
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("portal.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication") }, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));

        using X509Certificate2 created = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(3));
        // Re-imported from PFX so that SslStream can use the private key on Windows too.
        return new X509Certificate2(created.Export(X509ContentType.Pfx));
    }
}
