// Stand-in for the add-in's web API server: OnHoldApi.exe URI RELEASES_FILE. checkUpdateVersion/{productType} answers
// the last line "productType version link" of the releases file, read at each request; every licence is refused.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

public static class OnHoldApiServer
{
    public static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string[] path = context.Request.Url.AbsolutePath.Split('/');
            object data = "false";
            int method = Array.IndexOf(path, "checkUpdateVersion");
            if (method >= 0)
            {
                data = File.ReadAllLines(args[1]).Select(line => line.Split(' '))
                    .LastOrDefault(release => release.Length == 3 && release[0] == path[method + 1])?.Skip(1) ?? new string[0];
            }
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { data }));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
