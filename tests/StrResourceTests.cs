/*
 * Checks through reflection that StrResource exposes exactly 49 public static string properties,
 * that each returns non-empty text, and that three known texts match.
 */
using System.Linq;
using System.Reflection;
using PelraNex.Resx;
using Xunit;

namespace PelraNex.Tests
{
    public class StrResourceTests
    {
        [Fact]
        public void EveryScreenTextIsEmbedded()
        {
            PropertyInfo[] texts = typeof(StrResource).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).ToArray();

            // Pins the property count, so adding or removing a text means updating this number.
            Assert.Equal(49, texts.Length);
            // Passing p.Name as the message makes a failure name the empty property.
            Assert.All(texts, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
            Assert.Equal("IxtelinHyperPolling", StrResource.title);
            Assert.Equal(" Ixtelin Uma", StrResource.listUma);
            Assert.Equal("Current fw version：", StrResource.devVersion);
        }
    }
}
