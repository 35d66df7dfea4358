/*
 * Reports UTF-8 as its Encoding, so XmlWriter declarations written through it say UTF-8.
 */
using System.IO;
using System.Text;

namespace Common.Licensing
{
    public sealed class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter()
        {
            Encoding = Encoding.UTF8;
        }

        public override Encoding Encoding { get; }
    }
}
