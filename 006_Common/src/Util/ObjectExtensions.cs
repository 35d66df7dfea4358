/*
 * Extension helpers: one copies an object by writing it to memory and reading it back, the other
 * returns the first candidate equal to a value.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Common.Util
{
    public static class ObjectExtensions
    {
        public static T DeepClone<T>(this T toClone)
        {
            if (toClone == null)
                return default(T);

            using (var ms = new MemoryStream())
            {
                // The runtime type keeps derived members, and reference preservation keeps shared
                // and cyclic references in the copy.
                var formatter = new DataContractSerializer(toClone.GetType(), new DataContractSerializerSettings { PreserveObjectReferences = true });
                formatter.WriteObject(ms, toClone);
                // Rewind so that reading starts at the beginning of the written data.
                ms.Position = 0;

                return (T)formatter.ReadObject(ms);
            }
        }
        public static (bool, T) EqualsAny<T>(this T obj , params T[] compareObjects)
        {
            foreach (T o in compareObjects)
            {
                // Requires a non-null obj, since Equals is called on it.
                if (obj.Equals(o))
                    return (true,o);
            }

            return (false, default(T));
        }
    }
    
}
