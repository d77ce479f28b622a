/*
 * Turns a text key and a language choice into a ready-to-show installer message in Ukrainian,
 * English or Russian. All texts sit in one static table that maps each key to a three-item array
 * ordered Ukrainian, English, Russian. Get is the one-value entry point: it hands its single
 * detail to Format. Format resolves "auto" through the current UI culture, maps the language to an
 * array position, substitutes the "error" entry for an unknown key and fills the placeholders. The
 * table is only read after the class's one-time static initialization, so callers need no set-up
 * call and no particular call order.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace FenreRo
{
    /// <summary>
    /// Keeps no per-call state of its own. Every call reads the shared table and, for "auto", the
    /// calling thread's UI culture at that moment. If that culture changes between two calls, the
    /// same key can come back in a different language. Callers that store a language choice and
    /// pass it explicitly always get the same column, whatever the system setting.
    /// </summary>
    internal static class Texts
    {
        /// <summary>
        /// Each array must keep exactly the Ukrainian, English, Russian order, because Format picks
        /// position 0, 1 or 2 by language alone. An array with fewer than three items would throw
        /// IndexOutOfRangeException when a missing language is asked for. Keys use the default
        /// case-sensitive ordinal comparer, so "Error" would not find "error". A duplicated key
        /// makes the initializer's Add throw, which fails the class's static initialization on
        /// first use. Dotted keys such as "stage.core" are plain strings that the lookup never
        /// splits. Every text passes through string.Format, so a literal brace must be written
        /// doubled.
        /// </summary>
        private static readonly Dictionary<string, string[]> Items = new Dictionary<string, string[]>
        {
            {"euConsent", new[]{"Дозволяю VALTAREN передавати своєму серверу видимі ніки й доступні ID акаунтів WoT EU та отримувати публічну статистику через Wargaming API, щоб розраховувати й показувати онлайн-рейтинги VALTAREN.", "I allow VALTAREN to send visible WoT EU nicknames and available account IDs to its service and retrieve public statistics through the Wargaming API to calculate and display online VALTAREN ratings.", "Разрешаю VALTAREN передавать своему серверу видимые имена и доступные ID аккаунтов WoT EU и получать публичную статистику через Wargaming API для расчёта и показа рейтингов VALTAREN."}},
            {"euConsentInfo", new[]{"Згода потрібна лише для показу онлайн-рейтингу VALTAREN та статистики WoT EU. Ви можете встановити мод і користуватися локальною історією боїв без згоди. Змінити свій вибір можна будь-коли: VALTAREN → Налаштування → Дані EU.", "Consent is only needed for online VALTAREN ratings and WoT EU statistics. You can install VALTAREN and use local battle history without consenting. Change your choice anytime in VALTAREN → Settings → EU data.", "Согласие нужно только для показа онлайн-рейтинга VALTAREN и статистики WoT EU. Мод и локальная история боёв доступны без согласия. Измените выбор в VALTAREN → Настройки → Данные EU."}},
            {"euTerms", new[]{"Умови Wargaming API (§6)", "Wargaming API Terms (§6)", "Условия Wargaming API (§6)"}},
            {"euPrivacy", new[]{"Приватність VALTAREN", "VALTAREN Privacy Notice", "Политика приватности VALTAREN"}},
            {"xvmTitle", new[]{"Чию статистику показувати в бою?", "Whose stats should appear in battle?", "Чью статистику показывать в бою?"}},
            {"xvmKeep", new[]{"Залишити статистику XVM", "Keep XVM statistics", "Оставить статистику XVM"}},
            {"xvmValtarenInfo", new[]{"У списках команд, на Tab, над танками й під час завантаження бою пріоритет матиме VALTAREN. Мінікарта, журнал шкоди й карусель XVM залишаться. Налаштування XVM збережемо, щоб їх можна було повернути.", "Use VALTAREN for team lists, Tab, vehicle markers and battle loading. XVM keeps its minimap, damage log and carousel. Your original XVM settings are saved so you can switch back.", "В списках команд, по Tab, над танками и при загрузке боя приоритет получит VALTAREN. Миникарта, журнал урона и карусель XVM останутся. Исходные настройки XVM будут сохранены."}},
            {"xvmKeepInfo", new[]{"На цих екранах залишиться статистика XVM. Віджет VALTAREN в ангарі лишиться.", "Keep XVM stats on those screens. The VALTAREN widget stays in the hangar.", "На этих экранах останется статистика XVM. Виджет VALTAREN в ангаре сохранится."}},
            {"xvmUnsupported", new[]{"Інсталятор не може безпечно налаштувати цю версію XVM. Можна залишити статистику XVM або скасувати встановлення.", "Setup cannot safely adjust this version of XVM. Keep XVM statistics or cancel the installation.", "Установщик не может безопасно настроить эту версию XVM. Можно оставить статистику XVM или отменить установку."}},
            {"xvmChanged", new[]{"Профіль XVM змінився після перевірки або після попередньої установки. Файли не змінено; резервна копія збережена.", "The XVM profile changed after review or a previous install. No files were changed; the backup was retained.", "Профиль XVM изменился после проверки или предыдущей установки. Файлы не изменены; резервная копия сохранена."}},
            {"conflictTitle", new[]{"Вибери, який мод використовувати", "Choose which mod to use", "Выбери, какой мод использовать"}},
            {"conflictIntro", new[]{"VALTAREN та один зі встановлених модів змінюють те саме в грі. Вибери, що залишити. До підтвердження нічого не зміниться.", "VALTAREN and an installed mod change the same part of the game. Choose which to keep. Nothing changes until you confirm.", "VALTAREN и один из установленных модов меняют одно и то же в игре. Выбери, что оставить. До подтверждения ничего не изменится."}},
            {"conflictNote", new[]{"Якщо після встановлення бачиш два рейтинги, один із модів може додавати свій рейтинг окремо.", "If you still see two ratings after installation, one mod may be adding its rating separately.", "Если после установки видны два рейтинга, один из модов может добавлять свой рейтинг отдельно."}},
            {"conflictKeep", new[]{"Залишити мод", "Keep the mod", "Оставить мод"}},
            {"conflictValtaren", new[]{"Використовувати VALTAREN", "Use VALTAREN", "Использовать VALTAREN"}},
            {"conflictPackage", new[]{"Файл мода: {0}", "Mod file: {0}", "Файл мода: {0}"}},
            {"conflictLoose", new[]{"Файл мода: {0}", "Mod file: {0}", "Файл мода: {0}"}},
            {"conflictResources", new[]{"Деталі для підтримки: {0}", "Support details: {0}", "Подробности для поддержки: {0}"}},
            {"conflictMore", new[]{"{0} і ще {1}", "{0} and {1} more", "{0} и ещё {1}"}},
            {"conflictFeatures", new[]{"Що змінюється в грі: {0}", "Affected in-game feature: {0}", "Что меняется в игре: {0}"}},
            {"conflictUnreadable", new[]{"Пакет не вдалося прочитати: сумісність НЕ перевірено.", "The package could not be read: compatibility was NOT checked.", "Пакет не удалось прочитать: совместимость НЕ проверена."}},
            {"conflictOwnName", new[]{"Чужий файл має ім’я пакета VALTAREN, тому VALTAREN не може записати свій пакет поруч.", "A foreign file has the name of a VALTAREN package, so VALTAREN cannot write its own package next to it.", "Чужой файл носит имя пакета VALTAREN, поэтому VALTAREN не может записать свой пакет рядом."}},
            {"conflictKeepLoose", new[]{"Цю частину гри й далі змінюватиме встановлений мод. VALTAREN встановиться, але тут його не буде видно: {0}.", "The installed mod stays in charge here. VALTAREN will install, but won’t appear in: {0}.", "Эту часть игры по-прежнему будет менять установленный мод. VALTAREN установится, но здесь не будет виден: {0}."}},
            {"conflictKeepRequired", new[]{"VALTAREN не може працювати, поки інший мод керує цією частиною гри.", "VALTAREN cannot run while the other mod controls this part of the game.", "VALTAREN не сможет работать, пока другой мод управляет этой частью игры."}},
            {"conflictKeepUnreadable", new[]{"Setup не може підтвердити сумісність цього пакета з VALTAREN.", "Setup cannot confirm this package is compatible with VALTAREN.", "Setup не может подтвердить совместимость пакета с VALTAREN."}},
            {"conflictNoHash", new[]{"Не вдалося перевірити файл мода. Закрий програму, яка його використовує, і спробуй ще раз.", "Setup could not check the mod file. Close the program using it and try again.", "Не удалось проверить файл мода. Закрой программу, которая его использует, и попробуй снова."}},
            {"conflictValtarenPackage", new[]{"Цю частину мода буде вимкнено. Інсталятор збереже копію й спробує повернути її, коли ти видалиш VALTAREN.", "This part of the other mod will be switched off. Setup saves a copy and tries to restore it when you remove VALTAREN.", "Эта часть другого мода будет отключена. Установщик сохранит копию и попробует восстановить её при удалении VALTAREN."}},
            {"conflictKeepBlocked", new[]{"Обидва моди не можуть керувати цією частиною гри одночасно. Щоб залишити встановлений мод, скасуй встановлення VALTAREN.", "Both mods cannot control this part of the game at once. To keep the installed mod, cancel the VALTAREN installation.", "Оба мода не могут одновременно управлять этой частью игры. Чтобы оставить установленный мод, отмени установку VALTAREN."}},
            {"conflictValtarenPrecise", new[]{"VALTAREN замінить лише цю функцію. Інсталятор збереже копію й спробує повернути її, коли ти видалиш VALTAREN.", "VALTAREN replaces only this feature. Setup saves a copy and tries to restore it when you remove VALTAREN.", "VALTAREN заменит только эту функцию. Установщик сохранит копию и попробует восстановить её при удалении VALTAREN."}},
            {"conflictValtarenWhole", new[]{"Окремо вимкнути цю функцію не можна. Інші функції з цієї частини мода теж вимкнуться. Інсталятор збереже копію.", "This feature cannot be switched off on its own. Other features in this part of the mod will also be disabled. Setup saves a copy.", "Отключить только эту функцию нельзя. Другие функции из этой части мода тоже отключатся. Установщик сохранит копию."}},
            {"conflictScripts", new[]{", серед них скрипти Python", ", Python scripts among them", ", среди них скрипты Python"}},
            {"conflictConfirmWhole", new[]{"Розумію, що інші функції теж можуть вимкнутися", "I understand other features may be switched off", "Понимаю, что другие функции тоже могут отключиться"}},
            {"conflictKeepError", new[]{"VALTAREN не можна встановити поряд із цим модом: {0}. Нічого не змінено. Щоб продовжити, обери «Використовувати VALTAREN».", "VALTAREN cannot be installed alongside this mod: {0}. Nothing was changed. To continue, choose “Use VALTAREN”.", "VALTAREN нельзя установить вместе с этим модом: {0}. Ничего не изменилось. Чтобы продолжить, выбери «Использовать VALTAREN»."}},
            {"conflictConfirmError", new[]{"Підтвердь, що згоден вимкнути цю частину мода: {0}. Нічого не змінено.", "Confirm that you want to switch off this part of the mod: {0}. Nothing was changed.", "Подтверди, что согласен отключить эту часть мода: {0}. Ничего не изменилось."}},
            {"removedKept", new[]{"VALTAREN видалено. Частину відкладених файлів інших модів не повернуто, бо там уже новіші: вони лишилися в {0}.", "VALTAREN has been removed. Some files of other mods were not put back because newer ones are there now: they stay in {0}.", "VALTAREN удалён. Часть отложенных файлов других модов не возвращена, потому что там уже более новые: они остались в {0}."}},
            {"feature.tab", new[]{"Tab", "Tab", "Tab"}},
            {"feature.hangar", new[]{"банер в ангарі", "hangar banner", "баннер в ангаре"}},
            {"feature.results", new[]{"післябойова таблиця", "post-battle table", "послебоевая таблица"}},
            {"feature.achievements", new[]{"блок у «Досягненнях»", "Achievements block", "блок в «Достижениях»"}},
            {"feature.markers", new[]{"маркери над танками", "vehicle markers", "маркеры над танками"}},
            {"feature.contacts", new[]{"список друзів", "friends list", "список друзей"}},
            {"feature.core", new[]{"скрипти VALTAREN (VALTAREN не працюватиме)", "VALTAREN scripts (VALTAREN would not run)", "скрипты VALTAREN (VALTAREN не будет работать)"}},
            {"feature.art", new[]{"графіка VALTAREN", "VALTAREN graphics", "графика VALTAREN"}},
            {"feature.settings", new[]{"пошук у налаштуваннях WoT", "WoT settings search", "поиск в настройках WoT"}},
            {"feature.other", new[]{"файли VALTAREN", "VALTAREN files", "файлы VALTAREN"}},
            {"title", new[]{"Встановлення VALTAREN", "Install VALTAREN", "Установка VALTAREN"}},
            {"language", new[]{"Мова мода", "Mod language", "Язык мода"}},
            {"auto", new[]{"Авто", "Auto", "Авто"}},
            {"folder", new[]{"Папка World of Tanks", "World of Tanks folder", "Папка World of Tanks"}},
            {"browse", new[]{"Огляд…", "Browse…", "Обзор…"}},
            {"choose", new[]{"Вибери папку з WorldOfTanks.exe.", "Choose the folder containing WorldOfTanks.exe.", "Выбери папку с WorldOfTanks.exe."}},
            {"locating", new[]{"Шукаю встановлену гру…", "Looking for the installed game…", "Поиск установленной игры…"}},
            {"detected", new[]{"Гру знайдено автоматично. Можна встановлювати.", "Game found automatically. Ready to install.", "Игра найдена автоматически. Можно устанавливать."}},
            {"ready", new[]{"Папку перевірено. Можна встановлювати.", "Folder verified. Ready to install.", "Папка проверена. Можно устанавливать."}},
            {"install", new[]{"Встановити", "Install", "Установить"}},
            {"remove", new[]{"Видалити VALTAREN", "Remove VALTAREN", "Удалить VALTAREN"}},
            {"next", new[]{"Далі", "Next", "Далее"}},
            {"back", new[]{"Назад", "Back", "Назад"}},
            {"choices", new[]{"Вибери варіант і натисни «Встановити». До цього файли гри не змінюються.", "Make your choice and press Install. Game files stay unchanged until then.", "Выбери вариант и нажми «Установить». До этого файлы игры не меняются."}},
            {"removing", new[]{"Видаляю VALTAREN…", "Removing VALTAREN…", "Удаляю VALTAREN…"}},
            {"removed", new[]{"VALTAREN видалено. Налаштування VALTAREN та інші моди не змінено.", "VALTAREN has been removed. VALTAREN settings and other mods were left unchanged.", "VALTAREN удалён. Настройки VALTAREN и другие моды не изменены."}},
            {"checking", new[]{"Перевіряю файли гри та сумісність…", "Checking game files and compatibility…", "Проверяю файлы игры и совместимость…"}},
            {"copying", new[]{"Встановлюю VALTAREN…", "Installing VALTAREN…", "Устанавливаю VALTAREN…"}},
            {"access", new[]{"Windows запитує дозвіл на запис до папки гри.", "Windows is requesting permission to write to the game folder.", "Windows запрашивает разрешение на запись в папку игры."}},
            {"denied", new[]{"Windows відмовила в записі: {0}. Перевір права запису цього користувача й повтори.", "Windows refused to write: {0}. Check this user's write permissions and try again.", "Windows отказала в записи: {0}. Проверь права записи этого пользователя и повтори."}},
            {"elevated", new[]{"Setup запущено від імені адміністратора. Служба оновлень VALTAREN встановлюється для звичайного користувача: закрий Setup і запусти його без «Запуск від імені адміністратора».", "Setup is running as administrator. RalveTra support is installed for your normal user: close Setup and start it without \"Run as administrator\".", "Setup запущен от имени администратора. Служба обновлений VALTAREN устанавливается для обычного пользователя: закрой Setup и запусти его без «Запуск от имени администратора»."}},
            {"cancelled", new[]{"Дозвіл скасовано. Можна повторити встановлення.", "Permission was cancelled. You can retry the installation.", "Разрешение отменено. Установку можно повторить."}},
            {"supportInstalled", new[]{"Службу оновлень VALTAREN встановлено. Допоміжна програма перевірить сумісність гри й пакетів.", "RalveTra support is installed. Helper will check the game and package compatibility.", "Поддержка обновлений VALTAREN установлена. Helper проверит совместимость игры и пакетов."}},
            {"installed", new[]{"VALTAREN встановлено. Можна запускати гру.", "VALTAREN is installed. You can start the game.", "VALTAREN установлен. Можно запускать игру."}},
            {"done", new[]{"Готово", "Done", "Готово"}},
            {"invalid", new[]{"У цій папці не знайдено клієнт World of Tanks.", "This folder does not contain a World of Tanks client.", "В этой папке не найден клиент World of Tanks."}},
            {"region", new[]{"Вибери клієнт World of Tanks регіону EU.", "Select a World of Tanks EU client.", "Выбери клиент World of Tanks региона EU."}},
            {"version", new[]{"Для цього VALTAREN потрібен клієнт WoT 2.4.2.1.", "This VALTAREN build requires WoT 2.4.2.1.", "Для этого VALTAREN нужен клиент WoT 2.4.2.1."}},
            {"resources", new[]{"Файли клієнта не відповідають цій збірці VALTAREN. Перевір версію й цілісність гри.", "The client files do not match this VALTAREN build. Check the game version and integrity.", "Файлы клиента не соответствуют этой сборке VALTAREN. Проверь версию и целостность игры."}},
            {"clientBusy", new[]{"Дочекайся завершення оновлення або відновлення файлів World of Tanks.", "Wait until World of Tanks finishes updating or repairing its files.", "Дождись окончания обновления или восстановления файлов World of Tanks."}},
            {"automaticUpdates", new[]{"Автоматичне оновлення", "Automatic updates", "Автоматическое обновление"}},
            {"scheduleHelper", new[]{"Запускати VALTAREN Helper при вході у Windows", "Start VALTAREN Helper when I sign in to Windows", "Запускать VALTAREN Helper при входе в Windows"}},
            {"helperInfo", new[]{"Helper перевіряє підписані оновлення у фоні. Запуск при вході створює завдання Windows Task Scheduler.", "Helper checks signed updates in the background. Starting at sign-in creates a Windows Task Scheduler task.", "Helper проверяет подписанные обновления в фоне. Запуск при входе создаёт задачу Windows Task Scheduler."}},
            {"running", new[]{"Закрий гру й повтори встановлення.", "Close the game and try again.", "Закрой игру и повтори установку."}},
            {"busy", new[]{"Інший інсталятор VALTAREN вже працює з цією папкою.", "Another VALTAREN installer is already using this folder.", "Другой установщик VALTAREN уже работает с этой папкой."}},
            {"updaterBusy", new[]{"VALTAREN Updater саме оновлює файли в цій папці гри й не завершив роботу за хвилину. Повтори встановлення за кілька хвилин.", "VALTAREN Updater is updating files in this game folder and did not finish within a minute. Try again in a few minutes.", "VALTAREN Updater сейчас обновляет файлы в этой папке игры и не закончил работу за минуту. Повтори установку через несколько минут."}},
            {"helperBusy", new[]{"Не вдалося зупинити VALTAREN Helper, SupportHost або Updater ({0}). Заверши їх у Диспетчері завдань і повтори.", "VALTAREN Helper, SupportHost or Updater could not be stopped ({0}). End them in Task Manager and try again.", "Не удалось остановить VALTAREN Helper, SupportHost или Updater ({0}). Заверши их в Диспетчере задач и повтори."}},
            {"otherRoot", new[]{"Служба оновлень VALTAREN уже налаштована для іншої папки гри: {0}. Спочатку видали VALTAREN з тієї папки.", "RalveTra support is already set up for another game folder: {0}. Remove VALTAREN from that folder first.", "Служба обновлений VALTAREN уже настроена для другой папки игры: {0}. Сначала удали VALTAREN из той папки."}},
            {"profile", new[]{"Не вдалося прочитати налаштування служби оновлень VALTAREN: {0}. Файл не змінено.", "RalveTra settings could not be read: {0}. The file was left unchanged.", "Не удалось прочитать настройки службы обновлений VALTAREN: {0}. Файл не изменён."}},
            {"recoveryPending", new[]{"Попереднє оновлення VALTAREN не завершилося, і Helper ще не відновив файли гри. Залиш гру закритою на кілька хвилин і повтори.", "A previous RalveTra did not finish and Helper has not restored the game files yet. Keep the game closed for a few minutes and try again.", "Предыдущее обновление VALTAREN не завершилось, и Helper ещё не восстановил файлы игры. Оставь игру закрытой на несколько минут и повтори."}},
            {"unverified", new[]{"Файл {0} не збігається з жодною відомою збіркою VALTAREN, тому Setup його не замінив. Якщо ти не змінював його вручну, перемісти файл з папки гри й повтори.", "{0} does not match any known VALTAREN build, so Setup did not replace it. If you did not change it yourself, move the file out of the game folder and try again.", "Файл {0} не совпадает ни с одной известной сборкой VALTAREN, поэтому Setup его не заменил. Если ты не менял его вручную, перемести файл из папки игры и повтори."}},
            {"clientChanged", new[]{"Файли World of Tanks змінилися під час встановлення (WGC оновлює або перевіряє гру). Дочекайся завершення й повтори.", "World of Tanks files changed during installation (WGC is updating or checking the game). Wait for it to finish and try again.", "Файлы World of Tanks изменились во время установки (WGC обновляет или проверяет игру). Дождись завершения и повтори."}},
            {"settingsChanged", new[]{"Налаштування оновлень VALTAREN змінилися під час встановлення. Повтори встановлення.", "RalveTra settings changed during installation. Try again.", "Настройки обновлений VALTAREN изменились во время установки. Повтори установку."}},
            {"expired", new[]{"Строк дії підписаного пакета в цьому Setup минув. Потрібен новіший Setup.", "The signed package inside this Setup has expired. A newer Setup is required.", "Срок действия подписанного пакета в этом Setup истёк. Нужен более новый Setup."}},
            {"integrity", new[]{"Дані VALTAREN не пройшли перевірку ({0}). Файли не замінено.", "VALTAREN data failed verification ({0}). No files were replaced.", "Данные VALTAREN не прошли проверку ({0}). Файлы не заменены."}},
            {"diskFull", new[]{"На диску недостатньо місця: {0}", "There is not enough disk space: {0}", "На диске недостаточно места: {0}"}},
            {"io", new[]{"Windows повідомила про помилку файлу: {0}", "Windows reported a file error: {0}", "Windows сообщила об ошибке файла: {0}"}},
            {"liveQaOffline", new[]{"LIVE-QA: лише перевірка файлів. Завантаження оновлень вимкнено.", "LIVE-QA: local file verification only. Update downloads are disabled.", "LIVE-QA: только проверка файлов. Загрузка обновлений отключена."}},
            {"updatePilot", new[]{"Автоматичне оновлення VALTAREN (VALTAREN Helper, пілот) керує цією папкою гри і повертає VALTAREN 1.0.5, тому файли не змінено. Вимкни «Автоматичне оновлення» в налаштуваннях VALTAREN Helper і повтори; оновлення до 1.0.5, яке VALTAREN Helper запропонує потім, не встановлюй.", "Automatic VALTAREN updates (VALTAREN Helper, pilot) manage this game folder and put VALTAREN 1.0.5 back, so no files were changed. Turn off \"Automatic updates\" in the VALTAREN Helper settings and try again; do not install the 1.0.5 update VALTAREN Helper offers afterwards.", "Автоматическое обновление VALTAREN (VALTAREN Helper, пилот) управляет этой папкой игры и возвращает VALTAREN 1.0.5, поэтому файлы не изменены. Выключи «Автоматическое обновление» в настройках VALTAREN Helper и повтори; обновление до 1.0.5, которое VALTAREN Helper предложит потом, не устанавливай."}},
            {"foreign", new[]{"Файл не належить VALTAREN, тому інсталятор його не змінює: {0}", "This file was not created by VALTAREN, so the installer leaves it unchanged: {0}", "Этот файл создан не VALTAREN, поэтому установщик его не изменяет: {0}"}},
            {"crosshairs", new[]{"Ця версія Crosshairs API не підтримується, файли не змінено: {0}. Онови VALTAREN або тимчасово прибери Crosshairs API.", "This Crosshairs API version is not supported, so no files were changed: {0}. Update VALTAREN or remove Crosshairs API for now.", "Эта версия Crosshairs API не поддерживается, файлы не изменены: {0}. Обнови VALTAREN или временно убери Crosshairs API."}},
            {"conflict", new[]{"Інший мод підміняє той самий ресурс: {0}", "Another mod overrides the same resource: {0}", "Другой мод заменяет тот же ресурс: {0}"}},
            {"configuration", new[]{"Не вдалося прочитати налаштування VALTAREN. Перевір config.json і повтори.", "VALTAREN settings could not be read. Check config.json and try again.", "Не удалось прочитать настройки VALTAREN. Проверь config.json и повтори."}},
            {"destination", new[]{"Папка містить нестандартне посилання. Вибери фактичну папку гри.", "The folder contains a redirected path. Select the actual game folder.", "В папке есть перенаправленный путь. Выбери фактическую папку игры."}},
            {"locked", new[]{"Файл зайнятий іншою програмою: {0}. Закрий програму, що використовує файли мода, і повтори.", "A file is in use by another program: {0}. Close any program using the mod files and try again.", "Файл занят другой программой: {0}. Закрой программы, использующие файлы мода, и повтори."}},
            {"rollback", new[]{"Автоматичне відновлення перервано. Попередні файли залишилися поруч із суфіксом .bak.", "Automatic recovery was interrupted. Previous files are retained beside their original paths with a .bak suffix.", "Автовосстановление прервано. Предыдущие файлы остались рядом с суффиксом .bak."}},
            {"payload", new[]{"Інсталятор пошкоджено. Завантаж новий EXE.", "The installer is damaged. Download a fresh EXE.", "Установщик повреждён. Скачай новый EXE."}},
            {"error", new[]{"Встановлення не завершено через непередбачену помилку Setup ({0}).", "Installation did not finish because of an unexpected Setup error ({0}).", "Установка не завершена из-за непредвиденной ошибки Setup ({0})."}},
            {"supportStep", new[]{"Оновлюю службу оновлень VALTAREN…", "Updating RalveTra support…", "Обновляю службу обновлений VALTAREN…"}},
            {"bootstrapStep", new[]{"Встановлюю VALTAREN Bootstrap…", "Installing VALTAREN Bootstrap…", "Устанавливаю VALTAREN Bootstrap…"}},
            {"failureStage", new[]{"Етап: {0}. Код: {1}.", "Step: {0}. Code: {1}.", "Этап: {0}. Код: {1}."}},
            {"restored", new[]{"Попередню інсталяцію VALTAREN збережено без змін.", "The previous VALTAREN installation was kept unchanged.", "Предыдущая установка VALTAREN сохранена без изменений."}},
            {"notRestored", new[]{"Попередній стан відновлено не повністю. Не запускай гру з VALTAREN, доки не перевіриш журнал.", "The previous state was not fully restored. Do not start the game with VALTAREN until you have checked the log.", "Предыдущее состояние восстановлено не полностью. Не запускай игру с VALTAREN, пока не проверишь журнал."}},
            {"logPath", new[]{"Журнал: {0}", "Log: {0}", "Журнал: {0}"}},
            {"stage.preflight", new[]{"перевірка перед встановленням", "pre-installation check", "проверка перед установкой"}},
            {"stage.support", new[]{"служба оновлень (Helper, Updater, SupportHost)", "update support (Helper, Updater, SupportHost)", "служба обновлений (Helper, Updater, SupportHost)"}},
            {"stage.core", new[]{"пакети VALTAREN у папці гри", "VALTAREN packages in the game folder", "пакеты VALTAREN в папке игры"}},
            {"stage.bootstrap", new[]{"VALTAREN Bootstrap", "VALTAREN Bootstrap", "VALTAREN Bootstrap"}},
            {"stage.helper", new[]{"запуск Helper", "Helper start", "запуск Helper"}},
            {"stage.remove", new[]{"видалення VALTAREN", "VALTAREN removal", "удаление VALTAREN"}}
        };

        /// <summary>
        /// Wrapper for messages with at most one placeholder. The detail fills {0}, and texts
        /// without a placeholder simply ignore it. Texts that also use {1}, such as failureStage
        /// and conflictMore, must go through Format with two values; with only one supplied,
        /// string.Format throws FormatException. Example: Get("en", "denied", path) returns
        /// "Windows refused to write: " followed by the path and the retry advice. Get("uk",
        /// "installed") returns the Ukrainian ready-to-play text unchanged, since it has no
        /// placeholder.
        /// </summary>
        internal static string Get(string language, string key, string detail = null)
        {
            // Replacing null with an empty string matters. A bare null given to the params
            // parameter would arrive as a null array rather than a one-item array, and
            // string.Format rejects a null array with ArgumentNullException. With the replacement,
            // a {0} text still formats: Get("en", "error") yields "Installation did not finish
            // because of an unexpected Setup error ()." A non-null detail is wrapped as the only
            // element of the values array.
            return Format(language, key, detail ?? "");
        }

        /// <summary>
        /// The language may be "auto", "uk", "ru" or any other string; other strings read as
        /// English. The values fill {0}, {1} and so on in order. Example: Format("ru",
        /// "conflictMore", "x.pkg", 3) selects "{0} и ещё {1}" and returns "x.pkg и ещё 3". Calling
        /// Format with no values passes an empty array, which works only for texts without
        /// placeholders.
        /// </summary>
        internal static string Format(string language, string key, params object[] values)
        {
            // Only the exact lowercase string "auto" triggers the culture lookup. It is replaced
            // by the two-letter ISO name of the current thread's UI culture: a uk-UA interface
            // gives "uk", ru-RU gives "ru" and de-DE gives "de". Any other language argument is
            // used as given, null included, with no trimming or case folding.
            string actual = language == "auto" ? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : language;
            // Only the exact strings "uk" and "ru" select their columns. Everything else falls to
            // index 1, the English column: "en", "de", null, "UK", and the invariant culture's
            // "iv" that "auto" can produce. Trace: "auto" on a ru-RU system becomes "ru" and then
            // index 2. "auto" on fr-FR becomes "fr" and then index 1.
            int index = actual == "uk" ? 0 : actual == "ru" ? 2 : 1;
            // Receives either the key's own three-item array or, when the lookup fails, the array
            // of the "error" entry.
            string[] translations;
            // A key missing from the table falls back to the generic error text, so a misspelled
            // key still shows a message, with the supplied detail in its {0}. Example: Get("en",
            // "nope", "x") gives "Installation did not finish because of an unexpected Setup error
            // (x)." A null key is not covered by this fallback, because TryGetValue throws
            // ArgumentNullException for it.
            if (!Items.TryGetValue(key, out translations)) translations = Items["error"];
            // The language of the text comes only from the index. InvariantCulture decides just
            // how non-string values are rendered, so a double 1.5 prints as "1.5" even where the
            // user's locale uses a comma decimal separator. Example: Format("uk", "failureStage",
            // "видалення VALTAREN", 7) gives "Етап: видалення VALTAREN. Код: 7." Values beyond the text's
            // highest placeholder are ignored. A placeholder with no matching value throws
            // FormatException instead of leaving the braces in place.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, translations[index], values);
        }
    }
}
