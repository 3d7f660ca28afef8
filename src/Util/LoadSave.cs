/*
 * Saves and loads a BGM playlist as XML through XmlSerializer over ObservableCollection<BGM>.
 * SavePlaylist returns the serialized bytes instead of writing them. LoadPlaylist reads a file
 * through an XmlReader with DTD processing prohibited and no resolver, so a document containing a
 * DTD raises an exception.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using T7Jukebox.Models;

namespace T7Jukebox.Util
{
    public static class LoadSave
    {
        public static byte[] SavePlaylist(System.Collections.ObjectModel.ObservableCollection<BGM> BGMList)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(System.Collections.ObjectModel.ObservableCollection<BGM>));
            System.IO.MemoryStream memStream = new System.IO.MemoryStream();
            serializer.Serialize(memStream, BGMList);
            return memStream.ToArray();
        }

        public static System.Collections.ObjectModel.ObservableCollection<BGM> LoadPlaylist(string FileName)
        {
            // FileMode.Open throws if the file does not exist.
            using (FileStream fileStream = new FileStream(FileName, FileMode.Open))
            using (XmlReader xmlReader = XmlReader.Create(fileStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(System.Collections.ObjectModel.ObservableCollection<BGM>));
                return (System.Collections.ObjectModel.ObservableCollection<BGM>)serializer.Deserialize(xmlReader);
            }
        }
    }
}
