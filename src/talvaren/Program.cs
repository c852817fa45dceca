/*
 * Installs game mod packs from a console menu after first checking a JSON endpoint for a newer
 * build of the installer itself. If a newer build exists, it downloads the new executable, writes
 * a batch script that swaps the files after this process exits, starts that script and exits.
 * Otherwise the user picks R.E.P.O, whose Steam folder is looked up and given BepInEx if it is
 * missing, or Minecraft, whose versions are read from the same JSON. The chosen mod archive is
 * streamed into a fresh temp folder with a progress line, extracted and merged into the game
 * folder, with files of equal MD5 skipped. The update check, each data getter and each download
 * create their own HttpClient, and all messages go through Log, which sets and resets the console
 * colour.
 */
using System.Reflection;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.Win32;

namespace ModsCollection
{
    class Program
    {
        /// <summary>
        /// IsNewerVersion parses this through System.Version, so it must stay as two to four
        /// dot-separated numbers; it is also sent in the User-Agent and shown in the title.
        /// </summary>
        private const string CurrentVersion = "1.0.4.12";
        /// <summary>
        /// Read once at type initialization, so the environment variable must be set before launch.
        /// The same JSON serves the update fields and R.E.P.O data under "repo" and the Minecraft
        /// data under "mine".
        /// </summary>
        private static readonly string VersionUrl = Environment.GetEnvironmentVariable("MODSCOLLECTION_API_URL") ?? "https://mods.example/api.json";

        static async Task Main(string[] args)
        {
            // The console title shows the running version.
            Console.Title = "ModsCollection by talvaren v" + CurrentVersion;
            Log("=== ModsCollection by talvaren v" + CurrentVersion + " ===", ConsoleColor.Cyan);

            try
            {
                // Проверка обновлений
                if (await CheckForUpdatesAsync())
                {
                    // PerformUpdateAsync calls Environment.Exit after starting the update script,
                    // so this message and return are not reached when the update is handed off.
                    Log("Программа обновляется. Перезапуск...", ConsoleColor.Yellow);
                    return;
                }

                // Выбор игры
                Log("Выберите игру для установки модов:", ConsoleColor.Cyan);
                // The choice is compared as the exact trimmed string "1" or "2", and any other
                // input falls to the error branch at the end.
                Log("1. R.E.P.O", ConsoleColor.Green);
                Log("2. Minecraft", ConsoleColor.Green);
                Console.Write("Введите номер игры: ");

                var gameChoice = Console.ReadLine().Trim();
                Console.Clear();
                string gameDir = string.Empty;

                if (gameChoice == "1")
                {
                    // REPO
                    var repoDefaultPath = FindGameDirectory("REPO");
                    // The returned path may have been typed by the user, so it is checked for
                    // existence again below.
                    gameDir = ConfirmGameDirectory(repoDefaultPath, "R.E.P.O");

                    if (!Directory.Exists(gameDir))
                    {
                        Log("Указанная директория игры не существует. Завершение работы.", ConsoleColor.Red);
                        return;
                    }

                    // Проверка BepInEx
                    if (!Directory.Exists(Path.Combine(gameDir, "BepInEx")))
                    {
                        // Whether BepInEx is present is judged only by the folder's existence, and
                        // the pack is unpacked into the game root, not into BepInEx.
                        Log("Папка BepInEx не найдена. Установка BepInExPack...", ConsoleColor.Yellow);
                        if (!await InstallBepInExPackAsync(gameDir))
                        {
                            Log("Не удалось установить BepInExPack. Завершение работы.", ConsoleColor.Red);
                            return;
                        }
                        Log("BepInExPack успешно установлен.", ConsoleColor.Green);
                    }
                    else
                    {
                        Log("Папка BepInEx найдена. Пропуск установки BepInExPack.", ConsoleColor.Green);
                    }

                    // Получение данных для REPO
                    Log("Получение данных с API для R.E.P.O...", ConsoleColor.Cyan);
                    // GetRepoDataAsync returns (modpack_url, modpack_url_reserve, last_update) in
                    // that order, so this local named modpackUrl actually receives the
                    // modpack_url_reserve value. The first element is discarded.
                    var (_, modpackUrl, lastUpdate) = await GetRepoDataAsync();

                    // Empty when the "repo" object or the key is missing or the JSON value is
                    // null; an HTTP or parse failure instead throws into the outer catch.
                    if (String.IsNullOrEmpty(modpackUrl))
                    {
                        Log("Резервная ссылка на сборку модов для R.E.P.O не найдена.", ConsoleColor.Red);
                        return;
                    }

                    Log("Последнее обновление сборки для R.E.P.O: " + lastUpdate, ConsoleColor.Green);
                    Log("Начало установки модов для R.E.P.O...", ConsoleColor.Cyan);
                    // Passing "REPO" makes InstallModsAsync copy into the BepInEx subfolder rather
                    // than the game root.
                    var repoSuccess = await InstallModsAsync(gameDir, modpackUrl, "REPO");
                    Log(repoSuccess ? "Установка завершена успешно!" : "При установке произошла ошибка.",
                         repoSuccess ? ConsoleColor.Green : ConsoleColor.Red);
                }
                else if (gameChoice == "2")
                {
                    // Minecraft
                    Log("Получение данных с API для Minecraft...", ConsoleColor.Cyan);
                    // The middle element, the download_links map, is discarded, so only
                    // mirror_links decides which archive is fetched.
                    var (versions, _, mirrorLinks) = await GetMinecraftDataAsync();

                    // Empty when "mine" or its "last_update" object is absent, since that object
                    // is the only source of version names.
                    if (versions.Count == 0)
                    {
                        Log("Не удалось получить данные о версиях Minecraft с API.", ConsoleColor.Red);
                        return;
                    }

                    Log("Доступные версии Minecraft:", ConsoleColor.Cyan);
                    for (int i = 0; i < versions.Count; i++)
                    {
                        // Numbers are shown 1-based in the order the versions appear in the JSON
                        // object.
                        Log($"{i + 1}. {versions[i].Version} (Последнее обновление: {versions[i].LastUpdate})", ConsoleColor.Green);
                    }

                    Console.Write("Введите номер версии: ");
                    var versionChoice = Console.ReadLine().Trim();
                    Console.Clear();

                    // With three versions, "2" selects versions[1], while "0", "4" or "abc" are
                    // rejected and the program ends.
                    if (!int.TryParse(versionChoice, out var versionIndex) || versionIndex < 1 || versionIndex > versions.Count)
                    {
                        Log("Неверный выбор версии.", ConsoleColor.Red);
                        return;
                    }

                    var selectedVersion = versions[versionIndex - 1].Version;
                    // The version name is the key; when it is absent TryGetValue leaves modpackUrl
                    // null, which the next check catches.
                    mirrorLinks.TryGetValue(selectedVersion, out var modpackUrl);

                    if (String.IsNullOrEmpty(modpackUrl))
                    {
                        Log("Резервная ссылка на сборку модов для выбранной версии Minecraft не найдена.", ConsoleColor.Red);
                        return;
                    }

                    // Looks for .minecraft in the roaming AppData folder; when it is absent, null
                    // makes ConfirmGameDirectory ask for a path straight away.
                    var defaultMinecraftPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
                    var mcDefaultPath = Directory.Exists(defaultMinecraftPath) ? defaultMinecraftPath : null;
                    gameDir = ConfirmGameDirectory(mcDefaultPath, "Minecraft");

                    if (!Directory.Exists(gameDir))
                    {
                        Log("Указанная директория Minecraft не существует. Завершение работы.", ConsoleColor.Red);
                        return;
                    }

                    Log($"Начало установки модов для Minecraft {selectedVersion}...", ConsoleColor.Cyan);
                    var mcSuccess = await InstallModsAsync(gameDir, modpackUrl, "Minecraft");
                    Log(mcSuccess ? "Установка завершена успешно!" : "При установке произошла ошибка.",
                         mcSuccess ? ConsoleColor.Green : ConsoleColor.Red);
                }
                else
                {
                    Log("Неверный выбор игры.", ConsoleColor.Red);
                    return;
                }

                // The pause is reached only on a normal finish; every early return and the catch
                // below end without waiting for a key.
                Log("Нажмите любую клавишу для завершения.", ConsoleColor.Cyan);
                Console.ReadKey();
            }
            catch (Exception ex)
            {
                // Catches what the helpers let through, such as HTTP status or JSON parse errors
                // from GetRepoDataAsync and GetMinecraftDataAsync, which have no handler of their
                // own.
                Log("Неизвестная ошибка: " + ex.Message, ConsoleColor.Red);
                Log("Пожалуйста, сообщите о проблеме на https://mods.example/repo_issue", ConsoleColor.Yellow);
            }
        }

        /// <summary>
        /// Returns the user's path unchecked, and callers test Directory.Exists. Only an answer of
        /// "y" in either case accepts the found path; "yes", an empty line or anything else leads
        /// to manual entry.
        /// </summary>
        private static string ConfirmGameDirectory(string? defaultPath, string gameName)
        {
            if (string.IsNullOrEmpty(defaultPath))
            {
                Log($"Директория игры {gameName} не найдена. Введите путь к директории игры вручную:", ConsoleColor.Yellow);
                return Console.ReadLine().Trim();
            }

            Log($"Найдена директория игры {gameName}: {defaultPath}", ConsoleColor.Green);
            Console.Write("Это правильная директория? (y/n): ");
            var userResponse = Console.ReadLine().Trim().ToLower();

            if (userResponse == "y")
            {
                return defaultPath;
            }

            Log("Введите путь к директории игры вручную:", ConsoleColor.Yellow);
            return Console.ReadLine().Trim();
        }

        /// <summary>
        /// Makes up to three attempts and returns true only if PerformUpdateAsync does. A bad
        /// status, an empty body, a timeout, a network error or an unknown exception is retried
        /// after three seconds; a JSON error, missing or empty fields, or an up-to-date version
        /// stops at once with false.
        /// </summary>
        private static async Task<bool> CheckForUpdatesAsync()
        {
            int maxRetries = 3;
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                try
                {
                    Log($"Проверка обновлений... (Попытка {attempt}/{maxRetries})", ConsoleColor.Cyan);

                    // A new client is created and disposed on each attempt, and the 30-second
                    // timeout surfaces as TaskCanceledException below.
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(30); // Увеличиваем таймаут
                    client.DefaultRequestHeaders.Add("User-Agent", "ModsCollection/" + CurrentVersion);

                    var response = await client.GetAsync(VersionUrl);

                    if (!response.IsSuccessStatusCode)
                    {
                        Log($"Ошибка HTTP: {response.StatusCode} - {response.ReasonPhrase}", ConsoleColor.Yellow);
                        // This path and the empty-body path do their own delay, increment and
                        // continue, which skips the shared delay and increment at the loop end so
                        // an attempt is never counted twice.
                        if (attempt < maxRetries)
                        {
                            Log("Повтор через 3 секунды...", ConsoleColor.Yellow);
                            await Task.Delay(3000);
                            attempt++;
                            continue;
                        }
                        Log("Не удалось получить данные об обновлениях. Продолжение работы с текущей версией.", ConsoleColor.Yellow);
                        return false;
                    }

                    var json = await response.Content.ReadAsStringAsync();

                    if (string.IsNullOrWhiteSpace(json))
                    {
                        Log("Получен пустой ответ от API.", ConsoleColor.Yellow);
                        if (attempt < maxRetries)
                        {
                            await Task.Delay(3000);
                            attempt++;
                            continue;
                        }
                        return false;
                    }

                    using var jsonDoc = JsonDocument.Parse(json);
                    // Expects {"repo": {"mc_version": "...", "mc_update": "..."}}, where
                    // mc_version is the newest installer version and mc_update is its download
                    // URL. GetString throws on a non-string value, which the general catch treats
                    // as a retryable error.
                    if (jsonDoc.RootElement.TryGetProperty("repo", out var repoElement))
                    {
                        if (repoElement.TryGetProperty("mc_version", out var mcVersionElement) &&
                            repoElement.TryGetProperty("mc_update", out var mcUpdateElement))
                        {
                            var mcVersion = mcVersionElement.GetString() ?? string.Empty;
                            var mcUpdate = mcUpdateElement.GetString() ?? string.Empty;

                            if (string.IsNullOrEmpty(mcVersion) || string.IsNullOrEmpty(mcUpdate))
                            {
                                Log("Неполные данные об обновлении в API.", ConsoleColor.Yellow);
                                return false;
                            }

                            // Equal, older or unparsable versions all give false, so the program
                            // carries on with the current build.
                            if (IsNewerVersion(mcVersion, CurrentVersion))
                            {
                                Log($"Доступно обновление загрузчика: {mcVersion} (текущая версия: {CurrentVersion})", ConsoleColor.Green);
                                Log("Начинаем скачивание обновления...", ConsoleColor.Cyan);
                                // On success PerformUpdateAsync ends the process, so a value only
                                // comes back here when it fails.
                                return await PerformUpdateAsync(mcUpdate, mcVersion);
                            }
                            else
                            {
                                Log("Версия актуальна: " + CurrentVersion, ConsoleColor.Green);
                                return false;
                            }
                        }
                        else
                        {
                            Log("Не удалось найти параметры 'mc_version' или 'mc_update' в объекте 'repo'.", ConsoleColor.Yellow);
                            return false;
                        }
                    }
                    else
                    {
                        Log("Объект 'repo' не найден в JSON ответе API.", ConsoleColor.Yellow);
                        return false;
                    }
                }
                catch (TaskCanceledException)
                {
                    Log($"Таймаут при проверке обновлений (попытка {attempt}/{maxRetries})", ConsoleColor.Yellow);
                }
                catch (HttpRequestException httpEx)
                {
                    Log($"Ошибка сети при проверке обновлений: {httpEx.Message} (попытка {attempt}/{maxRetries})", ConsoleColor.Yellow);
                }
                catch (JsonException jsonEx)
                {
                    Log($"Ошибка парсинга JSON: {jsonEx.Message}", ConsoleColor.Red);
                    return false;
                }
                catch (Exception ex)
                {
                    Log($"Неизвестная ошибка при проверке обновлений: {ex.Message} (попытка {attempt}/{maxRetries})", ConsoleColor.Yellow);
                }

                if (attempt < maxRetries)
                {
                    Log("Повтор через 3 секунды...", ConsoleColor.Yellow);
                    await Task.Delay(3000);
                }
                attempt++;
            }

            Log("Не удалось проверить обновления после всех попыток. Продолжение работы.", ConsoleColor.Yellow);
            return false;
        }

        /// <summary>
        /// Downloads the new executable to a uniquely named temp file, writes a batch script that
        /// replaces the running executable, starts that script hidden and ends this process. The
        /// process has to exit so that its executable file is released and the script's copy can
        /// succeed.
        /// </summary>
        static async Task<bool> PerformUpdateAsync(string updateUrl, string newVersion)
        {
            string? tempFile = null;
            try
            {
                // Специальная обработка для Dropbox ссылок
                if (updateUrl.Contains("dropbox.com") && !updateUrl.Contains("dl=1"))
                {
                    // For Dropbox share links, dl=0 is turned into dl=1 so the file itself is
                    // returned. When no dl parameter exists, it is appended: "…/f.exe" becomes
                    // "…/f.exe?dl=1" and "…/f.exe?rlkey=x" becomes "…/f.exe?rlkey=x&dl=1".
                    updateUrl = updateUrl.Replace("dl=0", "dl=1");
                    // Если нет параметров, добавляем dl=1
                    if (!updateUrl.Contains("dl=1"))
                    {
                        updateUrl += (updateUrl.Contains("?") ? "&" : "?") + "dl=1";
                    }
                }

                // Создаем временный файл
                tempFile = Path.Combine(Path.GetTempPath(),
                    $"ModsCollection_Update_{newVersion}_{Guid.NewGuid():N}.exe");

                // The temp name holds the new version and a 32-digit GUID, so repeated runs never
                // reuse a file.
                bool downloadSuccess = false;
                int downloadAttempts = 3;

                for (int attempt = 1; attempt <= downloadAttempts; attempt++)
                {
                    try
                    {
                        Log($"Скачивание обновления... (Попытка {attempt}/{downloadAttempts})", ConsoleColor.Cyan);

                        // Используем упрощенный метод скачивания
                        await DownloadFileAsync(tempFile, updateUrl);

                        // A non-empty file is the only check made here; the content itself is not
                        // verified before it replaces the executable.
                        if (System.IO.File.Exists(tempFile) && new FileInfo(tempFile).Length > 0)
                        {
                            Log("Обновление успешно скачано.", ConsoleColor.Green);
                            downloadSuccess = true;
                            break;
                        }
                        else
                        {
                            // Thrown into the local catch so that an empty result goes through the
                            // same deletion and retry path as a failed download.
                            throw new Exception("Скачанный файл пуст или поврежден");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"Ошибка скачивания: {ex.Message}", ConsoleColor.Yellow);
                        // The partial file is removed before the next try, and deletion errors are
                        // ignored so they do not end the retry loop.
                        if (System.IO.File.Exists(tempFile))
                        {
                            try { System.IO.File.Delete(tempFile); } catch { }
                        }

                        if (attempt < downloadAttempts)
                        {
                            Log($"Повтор через 2 секунды...", ConsoleColor.Yellow);
                            await Task.Delay(2000);
                        }
                    }
                }

                if (!downloadSuccess)
                {
                    Log("Не удалось скачать обновление после всех попыток.", ConsoleColor.Red);
                    return false;
                }

                // Получаем текущий путь приложения
                string currentExePath = GetCurrentExecutablePath();

                // The target path is resolved only after a successful download, and an empty
                // result leaves the downloaded file in temp and returns false.
                if (string.IsNullOrEmpty(currentExePath))
                {
                    Log("Не удалось определить путь к текущему исполняемому файлу.", ConsoleColor.Red);
                    return false;
                }

                Log("Путь к текущему файлу: " + currentExePath, ConsoleColor.Green);

                // Создаем временный BAT-файл для обновления
                string batchFile = Path.Combine(Path.GetTempPath(), $"update_{Guid.NewGuid():N}.bat");
                // The log name carries the time to the second, and the script appends every step
                // to it.
                string logFile = Path.Combine(Path.GetTempPath(), $"update_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

                Log("Подготовка скрипта обновления...", ConsoleColor.Cyan);

                // The script is written as UTF-8, and chcp 65001 switches the console code page to
                // UTF-8 so the Cyrillic echo text is read correctly.
                using (var writer = new StreamWriter(batchFile, false, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine("@echo off");
                    writer.WriteLine("chcp 65001 >nul");
                    writer.WriteLine($"echo [%date% %time%] Начало процесса обновления >> \"{logFile}\"");
                    writer.WriteLine($"echo [%date% %time%] Исходный файл: {tempFile} >> \"{logFile}\"");
                    writer.WriteLine($"echo [%date% %time%] Целевой файл: {currentExePath} >> \"{logFile}\"");
                    writer.WriteLine("");

                    // Ждем завершения процесса приложения
                    writer.WriteLine($"echo [%date% %time%] Ожидание завершения процесса... >> \"{logFile}\"");
                    // The script waits a fixed three seconds rather than watching this process;
                    // the five-try copy loop below covers the case where the executable is still
                    // locked.
                    writer.WriteLine("timeout /t 3 /nobreak >nul");
                    writer.WriteLine("");

                    // Проверяем существование временного файла
                    writer.WriteLine($"if not exist \"{tempFile}\" (");
                    // When the downloaded file has vanished, the script jumps straight to the
                    // error report and makes no backup.
                    writer.WriteLine($"    echo [%date% %time%] ОШИБКА: Файл обновления не найден >> \"{logFile}\"");
                    writer.WriteLine($"    goto :error");
                    writer.WriteLine(")");
                    writer.WriteLine("");

                    // Создаем резервную копию
                    string backupPath = $"{currentExePath}.backup";
                    // The backup sits next to the executable with a ".backup" suffix and is what
                    // restore_backup copies back.
                    writer.WriteLine($"echo [%date% %time%] Создание резервной копии... >> \"{logFile}\"");
                    writer.WriteLine($"copy /Y \"{currentExePath}\" \"{backupPath}\" >> \"{logFile}\" 2>&1");
                    writer.WriteLine("");

                    // Копируем новый файл с повторными попытками
                    writer.WriteLine($":copy_loop");
                    // attempts is unset on the first pass, and set /a treats it as 0, so the count
                    // starts at 1.
                    writer.WriteLine($"set /a attempts+=1");
                    writer.WriteLine($"echo [%date% %time%] Попытка копирования #%attempts%... >> \"{logFile}\"");
                    writer.WriteLine($"copy /Y \"{tempFile}\" \"{currentExePath}\" >> \"{logFile}\" 2>&1");
                    writer.WriteLine("");

                    // Проверяем результат копирования
                    writer.WriteLine($"if errorlevel 1 (");
                    // errorlevel 1 means copy failed. Attempts 1 to 4 wait two seconds and loop,
                    // and the fifth failure restores the backup.
                    writer.WriteLine($"    if %attempts% LSS 5 (");
                    writer.WriteLine($"        echo [%date% %time%] Ошибка копирования, повтор через 2 сек... >> \"{logFile}\"");
                    writer.WriteLine($"        timeout /t 2 /nobreak >nul");
                    writer.WriteLine($"        goto copy_loop");
                    writer.WriteLine($"    ) else (");
                    writer.WriteLine($"        echo [%date% %time%] КРИТИЧЕСКАЯ ОШИБКА: Не удалось скопировать файл после 5 попыток >> \"{logFile}\"");
                    writer.WriteLine($"        goto :restore_backup");
                    writer.WriteLine($"    )");
                    writer.WriteLine($")");
                    writer.WriteLine("");

                    // Проверяем, что файл действительно скопирован
                    writer.WriteLine("if not exist \"" + currentExePath + "\" (");
                    // A missing target after the copy is handled like a copy failure and restored
                    // from the backup.
                    writer.WriteLine($"    echo [%date% %time%] ОШИБКА: Целевой файл не создан >> \"{logFile}\"");
                    writer.WriteLine($"    goto :restore_backup");
                    writer.WriteLine($")");
                    writer.WriteLine("");

                    writer.WriteLine($"echo [%date% %time%] Обновление успешно завершено! >> \"{logFile}\"");

                    // Удаляем резервную копию, так как обновление успешно
                    writer.WriteLine($"del \"{backupPath}\" 2>nul");

                    // Jumps past the restore and error blocks. The success block then falls
                    // through into cleanup with no goto of its own.
                    writer.WriteLine("goto :success");
                    writer.WriteLine("");

                    // Обработка ошибок
                    writer.WriteLine($":restore_backup");
                    // Puts the saved copy back over the executable, then falls into the error
                    // report.
                    writer.WriteLine($"echo [%date% %time%] Восстановление из резервной копии... >> \"{logFile}\"");
                    writer.WriteLine($"copy /Y \"{backupPath}\" \"{currentExePath}\" >> \"{logFile}\" 2>&1");
                    writer.WriteLine($"del \"{backupPath}\" 2>nul");
                    writer.WriteLine($"goto :error");
                    writer.WriteLine("");

                    writer.WriteLine($":error");
                    writer.WriteLine($"echo [%date% %time%] Процесс обновления завершился с ошибкой >> \"{logFile}\"");
                    // The script runs hidden, so a Windows Forms message box shown through
                    // PowerShell is the only visible result for the user.
                    writer.WriteLine("powershell -NoProfile -WindowStyle Hidden -Command \"Add-Type -AssemblyName System.Windows.Forms; [System.Windows.Forms.MessageBox]::Show('Произошла ошибка при обновлении программы. Проверьте лог-файл.','Ошибка обновления',[System.Windows.Forms.MessageBoxButtons]::OK,[System.Windows.Forms.MessageBoxIcon]::Error)\"");
                    writer.WriteLine("goto :cleanup");
                    writer.WriteLine("");

                    writer.WriteLine($":success");
                    writer.WriteLine("powershell -NoProfile -WindowStyle Hidden -Command \"Add-Type -AssemblyName System.Windows.Forms; [System.Windows.Forms.MessageBox]::Show('Обновление завершено успешно! Программа готова к использованию.','Обновление завершено',[System.Windows.Forms.MessageBoxButtons]::OK,[System.Windows.Forms.MessageBoxIcon]::Information)\"");
                    writer.WriteLine("");

                    writer.WriteLine($":cleanup");
                    writer.WriteLine("del \"" + tempFile + "\" 2>nul");
                    // %~f0 expands to the script's own full path, so the script deletes itself
                    // last, after removing the downloaded executable.
                    writer.WriteLine("del \"%~f0\" 2>nul");
                }

                // Упрощенный запуск скрипта - без прав администратора
                Log("Запуск процесса обновления...", ConsoleColor.Green);
                // UseShellExecute lets the shell start the .bat file directly, and the hidden
                // window style keeps its console out of sight.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = batchFile,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };

                System.Diagnostics.Process.Start(startInfo);

                Log("Передача управления скрипту обновления. Программа завершается...", ConsoleColor.Green);
                // Exits at once so the executable is released before the script's three-second
                // wait ends; the return below only satisfies the signature.
                Environment.Exit(0);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure before the script starts removes the downloaded executable and
                // returns false, so Main goes on with the current version.
                Log("Критическая ошибка при выполнении обновления: " + ex.Message, ConsoleColor.Red);
                if (!string.IsNullOrEmpty(tempFile) && System.IO.File.Exists(tempFile))
                {
                    try { System.IO.File.Delete(tempFile); } catch { }
                }
                return false;
            }
        }

        // Вспомогательный метод для получения пути к текущему исполняемому файлу
        static string GetCurrentExecutablePath()
        {
            // Способ 1: Environment.ProcessPath (рекомендуемый, .NET 5+)
            var processPath = Environment.ProcessPath;
            // ProcessPath is tried first. The main module's file name comes next, and its errors
            // are ignored. The assembly location is the last fallback, and an empty string from it
            // makes PerformUpdateAsync give up.
            if (!string.IsNullOrEmpty(processPath))
            {
                return processPath;
            }

            // Способ 2: Alternative method using Process API
            try
            {
                processPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(processPath))
                {
                    return processPath;
                }
            }
            catch
            {
                // Игнорируем ошибки
            }

            // Способ 3: Assembly location
            return Assembly.GetExecutingAssembly().Location;
        }

        static bool IsNewerVersion(string latest, string current)
        {
            try
            {
                // Просто убираем пробелы и преобразуем версии напрямую
                latest = latest.Trim();
                current = current.Trim();

                var latestVersion = new Version(latest);
                var currentVersion = new Version(current);

                // Сравниваем напрямую
                return latestVersion > currentVersion;
            }
            catch (Exception ex)
            {
                Log($"Ошибка при сравнении версий: {ex.Message}", ConsoleColor.Yellow);
                return false;
            }
        }

        /// <summary>
        /// The archive URL can be replaced through an environment variable. The pack is downloaded
        /// into a unique temp folder, and the archive must contain a top-level BepInExPack folder,
        /// whose contents are merged into the game root, overwriting files of the same name.
        /// </summary>
        static async Task<bool> InstallBepInExPackAsync(string gameDir)
        {
            var bepInExPackUrl = Environment.GetEnvironmentVariable("MODSCOLLECTION_BEPINEX_URL") ?? "https://thunderstore.io/package/download/BepInEx/BepInExPack/5.4.2100/";
            var tempPath = Path.Combine(Path.GetTempPath(), "REPO_BepInExPack_" + Guid.NewGuid());
            Directory.CreateDirectory(tempPath);

            var archivePath = Path.Combine(tempPath, "BepInExPack.zip");

            try
            {
                Log("Скачивание BepInExPack...", ConsoleColor.Cyan);
                await DownloadFileAsync(archivePath, bepInExPackUrl);

                Log("Распаковка архива BepInExPack...", ConsoleColor.Cyan);
                var extractPath = Path.Combine(tempPath, "extracted");
                Directory.CreateDirectory(extractPath);

                // extractPath was just created empty, so extraction cannot collide with leftover
                // files.
                System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, extractPath);

                var bepInExPackSource = Path.Combine(extractPath, "BepInExPack");
                if (!Directory.Exists(bepInExPackSource))
                {
                    throw new Exception("Папка BepInExPack не найдена в распакованном архиве.");
                }

                // The temp folder is deleted only after a successful copy, and on a false return
                // Main stops before any mods are installed.
                CopyDirectoryContents(bepInExPackSource, gameDir);
                Directory.Delete(tempPath, true);
                return true;
            }
            catch (Exception ex)
            {
                Log("Ошибка при установке BepInExPack: " + ex.Message, ConsoleColor.Red);
                return false;
            }
        }

        /// <summary>
        /// Has no error handling of its own: a failed status, a network error or invalid JSON
        /// throws to Main's catch. Each missing or null field becomes an empty string, and a
        /// missing "repo" object gives three empty strings.
        /// </summary>
        static async Task<(string modpackUrl, string modpackUrlReserve, string lastUpdate)> GetRepoDataAsync()
        {
            using var client = new HttpClient();
            var response = await client.GetAsync(VersionUrl);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var jsonDoc = JsonDocument.Parse(json);

            if (jsonDoc.RootElement.TryGetProperty("repo", out var repoElement))
            {
                var modpackUrl = repoElement.TryGetProperty("modpack_url", out var modpackUrlElement) ? modpackUrlElement.GetString() ?? string.Empty : string.Empty;
                var modpackUrlReserve = repoElement.TryGetProperty("modpack_url_reserve", out var modpackReserveElement) ? modpackReserveElement.GetString() ?? string.Empty : string.Empty;
                var lastUpdate = repoElement.TryGetProperty("last_update", out var lastUpdateElement) ? lastUpdateElement.GetString() ?? string.Empty : string.Empty;

                return (modpackUrl, modpackUrlReserve, lastUpdate);
            }

            return (string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Expects "mine" to hold three objects keyed by version name: last_update gives the
        /// version list with its dates, while download_links and mirror_links give URLs. The list
        /// keeps JSON order for the menu, and the dictionaries are looked up by name.
        /// </summary>
        static async Task<(List<(string Version, string LastUpdate)> versions, Dictionary<string, string> downloadLinks, Dictionary<string, string> mirrorLinks)> GetMinecraftDataAsync()
        {
            using var client = new HttpClient();
            var response = await client.GetAsync(VersionUrl);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var jsonDoc = JsonDocument.Parse(json);

            if (jsonDoc.RootElement.TryGetProperty("mine", out var mineElement))
            {
                var versions = new List<(string Version, string LastUpdate)>();
                var downloadLinks = new Dictionary<string, string>();
                var mirrorLinks = new Dictionary<string, string>();

                // Получаем версии и даты обновления
                if (mineElement.TryGetProperty("last_update", out var lastUpdateElement))
                {
                    // Every property name in last_update becomes a selectable version, even if it
                    // has no matching link.
                    foreach (var property in lastUpdateElement.EnumerateObject())
                    {
                        versions.Add((property.Name, property.Value.GetString() ?? string.Empty));
                    }
                }

                // Получаем ссылки для скачивания
                if (mineElement.TryGetProperty("download_links", out var downloadLinksElement))
                {
                    foreach (var property in downloadLinksElement.EnumerateObject())
                    {
                        // Assigning through the indexer keeps the last value for a repeated key
                        // rather than throwing.
                        downloadLinks[property.Name] = property.Value.GetString() ?? string.Empty;
                    }
                }

                // Получаем резервные ссылки
                if (mineElement.TryGetProperty("mirror_links", out var mirrorLinksElement))
                {
                    foreach (var property in mirrorLinksElement.EnumerateObject())
                    {
                        mirrorLinks[property.Name] = property.Value.GetString() ?? string.Empty;
                    }
                }

                return (versions, downloadLinks, mirrorLinks);
            }

            // A missing "mine" object gives an empty list, which Main reports as a failure to get
            // version data.
            return (new List<(string, string)>(), new Dictionary<string, string>(), new Dictionary<string, string>());
        }

        /// <summary>
        /// Works in two phases, download then extract and copy, each in its own try. Every exit
        /// path deletes the per-call temp folder, and success copies into BepInEx for "REPO" and
        /// into the game folder for any other type.
        /// </summary>
        static async Task<bool> InstallModsAsync(string gameDir, string modpackUrl, string gameType)
        {
            var tempFolderPath = Path.Combine(Path.GetTempPath(), "ModsCollection_" + Guid.NewGuid());
            Directory.CreateDirectory(tempFolderPath);

            var archivePath = Path.Combine(tempFolderPath, "ModsCollection.zip");

            try
            {
                Log("Начинаем скачивание архива...", ConsoleColor.Cyan);
                await DownloadFileAsync(archivePath, modpackUrl);

                // Проверяем, что файл действительно скачан
                if (!IsValidZip(archivePath))
                {
                    // Opening the archive is the only check. An error page saved instead of a zip
                    // fails here rather than during extraction.
                    Log("Скачанный архив недействителен.", ConsoleColor.Red);
                    Directory.Delete(tempFolderPath, true);
                    return false;
                }

                Log("Скачивание завершено.", ConsoleColor.Green);
            }
            catch (Exception ex)
            {
                Log("Не удалось скачать моды: " + ex.Message, ConsoleColor.Red);
                Directory.Delete(tempFolderPath, true);
                return false;
            }

            try
            {
                var extractPath = Path.Combine(tempFolderPath, "extracted");
                Directory.CreateDirectory(extractPath);

                Log("Распаковка архива...", ConsoleColor.Cyan);
                System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, extractPath);

                // Определяем эффективную исходную директорию
                var effectiveSourceDir = GetEffectiveSourceDir(extractPath);

                // Only "REPO" is special-cased, and any other game type installs straight into the
                // chosen folder.
                string targetDir = gameType switch
                {
                    "REPO" => Path.Combine(gameDir, "BepInEx"),
                    _ => gameDir
                };

                Log("Проверка и копирование файлов модов...", ConsoleColor.Cyan);
                // The copy merges into the target and deletes nothing, so files not in the archive
                // stay in place.
                if (!CopyDirectoryWithHashCheck(effectiveSourceDir, targetDir))
                {
                    Log("Ошибка при копировании файлов модов.", ConsoleColor.Red);
                    Directory.Delete(tempFolderPath, true);
                    return false;
                }

                Log("Копирование файлов завершено.", ConsoleColor.Green);
            }
            catch (Exception ex)
            {
                Log("Ошибка при установке модов: " + ex.Message, ConsoleColor.Red);
                Directory.Delete(tempFolderPath, true);
                return false;
            }

            Directory.Delete(tempFolderPath, true);
            return true;
        }

        static string GetEffectiveSourceDir(string sourcePath)
        {
            // Если распакованная папка содержит только одну подпапку и нет файлов
            var directories = Directory.GetDirectories(sourcePath);
            // Unwraps exactly one level. An archive holding only "mods/…" returns extracted/mods
            // so its contents land at the target root, while "mods/" plus "config/", or one folder
            // plus a file, keeps the extraction root.
            var files = Directory.GetFiles(sourcePath);

            if (directories.Length == 1 && files.Length == 0)
            {
                return directories[0];
            }

            return sourcePath;
        }

        /// <summary>
        /// Recurses depth-first and copies files before subfolders. The first exception or failed
        /// subfolder returns false, and files already copied stay in place.
        /// </summary>
        static bool CopyDirectoryWithHashCheck(string sourceDir, string targetDir)
        {
            try
            {
                Directory.CreateDirectory(targetDir);

                // Копируем файлы
                foreach (var file in Directory.GetFiles(sourceDir))
                {
                    // Only the file name is kept, so the target path mirrors the source tree level
                    // by level.
                    var fileName = Path.GetFileName(file);
                    var targetFile = Path.Combine(targetDir, fileName);

                    // The short circuit means hashes are computed only when the target already
                    // exists, and a changed file is overwritten.
                    if (!System.IO.File.Exists(targetFile) || !AreFilesIdentical(file, targetFile))
                    {
                        Log("Копирование файла: " + fileName, ConsoleColor.Yellow);
                        System.IO.File.Copy(file, targetFile, true);
                    }
                    else
                    {
                        Log("Пропуск файла " + fileName + ": идентичный файл уже существует.", ConsoleColor.Green);
                    }
                }

                // Рекурсивно копируем подпапки
                foreach (var dir in Directory.GetDirectories(sourceDir))
                {
                    // The target subfolder is created by the recursive call's CreateDirectory.
                    var dirName = Path.GetFileName(dir);
                    var targetSubDir = Path.Combine(targetDir, dirName);

                    if (!CopyDirectoryWithHashCheck(dir, targetSubDir))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log("Ошибка при копировании директории: " + ex.Message, ConsoleColor.Red);
                return false;
            }
        }

        /// <summary>
        /// Both files are read in full and compared by their 16-byte MD5 digests, so equal content
        /// with different timestamps counts as identical. Read errors, such as a locked file,
        /// propagate to the caller's catch.
        /// </summary>
        static bool AreFilesIdentical(string file1, string file2)
        {
            if (!System.IO.File.Exists(file2))
                return false;

            using var md5 = MD5.Create();
            using var stream1 = System.IO.File.OpenRead(file1);
            using var stream2 = System.IO.File.OpenRead(file2);

            var hash1 = md5.ComputeHash(stream1);
            var hash2 = md5.ComputeHash(stream2);

            // Both digests come from MD5, so they are the same length and the index stays in
            // range.
            for (int i = 0; i < hash1.Length; i++)
            {
                if (hash1[i] != hash2[i])
                    return false;
            }

            return true;
        }

        static bool IsValidZip(string filePath)
        {
            try
            {
                // Opening reads the zip's central directory, and non-zip data throws
                // InvalidDataException.
                using var zip = System.IO.Compression.ZipFile.OpenRead(filePath);
                return true;
            }
            catch (InvalidDataException)
            {
                // A bad archive returns false without a log line here, because InstallModsAsync
                // reports it.
                return false;
            }
            catch (Exception ex)
            {
                // Other failures, such as a missing or locked file, are logged and also give
                // false.
                Log("Ошибка при проверке ZIP-файла: " + ex.Message, ConsoleColor.Red);
                return false;
            }
        }

        /// <summary>
        /// Streams the response body in 8 KB chunks to the file, so large archives are never held
        /// in memory. A non-success status throws HttpRequestException, and the progress line is
        /// drawn only when the server sends a positive Content-Length.
        /// </summary>
        static async Task DownloadFileAsync(string outputPath, string url)
        {
            // Обработка Dropbox ссылок
            if (url.Contains("dropbox.com"))
            {
                // Only dl=0 is rewritten here, whereas PerformUpdateAsync also appends dl=1 when
                // it is missing.
                url = url.Replace("dl=0", "dl=1");
            }

            // Настраиваем HttpClient с поддержкой современных TLS
            var handler = new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            };

            // Only TLS 1.2 and 1.3 are allowed, and the handler is disposed together with the
            // client.
            using var httpClient = new HttpClient(handler);
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // A missing length becomes -1, which turns off the progress and ETA maths.
            var contentLength = response.Content.Headers.ContentLength ?? -1L;
            var hasContentLength = contentLength > 0;

            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new System.IO.FileStream(outputPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 8192, true);

            var totalRead = 0L;
            var buffer = new byte[8192];
            var isMoreToRead = true;

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            do
            {
                var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    isMoreToRead = false;
                }
                else
                {
                    await fileStream.WriteAsync(buffer, 0, read);
                    totalRead += read;

                    if (hasContentLength)
                    {
                        var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                        // Speed is in KB per second, and a zero elapsed time is treated as one
                        // second. For 2 MiB of 10 MiB after 4 s, speed is 2048/4 = 512 and ETA is
                        // 8388608 / 524288 = 16 seconds.
                        var speed = (totalRead / 1024.0) / (elapsedSeconds > 0 ? elapsedSeconds : 1);
                        var eta = (contentLength - totalRead) / (totalRead / (elapsedSeconds > 0 ? elapsedSeconds : 1));

                        // The same example gives 2097152 / 10485760 × 100 = 20 percent.
                        DrawProgressBar((int)((double)totalRead / contentLength * 100), 50, totalRead, contentLength, speed, eta);
                    }
                }
            } while (isMoreToRead);

            // Ends the progress line so the next Log starts on a fresh line.
            Console.WriteLine();
        }

        static void DrawProgressBar(int progress, int width, long downloaded, long total, double speed, double eta)
        {
            // Анимация крутилки
            char[] spinner = { '|', '/', '-', '\\' };
            // This index is a local set to 0 on every call.
            int spinnerIndex = 0;
            char spin = spinner[spinnerIndex % spinner.Length];
            spinnerIndex++;

            // Определяем заполненную и пустую части бара
            int filledWidth = (int)((progress / 100.0) * width);
            // For 20 percent with width 50, this gives 10 '#' followed by 40 '-'.
            string bar = "[" + new string('#', filledWidth) + new string('-', width - filledWidth) + "]";

            // Форматируем размеры
            string downloadedStr = FormatBytes(downloaded);
            string totalStr = FormatBytes(total);
            string sizeInfo = downloadedStr + " / " + totalStr;

            // Форматируем скорость
            string speedStr = $"{speed:F1} KB/s";

            // Форматируем ETA
            string etaStr = eta > 0 ? TimeSpan.FromSeconds(eta).ToString(@"mm\:ss") : "00:00";

            // Формируем всю строку
            string line = $"{spin} {bar} {progress,3}% | {sizeInfo,-15} | {speedStr,-10} | ETA: {etaStr}";

            // Очищаем текущую строку и перемещаем курсор
            Console.CursorLeft = 0;
            // Setting CursorLeft to 0 redraws the same line. Padding to one less than the window
            // width clears leftovers from a longer earlier line without wrapping to the next row.
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write(line.PadRight(Console.WindowWidth - 1));
            Console.ResetColor();
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is TB. For example, 1536
        /// becomes "1.5 KB" and 10485760 becomes "10 MB", with at most two decimals in the current
        /// culture's format.
        /// </summary>
        static string FormatBytes(long bytes)
        {
            double size = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unitIndex = 0;

            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            return $"{size:0.##} {units[unitIndex]}";
        }

        /// <summary>
        /// Copies the top-level files into an existing targetDir, since no folder is created here,
        /// then recurses into subfolders. Every file overwrites one of the same name.
        /// </summary>
        static void CopyDirectoryContents(string sourceDir, string targetDir)
        {
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                System.IO.File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectoryRecursively(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
            }
        }

        static void CopyDirectoryRecursively(string sourceDir, string targetDir)
        {
            // Unlike CopyDirectoryWithHashCheck, this copy always overwrites and compares nothing.
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var targetFile = Path.Combine(targetDir, Path.GetFileName(file));
                System.IO.File.Copy(file, targetFile, true);
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                var targetSubDir = Path.Combine(targetDir, Path.GetFileName(dir));
                CopyDirectoryRecursively(dir, targetSubDir);
            }
        }

        /// <summary>
        /// Reads Steam's InstallPath from the WOW6432Node registry key, then collects library
        /// folders from libraryfolders.vdf. It returns the first steamapps\common\&lt;gameName&gt;
        /// folder that exists, and null when anything is missing or an error is logged.
        /// </summary>
        static string? FindGameDirectory(string gameName)
        {
            try
            {
                using var registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
                if (registryKey == null)
                    return null;

                var steamPath = registryKey.GetValue("InstallPath");
                if (steamPath == null)
                    return null;

                var steamPathStr = steamPath.ToString()!;
                var libraryFolders = Path.Combine(steamPathStr, "steamapps", "libraryfolders.vdf");

                if (!System.IO.File.Exists(libraryFolders))
                    return null;

                var lines = System.IO.File.ReadAllLines(libraryFolders);
                // Steam's own folder is added first, so it is searched before the libraries listed
                // in the file.
                var libraryPaths = new List<string> { steamPathStr };

                foreach (var line in lines)
                {
                    if (line.Contains("\"path\""))
                    {
                        // A line like "path"  "D:\\Lib" splits on quotes into "path" and "D:\\Lib"
                        // once the whitespace-only pieces are trimmed and dropped, so index 1 is
                        // the path exactly as written in the file.
                        var pathParts = line.Split(new[] { '"' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        if (pathParts.Length >= 2)
                        {
                            libraryPaths.Add(pathParts[1]);
                        }
                    }
                }

                foreach (var libPath in libraryPaths)
                {
                    // The folder name must match the folder under steamapps\common, which Main
                    // passes as "REPO".
                    var gamePath = Path.Combine(libPath, "steamapps", "common", gameName);
                    if (Directory.Exists(gamePath))
                    {
                        return gamePath;
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Ошибка при поиске директории игры {gameName} в реестре: {ex.Message}", ConsoleColor.Red);
            }

            return null;
        }

        static void Log(string message, ConsoleColor color = ConsoleColor.White)
        {
            // The colour is reset after every line so it does not carry over into later output.
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            Console.ResetColor();
        }
    }
}
