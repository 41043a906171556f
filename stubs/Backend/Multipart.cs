// Stand-in for the plug-in's backend service: reads the multipart/form-data body of a file upload.
using System.Text;
using System.Text.RegularExpressions;

namespace Backend
{
    internal sealed class FormPart
    {
        public string Name;
        public string FileName;
        public byte[] Data;
        public string Text => Encoding.UTF8.GetString(Data);
    }

    internal static class Multipart
    {
        public static List<FormPart> Parse(byte[] body, string contentType)
        {
            var parts = new List<FormPart>();
            var b = Regex.Match(contentType ?? "", @"boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (!b.Success || body == null) return parts;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + b.Groups[1].Value);

            int pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break; // closing delimiter
                start += 2; // CRLF after the delimiter
                int next = IndexOf(body, delimiter, start);
                if (next < 0) break;
                int end = next - 2; // CRLF before the next delimiter
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headerEnd > 0 && headerEnd < end)
                {
                    string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                    var data = new byte[Math.Max(0, end - (headerEnd + 4))];
                    Array.Copy(body, headerEnd + 4, data, 0, data.Length);
                    parts.Add(new FormPart
                    {
                        Name = Attribute(headers, "name"),
                        FileName = Attribute(headers, "filename"),
                        Data = data
                    });
                }
                pos = next;
            }
            return parts;
        }

        private static string Attribute(string headers, string name)
        {
            var m = Regex.Match(headers, @"[;\s]" + name + @"=(?:""([^""]*)""|([^;\r\n]*))", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = from; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
