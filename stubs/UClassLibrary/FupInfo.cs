// Stand-in for the UClassLibrary library: FupInfo, one upgrade (.up) file as UFReader read it,
// and the catalog of model codes (see README).
using System;
using System.Collections.Generic;

namespace UClassLibrary
{
    /// <summary>
    /// Result of checking one .up file.
    /// </summary>
    public enum eFupCheck
    {
        NO_ERROR = 0,
        BAD_FILE,           // not a readable zip
        MISSING_HEADER,     // no header.txt
        BAD_HEADER,         // a line is not key=value, no version, or a floor without digits
        NO_TARGET,          // no model in models=
        MISSING_PAYLOAD     // no *_v<version> entry
    }

    public class FupInfo
    {
        // This catalog is the stand-in's own: it holds only the model codes that the program
        // names, each in one plausible device family. Families the program names no model for
        // stay empty.
        public static List<string> Models_ALLADP = new List<string> { "1060.13", "1060.18", "1060.23", "1060.74" };
        public static List<string> Models_ALLCFW = new List<string>();
        public static List<string> Models_ALLCLOCK = new List<string>();
        public static List<string> Models_ALLCM = new List<string>();
        public static List<string> Models_ALLGTW = new List<string> { "1139.3", "1160.3" };
        public static List<string> Models_ALLMCS = new List<string>();
        public static List<string> Models_ALLPACM = new List<string>();
        public static List<string> Models_ALLMIXED = new List<string>();
        public static List<string> Models_ALLPEIP = new List<string>();
        public static List<string> Models_ALLSRV = new List<string> { "1060.1" };
        public static List<string> Models_ALLSWB = new List<string>();
        public static List<string> Models_ALLVDP = new List<string> { "1039.13", "1039.14", "1039.72" };
        public static List<string> Models_ALLULI = new List<string>();

        // The stand-in's choice: the pair that shares descriptor code 262.
        public static List<string> Models_Flexable = new List<string> { "1039.72", "1060.74" };

        // Exactly the models that FWCheckManager.getFirmwareDescriptorCode knows.
        public static List<string> Models_TFTPclient = new List<string> { "1039.13", "1039.14", "1039.72", "1060.13", "1060.18", "1060.23", "1060.74" };

        public FupInfo()
        {
            Pathname = string.Empty;
            Check = eFupCheck.NO_ERROR;
            TargetProducts = new List<string>();
            BaseVersion = string.Empty;
            VersionId = string.Empty;
            FloorVersion = new Version();
            VersionDate = string.Empty;
            RawInfo = string.Empty;
        }

        /// <summary>
        /// The .up file; for a .mup, the .up extracted beside its mup_info_*.dat.
        /// </summary>
        public string Pathname { get; set; }

        public eFupCheck Check { get; set; }

        public List<string> TargetProducts { get; set; }

        public string BaseVersion { get; set; }

        public string VersionId { get; set; }

        /// <summary>
        /// new Version() (0.0) for a regular file.
        /// </summary>
        public Version FloorVersion { get; set; }

        public string VersionDate { get; set; }

        /// <summary>
        /// The header text, shown to the user.
        /// </summary>
        public string RawInfo { get; set; }
    }
}
