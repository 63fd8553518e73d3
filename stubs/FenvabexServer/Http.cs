// Part of the stand-in for the device vendor's web servers: reading requests and writing responses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FenvabexServer;

/// <summary>One HTTP/1.1 request as the proxy receives it.</summary>
internal sealed class Request
{
    public string Method { get; private set; }

    public string Target { get; private set; }

    public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public byte[] Body { get; private set; } = Array.Empty<byte>();

    /// <summary>Lower-case host name the request is meant for.</summary>
    public string Host { get; private set; } = "";

    public int Port { get; private set; }

    public string Path { get; private set; } = "/";

    /// <summary>The raw query string without '?'.</summary>
    public string Query { get; private set; } = "";

    public string Header(string name)
    {
        return Headers.TryGetValue(name, out string value) ? value : null;
    }

    /// <summary>Reads the head and the body; null when the connection closes before a request.</summary>
    public static Request Read(Stream stream)
    {
        string requestLine = ReadLine(stream);
        if (string.IsNullOrEmpty(requestLine))
        {
            return null;
        }

        string[] parts = requestLine.Split(' ');
        if (parts.Length != 3)
        {
            throw new InvalidDataException("Bad request line: " + requestLine);
        }

        Request request = new Request { Method = parts[0].ToUpperInvariant(), Target = parts[1] };
        for (string line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                throw new InvalidDataException("Bad request head");
            }
            // A repeated header keeps only its last value here, whereas HTTP/1.1 lets a repeated
            // field be read as its values joined by commas.
            request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        }

        if (request.Method != "CONNECT")
        {
            request.ReadBody(stream);
        }
        return request;
    }

    /// <summary>Works out host, port, path and query; a tunnelled request takes the CONNECT host.</summary>
    public void Resolve(string scheme, string tunnelHost, int tunnelPort)
    {
        int defaultPort = scheme == "https" ? 443 : 80;
        string authority = Header("Host") ?? "";
        string pathAndQuery = Target;
        int schemeEnd = Target.IndexOf("://", StringComparison.Ordinal);
        if (Method == "CONNECT")
        {
            authority = Target;
            defaultPort = 443;
        }
        else if (tunnelHost != null)
        {
            authority = tunnelHost + ":" + tunnelPort;
        }
        else if (schemeEnd > 0)
        {
            defaultPort = Target.Substring(0, schemeEnd).ToLowerInvariant() == "https" ? 443 : 80;
            string rest = Target.Substring(schemeEnd + 3);
            int slash = rest.IndexOf('/');
            authority = slash < 0 ? rest : rest.Substring(0, slash);
            pathAndQuery = slash < 0 ? "/" : rest.Substring(slash);
        }

        int colon = authority.LastIndexOf(':');
        Port = defaultPort;
        if (colon >= 0 && int.TryParse(authority.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port))
        {
            Port = port;
            authority = authority.Substring(0, colon);
        }
        Host = authority.ToLowerInvariant();

        int question = pathAndQuery.IndexOf('?');
        Path = question < 0 ? pathAndQuery : pathAndQuery.Substring(0, question);
        Query = question < 0 ? "" : pathAndQuery.Substring(question + 1);
    }

    private void ReadBody(Stream stream)
    {
        if (string.Equals(Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
        {
            byte[] continueLine = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            stream.Write(continueLine, 0, continueLine.Length);
            stream.Flush();
        }

        string encoding = Header("Transfer-Encoding");
        if (encoding != null && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            using MemoryStream body = new MemoryStream();
            int size;
            while ((size = int.Parse(ReadLine(stream).Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) > 0)
            {
                body.Write(ReadExactly(stream, size));
                ReadLine(stream);
            }
            while (!string.IsNullOrEmpty(ReadLine(stream)))
            {
                // Trailer lines are ignored.
            }
            Body = body.ToArray();
        }
        else if (int.TryParse(Header("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out int length))
        {
            Body = ReadExactly(stream, length);
        }
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        stream.ReadExactly(buffer, 0, count);
        return buffer;
    }

    /// <summary>Reads one ASCII line byte by byte, without its line end; null at the end of the stream.</summary>
    private static string ReadLine(Stream stream)
    {
        StringBuilder line = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) != '\n')
        {
            if (b < 0)
            {
                return line.Length == 0 ? null : throw new EndOfStreamException();
            }
            if (b != '\r')
            {
                line.Append((char)b);
            }
        }
        return line.ToString();
    }
}

/// <summary>A complete answer; every connection is closed after it.</summary>
internal sealed class Response
{
    public Response(int status, string contentType, byte[] body)
    {
        Status = status;
        ContentType = contentType;
        Body = body;
    }

    public int Status { get; }

    public string ContentType { get; }

    public byte[] Body { get; }

    public static Response Text(int status, string text)
    {
        return new Response(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
    }

    public static Response Json(string json)
    {
        return new Response(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
    }

    public static Response NotFound()
    {
        return Text(404, "Not found");
    }

    public void Write(Stream stream, bool headOnly)
    {
        string reason = Status switch
        {
            200 => "OK",
            400 => "Bad Request",
            404 => "Not Found",
            _ => "Error"
        };
        string head = $"HTTP/1.1 {Status} {reason}\r\nContent-Type: {ContentType}\r\n" +
                      $"Content-Length: {Body.Length}\r\nConnection: close\r\n\r\n";
        stream.Write(Encoding.ASCII.GetBytes(head));
        if (!headOnly)
        {
            stream.Write(Body);
        }
        stream.Flush();
    }
}
