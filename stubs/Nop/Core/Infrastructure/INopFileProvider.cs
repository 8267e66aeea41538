// Stand-in for nopCommerce: file system access; written from the plugin's calls.
namespace Nop.Core.Infrastructure;

public interface INopFileProvider
{
    string Combine(params string[] paths);
    void CreateDirectory(string path);
    void DeleteFile(string filePath);
    bool DirectoryExists(string path);
    bool FileExists(string filePath);

    /// <summary>The physical path of a virtual path ("~/a/b" or "a/b") under the root directory.</summary>
    string MapPath(string path);
}

/// <summary>INopFileProvider on the real file system; virtual paths map under rootPath (e.g. the host's content root).</summary>
public class NopFileProvider(string rootPath) : INopFileProvider
{
    public string Combine(params string[] paths) => Path.Combine(paths);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void DeleteFile(string filePath)
    {
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string filePath) => File.Exists(filePath);

    public string MapPath(string path)
    {
        var relative = (path ?? string.Empty).TrimStart('~').Replace('\\', '/').TrimStart('/');
        return Path.Combine(rootPath, relative.Replace('/', Path.DirectorySeparatorChar));
    }
}
