using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PrinoVan.Utils;

namespace PrinoVan.Utils {
    public class CommonlyUsedSuggestions {
        /// <summary>
        /// Newtonsoft calls this constructor because the properties are get-only; parameter names
        /// must stay matched to the JSON property names.
        /// </summary>
        [JsonConstructor]
        private CommonlyUsedSuggestions(Dictionary<string, int> urls, Dictionary<string, CredentialSuggestions> credentials, Dictionary<string, int> serverDBs, Dictionary<string, int> basePaths) {
            Urls = urls;
            Credentials = credentials;
            ServerDBs = serverDBs;
            BasePaths = basePaths;
        }

        /// <summary>
        /// Used whenever no file exists or the file holds a JSON null, so all four dictionaries are
        /// always non-null after Load.
        /// </summary>
        private CommonlyUsedSuggestions() : this(new Dictionary<string, int>(), new Dictionary<string, CredentialSuggestions>(), new Dictionary<string, int>(), new Dictionary<string, int>()) { }

        public Dictionary<string, int> Urls { get; }
        public Dictionary<string, CredentialSuggestions> Credentials { get; }
        public Dictionary<string, int> ServerDBs { get; }
        public Dictionary<string, int> BasePaths { get; }

        private static string GetPath() => Path.Combine(MiscUtils.GetConfigPathProgramData(), "CommonlyUsedSuggestions.json");

        #region Singleton

        /// <summary>
        /// Loaded once on first use of the type. A malformed file makes Load throw here, which
        /// surfaces as a TypeInitializationException.
        /// </summary>
        public static CommonlyUsedSuggestions Singleton = Load();

        public static CommonlyUsedSuggestions Load() {
            string path = GetPath();
            return File.Exists(path) ? JsonConvert.DeserializeObject<CommonlyUsedSuggestions>(File.ReadAllText(path)) ?? new CommonlyUsedSuggestions() : new CommonlyUsedSuggestions();
        }

        public void Save() {
            string path = GetPath();
            // The config path helper creates only the common application data root, so the
            // subfolders must be created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }

        #endregion Singleton

        /// <summary>
        /// Most-used first, ties alphabetical. For example {"b":2,"a":2,"c":5} yields c, a, b. The
        /// result is lazy, so it reflects the dictionary at enumeration time.
        /// </summary>
        public IEnumerable<string> GetSortedSuggestions(Dictionary<string, int> suggestions) {
            return suggestions.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Select(x => x.Key);
        }

        public Dictionary<string, CredentialSuggestions> GetSortedCredentialSuggestions() {
            // OrderByDescending on the values works through CredentialSuggestions.IComparable,
            // which orders by Usage only.
            return Credentials.OrderByDescending(x => x.Value).ThenBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
        }
    }

    public class CredentialSuggestions : IComparable<CredentialSuggestions>, IComparable {

        public int Usage => m_usage;
        /// <summary>
        /// Not serialized: only the encrypted form reaches the JSON file. A blank value leaves the
        /// stored encrypted value unchanged.
        /// </summary>
        [JsonIgnore]
        public string Password {
            get => m_password;
            set {
                if (m_password != value) {
                    m_password = value;
                    if(!string.IsNullOrWhiteSpace(value)) {
                        m_encryptedPassword = PasswordUtils.EncryptPassword(value);
                    }
                }
            }
        }
        public string EncryptedPassword {
            get => m_encryptedPassword;
            // Setting this decrypts into Password, so the two fields stay in step. A blank value
            // skips decryption.
            set {
                if (m_encryptedPassword != value) {
                    m_encryptedPassword = value;
                    if(!string.IsNullOrWhiteSpace(value)) {
                        m_password = PasswordUtils.DecryptPassword(value);
                    }
                }
            }
        }
        private int m_usage;
        private string m_password;
        private string m_encryptedPassword;

        /// <summary>
        /// An empty encrypted password skips decryption, so Password stays null.
        /// </summary>
        public CredentialSuggestions() : this(0, string.Empty) { }

        /// <summary>
        /// Assigns through the property so a loaded file also fills Password.
        /// </summary>
        [JsonConstructor]
        public CredentialSuggestions(int usage, string encryptedPassword) {
            m_usage = usage;
            EncryptedPassword = encryptedPassword;
        }

        public void IncreaseUsage() {
            m_usage++;
        }

        public int CompareTo(object obj) {
            if (!(obj is CredentialSuggestions suggestions)) throw new ArgumentException("obj must be of type CredentialSuggestions", nameof(obj));
            return CompareTo(suggestions);
        }

        public int CompareTo(CredentialSuggestions other) {
            return Usage.CompareTo(other.Usage);
        }
    }
}
