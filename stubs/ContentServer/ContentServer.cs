// Stand-in for the game's download server and login web API: a static file server over content/.
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

public static class ContentServer
{
    public static string Folder => Path.Combine(Path.GetDirectoryName(SourceFile()), "content");
    static string SourceFile([CallerFilePath] string path = "") => path;

    public static HttpListener Serve(string folder, params string[] prefixes)
    {
        var listener = new HttpListener();
        foreach (var prefix in prefixes) listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string file = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(file)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return listener;
    }

    static void Main(string[] args)
    {
        var prefixes = args.Length > 0 ? args : new[] { "http://127.0.0.1:8080/", "http://127.0.0.1:80/" };
        using var listener = Serve(Folder, prefixes);
        Console.WriteLine($"[ContentServer] {Folder} on {string.Join(" ", prefixes)}");
        Thread.Sleep(Timeout.Infinite);
    }
}
