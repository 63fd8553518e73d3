// Part of the stand-in for the device vendor's web servers: what each host and path answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FenvabexServer;

/// <summary>One message of data/server-messages.json.</summary>
internal sealed class ServerMessage
{
    public string Header { get; set; }

    public string Body { get; set; }

    public string Footer { get; set; }
}

internal sealed class Routes
{
    private static readonly string[] UploadScripts = { "dp4m_upload_bsi", "dp4m_upload_log", "dp4m_upload_limity" };
    private static readonly string[] RegistrationFields = { "dp4sn", "name", "lastname", "company", "email", "country", "language" };

    private readonly string dataFolder;
    private readonly string storeFolder;
    private readonly object storeLock = new object();
    private int logCounter;

    public Routes(string dataFolder, string storeFolder)
    {
        this.dataFolder = dataFolder;
        this.storeFolder = storeFolder;
    }

    public Response Handle(Request request)
    {
        bool isRead = request.Method == "GET" || request.Method == "HEAD";
        bool isPost = request.Method == "POST";
        switch (request.Host)
        {
            case "203.0.113.10":
                if (request.Port == 15001 && isRead && request.Path == "/files/compare/updateDetails")
                {
                    return CompareVersion(request);
                }
                if (request.Port == 15001 && isRead && request.Path == "/files/messages")
                {
                    return Messages(request);
                }
                if (request.Port == 80 && isPost && request.Path == "/diagprog/php/dp4_registration.php")
                {
                    return Register(request);
                }
                break;
            case "files.example":
            case "downloads.example":
                string script = Path.GetFileNameWithoutExtension(request.Path);
                if (isPost && UploadScripts.Contains(script) && request.Path == "/diagprog/php/" + script + ".php")
                {
                    return Upload(request, script);
                }
                if (isRead)
                {
                    return StaticFile("files.example", request.Path);
                }
                break;
            case "portal.example":
            case "updates.example":
                if (isRead)
                {
                    return StaticFile(request.Host, request.Path);
                }
                break;
            case "logs-01.loggly.com":
                // Any POST on this host is stored, whatever its path and without any check of a
                // customer token. Loggly itself takes events only at its /inputs/ and /bulk/
                // paths, each of which carries a customer token.
                if (isPost)
                {
                    return StoreLog(request);
                }
                break;
        }
        return Response.NotFound();
    }

    private Response CompareVersion(Request request)
    {
        List<KeyValuePair<string, string>> query = Forms.ParseUrlEncoded(request.Query);
        string[] version = (Forms.Find(query, "version") ?? "").Split('.');
        if (version.Length != 2 || !TryParseNumber(version[0], out int major) || !TryParseNumber(version[1], out int minor)
            || !TryParseNumber(Forms.Find(query, "release"), out int release))
        {
            return Response.Text(400, "Bad or missing version/release");
        }

        Version latest = Version.Parse(File.ReadAllText(Path.Combine(dataFolder, "latest-device-version.txt")).Trim());
        bool isLatest = new Version(major, minor, release) >= latest;
        return Response.Json(JsonSerializer.Serialize(new { IsLatest = isLatest }));
    }

    private Response Messages(Request request)
    {
        if (!TryParseNumber(Forms.Find(Forms.ParseUrlEncoded(request.Query), "counter"), out int counter))
        {
            return Response.Text(400, "Bad or missing counter");
        }

        string json = File.ReadAllText(Path.Combine(dataFolder, "server-messages.json"));
        List<ServerMessage> messages = JsonSerializer.Deserialize<List<ServerMessage>>(json);
        return Response.Json(JsonSerializer.Serialize(new { Messages = messages.Skip(counter).ToList() }));
    }

    private Response Register(Request request)
    {
        List<KeyValuePair<string, string>> form = Forms.ParseUrlEncoded(Encoding.UTF8.GetString(request.Body));
        string missing = RegistrationFields.FirstOrDefault(field => Forms.Find(form, field) == null);
        if (missing != null)
        {
            return Response.Text(200, "Error: missing " + missing);
        }

        string folder = Path.Combine(storeFolder, "registrations");
        string file = Path.Combine(folder, Forms.Find(form, "dp4sn") + ".txt");
        lock (storeLock)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, string.Concat(form.Select(pair => pair.Key + "=" + pair.Value + "\n")));
        }

        string joined = string.Concat(RegistrationFields.Select(field => Forms.Find(form, field)));
        uint crc = Crc32.HashToUInt32(Encoding.UTF8.GetBytes(joined));
        return Response.Text(200, "Done " + crc.ToString(CultureInfo.InvariantCulture));
    }

    private Response Upload(Request request, string script)
    {
        List<FormPart> parts = Forms.ParseMultipart(request.Body, Forms.GetBoundary(request.Header("Content-Type")));
        List<FormPart> files = parts.Where(part => part.FileName != null).ToList();
        if (files.Count == 0)
        {
            return Response.Text(200, "Error: no files");
        }

        FormPart serial = parts.FirstOrDefault(part => part.FileName == null && part.Name == "dp4sn");
        string serialName = serial == null ? null : Encoding.UTF8.GetString(serial.Data);
        string folder = Path.Combine(storeFolder, script, serialName ?? "unknown");
        IEnumerable<string> fieldLines = parts
            .Where(part => part.FileName == null)
            .Select(part => part.Name + "=" + Encoding.UTF8.GetString(part.Data) + "\n");
        lock (storeLock)
        {
            Directory.CreateDirectory(folder);
            foreach (FormPart file in files)
            {
                File.WriteAllBytes(Path.Combine(folder, file.FileName), file.Data);
            }
            File.WriteAllText(Path.Combine(folder, "fields.txt"), string.Concat(fieldLines));
        }
        return Response.Text(200, "Done");
    }

    private Response StoreLog(Request request)
    {
        int number = Interlocked.Increment(ref logCounter);
        string folder = Path.Combine(storeFolder, "logs");
        string file = Path.Combine(folder, $"{DateTime.Now:yyyyMMddHHmmssfff}-{number}.json");
        lock (storeLock)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(file, request.Body);
        }
        return Response.Json("{\"response\":\"ok\"}");
    }

    /// <summary>Serves data/&lt;host folder&gt;/&lt;path&gt;.</summary>
    private Response StaticFile(string hostFolder, string path)
    {
        string full = Path.Combine(dataFolder, hostFolder, Uri.UnescapeDataString(path).TrimStart('/', '\\'));
        if (!File.Exists(full))
        {
            return Response.NotFound();
        }

        bool isText = full.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        return new Response(200, isText ? "text/plain; charset=utf-8" : "application/octet-stream", File.ReadAllBytes(full));
    }

    private static bool TryParseNumber(string text, out int value)
    {
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
