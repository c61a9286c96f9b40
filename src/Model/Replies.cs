/*
 * XmlSerializer models of the XML replies, with lower-case names that match the element names. The
 * [XmlElement] on each list fills it straight from the repeated project, quote or tag elements
 * under the root. The XmlRoot on HybrisEntity lets a lone <tag> reply deserialize into the same
 * class used inside <tags>.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace HybrisConnect.Model
{
    public class projects
    {
        [XmlElement("project")]
        public List<project> project { get; set; }
    }

    public class project
    {
        public string id { get; set; }
        public string name { get; set; }
        public string date { get; set; }
    }

    public class quotes
    {
        [XmlElement("quote")]
        public List<quote> quote { get; set; }
    }

    public class quote
    {
        public string uid { get; set; }
        public string name { get; set; }
    }

    public class tags
    {
        [XmlElement("tag")]
        public List<HybrisEntity> tag { get; set; }
    }

    [XmlRoot("tag")]
    public class HybrisEntity
    {
        public string id { get; set; }
        public string projectId { get; set; }
        public string quoteUid { get; set; }
        public string name { get; set; }
    }
}
