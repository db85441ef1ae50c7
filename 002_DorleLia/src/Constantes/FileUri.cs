/*
 * Gathers resource paths. Image paths are relative const strings. The file-system paths are
 * readonly statics, built once by the type initializer from the user's roaming AppData folder or
 * from the entry assembly's folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace DorleLia.Constantes
{
    public static class FileUri
    {
        /// <summary>
        /// Const strings are copied into any assembly that references them, so a changed value only
        /// reaches other assemblies after they are rebuilt.
        /// </summary>
        public const string IMAGE_CLOSE = "Resources/close_app.png";
        public const string IMAGE_CLOSE_HOVER = "Resources/close_app_hover.png";

        public const string IMAGE_TRANSFER_DIRECT = "Resources/transfer_direct.png";
        public const string IMAGE_TRANSFER_DIRECT_HOVER = "Resources/transfer_direct_over.png";

        public const string IMAGE_TRANSFER = "Resources/transfer.png";
        public const string IMAGE_TRANSFER_HOVER = "Resources/transfer_over.png";

        public const string IMAGE_ANSWER_AFTER_TRANSFER = "Resources/answered_after_transfer.png";
        public const string IMAGE_ANSWER_AFTER_TRANSFER_HOVER = "Resources/answered_after_transfer_hover.png";

        public const string IMAGE_HOLD_AFTER_TRANSFER = "Resources/onhold_after_transfer.png";
        public const string IMAGE_HOLD_AFTER_TRANSFER_HOVER = "Resources/onhold_after_transfer_hover.png";
        public const string IMAGE_MINIMIZE = "Resources/minimize_app.png";
        public const string IMAGE_HANGUP_HOVER = "Resources/mini_hangup_hover.png";
        public const string IMAGE_HANGUP = "Resources/mini_hangup.png";

        public const string IMAGE_ANSWER = "Resources/mini_callbtn.png";
        public const string IMAGE_ANSWER_HOVER = "Resources/mini_callbtn_hover.png";
        public const string IMAGE_MINIMIZE_HOVER = "Resources/minimize_app_hover.png";
        /// <summary>
        /// CONFIG_DIR ends with a backslash but LOG_DIR does not, so code appending a file name to
        /// LOG_DIR must add the separator itself.
        /// </summary>
        public static readonly string CONFIG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Dorrivel\\";
        public static readonly string LOG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Dorrivel\\logs";
        public static readonly string CONFIG_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Dorrivel\\config.xml";
        /// <summary>
        /// The date is read once, when the class initializes, so a process running past midnight
        /// keeps using the earlier day's name. Single-digit day and month values are not
        /// zero-padded.
        /// </summary>
        public static readonly string LOG_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Dorrivel\\logs\\logs_app_" + DateTime.Now.Day + "-" + DateTime.Now.Month + "-" + DateTime.Now.Year + ".txt";
        /// <summary>
        /// Unlike LOG_FILE, this name carries no date and no extension.
        /// </summary>
        public static readonly string LOG_STATS_FILE = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Dorrivel\\logs\\logs_stats";

        /// <summary>
        /// The sound files are looked up in a Resources folder beside the entry executable, not
        /// under AppData.
        /// </summary>
        public static readonly string RINGING_SOUND = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Resources\\sonnerie.wav";
        public static readonly string RINGING_SOUND_LOWER = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Resources\\sonnerie_low.wav";
        public static readonly string DTMF_BIP = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Resources\\bip_dtmf.wav";
        public static readonly string BIP_CLOSE_CALL = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Resources\\bip_close_call.wav";
    }
}
