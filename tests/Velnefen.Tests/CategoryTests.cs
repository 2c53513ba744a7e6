/*
 * Round-trips a category tree through XML. The Exported text holds two main categories, nested L1
 * and L2 levels, one subcategory and escaped entities. AssertTree checks the tree after import,
 * after export and re-import, and after CategoryImport copies it into a new engine. An engine
 * without categories exports a file that loads back with both lists empty.
 */
using System;
using System.IO;
using System.Linq;
using Velnefen.IO;
using Velnefen.Search;
using Xunit;

namespace Velnefen.Tests
{
    public class CategoryTests : IDisposable
    {
        /// <summary>
        /// The url's &amp;amp; and &amp;lt;&amp;gt; must come back unescaped, as AssertTree checks
        /// on Books &amp; Music.
        /// </summary>
        private const string Exported = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Search>
  <Site Url=""http://www.example.com"" />
  <MainCategories Number=""2"">
    <L0 name=""Books &amp; Music"" url=""http://www.example.com/b?x=1&amp;y=&lt;2&gt;"">
      <L1 name=""Comics"" url=""http://www.example.com/comics"">
        <L2 name=""Manga"" url=""http://www.example.com/manga"" />
      </L1>
    </L0>
    <L0 name=""Toys"" url=""http://www.example.com/toys"" />
  </MainCategories>
  <SubCategories Number=""1"">
    <L0 name=""Outlet"" url=""http://www.example.com/outlet"" />
  </SubCategories>
</Search>";

        /// <summary>
        /// GetTempFileName creates the file, and Dispose, which xUnit calls after each test,
        /// deletes it.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_file);
        }

        private static void AssertTree(Search.Search s)
        {
            Assert.Equal(new[] { "Books & Music", "Toys" }, s.MainCategories.Select(c => c["name"]).ToArray());
            Assert.Equal("http://www.example.com/b?x=1&y=<2>", s.Category("Books & Music").Single()["url"]);
            Assert.Equal("http://www.example.com/comics", s.SubCategory("Comics").Single()["url"]);
            // SiteCategory.Get looks up a name at a given level, here the L2 node two levels down.
            Assert.Equal("http://www.example.com/manga", SiteCategory.Get(s.MainCategories, "Manga", "L2")["url"]);
            // Category looks only among main categories, so the L1 name gives null here, while
            // SubCategory above finds it.
            Assert.Null(s.Category("Comics"));
            Assert.Equal("Outlet", s.SubCategories.Single()["name"]);
        }

        [Fact]
        public void ExportedCategoriesLoadBackWithTheirTree()
        {
            File.WriteAllText(_file, Exported);
            Search.Search loaded = File<Search.Search>.CategoryImportXml(_file);
            AssertTree(loaded);

            loaded.CategoryExportXml(_file);
            AssertTree(File<Search.Search>.CategoryImportXml(_file));

            Search.Search engine = new Search.Search();
            engine.CategoryImport(loaded);
            AssertTree(engine);
        }

        [Fact]
        public void AnEngineWithoutCategoriesLoadsBackEmpty()
        {
            // An empty engine's export must still be readable by CategoryImportXml.
            new Search.Search().CategoryExportXml(_file);
            Search.Search loaded = File<Search.Search>.CategoryImportXml(_file);
            Assert.Empty(loaded.MainCategories);
            Assert.Empty(loaded.SubCategories);
        }
    }
}
