/*
 * Splits a description string into runs of plain and accented text, using an asterisk as a toggle
 * marker that is dropped from the output. Each run becomes an immutable DescriptionTextPart
 * holding its text and accent flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Ralmelix.AppLogic;
using Ralmelix.Controls;
using Ralmelix.Core;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class DescriptionTextPart
    {
        const char AccentChar = '*';

        public string Text { get; }
        public bool Accent { get; }

        public DescriptionTextPart(string text, bool accent = false)
        {
            this.Text = text;
            this.Accent = accent;
        }

        /// <summary>
        /// Scans once, counting characters since the last asterisk; at each asterisk the pending
        /// run is emitted with the current flag, then the flag flips. For "a *b* c" the parts are
        /// "a " plain, "b" accented and " c" plain; "**" yields no parts, and an unclosed marker,
        /// as in "a*b", leaves "b" accented.
        /// </summary>
        public static DescriptionTextPart[] ParseTextDescription(string description)
        {
            bool accent = false;
            int charsSinceLastChange = 0;
            List<DescriptionTextPart> parts = new List<DescriptionTextPart>();
            for (int pos = 0; pos < description.Length; pos++)
            {
                if (description[pos] == AccentChar)
                {
                    if (charsSinceLastChange > 0)
                        parts.Add(new DescriptionTextPart(description.Substring(pos - charsSinceLastChange, charsSinceLastChange), accent));
                    charsSinceLastChange = 0;
                    accent = !accent;
                }
                else
                {
                    charsSinceLastChange++;
                }
            }
            if (charsSinceLastChange > 0)
                parts.Add(new DescriptionTextPart(description.Substring(description.Length - charsSinceLastChange, charsSinceLastChange), accent));
            return parts.ToArray();
        }
    }
}
