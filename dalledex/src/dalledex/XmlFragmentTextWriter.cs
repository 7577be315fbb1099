/*
 * An indented XmlTextWriter whose WriteStartDocument does nothing, so no XML declaration is
 * written; the Stream constructor uses ASCII encoding.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace dalledex
{
    public class XmlFragmentTextWriter : XmlTextWriter
    {
        public XmlFragmentTextWriter(Stream s) : base(s, Encoding.ASCII)
        {
            Formatting = Formatting.Indented;
        }
        public XmlFragmentTextWriter(TextWriter t) : base(t)
        {
            Formatting = Formatting.Indented;
        }

        public override void WriteStartDocument()
        {
            // Override - do nothing
        }
    }
}
