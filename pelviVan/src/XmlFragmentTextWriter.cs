/*
 * Writes indented XML without the leading declaration: WriteStartDocument does nothing, so
 * XmlSerializer output starts at the root element. The stream overload encodes as ASCII.
 */
using System.Xml;    
using System.IO;    
using System.Text;    

namespace pelviVan
{
    public class XmlFragmentTextWriter : XmlTextWriter    
    {    
        public XmlFragmentTextWriter(Stream s)   
            : base(s, Encoding.ASCII)      
        {   
          Formatting = Formatting.Indented;            
        }    

        public XmlFragmentTextWriter(TextWriter t) : base(t)    
        {   
          Formatting = Formatting.Indented;          
        }         

        // overridden to not add a header    
        public override void WriteStartDocument()    {}    
    }    
}    
