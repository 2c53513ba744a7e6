using Velnefen.Search.Translation;
using Xunit;

namespace Velnefen.Tests
{
    public class TranslationTests
    {
        public TranslationTests()
        {
            Sites.Use();
        }

        /// <summary>
        /// Fresheye, Baidu and Babylon are registered in that order. Fresheye has no answer for
        /// さようなら, so Baidu answers and Fresheye goes last; Baidu then has none for ありがとう,
        /// so Babylon answers before Fresheye.
        /// </summary>
        [Fact]
        public void TranslatorAsksTheServicesByPriorityAndMovesAFailingOneLast()
        {
            var translator = new Translator();
            Assert.Equal("", translator.TranslateText(" ", "ja", "en"));
            Assert.Equal("", translator.TranslateText("こんにちは", "ja", "ko"));
            Assert.Equal("Good afternoon & hello", translator.TranslateText("こんにちは", "ja", "en"));
            Assert.Equal("Goodbye\nSee you", translator.TranslateText("さようなら\nまたね", "ja", "en"));
            Assert.Equal("Thanks a lot", translator.TranslateText("ありがとう", "ja", "en"));
        }

        /// <summary>
        /// The second sentence is longer than 80 characters: it goes in two requests, and its
        /// first answer comes in two segments.
        /// </summary>
        [Fact]
        public void GoogleTranslatesTheTextSentenceBySentenceInChunks()
        {
            string text = "Good morning. It was a long and quiet night in the small town, and the people of the valley slept until the sun rose.";
            Assert.Equal("おはようございます　それは小さな町の長く静かな夜で、谷の人々は日が昇るまで眠った　",
                new Google().TranslateText(text, "en", "ja"));
        }

        [Fact]
        public void GoogleTranslatesAnArticleIntoTheFirstPreOrEmptyWhereThePostFails()
        {
            var google = new Google();
            Assert.Equal("読んでくれてありがとう。\nまたね。", google.TranslateArticle("Thanks for reading.\nSee you soon.", "en", "ja", "UTF-8"));
            Assert.Equal("", google.TranslateArticle("Nothing to read.", "en", "ja", "UTF-8"));
        }
    }
}
