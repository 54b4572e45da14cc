using System.Xml;
using System.Xml.Serialization;

namespace Configurator.Tests
{
    /// <summary>
    /// Часть файла конфигурации, прочитанная так, как её читает загрузка прибора (ReadStartElement, затем ReadXml части).
    /// Загрузку всего файла, где ReadXml прибора содержит MessageBox, под Mono не вызвать.
    /// </summary>
    public static class ConfigFile
    {
        public static T ReadPart<T>(string file, string element) where T : IXmlSerializable, new()
        {
            var part = new T();
            using (var reader = XmlReader.Create(file))
            {
                reader.ReadToDescendant(element);
                reader.ReadStartElement();
                part.ReadXml(reader);
            }
            return part;
        }
    }
}
