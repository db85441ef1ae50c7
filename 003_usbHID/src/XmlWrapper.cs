/*
 * Turns XML into a tree of ExpandoObjects that callers read through dynamic. Each child element
 * becomes a member named by its local name. The member holds either the trimmed text, a nested
 * object, or a List<object> when the element is judged to be a list. Attributes are never read.
 * ConvertFromFile starts from a file path, and ConvertFromString starts from text, with
 * XmlResolver set to null so that no external resources are fetched. Both methods recurse into
 * child elements and process them in parallel with PLINQ, locking the shared collections when they
 * write.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;
using System.Data.Entity.Design.PluralizationServices;
using System.Dynamic;
using System.Xml;

namespace usbHID
{
    public class XmlWrapper
    {
        /// <summary>
        /// Convert the XML in a .xml file (json like conversion)
        /// </summary>
        /// <param name="file">file source or</param>
        /// <param name="node">node element</param>
        /// <returns></returns>
        public static object ConvertFromFile(string file, XElement node = null)
        {
            // Returns null only when there is no file and no node.
            if (string.IsNullOrWhiteSpace(file) && node == null)
                return null;

            // A non-empty file path wins over a node passed in.
            node = !string.IsNullOrWhiteSpace(file) ? XDocument.Load(file).Root : node;
            IDictionary<string, object> result = new ExpandoObject();
            PluralizationService pluralizationService = PluralizationService.CreateService(CultureInfo.CreateSpecificCulture("en-us"));
            node.Elements()
                .AsParallel()
                .ForAll(gn =>
            {
                // An element with children counts as a list when it has more than one child and
                // all the children share a name, ignoring case. It also counts as a list when its
                // own name equals the plural of its first child's name. So
                // <Ports><Port>1</Port></Ports> becomes ["1"], while <A><B/><C/></A> becomes a
                // nested object.
                var isArray = gn.HasElements && (gn.Elements().Count() > 1 && gn.Elements().All(e => e.Name.LocalName.ToLower() == gn.Elements().First().Name.LocalName.ToLower()) || gn.Name.LocalName.ToLower() == pluralizationService.Pluralize(gn.Elements().First().Name.LocalName).ToLower());
                var elementList = !isArray ? new List<XElement>() { gn } : gn.Elements().ToList();

                // Each value goes to its element's place, so a list keeps document order.
                List<object> values = new List<object>(new object[elementList.Count]);
                elementList
                    .AsParallel()
                    .ForAll(i =>
                    {
                        var value = i.HasElements ? ConvertFromFile(null, i) : i.Value.Trim();
                        lock (values)
                        {
                            // XElement equality is by reference, so IndexOf finds this element's
                            // own slot.
                            values[elementList.IndexOf(i)] = value;
                        }
                    });
                // Sibling elements with the same name that are not inside a list element share one
                // member, and which value remains depends on the parallel scheduling.
                lock (result)
                {
                    // A non-list element keeps its single value.
                    result[gn.Name.LocalName] = isArray ? values : values.FirstOrDefault();
                }
            });
            return result;
        }
        /// <summary>
        /// Convert the XML in string (json like conversion)
        /// </summary>
        /// <param name="xmlString">text data</param>
        /// <param name="node">node element</param>
        /// <returns></returns>
        public static object ConvertFromString(string xmlString, XElement node = null)
        {
            if (xmlString != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlString);
                node = XElement.Load(new XmlNodeReader(doc));
            }
            IDictionary<string, object> result = new ExpandoObject();
            PluralizationService pluralizationService = PluralizationService.CreateService(CultureInfo.CreateSpecificCulture("en-us"));
            // Uses the same list rule as ConvertFromFile. With a null string, the node passed in
            // is used as it is.
            node.Elements().AsParallel().ForAll(gn =>
            {
                var isArray = gn.HasElements && (gn.Elements().Count() > 1 && gn.Elements().All(e => e.Name.LocalName.ToLower() == gn.Elements().First().Name.LocalName.ToLower()) || gn.Name.LocalName.ToLower() == pluralizationService.Pluralize(gn.Elements().First().Name.LocalName).ToLower());
                var elementList = !isArray ? new List<XElement>() { gn } : gn.Elements().ToList();
                var values = new List<object>(new object[elementList.Count]);
                elementList.AsParallel().ForAll(i => { var value = i.HasElements ? ConvertFromString(null, i) : i.Value.Trim(); lock (values) { values[elementList.IndexOf(i)] = value; } });
                lock (result)
                {
                    result[gn.Name.LocalName] = isArray ? values : values.FirstOrDefault();
                }
            });
            return result;
        }
    }
}
