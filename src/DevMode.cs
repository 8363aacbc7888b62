/*
 * Defines the device mode identifiers as string constants and maps each one to a readable label.
 */
using System.Collections.Generic;

namespace DorroVan
{
    public class DevMode
    {
        public const string IPERVOICE = "ipervoice" ;
        public const string SMART = "smart" ;
        public const string SIP_STANDARD = "sip-standard" ;
        public const string USER_CHOICE = "user-choice" ;
        public const string KIT_VILLA = "smart_familykit" ;

        /// <summary>
        /// Keyed by the constants above; the indexer throws KeyNotFoundException for any other
        /// identifier, and the static dictionary is shared and writable by all callers.
        /// </summary>
        public static Dictionary<string, string> dict_deviceMode = new Dictionary<string, string>() 
        {
            { IPERVOICE, "QuanoRenVoice" },
            { SMART, "QuanoRenCom" },
            { SIP_STANDARD, "Sip Standard" },
            { USER_CHOICE, "User Choice" },
            { KIT_VILLA, "Kit Villa" }
        };
    }
}
