/*
 * Loads texts from embedded resources or from a folder of per-tag JSON files, then selects a tag
 * and reads texts through GetText. The tests check placeholder filling, case conversion and
 * fallback to en-US. LanguageTags maps culture names to tag keys.
 */
using System.IO;
using DalveLio.UI.Language.Service;
using Xunit;

namespace DalveLio.Tests
{
    // LanguageService is static: each test loads the resource it reads.
    public class LanguageTests
    {
        [Fact]
        public void EmbeddedTextsFormatCaseAndFallBack()
        {
            // Because the service is static, Initialize must run before SetLanguageTag and GetText
            // in every test.
            LanguageService.Initialize("/DalveLio.UI;component/Language/Resources", LanguageLocateModes.Embedded);
            LanguageService.SetLanguageTag("en-US");

            // The extra argument fills the {0} placeholder, so "Chroma" lands inside the sentence.
            Assert.Equal("Chroma has been installed.", LanguageService.GetText("Toast_Notification_Installation_Completed_Message", TextCases.Original, "Chroma"));
            // Upper case is applied after formatting, so the inserted name is upper-cased along
            // with the rest.
            Assert.Equal("GET CHROMA", LanguageService.GetText("Popup_CrossPromotion_Continue_Text", TextCases.Upper, "Chroma"));
            Assert.Equal("no, thanks", LanguageService.GetText("Popup_CrossPromotion_Cancel_Text", TextCases.Lower));
            Assert.Equal("Installation Complete", LanguageService.GetText("Toast_Notification_Installation_Completed_Title", TextCases.Title));
            // A text with {0} and no parameters stays as written.
            Assert.Equal("Required: {0}", LanguageService.GetText("Install_InsufficientStorageSpaceRequiredSpace"));
            // An unknown key comes back as it is.
            Assert.Equal("No_Such_Key", LanguageService.GetText("No_Such_Key", TextCases.Upper));

            // A mapped tag without texts of its own, and an unknown tag, show en-US.
            LanguageService.SetLanguageTag("ja-JP");
            // ja-JP is a known tag whose texts lack this key, so the en-US text is shown.
            Assert.Equal("Restart required", LanguageService.GetText("Toast_Notification_Restart_Required_Title"));
            LanguageService.SetLanguageTag("xx-XX");
            // An unknown tag such as xx-XX also falls back to en-US instead of throwing or
            // returning the key.
            Assert.Equal("Restart required", LanguageService.GetText("Toast_Notification_Restart_Required_Title"));
        }

        [Fact]
        public void FileTextsOfATagFallBackToEnUsPerKey()
        {
            // A fresh temporary folder per run keeps other runs' files out of the lookup.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "en-US.json"), "{ \"Greeting\": \"Hello {0}\", \"Farewell\": \"Goodbye\" }");
            // de-DE holds only Greeting, so Farewell has to come from en-US.
            File.WriteAllText(Path.Combine(folder, "de-DE.json"), "{ \"Greeting\": \"Hallo {0}\" }");

            LanguageService.Initialize(folder, LanguageLocateModes.File);
            LanguageService.SetLanguageTag("de-DE");

            Assert.Equal("Hallo Welt", LanguageService.GetText("Greeting", TextCases.Original, "Welt"));
            // Fallback works key by key: de-DE's Greeting is used, while the missing Farewell
            // comes from en-US.
            Assert.Equal("Goodbye", LanguageService.GetText("Farewell"));
        }

        /// <summary>
        /// zh-HK maps to zh-TW, and "EN-gb" shows that matching ignores case. Unknown or empty
        /// cultures give no tag.
        /// </summary>
        [Theory]
        [InlineData("zh-HK", "zh-TW")]
        [InlineData("EN-gb", "en-US")]
        [InlineData("xx-YY", null)]
        [InlineData("", null)]
        public void LanguageTagsMapCultureToTag(string culture, string expected)
        {
            // TryGetLanguageTagKey returns true exactly when a tag is expected, and leaves the tag
            // null when it returns false.
            Assert.Equal(expected != null, LanguageTags.TryGetLanguageTagKey(culture, out string tag));
            Assert.Equal(expected, tag);
        }
    }
}
