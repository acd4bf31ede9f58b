// Stand-in for the EvraVo update host, which is outside code: it serves one folder's files, byte ranges
// included, on the loopback URL given on its command line. It is not the real host.
// Usage: dotnet run --project stubs/update-server -- <folder> <url>, for example http://127.0.0.1:5080
using Microsoft.Extensions.FileProviders;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: update-server <folder> <url>");
    return 2;
}

await using WebApplication server = UpdateServer.Create(args[0], args[1]);
await server.RunAsync();
return 0;

public static class UpdateServer
{
    public static WebApplication Create(string folder, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || !uri.IsLoopback)
        {
            throw new ArgumentException($"The update host's stand-in listens on a loopback URL only: {url}", nameof(url));
        }

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        WebApplication server = builder.Build();
        server.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true
        });
        return server;
    }
}
