using PrinoVan.IoCHelper.Interfaces;

namespace CATClient.Tests
{
    /// <summary>A configuration held in memory in place of the program's files; counts saves.</summary>
    public class MemoryProvider<T> : IConfigurationProvider<T>
    {
        public MemoryProvider(T instance) => Instance = instance;
        public T Instance { get; set; }
        public int Saves { get; private set; }
        /// <summary>
        /// Nothing is written anywhere; tests read Saves to see how often the code under test
        /// saved.
        /// </summary>
        public void Save() => Saves++;
    }
}
