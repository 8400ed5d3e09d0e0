/*
 * Supplies user-interface text in English, French or German through one static entry point. Each
 * language class implements iLocalise with fixed string literals. Localise holds one shared
 * iLocalise instance chosen by ChangeCulture and forwards each of its static properties to that
 * instance. Callers must call ChangeCulture before reading any property, because the shared field
 * starts as null and every getter dereferences it. Calling ChangeCulture again replaces the
 * instance, so later reads return the new language.
 */
namespace FenreLix
{
    /// <summary>
    /// This is the contract every language implements. Localise reads only these members, so a new
    /// text must be added here, to each language class, and to a forwarding property in Localise.
    /// </summary>
    public interface iLocalise
    {
        string Loading { get; }
        string downloadingSL { get; }
        string installSL { get; }
        string downloadingCaller { get; }
        string serverName { get; }
        string saveServerName { get; }
        string OK { get; }
        string CANCEL { get; }
    }

    /// <summary>
    /// English text, which is also the fallback that ChangeCulture picks for any culture string
    /// other than the French and German ones.
    /// </summary>
    public class localise_EN : iLocalise
    {
        #region iLocalise Membres

        public string Loading
        {
            get { return "Loading..."; }
        }

        public string downloadingSL
        {
            // Several messages embed a newline, so the text is split into two lines, for example
            // "Downloading" then "Silverlight...".
            get { return "Downloading\nSilverlight..."; }
        }

        public string installSL
        {
            get { return "Installing\nSilverlight..."; }
        }

        public string downloadingCaller
        {
            get { return "Downloading\nSELDAREX Caller..."; }
        }

        public string serverName
        {
            get { return "SELDAREX server name"; }
        }

        public string saveServerName
        {
            get { return "Save server name"; }
        }

        public string OK
        {
            get { return "OK"; }
        }

        public string CANCEL
        {
            get { return "Cancel"; }
        }

        #endregion
    }

    /// <summary>
    /// French text, chosen only for the exact string fr-FR.
    /// </summary>
    public class localise_FR : iLocalise
    {
        #region iLocalise Membres

        public string Loading
        {
            get { return "Chargement..."; }
        }

        public string downloadingSL
        {
            get { return "Téléchargement de\nSilverlight..."; }
        }

        public string installSL
        {
            get { return "Installation de\nSilverlight..."; }
        }
        
        public string downloadingCaller
        {
            get { return "Téléchargement de\nSELDAREX Caller..."; }
        }

        public string serverName
        {
            get { return "Nom du serveur SELDAREX"; }
        }

        public string saveServerName
        {
            get { return "Conserver le nom du serveur"; }
        }
        public string OK
        {
            get { return "OK"; }
        }

         public string CANCEL
        {
            get { return "Annuler"; }
        }

        #endregion
    }

     /// <summary>
     /// German text, chosen only for the exact string de-DE. Some members return the same literals
     /// as localise_EN.
     /// </summary>
     public class localise_DE : iLocalise
    {
        #region iLocalise Membres

        public string Loading
        {
            get { return "Laden..."; }
        }

        public string downloadingSL
        {
            get { return "Herunterladen\nSilverlight..."; }
        }

        public string installSL
        {
            get { return "Installieren von\nSilverlight ..."; }
        }
        
        public string downloadingCaller
        {
            get { return "Herunterladen\nSELDAREX Caller..."; }
        }

        public string serverName
        {
            get { return "SELDAREX server name"; }
        }

        public string saveServerName
        {
            get { return "Save server name"; }
        }

        public string OK
        {
            get { return "OK"; }
        }

         public string CANCEL
        {
            get { return "Cancel"; }
        }

        #endregion
    }

        public class Localise
        {

             /// <summary>
             /// Every static property below reads this field. It is null until ChangeCulture first
             /// runs, so reading any property earlier throws NullReferenceException.
             /// </summary>
             static iLocalise _localise;

            /// <summary>
            /// Uses ordinal, case-sensitive string equality, so "fr-FR" selects French but "fr-fr",
            /// "fr" or null all fall through to English. Each call creates a new instance.
            /// </summary>
            public static void ChangeCulture(string culture)
            {
                if (culture == "fr-FR")
                {
                    _localise = new localise_FR();
                }
                else if (culture == "de-DE")
                {
                     _localise = new localise_DE();
                }
                else
                {   
                    _localise = new localise_EN();
                }
            }
            
            /// <summary>
            /// Returns the matching member of whichever instance ChangeCulture last stored, so the
            /// result can change between reads if the culture is switched.
            /// </summary>
            public static string Loading
            {
                get
                {
                    return _localise.Loading;
                }
            }
            public static string DownloadingSL
            {
                get
                {
                    return _localise.downloadingSL;
                }
            }
            /// <summary>
            /// Exposed as InstallingSL but forwards to the interface member installSL.
            /// </summary>
            public static string InstallingSL
            {
                get
                {
                    return _localise.installSL;
                }
            }
            public static string DownloadingCaller
            {
                get
                {
                    return _localise.downloadingCaller;
                }
            }

            public static string ServerName
            {
                get
                {
                    return _localise.serverName;
                }
            }

            public static string SaveServerName
            {
                get
                {
                    return _localise.saveServerName;
                }
            }

            public static string OK
            {
                get
                {
                    return _localise.OK;
                }
            }

            /// <summary>
            /// Gives Cancel for English and German and Annuler for French.
            /// </summary>
            public static string CANCEL
            {
                get
                {
                    return _localise.CANCEL;
                }
            }
    }
}
