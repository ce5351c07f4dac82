using System.Collections.Generic;

namespace PrinoVan.IoCHelper.Interfaces
{
    public interface IDirectoryProvider
    {
        bool Exists(string path);
        void CreateDirectory(string path);
        void Delete(string path, bool recursive);
        IEnumerable<string> EnumerateFiles(string path);
    }
}
