/*
 * Maps texts and service states to display strings in the language held by a shared static field,
 * which is read from the operating system when the class is first used. Both Translate overloads
 * branch on that field and handle English, French and Spanish. The string overload looks the input
 * up in a table of key strings fetched from StringDecoder by offset, and returns the matching
 * translation or the input unchanged. The status overload does the same for five
 * ServiceControllerStatus values and falls back to the lower-cased enum name for the rest.
 */
namespace Localization {
    using System;
    using System.ServiceProcess;
    using TorlevikApi;

    /// <summary>
    /// Keeps no state other than CurrentLanguage, so every caller shares one language and a change
    /// to that field affects all later calls.
    /// </summary>
    internal static class ServiceStatusText
{
    /// <summary>
    /// Set by the static initializer before the class is first used. The field is not readonly, so
    /// other code may overwrite it. A value other than Eng, Fra or Esp makes the string overload
    /// return its input untouched and the status overload use its last, language-neutral table.
    /// </summary>
    internal static TorlevikApi.ApiLangues CurrentLanguage = TorlevikApi.Api.OsLanguage();

    /// <summary>
    /// Walks the branch for the current language from top to bottom and returns on the first match,
    /// so if two keys decoded to the same string, only the earlier line would ever apply. The ==
    /// test is ordinal and case-sensitive, so text that differs only in case or spacing falls
    /// through to the final return. Keys and results are decoded again on every comparison, so a
    /// miss runs all forty-four checks of the branch.
    /// </summary>
    internal static string Translate(string text)
    {
        // The three branches test the same key offsets in the same order and differ only in the
        // result offsets. A new text therefore needs a line in each branch to be translated in
        // every language.
        if (CurrentLanguage == TorlevikApi.ApiLangues.Eng)
        {
            // Key offset 1 yields a separate English result here, whereas the French branch hands
            // back the key string itself.
            if (text == StringDecoder.Decode(1)) return StringDecoder.Decode(26);
            if (text == StringDecoder.Decode(65)) return StringDecoder.Decode(102);
            if (text == StringDecoder.Decode(141)) return StringDecoder.Decode(184);
            if (text == StringDecoder.Decode(231)) return StringDecoder.Decode(258);
            if (text == StringDecoder.Decode(291)) return StringDecoder.Decode(316);
            if (text == StringDecoder.Decode(347)) return StringDecoder.Decode(374);
            if (text == StringDecoder.Decode(405)) return StringDecoder.Decode(422);
            if (text == StringDecoder.Decode(447)) return StringDecoder.Decode(486);
            if (text == StringDecoder.Decode(525)) return StringDecoder.Decode(558);
            if (text == StringDecoder.Decode(593)) return StringDecoder.Decode(626);
            if (text == StringDecoder.Decode(667)) return StringDecoder.Decode(676);
            if (text == StringDecoder.Decode(691)) return StringDecoder.Decode(766);
            if (text == StringDecoder.Decode(861)) return StringDecoder.Decode(882);
            if (text == StringDecoder.Decode(911)) return StringDecoder.Decode(986);
            if (text == StringDecoder.Decode(1081)) return StringDecoder.Decode(1154);
            if (text == StringDecoder.Decode(1247)) return StringDecoder.Decode(1300);
            if (text == StringDecoder.Decode(1349)) return StringDecoder.Decode(1378);
            if (text == StringDecoder.Decode(1411)) return StringDecoder.Decode(1524);
            if (text == StringDecoder.Decode(1651)) return StringDecoder.Decode(1772);
            if (text == StringDecoder.Decode(1912)) return StringDecoder.Decode(1969);
            if (text == StringDecoder.Decode(2022)) return StringDecoder.Decode(2067);
            if (text == StringDecoder.Decode(2118)) return StringDecoder.Decode(2163);
            if (text == StringDecoder.Decode(2216)) return StringDecoder.Decode(2271);
            if (text == StringDecoder.Decode(2316)) return StringDecoder.Decode(2353);
            if (text == StringDecoder.Decode(2392)) return StringDecoder.Decode(2497);
            if (text == StringDecoder.Decode(2596)) return StringDecoder.Decode(2709);
            if (text == StringDecoder.Decode(2820)) return StringDecoder.Decode(2865);
            if (text == StringDecoder.Decode(2920)) return StringDecoder.Decode(2949);
            if (text == StringDecoder.Decode(2984)) return StringDecoder.Decode(3118);
            if (text == StringDecoder.Decode(3264)) return StringDecoder.Decode(3283);
            // Handles text that starts with the key at 3264 and carries more characters after it.
            // The result is the translated prefix plus everything from index 9 onward, so exactly
            // nine leading characters are dropped whatever the decoded key's length. For a
            // 12-character text, characters 9 to 11 are appended. The exact test on the line above
            // catches the bare key first. A null text passes every == test but throws
            // NullReferenceException here. StartsWith with one string argument compares by the
            // current culture, unlike the ordinal == tests.
            if (text.StartsWith(StringDecoder.Decode(3264))) return StringDecoder.Decode(3283) + text.Substring(9);
            if (text == StringDecoder.Decode(3304)) return StringDecoder.Decode(3323);
            if (text == StringDecoder.Decode(3342)) return StringDecoder.Decode(3357);
            if (text == StringDecoder.Decode(3370)) return StringDecoder.Decode(3459);
            if (text == StringDecoder.Decode(3526)) return StringDecoder.Decode(3539);
            if (text == StringDecoder.Decode(3554)) return StringDecoder.Decode(3571);
            if (text == StringDecoder.Decode(3590)) return StringDecoder.Decode(3599);
            if (text == StringDecoder.Decode(3614)) return StringDecoder.Decode(3703);
            if (text == StringDecoder.Decode(3788)) return StringDecoder.Decode(3875);
            if (text == StringDecoder.Decode(3964)) return StringDecoder.Decode(4027);
            if (text == StringDecoder.Decode(4090)) return StringDecoder.Decode(4185);
            if (text == StringDecoder.Decode(4282)) return StringDecoder.Decode(4335);
            if (text == StringDecoder.Decode(4380)) return StringDecoder.Decode(4391);
            if (text == StringDecoder.Decode(4404)) return StringDecoder.Decode(4529);
        }
        else if (CurrentLanguage == TorlevikApi.ApiLangues.Fra)
        {
            // Offsets 1 and 861 map to themselves in this branch, so in French those two texts
            // come back equal to the input.
            if (text == StringDecoder.Decode(1)) return StringDecoder.Decode(1);
            if (text == StringDecoder.Decode(65)) return StringDecoder.Decode(4687);
            if (text == StringDecoder.Decode(141)) return StringDecoder.Decode(4738);
            if (text == StringDecoder.Decode(231)) return StringDecoder.Decode(4791);
            if (text == StringDecoder.Decode(291)) return StringDecoder.Decode(4826);
            if (text == StringDecoder.Decode(347)) return StringDecoder.Decode(4857);
            if (text == StringDecoder.Decode(405)) return StringDecoder.Decode(4880);
            if (text == StringDecoder.Decode(447)) return StringDecoder.Decode(4895);
            if (text == StringDecoder.Decode(525)) return StringDecoder.Decode(4936);
            if (text == StringDecoder.Decode(593)) return StringDecoder.Decode(4973);
            if (text == StringDecoder.Decode(667)) return StringDecoder.Decode(5004);
            if (text == StringDecoder.Decode(691)) return StringDecoder.Decode(5023);
            if (text == StringDecoder.Decode(861)) return StringDecoder.Decode(861);
            if (text == StringDecoder.Decode(911)) return StringDecoder.Decode(5102);
            if (text == StringDecoder.Decode(1081)) return StringDecoder.Decode(5191);
            if (text == StringDecoder.Decode(1247)) return StringDecoder.Decode(5274);
            if (text == StringDecoder.Decode(1349)) return StringDecoder.Decode(5315);
            if (text == StringDecoder.Decode(1411)) return StringDecoder.Decode(5348);
            if (text == StringDecoder.Decode(1651)) return StringDecoder.Decode(5453);
            if (text == StringDecoder.Decode(1912)) return StringDecoder.Decode(5568);
            if (text == StringDecoder.Decode(2022)) return StringDecoder.Decode(5609);
            if (text == StringDecoder.Decode(2118)) return StringDecoder.Decode(5650);
            if (text == StringDecoder.Decode(2216)) return StringDecoder.Decode(5715);
            if (text == StringDecoder.Decode(2316)) return StringDecoder.Decode(5776);
            if (text == StringDecoder.Decode(2392)) return StringDecoder.Decode(5815);
            if (text == StringDecoder.Decode(2596)) return StringDecoder.Decode(5916);
            if (text == StringDecoder.Decode(2820)) return StringDecoder.Decode(6027);
            if (text == StringDecoder.Decode(2920)) return StringDecoder.Decode(6074);
            if (text == StringDecoder.Decode(2984)) return StringDecoder.Decode(6103);
            if (text == StringDecoder.Decode(3264)) return StringDecoder.Decode(6259);
            // French form of the prefix rule: the translated prefix replaces the first nine
            // characters of text, and the remainder is kept as is.
            if (text.StartsWith(StringDecoder.Decode(3264))) return StringDecoder.Decode(6259) + text.Substring(9);
            if (text == StringDecoder.Decode(3304)) return StringDecoder.Decode(6276);
            if (text == StringDecoder.Decode(3342)) return StringDecoder.Decode(6297);
            if (text == StringDecoder.Decode(3370)) return StringDecoder.Decode(6316);
            if (text == StringDecoder.Decode(3526)) return StringDecoder.Decode(6385);
            if (text == StringDecoder.Decode(3554)) return StringDecoder.Decode(6404);
            if (text == StringDecoder.Decode(3590)) return StringDecoder.Decode(6417);
            if (text == StringDecoder.Decode(3614)) return StringDecoder.Decode(6434);
            if (text == StringDecoder.Decode(3788)) return StringDecoder.Decode(6519);
            if (text == StringDecoder.Decode(3964)) return StringDecoder.Decode(6616);
            if (text == StringDecoder.Decode(4090)) return StringDecoder.Decode(6677);
            if (text == StringDecoder.Decode(4282)) return StringDecoder.Decode(6770);
            if (text == StringDecoder.Decode(4380)) return StringDecoder.Decode(6813);
            if (text == StringDecoder.Decode(4404)) return StringDecoder.Decode(6828);
        }
        else if (CurrentLanguage == TorlevikApi.ApiLangues.Esp)
        {
            // Spanish table, using the same keys as the two branches above.
            if (text == StringDecoder.Decode(1)) return StringDecoder.Decode(6966);
            if (text == StringDecoder.Decode(65)) return StringDecoder.Decode(7005);
            if (text == StringDecoder.Decode(141)) return StringDecoder.Decode(7040);
            if (text == StringDecoder.Decode(231)) return StringDecoder.Decode(7093);
            if (text == StringDecoder.Decode(291)) return StringDecoder.Decode(7122);
            // French and Spanish share the result at 4857 for key 347, and the one at 6404 for key
            // 3554. Editing either decoded string changes both languages at once.
            if (text == StringDecoder.Decode(347)) return StringDecoder.Decode(4857);
            if (text == StringDecoder.Decode(405)) return StringDecoder.Decode(7153);
            if (text == StringDecoder.Decode(447)) return StringDecoder.Decode(7168);
            if (text == StringDecoder.Decode(525)) return StringDecoder.Decode(7209);
            if (text == StringDecoder.Decode(593)) return StringDecoder.Decode(7244);
            if (text == StringDecoder.Decode(667)) return StringDecoder.Decode(7287);
            if (text == StringDecoder.Decode(691)) return StringDecoder.Decode(7302);
            if (text == StringDecoder.Decode(861)) return StringDecoder.Decode(7371);
            if (text == StringDecoder.Decode(911)) return StringDecoder.Decode(7400);
            if (text == StringDecoder.Decode(1081)) return StringDecoder.Decode(7503);
            if (text == StringDecoder.Decode(1247)) return StringDecoder.Decode(7600);
            if (text == StringDecoder.Decode(1349)) return StringDecoder.Decode(7663);
            if (text == StringDecoder.Decode(1411)) return StringDecoder.Decode(7702);
            if (text == StringDecoder.Decode(1651)) return StringDecoder.Decode(7834);
            if (text == StringDecoder.Decode(1912)) return StringDecoder.Decode(7978);
            if (text == StringDecoder.Decode(2022)) return StringDecoder.Decode(8027);
            if (text == StringDecoder.Decode(2118)) return StringDecoder.Decode(8080);
            if (text == StringDecoder.Decode(2216)) return StringDecoder.Decode(8133);
            if (text == StringDecoder.Decode(2316)) return StringDecoder.Decode(8190);
            if (text == StringDecoder.Decode(2392)) return StringDecoder.Decode(8227);
            if (text == StringDecoder.Decode(2596)) return StringDecoder.Decode(8324);
            if (text == StringDecoder.Decode(2820)) return StringDecoder.Decode(8433);
            if (text == StringDecoder.Decode(2920)) return StringDecoder.Decode(8488);
            if (text == StringDecoder.Decode(2984)) return StringDecoder.Decode(8525);
            if (text == StringDecoder.Decode(3264)) return StringDecoder.Decode(8673);
            // Spanish form of the prefix rule, with the same nine-character cut and the same null
            // behaviour as in the English branch.
            if (text.StartsWith(StringDecoder.Decode(3264))) return StringDecoder.Decode(8673) + text.Substring(9);
            if (text == StringDecoder.Decode(3304)) return StringDecoder.Decode(8690);
            if (text == StringDecoder.Decode(3342)) return StringDecoder.Decode(8711);
            if (text == StringDecoder.Decode(3370)) return StringDecoder.Decode(8732);
            if (text == StringDecoder.Decode(3526)) return StringDecoder.Decode(8813);
            if (text == StringDecoder.Decode(3554)) return StringDecoder.Decode(6404);
            if (text == StringDecoder.Decode(3590)) return StringDecoder.Decode(8836);
            if (text == StringDecoder.Decode(3614)) return StringDecoder.Decode(8851);
            if (text == StringDecoder.Decode(3788)) return StringDecoder.Decode(8938);
            if (text == StringDecoder.Decode(3964)) return StringDecoder.Decode(9039);
            if (text == StringDecoder.Decode(4090)) return StringDecoder.Decode(9108);
            if (text == StringDecoder.Decode(4282)) return StringDecoder.Decode(9221);
            if (text == StringDecoder.Decode(4380)) return StringDecoder.Decode(9270);
            if (text == StringDecoder.Decode(4404)) return StringDecoder.Decode(9289);
        }
        // Reached when no key matched, or when the language is none of the three. The input is
        // returned as given, and a null input under another language comes back as null.
        return text;
    }

    /// <summary>
    /// Gives five states (Paused, Running, Stopped, StartPending and StopPending) a decoded label
    /// for each language. ContinuePending and PausePending fall back to the lower-cased enum name,
    /// so PausePending becomes "pausepending". Unlike the string overload, a language outside the
    /// three still gets labels, from the final table, rather than raw input.
    /// </summary>
    internal static string Translate(ServiceControllerStatus status)
    {
        // Each language block ends with its own return, so control reaches the default table only
        // when no language matched.
        if (CurrentLanguage == TorlevikApi.ApiLangues.Eng)
        {
            if (status == ServiceControllerStatus.Paused) return StringDecoder.Decode(9449);
            if (status == ServiceControllerStatus.Running) return StringDecoder.Decode(9466);
            if (status == ServiceControllerStatus.Stopped) return StringDecoder.Decode(9481);
            if (status == ServiceControllerStatus.StartPending) return StringDecoder.Decode(9494);
            if (status == ServiceControllerStatus.StopPending) return StringDecoder.Decode(9541);
            // A value outside the enum, such as (ServiceControllerStatus)99, has no name and
            // prints as its number, giving "99". ToLower uses the current culture.
            return status.ToString().ToLower();
        }
        else if (CurrentLanguage == TorlevikApi.ApiLangues.Fra)
        {
            if (status == ServiceControllerStatus.Paused) return StringDecoder.Decode(9578);
            if (status == ServiceControllerStatus.Running) return StringDecoder.Decode(9597);
            if (status == ServiceControllerStatus.Stopped) return StringDecoder.Decode(9616);
            if (status == ServiceControllerStatus.StartPending) return StringDecoder.Decode(9631);
            if (status == ServiceControllerStatus.StopPending) return StringDecoder.Decode(9672);
            // Same fallback as in the English block, so the two pending states without a label
            // stay in lower-case English names under French as well.
            return status.ToString().ToLower();
        }
        else if (CurrentLanguage == TorlevikApi.ApiLangues.Esp)
        {
            if (status == ServiceControllerStatus.Paused) return StringDecoder.Decode(9711);
            if (status == ServiceControllerStatus.Running) return StringDecoder.Decode(9732);
            if (status == ServiceControllerStatus.Stopped) return StringDecoder.Decode(9751);
            if (status == ServiceControllerStatus.StartPending) return StringDecoder.Decode(9772);
            if (status == ServiceControllerStatus.StopPending) return StringDecoder.Decode(9805);
            // Spanish uses the same fallback, and these labels come from their own offsets,
            // distinct from the French and English ones.
            return status.ToString().ToLower();
        }
        // Default labels used when CurrentLanguage is none of Eng, Fra or Esp. Their five offsets
        // differ from all three language tables, so they can be edited without touching those
        // languages.
        if (status == ServiceControllerStatus.Paused) return StringDecoder.Decode(9844);
        if (status == ServiceControllerStatus.Running) return StringDecoder.Decode(9857);
        if (status == ServiceControllerStatus.Stopped) return StringDecoder.Decode(9872);
        if (status == ServiceControllerStatus.StartPending) return StringDecoder.Decode(9887);
        if (status == ServiceControllerStatus.StopPending) return StringDecoder.Decode(9914);
        // Final fallback for unlabelled states under a language outside the three. It works like
        // the per-language fallbacks above.
        return status.ToString().ToLower();
    }
    }
}
