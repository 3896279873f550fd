// Stand-in for the diagnostic receiver, a server that can't be had here: takes the endpoint and token
// from a package's diagnostic.json and appends each accepted report as one line to a file.
// Usage: mono Receiver.exe <path of diagnostic.json> <reports file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

public static class Receiver {
    public static void Main(string[] args) {
        var json = new JavaScriptSerializer();
        var package = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
        string token = (string)package["token"];
        var listener = new HttpListener();
        listener.Prefixes.Add((string)package["endpoint"] + "/");
        listener.Start();
        Console.WriteLine("listening on " + package["endpoint"]);
        while (true) {
            HttpListenerContext context = listener.GetContext();
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            if (context.Request.HttpMethod != "POST") status = 405;
            else if (context.Request.Headers["X-Buyu-Diagnostic"] != token) status = 403;
            else {
                object report = null;
                try { report = json.DeserializeObject(body); } catch (ArgumentException) {}
                if (report is Dictionary<string, object>) File.AppendAllText(args[1], body + "\n");
                else status = 400;
            }
            byte[] answer = Encoding.UTF8.GetBytes(status == 200 ? "{\"ok\":true}" : "{\"ok\":false}");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
