/*
 * Checks JsonParser.FromJson, which returns a dictionary keyed by member name. Numbers come back
 * as double, string escapes are resolved, arrays become List<object>, and a top-level array is
 * stored under the key array0.
 */
using System.Collections.Generic;
using Json;
using Xunit;

namespace Velnefen.Tests
{
    public class JsonParserTests
    {
        [Fact]
        public void ReadsNestedObjectsAndArrays()
        {
            var data = JsonParser.FromJson("{\"a\": {\"b\": [1, -2.5e1, \"x\\\"\\u65e5\"]}, \"t\": true, \"n\": null}");
            // Objects are IDictionary<string, object> and arrays are List<object>, so reaching b
            // takes these casts.
            var b = (List<object>)((IDictionary<string, object>)data["a"])["b"];
            Assert.Equal(new object[] { 1.0, -25.0, "x\"日" }, b.ToArray());
            Assert.Equal(true, data["t"]);
            Assert.Null(data["n"]);
        }

        [Fact]
        public void ATopLevelArrayComesUnderArray0WithEmptySlotsAsNull()
        {
            // The two commas with nothing between them give a null element, so the array has three
            // slots.
            var data = JsonParser.FromJson("[[[\"a\",\"b\"]],,\"en\"]");
            var array = (List<object>)data["array0"];
            Assert.Equal(3, array.Count);
            Assert.Null(array[1]);
            Assert.Equal("a", ((List<object>)((List<object>)array[0])[0])[0]);
        }

        [Fact]
        public void MalformedTextThrows()
        {
            // A member with no value makes the parser throw FormatException.
            Assert.Throws<System.FormatException>(() => JsonParser.FromJson("{\"a\": }"));
        }
    }
}
