using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace LungSegUtil
{
    public static class CompressedSerialization
    {
        public static T Load<T>(this string path, bool binary = false)
        {
            try
            {
                if (path != null && File.Exists(path))
                {
                    using (var file = new FileStream(path, FileMode.Open))
                    using (GZipStream decompressionStream = new GZipStream(file, CompressionMode.Decompress))
                    {
                        if (binary == false)
                        {
                            var serializer = new XmlSerializer(typeof(T));
                            return (T)serializer.Deserialize(decompressionStream);
                        }
                        else
                        {
                            //binary version
                            var serializer = new BinaryFormatter();
                            return (T)serializer.Deserialize(decompressionStream);
                        }
                    }
                }

                return default(T);
            }
            catch
            {
                return default(T);
            }
        }

        public static bool Save<T>(this T obj, string path, bool binary = false)
        {
            try
            {
                var directory       = new FileInfo(path).Directory;
                if (obj != null && directory != null && directory.Exists)
                {
                    using (var file = new FileStream(path, FileMode.Create))
                    using (GZipStream compressionStream = new GZipStream(file, CompressionMode.Compress))
                    {
                        if (binary == false)
                        {
                            var serializer = new XmlSerializer(typeof(T));
                            serializer.Serialize(compressionStream, obj);
                        }
                        else
                        {
                            //binary version
                            var serializer = new BinaryFormatter();
                            serializer.Serialize(compressionStream, obj);
                        }
                    }
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
