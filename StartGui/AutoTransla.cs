namespace StartGui
{
    /// <summary>
    /// Maps a fixed set of English UI captions to French, Dutch or German by exact string match,
    /// with the language chosen through the shared Langue setting.
    /// </summary>
    internal static class AutoTransla
    {
        /// <summary>
        /// Language code read by Translate on every call. "F", "N" and "D" select a table, and any
        /// other value, including the default "E", leaves text in English. Because it is a mutable
        /// static, changing it affects all later calls.
        /// </summary>
        internal static string Langue = "E";
        
        /// <summary>
        /// Compares s with six known captions using ordinal, case-sensitive equality. For example,
        /// Translate("Next") with Langue "N" gives "Volgende", but "next" is not matched.
        /// </summary>
        internal static string Translate(string s)
        {
            // Each language branch returns only on a match, so unmatched strings fall through to
            // the final return.
            if (Langue == "F") 
            {
                if (s == "The components are ready to be installed...")
                {
                    return "Les composants sont prêt à être installés...";
                }
                else if (s == "Update has been achieved !")
                {
                    return "Mise à jour terminée !";
                }
                else if (s == "Cancel")
                {
                    return "Annuler";
                }
                else if (s == "Previous")
                {
                    return "Précédent";
                }
                else if (s == "Next")
                {
                    return "Suivant";
                }
                else if (s == "Close")
                {
                    return "Fermer";
                }
            } else if (Langue == "N")
            {
                if (s == "The components are ready to be installed...")
                {
                    return "De componenten zijn klaar voor de installatie...";
                }
                else if (s == "Update has been achieved !")
                {
                    return "Update is afgelopen !";
                }
                else if (s == "Cancel")
                {
                    return "Annuleren";
                }
                else if (s == "Previous")
                {
                    return "Vorige";
                }
                else if (s == "Next")
                {
                    return "Volgende";
                }
                else if (s == "Close")
                {
                    return "Sluiten";
                }
            }
            else if (Langue == "D")
            {
                if (s == "The components are ready to be installed...")
                {
                    return "Die Komponenten können jetzt installiert werden...";
                }
                else if (s == "Update has been achieved !")
                {
                    return "Aktualisierung beendet !";
                }
                else if (s == "Cancel")
                {
                    return "Annullieren";
                }
                else if (s == "Previous")
                {
                    return "Zurück";
                }
                else if (s == "Next")
                {
                    return "Nächste";
                }
                else if (s == "Close")
                {
                    return "Schließen";
                }
            }
            // Fallback for unknown languages, unlisted captions and null input. Null comes back as
            // null, because == on strings does not throw.
            return s;
        }
    }
}
