// Stand-in for Microsoft.Owin.StaticFiles and Microsoft.Owin.FileSystems: GET and HEAD requests under
// RequestPath answer the file of that name from the file system; others go on down the pipeline.
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;

namespace Microsoft.Owin.FileSystems
{
    public interface IFileSystem
    {
        /// <summary>The full path of the file at subpath, or null when there is none.</summary>
        bool TryGetFileInfo(string subpath, out string physicalPath);
    }

    public class PhysicalFileSystem : IFileSystem
    {
        private readonly string _root;

        public PhysicalFileSystem(string root)
        {
            _root = Path.GetFullPath(root);
        }

        public bool TryGetFileInfo(string subpath, out string physicalPath)
        {
            physicalPath = Path.GetFullPath(Path.Combine(_root, subpath.TrimStart('/')));
            return physicalPath.StartsWith(_root, StringComparison.Ordinal) && File.Exists(physicalPath);
        }
    }
}

namespace Microsoft.Owin.StaticFiles
{
    public class StaticFileOptions
    {
        public IFileSystem FileSystem { get; set; }
        public PathString RequestPath { get; set; }
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class StaticFileExtensions
    {
        private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            [".css"] = "text/css", [".js"] = "application/javascript", [".html"] = "text/html", [".png"] = "image/png", [".svg"] = "image/svg+xml"
        };

        public static IAppBuilder UseStaticFiles(this IAppBuilder app, StaticFileOptions options) =>
            app.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                var request = new OwinRequest(env);
                var prefix = options.RequestPath.Value ?? string.Empty;
                var path = request.Path.Value ?? string.Empty;
                if ((request.Method != "GET" && request.Method != "HEAD")
                    || !path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)
                    || !options.FileSystem.TryGetFileInfo(path.Substring(prefix.Length), out var file))
                    return next(env);

                var response = new OwinResponse(env);
                // Extensions missing from this short table are served as application/octet-stream.
                // Microsoft.Owin.StaticFiles knows many more, and by default it passes unknown
                // types on to the next middleware.
                response.ContentType = ContentTypes.TryGetValue(Path.GetExtension(file), out var type) ? type : "application/octet-stream";
                if (request.Method == "HEAD")
                    return Task.CompletedTask;
                var bytes = File.ReadAllBytes(file);
                // Unlike Microsoft.Owin.StaticFiles, nothing here handles Content-Length, ETag,
                // Last-Modified or ranges.
                return response.Body.WriteAsync(bytes, 0, bytes.Length);
            }));
    }
}
