/*
 * Tests for XmlWrapper, which turns XML into dynamic objects. Child elements become members, text
 * is trimmed, and the Ports and Group elements come out as List<object>, Ports even with only one
 * child. The same shape is expected whether the input is a string with a declaration or a file
 * without one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using usbHID;
using Xunit;

namespace Tests.UsbHid
{
    public class XmlWrapperTests
    {
        /// <summary>
        /// Forty items; the check compares their names in order.
        /// </summary>
        private static readonly string[] Items = Enumerable.Range(0, 40).Select(n => "item" + n).ToArray();
        private static readonly string Xml = "<Config><PortNumber> 4100 </PortNumber><Ports><Port>1</Port></Ports><Group>"
            + string.Concat(Items.Select(item => "<Item><Name>" + item + "</Name></Item>")) + "</Group><Client><Name>Dorle</Name><Id>2</Id></Client></Config>";

        private static void AssertConverted(dynamic config)
        {
            // The surrounding spaces in " 4100 " are trimmed, and the value stays a string rather
            // than a number.
            Assert.Equal("4100", config.PortNumber);
            Assert.Equal(new object[] { "1" }, (List<object>)config.Ports);
            Assert.Equal(Items, ((List<object>)config.Group).Select(item => (string)((dynamic)item).Name));
            Assert.Equal("Dorle", config.Client.Name);
            Assert.Equal("2", config.Client.Id);
        }

        [Fact]
        public void ConvertFromStringMakesObjectsListsAndTrimmedText()
        {
            AssertConverted(XmlWrapper.ConvertFromString("<?xml version='1.0' encoding='utf-8'?>" + Xml));
        }

        [Fact]
        public void ConvertFromFileReadsTheSameShapeAndNothingGivesNull()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, Xml);
            AssertConverted(XmlWrapper.ConvertFromFile(file));
            File.Delete(file);
            // A null path and a blank path both give null instead of a converted object.
            Assert.Null(XmlWrapper.ConvertFromFile(null));
            Assert.Null(XmlWrapper.ConvertFromFile(" "));
        }
    }
}
