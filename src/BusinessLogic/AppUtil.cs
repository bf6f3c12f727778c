using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;

namespace obviLor.BusinessLogic
{
    public class AppUtil
    {
        /// <summary>
        /// basePath must not be null. Path.Combine discards everything before a rooted path or
        /// fileName, so a rooted argument overrides basePath.
        /// </summary>
        public static string composeFilePath(string basePath, string path, string fileName)
        {
            // Adds the Windows separator so "C:\data" and "reports" give "C:\data\reports\file".
            if (!basePath.EndsWith("\\"))
            {
                basePath += "\\";
            }
            return Path.Combine(basePath, path, fileName);
        }

        /// <summary>
        /// Writes the given object instance to a MemoryStream as a JSON string.
        /// </summary>
        /// <typeparam name="T">A <see cref="DataContract"/>-marked type</typeparam>
        /// <param name="obj">A <see cref="DataContract"/>-marked object instance</param>
        /// <returns></returns>
        public static string SerializeToJson<T>(T obj)
        {
            // T picks the contract, so a derived object passed as its base type is written with
            // the base type's members.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            serializer.WriteObject(ms, obj);
            // The serializer writes UTF-8 bytes, so they are decoded with the same encoding.
            string retVal = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return retVal;
        }

        /// <summary>
        /// Reads a string and attempts to convert it to a <see cref="DataContract"/>-marked type.
        /// </summary>
        /// <typeparam name="T">A <see cref="DataContract"/>-marked type</typeparam>
        /// <param name="json">A <see cref="string"/> with content that represents a <see cref="DataContract"/>-marked type</param>
        /// <returns></returns>
        public static T DeserializeFromJson<T>(string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            // Throws a SerializationException when the text is not valid JSON for T; a null json
            // throws before that.
            return (T)serializer.ReadObject(ms);
        }
    }
}
