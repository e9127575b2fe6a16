// Stand-in for an online place-search service (a geocoder such as the one WAKE's « Partout dans le monde »
// page asks): `PlaceSearch.exe PORT` answers GET /…?q=NAME on 127.0.0.1:PORT with the places of places.txt
// whose name holds every word of NAME (case and accents ignored), as a JSON array of display_name, lat, lon.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

static class Program
{
    static string Plain(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    static string Json(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

    static void Main(string[] args)
    {
        // places.txt: one place a line, "name|lat|lon".
        var places = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.txt"))
            .Select(l => l.Split('|')).Where(p => p.Length == 3).ToArray();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        http.Start();
        Console.WriteLine("PlaceSearch listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            var ctx = http.GetContext();
            string[] words = Plain(ctx.Request.QueryString["q"] ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var found = places.Where(p => words.Length > 0 && words.All(w => Plain(p[0]).Contains(w)))
                .Select(p => "{\"display_name\":" + Json(p[0]) + ",\"lat\":" + Json(p[1]) + ",\"lon\":" + Json(p[2]) + "}");
            byte[] body = Encoding.UTF8.GetBytes("[" + string.Join(",", found) + "]");
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
