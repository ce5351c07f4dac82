using System.Collections.Generic;
using System.IO;
using PrinoVan.IoCHelper.Interfaces;

namespace PrinoVan.IoCHelper.Providers
{
    public class DirectoryProvider : IDirectoryProvider
    {
        public bool Exists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);

        public IEnumerable<string> EnumerateFiles(string path) => Directory.EnumerateFiles(path);
    }
}
