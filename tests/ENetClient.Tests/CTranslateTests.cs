/*
 * Loads a de/en translation table from in-memory XML into the static CTranslate, then checks which
 * text "#"-prefixed ids give as the language changes, and that other input comes back unchanged.
 */
using System.IO;
using System.Text;
using hs_client_framework;
using Xunit;

namespace ENetClient.Tests
{
    [Collection("Translations")]
    public class CTranslateTests
    {
        [Fact]
        public void TranslatesForTheCurrentLanguageWithFallbacks()
        {
            CTranslate.readTransData(new MemoryStream(Encoding.UTF8.GetBytes(
                "<translations><language code=\"de\"><text id=\"t.User\">Benutzer</text></language>"
                + "<language code=\"en\"><text id=\"t.User\">User</text></language></translations>")));

            // The language "en-US" finds the en text, so a region suffix still matches its
            // language.
            CTranslate.language = "en-US";
            Assert.Equal("User", CTranslate.translate("#t.User"));
            // There is no fr entry, so the de text is returned.
            CTranslate.language = "fr";
            Assert.Equal("Benutzer", CTranslate.translate("#t.User"));
            Assert.Equal("#t.Unknown", CTranslate.translate("#t.Unknown"));
            Assert.Equal("t.User", CTranslate.translate("t.User"));
        }
    }
}
