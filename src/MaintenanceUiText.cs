/*
 * Maps each UiString key to display text in one of four languages, and picks the language either
 * from a code or from the current UI culture. The Create methods build four dictionaries, which
 * are stored in static readonly fields, and the factory methods wrap one of them in a new instance
 * without copying it. Callers get text through the indexer, which tries the chosen table first and
 * then the English table. Format reads text the same way and fills its numbered placeholders.
 * HasAllStrings checks a table directly against every UiString value, so it finds gaps that the
 * English fallback would hide at run time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Supplies the wording for one language, looked up by UiString key. Every instance points at
    /// one of the four shared static tables built once per process, and this class never
    /// changes a table after it is built, so instances can be handed out freely. A key missing from
    /// the chosen language falls back to English, so a partly translated language still shows
    /// complete screens.
    /// </summary>
    internal sealed class MaintenanceUiText
    {
        /// <summary>
        /// The table this instance reads from. It is the same object as one of the static tables,
        /// so two instances for the same language share it, and nothing in this class copies or
        /// changes it.
        /// </summary>
        private readonly Dictionary<UiString, string> values;

        /// <summary>
        /// Only ForLanguage calls this constructor. That limits values to the four static tables
        /// and LanguageCode to "en", "ru", "uk" or "lv".
        /// </summary>
        private MaintenanceUiText(string languageCode, Dictionary<UiString, string> values)
        {
            // Holds the normalized code that ForLanguage matched, not the code the caller passed.
            // A request for "de" therefore reports "en" here.
            LanguageCode = languageCode;
            // Keeps the reference as given with no copy, so this field aliases the shared static
            // dictionary for the chosen language.
            this.values = values;
        }

        /// <summary>
        /// Always one of the four codes handled by ForLanguage. A caller can compare it with the
        /// requested code to tell whether that language was found or replaced by English.
        /// </summary>
        public string LanguageCode { get; }

        /// <summary>
        /// Returns the text for a key in this language. The fallback to English works per key, not
        /// per language, so a screen can mix translated and English strings when a table has gaps.
        /// </summary>
        public string this[UiString key]
        {
            get
            {
                // On a miss TryGetValue leaves this null, so it is read only when the lookup
                // returned true.
                string value;
                // Only a missing key triggers the fallback. A key that is present with an empty or
                // whitespace value is returned as it is. If the English table also lacks the key,
                // the Dictionary indexer throws KeyNotFoundException, so every UiString used by
                // the interface needs an English entry. For an English instance both lookups hit
                // the same table, so the second lookup only ever throws.
                return values.TryGetValue(key, out value) ? value : English[key];
            }
        }

        /// <summary>
        /// Gets the text through the indexer, with the same per-key English fallback, and then
        /// substitutes the arguments into numbered placeholders. For example,
        /// Format(UiString.EnabledEveryMinutes, 15) on an English instance yields "Enabled, every
        /// 15 minutes". The caller must pass at least one more argument than the highest
        /// placeholder index in the text. ConfirmUrlReservation uses {0} through {3}, so it needs
        /// four.
        /// </summary>
        public string Format(UiString key, params object[] arguments)
        {
            // Arguments are formatted with CurrentCulture, not CurrentUICulture. Numbers and dates
            // follow the regional settings even when the text language comes from another culture.
            // A placeholder index past the end of arguments, or a stray brace in the text, makes
            // string.Format throw FormatException.
            return string.Format(CultureInfo.CurrentCulture, this[key], arguments);
        }

        /// <summary>
        /// Takes the language from the thread's current UI culture, the culture that governs
        /// displayed text, not from the culture used for formatting numbers.
        /// </summary>
        public static MaintenanceUiText ForCurrentCulture()
        {
            // TwoLetterISOLanguageName drops the region, so "ru-RU" gives "ru" and "uk-UA" gives
            // "uk". A culture in another language, such as "de-DE", yields "de" and falls through
            // to English. The invariant culture yields "iv" and also gets English.
            return ForLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        }

        /// <summary>
        /// Maps a language code to one of the four tables and returns a new wrapper around it; the
        /// wrapper costs little because the table is shared. Any code that does not match exactly
        /// after normalizing gets English, including null, empty and region-qualified codes.
        /// </summary>
        public static MaintenanceUiText ForLanguage(string languageCode)
        {
            // Null becomes an empty string so Trim is never called on null. Surrounding spaces are
            // removed and case is folded with the invariant culture, so " RU " matches "ru". Only
            // bare two-letter codes match: "ru-RU" becomes "ru-ru" and reaches the default branch.
            switch ((languageCode ?? string.Empty).Trim().ToLowerInvariant())
            {
                // Each matched code creates a fresh object, but the table passed in is the shared
                // static one. Two instances for "ru" are distinct objects that read identical
                // text.
                case "ru":
                    return new MaintenanceUiText("ru", Russian);
                // "uk" is the ISO 639-1 code for the Ukrainian language, not a country code, so it
                // selects the Ukrainian table.
                case "uk":
                    return new MaintenanceUiText("uk", Ukrainian);
                case "lv":
                    return new MaintenanceUiText("lv", Latvian);
                // Catches every unrecognized code. ForLanguage therefore never returns null, and
                // it passes "en" rather than the caller's code, so LanguageCode never holds an
                // unsupported value.
                default:
                    return new MaintenanceUiText("en", English);
            }
        }

        /// <summary>
        /// Reports whether the table that ForLanguage selects for languageCode has a non-blank
        /// entry for every defined UiString value. It reads the table directly instead of going
        /// through the indexer, whose English fallback would make any language look complete. An
        /// unknown code selects English, so HasAllStrings("de") answers for the English table.
        /// </summary>
        internal static bool HasAllStrings(string languageCode)
        {
            // Going through ForLanguage applies the same normalization that callers get, so the
            // check covers exactly the table they would see for this code.
            Dictionary<UiString, string> values = ForLanguage(languageCode).values;
            // Enum.GetValues lists every defined UiString member. A member added to the enum
            // without a matching entry in this table makes the method return false.
            foreach (UiString key in Enum.GetValues(typeof(UiString)))
            {
                // Declared outside the condition so that TryGetValue can fill it before the blank
                // check below reads it.
                string value;
                // This check is stricter than the indexer. A key that is present but empty or only
                // whitespace counts as missing here, while the indexer would show that blank text
                // without falling back. The loop stops at the first gap, so false says nothing
                // about how many keys are missing.
                if (!values.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
                    return false;
            }
            // Reached only when every enumerated key had a non-blank value in the selected table.
            return true;
        }

        /// <summary>
        /// Builds the English table, which is also the per-key fallback for every other language.
        /// Any key the interface uses needs an entry here, or the indexer throws
        /// KeyNotFoundException for languages that lack it too.
        /// </summary>
        private static Dictionary<UiString, string> CreateEnglish()
        {
            // The index initializer assigns through the dictionary's setter, so a key listed twice
            // silently keeps its later value instead of throwing as Add would. Format fills
            // placeholders such as {0} by index. The doubled backslash in "Front.Net\\Plugins" is
            // a C# escape for one backslash, and "\n\n" puts a blank line between parts of the
            // reservation message.
            return new Dictionary<UiString, string>
            {
                [UiString.WindowTitle] = "SyviVel Setup",
                [UiString.SetupSubtitle] = "Install and maintain the SyviVel POS integration",
                [UiString.MaintenanceSubtitle] = "Repair, update or roll back the installed POS integration",
                [UiString.SystemStatus] = "System status",
                [UiString.Package] = "Package",
                [UiString.Installed] = "Installed",
                [UiString.LatestVersion] = "Latest verified",
                [UiString.Front] = "Syrve / iiko Front",
                [UiString.AutoUpdates] = "Automatic updates",
                [UiString.NotInstalled] = "Not installed",
                [UiString.PluginMissing] = "Plugin files are missing",
                [UiString.PluginInvalid] = "Plugin files need reinstalling",
                [UiString.LatestNotChecked] = "Not checked yet",
                [UiString.LatestCurrent] = "V{0}, current",
                [UiString.LatestAvailable] = "V{0}, update available",
                [UiString.UpdateAgentActive] = "Agent is active",
                [UiString.UpdateAgentNotConfirmed] = "Agent has not checked in yet",
                [UiString.FrontStopped] = "Stopped, changes are allowed",
                [UiString.FrontRunning] = "Running: {0}",
                [UiString.EnabledEveryMinutes] = "Enabled, every {0} minutes",
                [UiString.UpdateTaskMissing] = "Update task is missing; run Repair",
                [UiString.UpdateTaskDrifted] = "Update task changed; run Repair",
                [UiString.UpdateTaskUnavailable] = "Update task status is unavailable",
                [UiString.Disabled] = "Disabled",
                [UiString.PendingUpdate] = "Pending package is ready",
                [UiString.Actions] = "Maintenance actions",
                [UiString.Install] = "Install",
                [UiString.Reinstall] = "Reinstall / upgrade",
                [UiString.Repair] = "Repair connection",
                [UiString.CheckUpdates] = "Check for updates",
                [UiString.Rollback] = "Roll back",
                [UiString.UpdateSettings] = "Update settings",
                [UiString.PosAccount] = "POS account",
                [UiString.ManagePlugins] = "Plugins",
                [UiString.PluginManagerTitle] = "Plugin manager",
                [UiString.AddPluginPackage] = "Install package",
                [UiString.RemovePlugin] = "Remove plugin",
                [UiString.PluginName] = "Plugin",
                [UiString.PluginVersion] = "Version",
                [UiString.PluginApi] = "Front API",
                [UiString.PluginState] = "State",
                [UiString.PluginValid] = "Installed",
                [UiString.PluginInvalidEntry] = "Invalid",
                [UiString.NoPlugins] = "No plugin packages were found.",
                [UiString.SelectPluginPackage] = "Select plugin package",
                [UiString.PluginIncompatible] = "This package supports {0}, but this Front uses {1}.",
                [UiString.PluginBundledApiWarning] = "The package contains a Front API SDK DLL. The manager will not install that DLL, so Front continues to use its own API.",
                [UiString.ConfirmPluginRemovalTitle] = "Confirm plugin removal",
                [UiString.ConfirmPluginRemoval] = "Remove the selected plugin from Front.Net\\Plugins? Its files will be preserved in the external maintenance backup folder.",
                [UiString.Activity] = "Activity",
                [UiString.Ready] = "Ready",
                [UiString.Working] = "Working. Do not close this window.",
                [UiString.InstallSucceeded] = "SyviVel was installed successfully. You can start Front.",
                [UiString.RepairSucceeded] = "The local connection, Windows rules, and update task were repaired.",
                [UiString.UpdateSucceeded] = "The secure update check completed successfully.",
                [UiString.RollbackSucceeded] = "The previous SyviVel version was restored.",
                [UiString.FrontMustBeStopped] = "Close Syrve/iiko Front normally, wait for its API host to stop, then refresh the status.",
                [UiString.PackageInvalid] = "The plugin package failed security or compatibility validation.",
                [UiString.InstallationMissing] = "The SyviVel or Front installation could not be located.",
                [UiString.SystemConfigurationFailed] = "Windows could not configure the local HTTP access or firewall rule.",
                [UiString.UrlReservationConflict] = "The HTTP prefix already has different Windows permissions.",
                [UiString.UpdateFailed] = "The secure update could not be completed. Check the update settings and network connection.",
                [UiString.OperationInProgress] = "Another SyviVel maintenance operation is already running. Try again shortly.",
                [UiString.UnexpectedFailure] = "The operation failed unexpectedly. The technical details were written to the local log.",
                [UiString.LogHint] = "Local log: {0}",
                [UiString.Refresh] = "Refresh",
                [UiString.OpenLogs] = "Open logs",
                [UiString.Close] = "Close",
                [UiString.Language] = "Language",
                [UiString.ConfirmRollbackTitle] = "Confirm rollback",
                [UiString.ConfirmRollback] = "Restore the previous SyviVel version? Front must remain stopped.",
                [UiString.WaitForOperation] = "Wait until the current operation is complete.",
                [UiString.SelectPluginsTitle] = "Select Front plugins folder",
                [UiString.SelectPluginsPrompt] = "Select the Front.Net\\Plugins folder for this POS installation.",
                [UiString.SelectPluginsQuestion] = "Automatic Front detection failed. Select its Plugins folder manually?",
                [UiString.OnlinePackage] = "Online V7 / V8",
                [UiString.SelectApiTitle] = "Select Front API",
                [UiString.SelectApiDescription] = "Select the API supported by this Front installation. Automatically detected: {0}.",
                [UiString.ApiVersion] = "Front API version",
                [UiString.UpdateDialogTitle] = "Secure update channel",
                [UiString.ManifestUrl] = "Manifest URL",
                [UiString.MarketplaceCatalogUrl] = "Marketplace catalog address",
                [UiString.AllowSignedHttp] = "Allow signed updates over HTTP",
                [UiString.Certificate] = "Pinned public certificate (.cer)",
                [UiString.CertificateOptional] = "Certificate (.cer; empty keeps the current certificate)",
                [UiString.UpdateIntervalMinutes] = "Check interval (minutes)",
                [UiString.Browse] = "Browse...",
                [UiString.EnableUpdates] = "Save and enable",
                [UiString.DisableUpdates] = "Disable updates",
                [UiString.Cancel] = "Cancel",
                [UiString.HttpsRequired] = "Use HTTPS, or explicitly allow signed HTTP updates.",
                [UiString.CertificateRequired] = "Select an existing public certificate file.",
                [UiString.ConfirmDisableTitle] = "Disable automatic updates",
                [UiString.ConfirmDisable] = "Remove the scheduled update task and the configured update channel?",
                [UiString.PosAccountDialogTitle] = "POS Windows account",
                [UiString.PosAccountDescription] = "Select the Windows account that runs Syrve/iiko Front. The local HTTP reservation will be granted only to this account.",
                [UiString.AccountName] = "Account name or SID",
                [UiString.AccountSid] = "Resolved SID",
                [UiString.Save] = "Save",
                [UiString.InvalidAccount] = "Windows could not resolve this account.",
                [UiString.ConfirmUrlReservationTitle] = "Replace HTTP reservation",
                [UiString.ConfirmUrlReservation] = "The exact prefix {0} already exists with different permissions.\n\nCurrent: {1}\nRequested for {2}: {3}\n\nReplace it only if this prefix belongs to SyviVel. The previous reservation will be restored if replacement fails.",
                [UiString.UpdateChannelSaved] = "The secure update channel was saved.",
                [UiString.OpenLogFailed] = "The log folder could not be opened.",
                [UiString.ExportLogs] = "Export logs",
                [UiString.ExportLogsSucceeded] = "Diagnostics were saved to {0}.",
                [UiString.ExportLogsFailed] = "Diagnostics could not be exported. See the local maintenance log for details.",
                [UiString.PackageLoading] = "Validating embedded package...",
                [UiString.Unknown] = "Unknown"
            };
        }

        /// <summary>
        /// Builds the Russian table, whose text replaces the English text when ForLanguage gets
        /// "ru". A key left out here is filled from English by the indexer, but it makes
        /// HasAllStrings("ru") return false.
        /// </summary>
        private static Dictionary<UiString, string> CreateRussian()
        {
            // The same index-initializer rules apply as for English: a repeated key keeps its last
            // value. No entry may use a higher placeholder index than the English text for that
            // key, since callers pass only as many Format arguments as the English text needs.
            return new Dictionary<UiString, string>
            {
                [UiString.WindowTitle] = "Установка SyviVel",
                [UiString.SetupSubtitle] = "Установка и обслуживание интеграции SyviVel с кассой",
                [UiString.MaintenanceSubtitle] = "Восстановление, обновление и откат интеграции с кассой",
                [UiString.SystemStatus] = "Состояние системы",
                [UiString.Package] = "Пакет",
                [UiString.Installed] = "Установлено",
                [UiString.LatestVersion] = "Проверенная актуальная",
                [UiString.Front] = "Syrve / iiko Front",
                [UiString.AutoUpdates] = "Автообновления",
                [UiString.NotInstalled] = "Не установлено",
                [UiString.PluginMissing] = "Файлы плагина отсутствуют",
                [UiString.PluginInvalid] = "Файлы плагина требуют переустановки",
                [UiString.LatestNotChecked] = "Ещё не проверено",
                [UiString.LatestCurrent] = "V{0}, актуально",
                [UiString.LatestAvailable] = "V{0}, доступно обновление",
                [UiString.UpdateAgentActive] = "Агент работает",
                [UiString.UpdateAgentNotConfirmed] = "Агент ещё не подтвердил работу",
                [UiString.FrontStopped] = "Остановлен, изменения разрешены",
                [UiString.FrontRunning] = "Запущено: {0}",
                [UiString.EnabledEveryMinutes] = "Включены, проверка каждые {0} мин.",
                [UiString.UpdateTaskMissing] = "Задача отсутствует; нажмите «Исправить»",
                [UiString.UpdateTaskDrifted] = "Задача изменена; нажмите «Исправить»",
                [UiString.UpdateTaskUnavailable] = "Статус задачи обновлений недоступен",
                [UiString.Disabled] = "Выключены",
                [UiString.PendingUpdate] = "Обновление готово к установке",
                [UiString.Actions] = "Действия",
                [UiString.Install] = "Установить",
                [UiString.Reinstall] = "Переустановить / обновить",
                [UiString.Repair] = "Исправить подключение",
                [UiString.CheckUpdates] = "Проверить обновления",
                [UiString.Rollback] = "Откатить версию",
                [UiString.UpdateSettings] = "Настроить обновления",
                [UiString.PosAccount] = "Аккаунт кассы",
                [UiString.ManagePlugins] = "Плагины",
                [UiString.PluginManagerTitle] = "Менеджер плагинов",
                [UiString.AddPluginPackage] = "Установить пакет",
                [UiString.RemovePlugin] = "Удалить плагин",
                [UiString.PluginName] = "Плагин",
                [UiString.PluginVersion] = "Версия",
                [UiString.PluginApi] = "API Front",
                [UiString.PluginState] = "Состояние",
                [UiString.PluginValid] = "Установлен",
                [UiString.PluginInvalidEntry] = "Некорректен",
                [UiString.NoPlugins] = "Пакеты плагинов не найдены.",
                [UiString.SelectPluginPackage] = "Выберите пакет плагина",
                [UiString.PluginIncompatible] = "Этот пакет поддерживает {0}, а в этой кассе используется {1}.",
                [UiString.PluginBundledApiWarning] = "В пакете есть DLL API Front. Менеджер не установит её, чтобы Front использовал собственный API.",
                [UiString.ConfirmPluginRemovalTitle] = "Подтверждение удаления плагина",
                [UiString.ConfirmPluginRemoval] = "Удалить выбранный плагин из Front.Net\\Plugins? Его файлы сохранятся во внешней папке резервных копий.",
                [UiString.Activity] = "Ход выполнения",
                [UiString.Ready] = "Готово к работе",
                [UiString.Working] = "Операция выполняется. Не закрывайте окно.",
                [UiString.InstallSucceeded] = "SyviVel успешно установлен. Можно запускать Front.",
                [UiString.RepairSucceeded] = "Локальное подключение, правила Windows и задача обновлений восстановлены.",
                [UiString.UpdateSucceeded] = "Безопасная проверка обновлений успешно завершена.",
                [UiString.RollbackSucceeded] = "Предыдущая версия SyviVel восстановлена.",
                [UiString.FrontMustBeStopped] = "Штатно закройте Syrve/iiko Front, дождитесь остановки API host и обновите состояние.",
                [UiString.PackageInvalid] = "Пакет плагина не прошёл проверку безопасности или совместимости.",
                [UiString.InstallationMissing] = "Не удалось найти установленный SyviVel или Front.",
                [UiString.SystemConfigurationFailed] = "Windows не смог настроить локальный HTTP-доступ или правило брандмауэра.",
                [UiString.UrlReservationConflict] = "У HTTP-префикса уже заданы другие разрешения Windows.",
                [UiString.UpdateFailed] = "Безопасное обновление не выполнено. Проверьте настройки канала и интернет.",
                [UiString.OperationInProgress] = "Уже выполняется другая операция SyviVel. Повторите попытку чуть позже.",
                [UiString.UnexpectedFailure] = "Непредвиденная ошибка. Технические сведения записаны в локальный журнал.",
                [UiString.LogHint] = "Локальный журнал: {0}",
                [UiString.Refresh] = "Обновить",
                [UiString.OpenLogs] = "Открыть журналы",
                [UiString.Close] = "Закрыть",
                [UiString.Language] = "Язык",
                [UiString.ConfirmRollbackTitle] = "Подтверждение отката",
                [UiString.ConfirmRollback] = "Восстановить предыдущую версию SyviVel? Front должен оставаться закрытым.",
                [UiString.WaitForOperation] = "Дождитесь завершения текущей операции.",
                [UiString.SelectPluginsTitle] = "Выбор папки плагинов Front",
                [UiString.SelectPluginsPrompt] = "Выберите папку Front.Net\\Plugins этой кассы.",
                [UiString.SelectPluginsQuestion] = "Автоматически найти Front не удалось. Выбрать папку Plugins вручную?",
                [UiString.OnlinePackage] = "Онлайн V7 / V8",
                [UiString.SelectApiTitle] = "Выбор API Front",
                [UiString.SelectApiDescription] = "Выберите API, поддерживаемый этой установкой Front. Определено автоматически: {0}.",
                [UiString.ApiVersion] = "Версия API Front",
                [UiString.UpdateDialogTitle] = "Безопасный канал обновлений",
                [UiString.ManifestUrl] = "Адрес манифеста",
                [UiString.MarketplaceCatalogUrl] = "Адрес каталога Marketplace",
                [UiString.AllowSignedHttp] = "Разрешить подписанные обновления по HTTP",
                [UiString.Certificate] = "Закреплённый публичный сертификат (.cer)",
                [UiString.CertificateOptional] = "Сертификат (.cer; пусто = сохранить текущий)",
                [UiString.UpdateIntervalMinutes] = "Интервал проверки (минуты)",
                [UiString.Browse] = "Обзор...",
                [UiString.EnableUpdates] = "Сохранить и включить",
                [UiString.DisableUpdates] = "Выключить обновления",
                [UiString.Cancel] = "Отмена",
                [UiString.HttpsRequired] = "Используйте HTTPS или явно разрешите подписанные HTTP-обновления.",
                [UiString.CertificateRequired] = "Выберите существующий файл публичного сертификата.",
                [UiString.ConfirmDisableTitle] = "Отключение автообновлений",
                [UiString.ConfirmDisable] = "Удалить задачу автообновления и настройки канала?",
                [UiString.PosAccountDialogTitle] = "Windows-аккаунт кассы",
                [UiString.PosAccountDescription] = "Выберите Windows-аккаунт, под которым работает Syrve/iiko Front. Локальная HTTP-reservation будет выдана только ему.",
                [UiString.AccountName] = "Имя аккаунта или SID",
                [UiString.AccountSid] = "Определённый SID",
                [UiString.Save] = "Сохранить",
                [UiString.InvalidAccount] = "Windows не смог определить этот аккаунт.",
                [UiString.ConfirmUrlReservationTitle] = "Замена HTTP-reservation",
                [UiString.ConfirmUrlReservation] = "Для точного префикса {0} уже существуют другие разрешения.\n\nСейчас: {1}\nНовые для {2}: {3}\n\nЗаменяйте их только если этот префикс принадлежит SyviVel. При ошибке прежняя reservation будет восстановлена.",
                [UiString.UpdateChannelSaved] = "Безопасный канал обновлений сохранён.",
                [UiString.OpenLogFailed] = "Не удалось открыть папку журналов.",
                [UiString.ExportLogs] = "Выгрузить логи",
                [UiString.ExportLogsSucceeded] = "Диагностика сохранена в {0}.",
                [UiString.ExportLogsFailed] = "Не удалось выгрузить диагностику. Подробности — в локальном журнале обслуживания.",
                [UiString.PackageLoading] = "Проверка встроенного пакета...",
                [UiString.Unknown] = "Неизвестно"
            };
        }

        /// <summary>
        /// Builds the Ukrainian table, selected by "uk". Keys missing here fall back to English at
        /// display time and are reported by HasAllStrings.
        /// </summary>
        private static Dictionary<UiString, string> CreateUkrainian()
        {
            // Placeholders stay tied to arguments by index, not by where they sit in the sentence.
            // FrontRunning keeps a single {0}, so a caller that passes one argument gets correct
            // text in every language.
            return new Dictionary<UiString, string>
            {
                [UiString.WindowTitle] = "Встановлення SyviVel",
                [UiString.SetupSubtitle] = "Встановлення й обслуговування інтеграції SyviVel з касою",
                [UiString.MaintenanceSubtitle] = "Відновлення, оновлення та відкат інтеграції з касою",
                [UiString.SystemStatus] = "Стан системи",
                [UiString.Package] = "Пакет",
                [UiString.Installed] = "Встановлено",
                [UiString.LatestVersion] = "Перевірена актуальна",
                [UiString.Front] = "Syrve / iiko Front",
                [UiString.AutoUpdates] = "Автооновлення",
                [UiString.NotInstalled] = "Не встановлено",
                [UiString.PluginMissing] = "Файли плагіна відсутні",
                [UiString.PluginInvalid] = "Файли плагіна потребують перевстановлення",
                [UiString.LatestNotChecked] = "Ще не перевірено",
                [UiString.LatestCurrent] = "V{0}, актуально",
                [UiString.LatestAvailable] = "V{0}, доступне оновлення",
                [UiString.UpdateAgentActive] = "Агент працює",
                [UiString.UpdateAgentNotConfirmed] = "Агент ще не підтвердив роботу",
                [UiString.FrontStopped] = "Зупинено, зміни дозволені",
                [UiString.FrontRunning] = "Запущено: {0}",
                [UiString.EnabledEveryMinutes] = "Увімкнено, перевірка кожні {0} хв.",
                [UiString.UpdateTaskMissing] = "Завдання відсутнє; натисніть «Виправити»",
                [UiString.UpdateTaskDrifted] = "Завдання змінено; натисніть «Виправити»",
                [UiString.UpdateTaskUnavailable] = "Статус завдання оновлень недоступний",
                [UiString.Disabled] = "Вимкнено",
                [UiString.PendingUpdate] = "Оновлення готове до встановлення",
                [UiString.Actions] = "Дії",
                [UiString.Install] = "Встановити",
                [UiString.Reinstall] = "Перевстановити / оновити",
                [UiString.Repair] = "Виправити підключення",
                [UiString.CheckUpdates] = "Перевірити оновлення",
                [UiString.Rollback] = "Відкотити версію",
                [UiString.UpdateSettings] = "Налаштувати оновлення",
                [UiString.PosAccount] = "Обліковий запис каси",
                [UiString.ManagePlugins] = "Плагіни",
                [UiString.PluginManagerTitle] = "Менеджер плагінів",
                [UiString.AddPluginPackage] = "Встановити пакет",
                [UiString.RemovePlugin] = "Видалити плагін",
                [UiString.PluginName] = "Плагін",
                [UiString.PluginVersion] = "Версія",
                [UiString.PluginApi] = "API Front",
                [UiString.PluginState] = "Стан",
                [UiString.PluginValid] = "Встановлений",
                [UiString.PluginInvalidEntry] = "Некоректний",
                [UiString.NoPlugins] = "Пакети плагінів не знайдено.",
                [UiString.SelectPluginPackage] = "Виберіть пакет плагіна",
                [UiString.PluginIncompatible] = "Цей пакет підтримує {0}, а в цій касі використовується {1}.",
                [UiString.PluginBundledApiWarning] = "У пакеті є DLL API Front. Менеджер не встановить її, щоб Front використовував власний API.",
                [UiString.ConfirmPluginRemovalTitle] = "Підтвердження видалення плагіна",
                [UiString.ConfirmPluginRemoval] = "Видалити вибраний плагін з Front.Net\\Plugins? Його файли збережуться у зовнішній папці резервних копій.",
                [UiString.Activity] = "Хід виконання",
                [UiString.Ready] = "Готово до роботи",
                [UiString.Working] = "Операція виконується. Не закривайте вікно.",
                [UiString.InstallSucceeded] = "SyviVel успішно встановлено. Можна запускати Front.",
                [UiString.RepairSucceeded] = "Локальне підключення, правила Windows і завдання оновлень відновлено.",
                [UiString.UpdateSucceeded] = "Безпечну перевірку оновлень успішно завершено.",
                [UiString.RollbackSucceeded] = "Попередню версію SyviVel відновлено.",
                [UiString.FrontMustBeStopped] = "Штатно закрийте Syrve/iiko Front, дочекайтеся зупинки API host і оновіть стан.",
                [UiString.PackageInvalid] = "Пакет плагіна не пройшов перевірку безпеки або сумісності.",
                [UiString.InstallationMissing] = "Не вдалося знайти встановлений SyviVel або Front.",
                [UiString.SystemConfigurationFailed] = "Windows не зміг налаштувати локальний HTTP-доступ або правило брандмауера.",
                [UiString.UrlReservationConflict] = "HTTP-префікс уже має інші дозволи Windows.",
                [UiString.UpdateFailed] = "Безпечне оновлення не виконано. Перевірте налаштування каналу та інтернет.",
                [UiString.OperationInProgress] = "Уже виконується інша операція SyviVel. Повторіть спробу трохи пізніше.",
                [UiString.UnexpectedFailure] = "Непередбачена помилка. Технічні відомості записано до локального журналу.",
                [UiString.LogHint] = "Локальний журнал: {0}",
                [UiString.Refresh] = "Оновити",
                [UiString.OpenLogs] = "Відкрити журнали",
                [UiString.Close] = "Закрити",
                [UiString.Language] = "Мова",
                [UiString.ConfirmRollbackTitle] = "Підтвердження відкату",
                [UiString.ConfirmRollback] = "Відновити попередню версію SyviVel? Front має залишатися закритим.",
                [UiString.WaitForOperation] = "Дочекайтеся завершення поточної операції.",
                [UiString.SelectPluginsTitle] = "Вибір папки плагінів Front",
                [UiString.SelectPluginsPrompt] = "Виберіть папку Front.Net\\Plugins цієї каси.",
                [UiString.SelectPluginsQuestion] = "Автоматично знайти Front не вдалося. Вибрати папку Plugins вручну?",
                [UiString.OnlinePackage] = "Онлайн V7 / V8",
                [UiString.SelectApiTitle] = "Вибір API Front",
                [UiString.SelectApiDescription] = "Виберіть API, який підтримує ця інсталяція Front. Визначено автоматично: {0}.",
                [UiString.ApiVersion] = "Версія API Front",
                [UiString.UpdateDialogTitle] = "Безпечний канал оновлень",
                [UiString.ManifestUrl] = "Адреса маніфесту",
                [UiString.MarketplaceCatalogUrl] = "Адреса каталогу Marketplace",
                [UiString.AllowSignedHttp] = "Дозволити підписані оновлення через HTTP",
                [UiString.Certificate] = "Закріплений публічний сертифікат (.cer)",
                [UiString.CertificateOptional] = "Сертифікат (.cer; порожньо = зберегти поточний)",
                [UiString.UpdateIntervalMinutes] = "Інтервал перевірки (хвилини)",
                [UiString.Browse] = "Огляд...",
                [UiString.EnableUpdates] = "Зберегти й увімкнути",
                [UiString.DisableUpdates] = "Вимкнути оновлення",
                [UiString.Cancel] = "Скасувати",
                [UiString.HttpsRequired] = "Використовуйте HTTPS або явно дозвольте підписані HTTP-оновлення.",
                [UiString.CertificateRequired] = "Виберіть наявний файл публічного сертифіката.",
                [UiString.ConfirmDisableTitle] = "Вимкнення автооновлень",
                [UiString.ConfirmDisable] = "Видалити завдання автооновлення та налаштування каналу?",
                [UiString.PosAccountDialogTitle] = "Обліковий запис Windows каси",
                [UiString.PosAccountDescription] = "Виберіть обліковий запис Windows, під яким працює Syrve/iiko Front. Локальну HTTP-reservation буде надано лише йому.",
                [UiString.AccountName] = "Ім'я облікового запису або SID",
                [UiString.AccountSid] = "Визначений SID",
                [UiString.Save] = "Зберегти",
                [UiString.InvalidAccount] = "Windows не зміг визначити цей обліковий запис.",
                [UiString.ConfirmUrlReservationTitle] = "Заміна HTTP-reservation",
                [UiString.ConfirmUrlReservation] = "Для точного префікса {0} уже існують інші дозволи.\n\nЗараз: {1}\nНові для {2}: {3}\n\nЗамінюйте їх лише якщо цей префікс належить SyviVel. У разі помилки попередню reservation буде відновлено.",
                [UiString.UpdateChannelSaved] = "Безпечний канал оновлень збережено.",
                [UiString.OpenLogFailed] = "Не вдалося відкрити папку журналів.",
                [UiString.ExportLogs] = "Вивантажити журнали",
                [UiString.ExportLogsSucceeded] = "Діагностику збережено в {0}.",
                [UiString.ExportLogsFailed] = "Не вдалося вивантажити діагностику. Подробиці — у локальному журналі обслуговування.",
                [UiString.PackageLoading] = "Перевірка вбудованого пакета...",
                [UiString.Unknown] = "Невідомо"
            };
        }

        /// <summary>
        /// Builds the Latvian table, selected by "lv". Like the other translations, it relies on
        /// the English table for any key it lacks.
        /// </summary>
        private static Dictionary<UiString, string> CreateLatvian()
        {
            // Entries such as ConfirmUrlReservation and PluginIncompatible keep the same
            // placeholder indices as English, so the caller's arguments land in matching
            // positions. A translation could reorder its placeholders freely, because only the
            // indices bind them to arguments.
            return new Dictionary<UiString, string>
            {
                [UiString.WindowTitle] = "SyviVel instalēšana",
                [UiString.SetupSubtitle] = "SyviVel POS integrācijas instalēšana un uzturēšana",
                [UiString.MaintenanceSubtitle] = "Instalētās POS integrācijas labošana, atjaunināšana un atcelšana",
                [UiString.SystemStatus] = "Sistēmas statuss",
                [UiString.Package] = "Pakotne",
                [UiString.Installed] = "Instalēts",
                [UiString.LatestVersion] = "Pēdējā pārbaudītā",
                [UiString.Front] = "Syrve / iiko Front",
                [UiString.AutoUpdates] = "Automātiskie atjauninājumi",
                [UiString.NotInstalled] = "Nav instalēts",
                [UiString.PluginMissing] = "Spraudņa faili nav atrasti",
                [UiString.PluginInvalid] = "Spraudņa faili ir jāpārinstalē",
                [UiString.LatestNotChecked] = "Vēl nav pārbaudīts",
                [UiString.LatestCurrent] = "V{0}, aktuāla",
                [UiString.LatestAvailable] = "V{0}, pieejams atjauninājums",
                [UiString.UpdateAgentActive] = "Aģents darbojas",
                [UiString.UpdateAgentNotConfirmed] = "Aģents vēl nav apstiprinājis darbību",
                [UiString.FrontStopped] = "Apturēts, izmaiņas ir atļautas",
                [UiString.FrontRunning] = "Darbojas: {0}",
                [UiString.EnabledEveryMinutes] = "Ieslēgti, pārbaude ik pēc {0} min.",
                [UiString.UpdateTaskMissing] = "Uzdevuma nav; palaidiet labošanu",
                [UiString.UpdateTaskDrifted] = "Uzdevums mainīts; palaidiet labošanu",
                [UiString.UpdateTaskUnavailable] = "Atjaunināšanas uzdevuma statuss nav pieejams",
                [UiString.Disabled] = "Izslēgti",
                [UiString.PendingUpdate] = "Atjauninājums ir gatavs instalēšanai",
                [UiString.Actions] = "Uzturēšanas darbības",
                [UiString.Install] = "Instalēt",
                [UiString.Reinstall] = "Pārinstalēt / atjaunināt",
                [UiString.Repair] = "Labot savienojumu",
                [UiString.CheckUpdates] = "Pārbaudīt atjauninājumus",
                [UiString.Rollback] = "Atjaunot iepriekšējo versiju",
                [UiString.UpdateSettings] = "Atjauninājumu iestatījumi",
                [UiString.PosAccount] = "Kases konts",
                [UiString.ManagePlugins] = "Spraudņi",
                [UiString.PluginManagerTitle] = "Spraudņu pārvaldnieks",
                [UiString.AddPluginPackage] = "Instalēt pakotni",
                [UiString.RemovePlugin] = "Noņemt spraudni",
                [UiString.PluginName] = "Spraudnis",
                [UiString.PluginVersion] = "Versija",
                [UiString.PluginApi] = "Front API",
                [UiString.PluginState] = "Stāvoklis",
                [UiString.PluginValid] = "Instalēts",
                [UiString.PluginInvalidEntry] = "Nederīgs",
                [UiString.NoPlugins] = "Spraudņu pakotnes netika atrastas.",
                [UiString.SelectPluginPackage] = "Izvēlieties spraudņa pakotni",
                [UiString.PluginIncompatible] = "Šī pakotne atbalsta {0}, bet šajā Front tiek izmantots {1}.",
                [UiString.PluginBundledApiWarning] = "Pakotnē ir Front API DLL. Pārvaldnieks to neinstalēs, lai Front izmantotu savu API.",
                [UiString.ConfirmPluginRemovalTitle] = "Apstiprināt spraudņa noņemšanu",
                [UiString.ConfirmPluginRemoval] = "Noņemt izvēlēto spraudni no Front.Net\\Plugins? Tā faili tiks saglabāti ārējā rezerves kopiju mapē.",
                [UiString.Activity] = "Darbības gaita",
                [UiString.Ready] = "Gatavs darbam",
                [UiString.Working] = "Notiek darbība. Neaizveriet šo logu.",
                [UiString.InstallSucceeded] = "SyviVel ir veiksmīgi instalēts. Varat palaist Front.",
                [UiString.RepairSucceeded] = "Lokālais savienojums, Windows kārtulas un atjaunināšanas uzdevums ir salaboti.",
                [UiString.UpdateSucceeded] = "Drošā atjauninājumu pārbaude ir veiksmīgi pabeigta.",
                [UiString.RollbackSucceeded] = "Iepriekšējā SyviVel versija ir atjaunota.",
                [UiString.FrontMustBeStopped] = "Parastajā veidā aizveriet Syrve/iiko Front, sagaidiet API host apturēšanu un atsvaidziniet statusu.",
                [UiString.PackageInvalid] = "Spraudņa pakotne neizturēja drošības vai saderības pārbaudi.",
                [UiString.InstallationMissing] = "Neizdevās atrast SyviVel vai Front instalāciju.",
                [UiString.SystemConfigurationFailed] = "Windows nevarēja konfigurēt lokālo HTTP piekļuvi vai ugunsmūra kārtulu.",
                [UiString.UrlReservationConflict] = "HTTP prefiksam jau ir citas Windows atļaujas.",
                [UiString.UpdateFailed] = "Drošo atjauninājumu neizdevās pabeigt. Pārbaudiet kanāla iestatījumus un internetu.",
                [UiString.OperationInProgress] = "Jau notiek cita SyviVel uzturēšanas darbība. Mēģiniet vēlreiz pēc brīža.",
                [UiString.UnexpectedFailure] = "Radās neparedzēta kļūda. Tehniskā informācija ir ierakstīta lokālajā žurnālā.",
                [UiString.LogHint] = "Lokālais žurnāls: {0}",
                [UiString.Refresh] = "Atsvaidzināt",
                [UiString.OpenLogs] = "Atvērt žurnālus",
                [UiString.Close] = "Aizvērt",
                [UiString.Language] = "Valoda",
                [UiString.ConfirmRollbackTitle] = "Apstiprināt versijas atjaunošanu",
                [UiString.ConfirmRollback] = "Atjaunot iepriekšējo SyviVel versiju? Front jāpaliek aizvērtam.",
                [UiString.WaitForOperation] = "Uzgaidiet, līdz pašreizējā darbība ir pabeigta.",
                [UiString.SelectPluginsTitle] = "Front spraudņu mapes izvēle",
                [UiString.SelectPluginsPrompt] = "Izvēlieties šīs kases Front.Net\\Plugins mapi.",
                [UiString.SelectPluginsQuestion] = "Front automātiski netika atrasts. Vai izvēlēties Plugins mapi manuāli?",
                [UiString.OnlinePackage] = "Tiešsaistē V7 / V8",
                [UiString.SelectApiTitle] = "Front API izvēle",
                [UiString.SelectApiDescription] = "Izvēlieties API, ko atbalsta šī Front instalācija. Automātiski noteikts: {0}.",
                [UiString.ApiVersion] = "Front API versija",
                [UiString.UpdateDialogTitle] = "Drošais atjauninājumu kanāls",
                [UiString.ManifestUrl] = "Manifesta adrese",
                [UiString.MarketplaceCatalogUrl] = "Marketplace kataloga adrese",
                [UiString.AllowSignedHttp] = "Atļaut parakstītus atjauninājumus ar HTTP",
                [UiString.Certificate] = "Piesaistītais publiskais sertifikāts (.cer)",
                [UiString.CertificateOptional] = "Sertifikāts (.cer; tukšs = saglabāt pašreizējo)",
                [UiString.UpdateIntervalMinutes] = "Pārbaudes intervāls (minūtes)",
                [UiString.Browse] = "Pārlūkot...",
                [UiString.EnableUpdates] = "Saglabāt un ieslēgt",
                [UiString.DisableUpdates] = "Izslēgt atjauninājumus",
                [UiString.Cancel] = "Atcelt",
                [UiString.HttpsRequired] = "Izmantojiet HTTPS vai skaidri atļaujiet parakstītus HTTP atjauninājumus.",
                [UiString.CertificateRequired] = "Izvēlieties esošu publiskā sertifikāta failu.",
                [UiString.ConfirmDisableTitle] = "Automātisko atjauninājumu izslēgšana",
                [UiString.ConfirmDisable] = "Dzēst plānoto atjauninājumu uzdevumu un kanāla iestatījumus?",
                [UiString.PosAccountDialogTitle] = "Kases Windows konts",
                [UiString.PosAccountDescription] = "Izvēlieties Windows kontu, ar kuru darbojas Syrve/iiko Front. Lokālā HTTP rezervācija tiks piešķirta tikai šim kontam.",
                [UiString.AccountName] = "Konta nosaukums vai SID",
                [UiString.AccountSid] = "Atrisinātais SID",
                [UiString.Save] = "Saglabāt",
                [UiString.InvalidAccount] = "Windows nevarēja atrisināt šo kontu.",
                [UiString.ConfirmUrlReservationTitle] = "HTTP rezervācijas aizstāšana",
                [UiString.ConfirmUrlReservation] = "Precīzajam prefiksam {0} jau ir citas atļaujas.\n\nPašlaik: {1}\nJaunās atļaujas kontam {2}: {3}\n\nAizstājiet tās tikai tad, ja šis prefikss pieder SyviVel. Kļūdas gadījumā iepriekšējā rezervācija tiks atjaunota.",
                [UiString.UpdateChannelSaved] = "Drošais atjauninājumu kanāls ir saglabāts.",
                [UiString.OpenLogFailed] = "Neizdevās atvērt žurnālu mapi.",
                [UiString.ExportLogs] = "Eksportēt žurnālus",
                [UiString.ExportLogsSucceeded] = "Diagnostika saglabāta: {0}.",
                [UiString.ExportLogsFailed] = "Neizdevās eksportēt diagnostiku. Detaļas skatiet vietējā uzturēšanas žurnālā.",
                [UiString.PackageLoading] = "Iegultās pakotnes pārbaude...",
                [UiString.Unknown] = "Nezināms"
            };
        }

        /// <summary>
        /// Static field initializers run in textual order during type initialization, before any
        /// static member reads them, so each table is built exactly once. Declaring them after the
        /// methods is harmless: none of the Create methods reads these fields, so their order does
        /// not matter.
        /// </summary>
        private static readonly Dictionary<UiString, string> English = CreateEnglish();
        /// <summary>
        /// The readonly modifier fixes only the reference. The dictionary itself stays mutable, and
        /// nothing in this class writes to it after CreateRussian returns.
        /// </summary>
        private static readonly Dictionary<UiString, string> Russian = CreateRussian();
        /// <summary>
        /// Every instance that ForLanguage creates for "uk" shares this table, so editing it would
        /// change the text on all of them at once.
        /// </summary>
        private static readonly Dictionary<UiString, string> Ukrainian = CreateUkrainian();
        /// <summary>
        /// Together with the three fields above, this is one of the only tables that values can
        /// refer to, because the private constructor is called only from ForLanguage with these
        /// fields.
        /// </summary>
        private static readonly Dictionary<UiString, string> Latvian = CreateLatvian();
    }
}
