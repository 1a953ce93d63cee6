using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
/// <summary>
/// A BinarySerization class used in the Application attempting to serialize/deserialize an object 
/// for transmission across a socket or to a file.
/// </summary>


namespace Pridelio.Licensing.ServerClientCommon
{
    internal class BinarySerialization
    {
        /// <summary>
        /// Take an object and serialize it as an array of bytes
        /// </summary>
        /// <param name="o">The object to be serialized</param>
        /// <returns>The serialized representation of the object "o"</returns>
        public static byte[] Serialize(object o)
        {
            BinaryFormatter bFormat = new BinaryFormatter();
            byte[] ret;
            long pos;

            MemoryStream ms = new MemoryStream();
            
            bFormat.Serialize(ms, o);

            // GetBuffer returns the whole backing array, which is usually longer than what was
            // written. Position marks the real length, so only that many bytes are copied. For
            // example, 200 bytes written into a 256-byte buffer gives a 200-byte result.
            byte[] bs = ms.GetBuffer();
            pos = ms.Position;
            ret = new byte[pos];

            ms.Close();
            ms.Dispose();

            //use blockcopy as it's much faster for large amounts of data!
            Buffer.BlockCopy(bs, 0, ret, 0, (int)pos);
    
            return ret;
        }

        /// <summary>
        /// Takes an array of bytes that are the serialized representation of an
        /// object and returns an object "rebuilt" with the array of bytes.
        /// </summary>
        /// <param name="data">An array of bytes representing the serialized object</param>
        /// <returns>An object that has been serialized</returns>
        public static object Deserialize(byte[] data)
        {
            BinaryFormatter bFormat = new BinaryFormatter();
            MemoryStream ms = new MemoryStream(data);
            // Expects the complete output of Serialize; a null array throws before anything is
            // read.
            object o = bFormat.Deserialize(ms);
            ms.Close();
            ms.Dispose();
            return o;
        }
    }
}
