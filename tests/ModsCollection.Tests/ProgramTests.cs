/*
 * End-to-end tests that run the program once per scenario against a fresh TestServer and temp
 * root. They feed menu answers as newline-separated stdin and check the printed messages and the
 * files left on disk. xUnit builds a new instance for each test, so every test gets its own server
 * and folder, and Dispose removes both. In the served API JSON the main links point at wrong.zip
 * and the reserve and mirror links at the real archives. A missing wrong.txt therefore shows that
 * the program installed from the reserve or mirror link.
 */
using Xunit;

namespace ModsCollection.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        /// <summary>
        /// A new, uniquely named folder per test instance; game folders, tmp and config are all
        /// created under it.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("ModsCollectionTests").FullName;

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(root, true);
        }

        private string Run(string answers, string? pathFirst = null) => ProgramRunner.Run(server, root, answers, pathFirst);

        /// <summary>
        /// With $$ the single braces are literal JSON and only {{...}} interpolates. With the
        /// default version every test's first answer reaches the game menu. The update test passes
        /// another version, and there the first answer is taken by the update step instead.
        /// </summary>
        private string Api(string version = "1.0.4.12") => $$"""
            {
              "repo": {
                "mc_version": "{{version}}", "mc_update": "{{server.Url}}update.exe", "last_update": "01.12.2026",
                "modpack_url": "{{server.Url}}wrong.zip", "modpack_url_reserve": "{{server.Url}}repo.zip"
              },
              "mine": {
                "last_update": { "1.20.1": "15.11.2026", "1.21.1": "01.12.2026" },
                "download_links": { "1.20.1": "{{server.Url}}wrong.zip", "1.21.1": "{{server.Url}}wrong.zip" },
                "mirror_links": { "1.20.1": "{{server.Url}}mc-1.20.1.zip", "1.21.1": "{{server.Url}}mc-1.21.1.zip" }
              }
            }
            """;

        /// <summary>
        /// The empty BepInEx folder made by withBepInEx is enough to make the program skip
        /// installing BepInExPack.
        /// </summary>
        private string GameFolder(string name, bool withBepInEx = false)
        {
            var game = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            if (withBepInEx)
            {
                Directory.CreateDirectory(Path.Combine(game, "BepInEx"));
            }
            return game;
        }

        [Fact]
        public void RepoJobInstallsBepInExPackAndModpackThenCopiesOnlyChangedFiles()
        {
            server.Add("api.json", Api());
            server.AddZip("BepInExPack.zip", ("BepInExPack/BepInEx/core/BepInEx.dll", "core"), ("BepInExPack/doorstop_config.ini", "doorstop"));
            server.AddZip("repo.zip", ("modpack/config/mod.cfg", "cfg"), ("modpack/plugins/Mod.dll", "plugin"));
            server.AddZip("wrong.zip", ("wrong.txt", "wrong"));
            var game = GameFolder("REPO");

            // The answers pick game 1 and then give the game folder.
            var first = Run($"1\n{game}\n");

            Assert.Contains("BepInExPack успешно установлен.", first);
            Assert.Equal("doorstop", File.ReadAllText(Path.Combine(game, "doorstop_config.ini")));
            Assert.Equal("core", File.ReadAllText(Path.Combine(game, "BepInEx", "core", "BepInEx.dll")));
            // Entries under BepInExPack/ land in the game root, while entries under modpack/ land
            // inside BepInEx.
            Assert.Equal("cfg", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "mod.cfg")));
            Assert.Equal("plugin", File.ReadAllText(Path.Combine(game, "BepInEx", "plugins", "Mod.dll")));
            Assert.False(File.Exists(Path.Combine(game, "BepInEx", "wrong.txt")));
            Assert.Contains("Установка завершена успешно!", first);

            // Changing one file makes the second run copy only mod.cfg back and skip the identical
            // Mod.dll. The folder left by the first run also makes it skip BepInExPack.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "mod.cfg"), "changed");
            var second = Run($"1\n{game}\n");

            Assert.Contains("Папка BepInEx найдена. Пропуск установки BepInExPack.", second);
            Assert.Contains("Пропуск файла Mod.dll: идентичный файл уже существует.", second);
            Assert.Contains("Копирование файла: mod.cfg", second);
            Assert.Equal("cfg", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "mod.cfg")));
            Assert.Contains("Установка завершена успешно!", second);
        }

        [Fact]
        public void MinecraftJobInstallsTheChosenVersionFromItsMirrorLink()
        {
            server.Add("api.json", Api());
            server.AddZip("mc-1.20.1.zip", ("mods/old.jar", "1.20.1"));
            server.AddZip("mc-1.21.1.zip", ("mods/new.jar", "1.21.1"), ("config/new.toml", "config"));
            server.AddZip("wrong.zip", ("wrong.txt", "wrong"));
            // The folder is made under root/config, which the runner passes as XDG_CONFIG_HOME,
            // and the output check expects the program to find it there.
            var minecraft = Directory.CreateDirectory(Path.Combine(root, "config", ".minecraft")).FullName;

            // The answers are game 2, version 2 (1.21.1), and "y" to accept the folder that was
            // found.
            var output = Run("2\n2\ny\n");

            Assert.Contains("1. 1.20.1 (Последнее обновление: 15.11.2026)", output);
            Assert.Contains("2. 1.21.1 (Последнее обновление: 01.12.2026)", output);
            Assert.Contains("Найдена директория игры Minecraft: " + minecraft, output);
            Assert.Equal("1.21.1", File.ReadAllText(Path.Combine(minecraft, "mods", "new.jar")));
            Assert.Equal("config", File.ReadAllText(Path.Combine(minecraft, "config", "new.toml")));
            // old.jar is missing, which shows that only the chosen version's archive was unpacked.
            Assert.False(File.Exists(Path.Combine(minecraft, "mods", "old.jar")));
            Assert.False(File.Exists(Path.Combine(minecraft, "wrong.txt")));
            Assert.Contains("Установка завершена успешно!", output);
        }

        [Fact]
        public void UpdateJobDownloadsTheNewBuildAndHandsTheUpdaterToTheShell()
        {
            server.Add("api.json", Api("1.0.5.0"));
            server.Add("update.exe", "new build");
            var stubs = AppContext.BaseDirectory;
            // This walks up from the build output to the nearest folder holding stubs/xdg-open.
            while (!File.Exists(Path.Combine(stubs, "stubs", "xdg-open")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
            }

            // The answer "1" goes to the update prompt, and the stubs folder first on PATH takes
            // the program's xdg-open call.
            var output = Run("1\n", Path.Combine(stubs, "stubs"));

            var tmp = Path.Combine(root, "tmp");
            // Assert.Single fails on zero or several matches; the wildcard covers the part of the
            // name after the version.
            var update = Assert.Single(Directory.GetFiles(tmp, "ModsCollection_Update_1.0.5.0_*.exe"));
            Assert.Equal("new build", File.ReadAllText(update));
            var batch = Assert.Single(Directory.GetFiles(tmp, "update_*.bat"));
            var script = File.ReadAllText(batch);
            Assert.Contains(update, script);
            Assert.Contains(Path.Combine(AppContext.BaseDirectory, "ModsCollection"), script);
            Assert.Contains("xdg-open: " + batch, output);
            // The menu prompt never shows, so the program ends after handing the batch file off.
            Assert.DoesNotContain("Введите номер игры", output);
        }

        /// <summary>
        /// The cases are an out-of-range game, an out-of-range version, and a folder path under
        /// root that is never created, for both the game and Minecraft.
        /// </summary>
        [Theory]
        [InlineData("3\n", "Неверный выбор игры.")]
        [InlineData("2\n3\n", "Неверный выбор версии.")]
        [InlineData("1\n{missing}\n", "Указанная директория игры не существует.")]
        [InlineData("2\n1\n{missing}\n", "Указанная директория Minecraft не существует.")]
        public void WrongChoiceOrMissingFolderEndsBeforeAnyDownload(string answers, string message)
        {
            server.Add("api.json", Api());

            var output = Run(answers.Replace("{missing}", Path.Combine(root, "missing")));

            Assert.Contains(message, output);
            Assert.DoesNotContain("Скачивание", output);
        }

        /// <summary>
        /// With BepInEx present the pack is skipped and repo.zip fails its check. Without it the
        /// pack install itself fails.
        /// </summary>
        [Theory]
        [InlineData(true, "Скачанный архив недействителен.")]
        [InlineData(false, "Не удалось установить BepInExPack.")]
        public void DownloadThatIsNotAZipInstallsNothing(bool withBepInEx, string message)
        {
            server.Add("api.json", Api());
            server.Add("BepInExPack.zip", "<html>not a zip</html>");
            server.Add("repo.zip", "<html>not a zip</html>");
            var game = GameFolder("REPO", withBepInEx);

            var output = Run($"1\n{game}\n");

            Assert.Contains(message, output);
            // GetFiles lists only files, so the empty BepInEx folder from GameFolder still passes.
            Assert.Empty(Directory.GetFiles(game, "*", SearchOption.AllDirectories));
        }

        /// <summary>
        /// The null case adds no api.json, so the server answers 404 and the program retries up to
        /// its third attempt. The answer "3" is an invalid game, so each run ends right after the
        /// menu.
        /// </summary>
        [Theory]
        [InlineData("{ \"mine\": {} }", "Объект 'repo' не найден в JSON ответе API.")]
        [InlineData("{ not json", "Ошибка парсинга JSON")]
        [InlineData(null, "(Попытка 3/3)")]
        public void FailedUpdateCheckStillShowsTheGameMenu(string? api, string message)
        {
            if (api != null)
            {
                server.Add("api.json", api);
            }

            var output = Run("3\n");

            Assert.Contains(message, output);
            Assert.Contains("Введите номер игры", output);
        }
    }
}
