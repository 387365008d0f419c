/*
 * Stand-in for WMI (System.Management) where the OS is not Windows: only the members the install
 * service calls. The objects come from a repository file, an XML file whose path the environment
 * variable WMI_REPOSITORY names (no file: no objects). Each element is an object of the class its
 * name gives, its attributes are its properties and its child elements are the objects related
 * to it. Names and string values compare without regard to case, as WMI does, and a property an
 * object does not list reads as null, as an unset WMI property does.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public const string RepositoryVariable = "WMI_REPOSITORY";

        // Select * From CLASS [Where PROP = 'VALUE'], the value in WQL's quoting.
        private static readonly Regex Query = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Query.Match(_query);
            if (!match.Success)
            {
                throw new ArgumentException("Query not understood: " + _query);
            }
            string repository = Environment.GetEnvironmentVariable(RepositoryVariable);
            IEnumerable<XElement> elements = string.IsNullOrEmpty(repository) || !File.Exists(repository)
                ? Enumerable.Empty<XElement>()
                : XDocument.Load(repository).Root.DescendantsAndSelf();
            IEnumerable<ManagementObject> found = elements
                .Where(element => ManagementObject.SameName(element.Name.LocalName, match.Groups[1].Value))
                .Select(element => new ManagementObject(element));
            if (match.Groups[2].Success)
            {
                string value = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
                found = found.Where(mo => ManagementObject.SameName(mo[match.Groups[2].Value] as string, value));
            }
            return new ManagementObjectCollection(found.ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly XElement _element;

        internal ManagementObject(XElement element)
        {
            _element = element;
        }

        public object this[string propertyName]
        {
            get
            {
                XAttribute attribute = _element.Attributes().FirstOrDefault(a => SameName(a.Name.LocalName, propertyName));
                return attribute == null ? null : attribute.Value;
            }
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(_element.Elements()
                .Where(element => SameName(element.Name.LocalName, relatedClass))
                .Select(element => new ManagementObject(element)).ToList());
        }

        internal static bool SameName(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
