using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using Cyvaza.Core;
using Cyvaza.Core.Xml;
using Xunit;

namespace Cyvaza.Tests.Core
{
    public class CoreXmlTests
    {
        public class GlobalStringHolder
        {
            public GlobalString Label { get; set; }
        }

        private static T RoundTrip<T>(T value, string expectedFragment)
        {
            var serializer = new XmlSerializer(typeof(T));
            var writer = new StringWriter();
            serializer.Serialize(writer, value);
            Assert.Contains(expectedFragment, writer.ToString());
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(writer.ToString()));
        }

        [Fact]
        public void XmlVersionAndXmlDateTimeOffset_RoundTripThroughXmlSerializer()
        {
            var version = RoundTrip(new XmlVersion(new Version(1, 2, 3)), ">1.2.3.0</XmlVersion>");
            Assert.True(version.Equals(new Version(1, 2, 3, 0)));

            var instant = new DateTimeOffset(2013, 3, 7, 9, 5, 0, TimeSpan.FromHours(2));
            var offset = RoundTrip(new XmlDateTimeOffset(instant), ">2013-03-07T09:05:00.0000000+02:00</XmlDateTimeOffset>");
            Assert.Equal(instant, (DateTimeOffset?)offset);
            Assert.Equal(TimeSpan.FromHours(2), offset.Offset);
            Assert.Null(RoundTrip(new XmlDateTimeOffset(), "<XmlDateTimeOffset").DateTime);
        }

        [Fact]
        public void GlobalString_RoundTripsThroughXmlSerializerAndComparers()
        {
            var greeting = GlobalString.FromTranslations("en-US", "Hello", "fr-FR", "Bonjour");
            var read = RoundTrip(greeting, "<Value xml:lang=\"fr-FR\">Bonjour</Value>");
            Assert.True(read.Equals(greeting));
            Assert.Equal("Bonjour", read[new CultureInfo("fr-FR")]);
            Assert.True(RoundTrip(new GlobalStringHolder { Label = greeting }, "Bonjour</").Label.Equals(greeting));

            Assert.True(GlobalStringComparer.IgnoreCase.Equals(GlobalString.FromTranslations("en-US", "hello"), GlobalString.FromTranslations("en-US", "HELLO")));
            Assert.False(GlobalStringComparer.Default.Equals(GlobalString.FromTranslations("en-US", "hello"), GlobalString.FromTranslations("en-US", "HELLO")));
            Assert.Equal(1, GlobalStringComparer.Default.Compare(greeting, GlobalString.FromTranslations("en-US", "Hello")));
            Assert.Equal(-1, GlobalStringComparer.Default.Compare(GlobalString.FromTranslations("en-US", "Hello"), greeting));
            Assert.False(GlobalStringComparer.Default.Equals(GlobalString.FromTranslations("en-US", "Hello"), greeting));

            var untranslated = new GlobalString(new GlobalString.Translation(new CultureInfo("de-DE"), null));
            Assert.True(GlobalStringComparer.Default.Equals(untranslated, untranslated));
            Assert.Single(new HashSet<GlobalString>(new[] { new GlobalString(), new GlobalString() }, GlobalStringComparer.CurrentCultureOnly));
        }

        [Fact]
        public void GlobalString_EmptyToStringAndEqualsObject()
        {
            Assert.Equal(string.Empty, new GlobalString().ToString());
            var de = new CultureInfo("de-DE");
            Assert.Equal("Hallo", new GlobalString(de, "Hallo").ToString());
            Assert.False(new GlobalString(de, "a").Equals((object)new GlobalString(de, "b")));
            Assert.True(new GlobalString(de, "a").Equals((object)new GlobalString(de, "a")));
            Assert.False(new GlobalString(de, "a").Equals((object)null));
            Assert.False(new GlobalString(de, "a").Equals(42));
        }
    }
}
