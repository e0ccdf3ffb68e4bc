// Stand-in for the GEmojiSharp package, which is not served here: Emoji.Emojify only, over a
// small table of common GitHub-style short codes.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GEmojiSharp
{
    public static class Emoji
    {
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            ["smile"] = "\U0001F604", ["grinning"] = "\U0001F600", ["wink"] = "\U0001F609",
            ["wave"] = "\U0001F44B", ["thumbsup"] = "\U0001F44D", ["+1"] = "\U0001F44D",
            ["heart"] = "\u2764\uFE0F", ["tada"] = "\U0001F389", ["moneybag"] = "\U0001F4B0",
            ["credit_card"] = "\U0001F4B3", ["bank"] = "\U0001F3E6", ["robot"] = "\U0001F916",
            ["point_right"] = "\U0001F449", ["question"] = "\u2753", ["warning"] = "\u26A0\uFE0F",
            ["white_check_mark"] = "\u2705", ["slightly_smiling_face"] = "\U0001F642",
        };

        /// <summary>
        /// Replaces each known :alias: with its emoji; unknown codes and other text stay as they are.
        /// </summary>
        public static string Emojify(string text)
        {
            return text == null ? null : Regex.Replace(text, @":([a-z0-9_+\-]+):",
                m => Aliases.TryGetValue(m.Groups[1].Value, out var emoji) ? emoji : m.Value);
        }
    }
}
