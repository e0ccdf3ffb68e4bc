/*
 * Writes log text to the console; both methods return the same logger so a banner line and further
 * lines can be chained.
 */
using System;

namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixLogger
    {
        public TalvoNixLogger()
        {
        }

        public TalvoNixLogger LogMessage(string logName, string message)
        {
            Console.WriteLine($"----------------------------------------- [ABE-LOG: {logName}] -----------------------------------------");
            Console.WriteLine(message);
            return this;
        }

        public TalvoNixLogger LogAdditionalMessage(string message)
        {
            Console.WriteLine(message);
            return this;
        }
    }
}
