/*
 * Writes an object to a gzip-compressed file and reads it back, as XML through XmlSerializer by
 * default or with BinaryFormatter when binary is true. Save and Load are extension methods that
 * need the same T and the same binary flag, since each format reads only what it wrote. On binary
 * loading, the nested binder limits which types the formatter may create to those reachable from
 * T. Both methods turn every exception into a result value, false or default(T), instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace LungSegUtil
{
    public static class CompressedSerialization
    {
        // binds only T and the types that its fields hold, so a binary file can build nothing else
        private sealed class TypeOfFieldsBinder : SerializationBinder
        {
            /// <summary>
            /// Filled only by the constructor's walk; BindToType only reads it.
            /// </summary>
            private readonly HashSet<Type> allowedTypes = new HashSet<Type>();

            public TypeOfFieldsBinder(Type type)
            {
                this.allow(type);
            }

            private void allow(Type type)
            {
                // Add returns false for a type already present, which stops the recursion on
                // repeated or self-referencing types; null comes from GetElementType on non-array
                // types and from BaseType at the top of the hierarchy.
                if ((type == null) || !this.allowedTypes.Add(type))
                {
                    return;
                }
                this.allow(type.GetElementType());
                this.allow(type.BaseType);
                foreach (Type argument in type.GetGenericArguments())
                {
                    this.allow(argument);
                }
                // For T = TrainingSet this adds object as its base type, List<double[]> and
                // List<int> from its fields, then double[], double and int, plus the types of
                // whatever fields those List types declare.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    this.allow(field.FieldType);
                }
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Names from the stream are resolved with their assembly; a name that does not
                // resolve, or resolves to a type not reached from T, throws, and Load turns that
                // into default(T).
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if ((type == null) || !this.allowedTypes.Contains(type))
                {
                    throw new SerializationException("Unexpected type in file: " + typeName);
                }
                return type;
            }
        }

        public static T Load<T>(this string path, bool binary = false)
        {
            try
            {
                // A null or missing path gives default(T) without opening anything.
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
                            // Set before Deserialize so every type named in the stream goes
                            // through BindToType.
                            serializer.Binder = new TypeOfFieldsBinder(typeof(T));
                            return (T)serializer.Deserialize(decompressionStream);
                        }
                    }
                }

                return default(T);
            }
            catch
            {
                // For reference types default(T) is null, so a missing file and an unreadable one
                // give the same result.
                return default(T);
            }
        }

        public static bool Save<T>(this T obj, string path, bool binary = false)
        {
            try
            {
                // The parent directory must already exist, as it is not created; a null or empty
                // path makes FileInfo throw, which ends as false.
                var directory       = new FileInfo(path).Directory;
                if (obj != null && directory != null && directory.Exists)
                {
                    // FileMode.Create replaces any existing file at the path.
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
                    // Reached only after both streams are disposed, so the gzip data has been
                    // fully written.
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
