// Part of the server stand-in: reads a multipart/form-data body into its fields and its one file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Services;

/// <summary>
/// Keeps only one file, because each part with a filename replaces the one before. Parts with
/// neither name nor filename are dropped, and a Content-Type without a boundary gives an empty
/// result.
/// </summary>
public class Multipart
{
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string FileName { get; private set; }

    public byte[] File { get; private set; }

    public static Multipart Parse(Request request)
    {
        var result = new Multipart();
        string type = request.Raw.ContentType ?? string.Empty;
        int at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            return result;
        }

        byte[] boundary = Encoding.ASCII.GetBytes("--" + type.Substring(at + 9).Split(';')[0].Trim().Trim('"'));
        byte[] body = request.BodyBytes;
        int start = IndexOf(body, boundary, 0);
        while (start >= 0)
        {
            int headerStart = start + boundary.Length + 2;
            int next = IndexOf(body, boundary, headerStart);
            int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headerStart);
            if (next < 0 || headerEnd < 0 || headerEnd > next)
            {
                break;
            }

            string headers = Encoding.UTF8.GetString(body, headerStart, headerEnd - headerStart);
            byte[] content = body.Skip(headerEnd + 4).Take(next - 2 - (headerEnd + 4)).ToArray();
            string name = Parameter(headers, "name");
            string fileName = Parameter(headers, "filename");
            if (fileName != null)
            {
                result.FileName = fileName;
                result.File = content;
            }
            else if (name != null)
            {
                result.Fields[name] = Encoding.UTF8.GetString(content);
            }

            start = next;
        }

        return result;
    }

    // A Content-Disposition parameter, quoted or not.
    private static string Parameter(string headers, string name)
    {
        foreach (string part in headers.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
        {
            if (part.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                return part.Substring(name.Length + 1).Trim('"');
            }
        }

        return null;
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (int i = from; i <= data.Length - pattern.Length; i++)
        {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j])
            {
                j++;
            }

            if (j == pattern.Length)
            {
                return i;
            }
        }

        return -1;
    }
}
