/*
 * Caches response text on disk, one file per request, named by the hash of the request text plus
 * an .xml extension inside the given directory. Reads and writes do nothing while Enabled is
 * false, but ClearCache deletes files whatever Enabled is.
 */
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API;

public class FileCacheService : ICacheService
{
    private readonly string _cacheDirectory;
    public bool Enabled { get; set; }
    /// <summary>
    /// ClearCache empties this dictionary, which nothing here fills, and deletes the cached files
    /// from disk.
    /// </summary>
    private readonly Dictionary<string, string> _cacheDictionary = new Dictionary<string, string>();

    public FileCacheService(string cacheDirectory)
    {
        _cacheDirectory = cacheDirectory;
        // CreateDirectory does nothing if the directory already exists, so files cached earlier
        // stay available.
        Directory.CreateDirectory(_cacheDirectory);
        Enabled = true;
    }

    public void ClearCache()
    {
        _cacheDictionary.Clear();
        // Every .xml file in the directory is removed, not only the files this instance wrote.
        foreach (string file in Directory.GetFiles(_cacheDirectory, "*.xml"))
        {
            File.Delete(file);
        }
    }

    public string GetCachedCall(string request)
    {
        if (!Enabled)
        {
            return null;
        }

        string hash = HashUtils.Hash(request);
        string filepath = Path.Combine(_cacheDirectory, hash + ".xml");
        if(!File.Exists(filepath))
        {
            return null;
        }

        return File.ReadAllText(filepath);
    }

    public void PutCachedCall(string request, string response)
    {
        if (!Enabled)
        {
            return;
        }

        string hash = HashUtils.Hash(request);
        // A later put for the same request overwrites the earlier file.
        File.WriteAllText(Path.Combine(_cacheDirectory, hash + ".xml"), response);
    }
}
