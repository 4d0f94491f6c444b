/*
 * Checks PrivateProfile's ini reading and writing directly on a temporary file. The checks cover
 * listing sections and keys in file order, lookups that ignore case, trimmed values, defaults,
 * updates in place, and keys and sections added at the end. They also check that writing to a
 * missing file creates it.
 */
using System.IO;
using Xunit;

namespace nsAVGateway.Tests
{
    public class PrivateProfileTests
    {
        [Fact]
        public void ReadsAndWritesIniFileThroughKernel32Replacement()
        {
            string sIni = Path.GetTempFileName();
            // Spaces around values and an empty line check the parser's trimming and its handling
            // of blank lines.
            File.WriteAllText(sIni, "[General]\nDaysToKeepLogFiles = 30 \n\n[Port/AV]\nPortType=1\nAESPassword= hemligt \n");

            Assert.Equal(new[] { "General", "Port/AV" }, PrivateProfile.GetCategories(sIni));
            // The section name is given in lower case, so the lookup must ignore case. The keys
            // must come back in file order.
            Assert.Equal(new[] { "PortType", "AESPassword" }, PrivateProfile.GetKeys(sIni, "port/av"));
            Assert.Equal("hemligt", PrivateProfile.GetIniFileString(sIni, "Port/AV", "aespassword", "x"));
            Assert.Equal("x", PrivateProfile.GetIniFileString(sIni, "Port/AV", "Saknas", "x"));
            Assert.Equal(30, PrivateProfile.GetIniFileInt(sIni, "General", "DaysToKeepLogFiles", 365));
            Assert.Equal(365, PrivateProfile.GetIniFileInt(sIni, "Saknas", "DaysToKeepLogFiles", 365));

            // An updated key must keep its place. A new key goes to the end of its section, and a
            // new section to the end of the file.
            PrivateProfile.WriteIniFileInt(sIni, "General", "DaysToKeepLogFiles", 7);
            PrivateProfile.WriteIniFileString(sIni, "General", "ContinousDebug", "1");
            PrivateProfile.WriteIniFileString(sIni, "Port/Ny", "ListenPort", "10005");
            Assert.Equal(7, PrivateProfile.GetIniFileInt(sIni, "General", "DaysToKeepLogFiles", 365));
            Assert.Equal(new[] { "DaysToKeepLogFiles", "ContinousDebug" }, PrivateProfile.GetKeys(sIni, "General"));
            Assert.Equal(new[] { "General", "Port/AV", "Port/Ny" }, PrivateProfile.GetCategories(sIni));
            Assert.Equal("10005", PrivateProfile.GetIniFileString(sIni, "Port/Ny", "ListenPort", ""));

            string sNewIni = sIni + ".ny";
            PrivateProfile.WriteIniFileString(sNewIni, "General", "ContinousDebug", "0");
            // A missing file must be created with LF line endings and no trailing blank line.
            Assert.Equal("[General]\nContinousDebug=0\n", File.ReadAllText(sNewIni));
            File.Delete(sIni);
            File.Delete(sNewIni);
        }
    }
}
