/*
 * Defines the client's command words as public string constants: a block of general commands in
 * lowercase, most of them hyphenated, and one internal command. The internal value "___hello___"
 * begins with ClientConstants.InternalCommandFlag ("__"), so a prefix test on that flag matches
 * it.
 */
namespace Brilara.Honeypot.Client.Classes
{
    /// <summary>
    /// Public, unlike the internal ClientConstants, so these constants can be reached from outside
    /// this assembly.
    /// </summary>
    public static class CommandList
    {
        // general commands
        public const string CmdHelp = "help";
        public const string CmdQuit = "quit";
        public const string CmdExit = "exit";
        public const string CmdClearScreen = "clear";
        /// <summary>
        /// The typed word often differs from the constant name: this one is get-settings,
        /// CmdShowLogInfo is list-logs and CmdSetDefaultSettings is reset-settings.
        /// </summary>
        public const string CmdShowSettings = "get-settings";
        public const string CmdEditSettingsIpcPort = "set-ipc-port";
        public const string CmdEditSettingsLanguage = "set-language";
        public const string CmdSetCurrentList = "set-list";
        public const string CmdShowList = "get-list";
        public const string CmdAddHoneypot = "add-honeypot";
        public const string CmdEditHoneypot = "edit-honeypot";
        public const string CmdClearList = "clear-list";
        public const string CmdShowLogInfo = "list-logs";
        public const string CmdDeleteOldLogs = "delete-old-logs";
        public const string CmdDeleteCurrentLog = "delete-current-log";
        public const string CmdShowLogTail = "show-log-tail";
        public const string CmdGetPluginSettings = "get-plugin-settings";
        public const string CmdSetPluginSettings = "set-plugin-settings";
        public const string CmdRestartServer = "restart-server";
        public const string CmdCheckForUpdates = "check-for-updates";
        public const string CmdShowServerDirectories = "list-server-directories";
        public const string CmdShowClientDirectories = "list-client-directories";
        public const string CmdShowVersion = "version";
        /// <summary>
        /// add-exclusion and delete-exclusion are singular, while clear-exclusions is plural.
        /// </summary>
        public const string CmdAddToGlobalExclusions = "add-exclusion";
        public const string CmdClearGlobalExclusions = "clear-exclusions";
        public const string CmdDeleteGlobalExclusions = "delete-exclusion";
        public const string CmdSetDefaultSettings = "reset-settings";
        public const string CmdShowPlugins = "list-plugins";

        // internal
        public const string CmdHello = "___hello___";
    }
}
