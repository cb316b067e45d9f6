using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralmelix.Core
{
    /// <summary>
    /// ISO 3166-1 alpha-2 countries offered for smart routing and custom servers. Codes are lower
    /// case, as the flag images under Resources/CountryFlags are named.
    /// </summary>
    public static class CountryCatalog
    {
        public class Entry
        {
            public string Code { get; }
            public CountryTier Tier { get; }
            public int SortOrder { get; }

            public Entry(string code, CountryTier tier, int sortOrder)
            {
                Code = code;
                Tier = tier;
                SortOrder = sortOrder;
            }
        }

        // The commonly chosen countries, in the order they are listed.
        private const string PopularCodes = "cn ru ir tr ae us gb de fr nl jp kr hk tw sg";

        private const string OtherCodes =
            "ad af ag ai al am ao aq ar as at au aw ax az ba bb bd be bf bg bh bi bj bl bm bn bo bq br bs bt " +
            "bv bw by bz ca cc cd cf cg ch ci ck cl cm co cr cu cv cw cx cy cz dj dk dm do dz ec ee eg eh er " +
            "es et fi fj fk fm fo ga gd ge gf gg gh gi gl gm gn gp gq gr gs gt gu gw gy hm hn hr ht hu id ie " +
            "il im in io iq is it je jm jo ke kg kh ki km kn kp kw ky kz la lb lc li lk lr ls lt lu lv ly ma " +
            "mc md me mf mg mh mk ml mm mn mo mp mq mr ms mt mu mv mw mx my mz na nc ne nf ng ni no np nr nu " +
            "nz om pa pe pf pg ph pk pl pm pn pr ps pt pw py qa re ro rs rw sa sb sc sd se sh si sj sk sl sm " +
            "sn so sr ss st sv sx sy sz tc td tf tg th tj tk tl tm tn to tt tv tz ua ug um uy uz va vc ve vg " +
            "vi vn vu wf ws ye yt za zm zw";

        public static IReadOnlyList<Entry> Entries { get; } =
            PopularCodes.Split(' ').Select(c => (Code: c, Tier: CountryTier.Popular))
                .Concat(OtherCodes.Split(' ').Select(c => (Code: c, Tier: CountryTier.Other)))
                .Select((e, i) => new Entry(e.Code, e.Tier, i))
                .ToList();

        private static readonly HashSet<string> Codes =
            new HashSet<string>(Entries.Select(e => e.Code), StringComparer.OrdinalIgnoreCase);

        public static bool Contains(string? code) => code != null && Codes.Contains(code);

        /// <summary>
        /// Exactly two ASCII letters, in either case; no surrounding spaces.
        /// </summary>
        public static bool IsValidAlpha2(string? code) =>
            code != null && code.Length == 2 && code.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));

        /// <summary>
        /// Trimmed and lower-cased: " DE " gives "de". Null when the result is not two letters. The
        /// code need not be in the catalog.
        /// </summary>
        public static string? NormalizeAlpha2(string? code)
        {
            var trimmed = code?.Trim();
            return IsValidAlpha2(trimmed) ? trimmed!.ToLowerInvariant() : null;
        }
    }
}
