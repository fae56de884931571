/*
 * Holds fixed console values: backspace erase sequences, ANSI bold and italic escape codes, the
 * prompt, a buffer size and the internal-command prefix.
 */
namespace Brilara.Honeypot.Client.Classes
{
    internal static class ClientConstants
    {
        public const string BackKeyTwice = "\b \b";
        public const char ReturnCaret = '\r';
        public const string BackKey = " \b";
        public const string ConsoleBoldBegin = "\u001b[1m";
        /// <summary>
        /// Both end codes reset every attribute, not only bold or italic.
        /// </summary>
        public const string ConsoleBoldEnd = "\u001b[0m";
        public const string ConsoleItalicBegin = "\u001b[3m";
        public const string ConsoleItalicEnd ="\u001b[0m";
        public const string Prompt = "# ";
        public const int CommandBufferSize = 25;
        public const string InternalCommandFlag = "__";
    }
}
