using System;
using System.IO;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Utils;

namespace PrinoVan.IoCHelper.Providers
{
    public class FileProvider : IFileProvider
    {
        public bool Exists(string path) => File.Exists(path);

        public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);

        public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

        public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);

        public void Delete(string path) => File.Delete(path);

        public void Move(string sourceFileName, string destFileName) => File.Move(sourceFileName, destFileName);

        public void GiveEveryoneFullAccessToFile(string path) => MiscUtils.GiveEveryoneFullAccessToFile(path);
    }
}
