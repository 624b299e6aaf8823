/*
 * Settings saved and loaded in settings.json with the nickname rules, and the default nickname.
 */
using System;
using System.IO;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// Checks LauncherSettingsService's save, load and nickname rules against the real settings
    /// file. The file is deleted before and after each test, so every test starts with no saved
    /// settings.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        public SettingsTests() { File.Delete(LauncherSettingsService.SettingsPath); }
        public void Dispose() { File.Delete(LauncherSettingsService.SettingsPath); }

        [Fact]
        public void SaveTrimsTheNicknameAndLoadReadsItBack()
        {
            // With no file present, Load returns settings with a null nickname rather than
            // failing.
            Assert.Null(LauncherSettingsService.Load().Nickname);
            LauncherSettingsService.Save(new LauncherSettings { Nickname = "  player01 ", WebsiteAccountLinked = true });
            LauncherSettings loaded = LauncherSettingsService.Load();
            Assert.Equal("player01", loaded.Nickname);
            Assert.True(loaded.WebsiteAccountLinked);

            // A file holding invalid JSON also loads as empty settings.
            File.WriteAllText(LauncherSettingsService.SettingsPath, "{ broken");
            Assert.Null(LauncherSettingsService.Load().Nickname);
        }

        [Fact]
        public void SaveRefusesBadNicknamesAndWritesNothing()
        {
            string length = "Ник должен содержать от 3 до 32 символов.";
            string chars = "В нике нельзя использовать кавычки, точку с запятой, обратный слеш и управляющие символы.";
            // Length is counted after trimming, so "  ab  " counts as 2 and fails; 33 characters
            // is too many, 32 is the most allowed, and null fails the length rule too. Quote,
            // semicolon, backslash and tab each fail the character rule.
            string[,] cases = { { "  ab  ", length }, { new string('x', 33), length }, { null, length }, { "a\"bc", chars }, { "ab;c", chars }, { "ab\\c", chars }, { "ab\tc", chars } };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(delegate { LauncherSettingsService.Save(new LauncherSettings { Nickname = cases[i, 0] }); });
                Assert.Equal(cases[i, 1], error.Message);
            }
            // None of the refused saves may create the file.
            Assert.False(File.Exists(LauncherSettingsService.SettingsPath));
            LauncherSettingsService.Save(new LauncherSettings { Nickname = new string('x', 32) });
        }

        [Fact]
        public void DefaultNicknameFallsBackFromThePersonaName()
        {
            Assert.Equal("Bob_1", LauncherSettingsService.CreateDefaultNickname(new SteamAccountInfo { PersonaName = " Bob_1 " }));
            string error;
            // The expected fallback is the user name normalized by the same rules, or "Survivor"
            // when that is invalid; "Al" is too short, so it falls back just as null does.
            string user = LauncherSettingsService.NormalizeNickname(Environment.UserName, out error) ?? "Survivor";
            Assert.Equal(user, LauncherSettingsService.CreateDefaultNickname(new SteamAccountInfo { PersonaName = "Al" }));
            Assert.Equal(user, LauncherSettingsService.CreateDefaultNickname(null));
        }
    }
}
