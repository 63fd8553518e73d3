// Part of the stand-in for the device vendor's web servers: query strings, url-encoded and multipart forms.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace FenvabexServer;

/// <summary>One part of a multipart/form-data body; FileName is null for a text field.</summary>
internal sealed class FormPart
{
    public string Name { get; set; }

    public string FileName { get; set; }

    public byte[] Data { get; set; }
}

internal static class Forms
{
    private static readonly byte[] BlankLine = Encoding.ASCII.GetBytes("\r\n\r\n");

    /// <summary>Splits "a=1&amp;b=2" into decoded pairs in their order ('+' is a space).</summary>
    public static List<KeyValuePair<string, string>> ParseUrlEncoded(string text)
    {
        List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
        foreach (string item in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = item.IndexOf('=');
            string key = equals < 0 ? item : item.Substring(0, equals);
            string value = equals < 0 ? "" : item.Substring(equals + 1);
            pairs.Add(new KeyValuePair<string, string>(Decode(key), Decode(value)));
        }
        return pairs;
    }

    /// <summary>The first value of the key, or null.</summary>
    public static string Find(List<KeyValuePair<string, string>> pairs, string key)
    {
        foreach (KeyValuePair<string, string> pair in pairs)
        {
            if (pair.Key == key)
            {
                return pair.Value;
            }
        }
        return null;
    }

    public static string GetBoundary(string contentType)
    {
        Match match = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>Splits a multipart/form-data body at its boundary lines.</summary>
    public static List<FormPart> ParseMultipart(byte[] body, string boundary)
    {
        List<FormPart> parts = new List<FormPart>();
        if (string.IsNullOrEmpty(boundary))
        {
            return parts;
        }

        byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        int position = IndexOf(body, delimiter, 0);
        while (position >= 0)
        {
            int start = position + delimiter.Length;
            if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-'))
            {
                break;
            }
            start += 2;
            int next = IndexOf(body, delimiter, start);
            if (next < 0)
            {
                break;
            }

            int end = next >= 2 && body[next - 2] == '\r' && body[next - 1] == '\n' ? next - 2 : next;
            int headEnd = IndexOf(body, BlankLine, start - 2);
            if (headEnd >= 0 && headEnd + 4 <= end)
            {
                string head = Encoding.UTF8.GetString(body, start, headEnd - start + 2);
                Match name = Regex.Match(head, "\\bname=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                Match fileName = Regex.Match(head, "\\bfilename=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                parts.Add(new FormPart
                {
                    Name = name.Success ? name.Groups[1].Value : "",
                    FileName = fileName.Success ? fileName.Groups[1].Value : null,
                    Data = body.AsSpan(headEnd + 4, end - headEnd - 4).ToArray()
                });
            }
            position = next;
        }
        return parts;
    }

    private static string Decode(string text)
    {
        return Uri.UnescapeDataString(text.Replace('+', ' '));
    }

    private static int IndexOf(byte[] data, byte[] pattern, int start)
    {
        int found = data.AsSpan(Math.Max(start, 0)).IndexOf(pattern);
        return found < 0 ? -1 : found + Math.Max(start, 0);
    }
}
