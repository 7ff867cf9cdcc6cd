/*
 * Keeps connection settings in settings.xml, a path relative to the current working folder,
 * through XML serialisation: Load gives a new instance with nothing set when the file is absent,
 * and Save overwrites the whole file.
 */
using System.IO;
using System.Xml.Serialization;

namespace Alrator.CloudbowTool.Common {
    public class Settings {
        const string FILE_NAME = "settings.xml";

        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Nullable, so an unset ID or port comes back null after a round trip; Mac falls back to
        /// 0.
        /// </summary>
        public byte? PlcId { get; set; }
        public int? Port { get; set; }
        public int Mac { get; set; }

        public static Settings Load() {
            if (!File.Exists(FILE_NAME)) {
                return new Settings();
            }
            using (var stream = File.OpenRead(FILE_NAME)) {
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
        }

        public void Save() {
            using (var stream = File.Create(FILE_NAME)) {
                new XmlSerializer(typeof(Settings)).Serialize(stream, this);
            }
        }
    }
}
