using System;

namespace PrinoVan.IoCHelper.Interfaces
{
    public interface IFileProvider
    {
        bool Exists(string path);
        void WriteAllText(string path, string contents);
        void WriteAllBytes(string path, byte[] bytes);
        DateTime GetLastWriteTimeUtc(string path);
        void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc);
        void Delete(string path);
        void Move(string sourceFileName, string destFileName);
        void GiveEveryoneFullAccessToFile(string path);
    }
}
