// Stand-in for the UClassLibrary library: UFReader, the reader of upgrade files (.up, .mup)
// (see README).
//
// The upgrade file format is the stand-in's own:
// - A .up file is a zip archive without password. At its root it holds:
//   - header.txt, UTF-8 text, one key=value a line (blank lines skipped, other keys ignored):
//       version=<VersionId>                 required
//       base=<BaseVersion>                  optional
//       floor=<floor version>               empty or absent for a regular file
//       date=<VersionDate>                  optional
//       models=<model>,<model>,...          at least one model code
//   - the payload, an entry named <anything>_v<VersionId>: a zip archive protected with the
//     password that FWCheckManager.SpecialFupTransform passes to Utils.ZipExtract, holding
//     info.dat, cramfs.little and zImage. The reader only checks that the entry is there.
// - A .mup file is a zip archive without password holding .up files and one mup_info_*.dat at
//   its root. It is extracted into <extraction folder>\<.mup name without extension>, and each
//   .up there is read as above.
// A .up with a missing or malformed header or no payload gives a FupInfo whose Check is not
// NO_ERROR; a file that does not exist or is not a readable zip gives a failed eUFResult.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;

namespace UClassLibrary
{
    public enum eUFResult
    {
        NO_ERROR = 0,
        FILE_NOT_FOUND,
        BAD_FORMAT,
        EXTRACTION_ERROR
    }

    public delegate void UFReadCompletedEventHandler(object sender, eUFResult result);

    public class UFReader
    {
        private const string HeaderEntry = "header.txt";

        private readonly string m_extractionDir;

        public UFReader(string extractionDir)
        {
            m_extractionDir = extractionDir;
            LoadedFup = new List<FupInfo>();
            InputFile = string.Empty;
        }

        /// <summary>
        /// The .up files read, one entry each, failed ones included.
        /// </summary>
        public List<FupInfo> LoadedFup { get; private set; }

        /// <summary>
        /// The path given to ReadAsync.
        /// </summary>
        public string InputFile { get; private set; }

        /// <summary>
        /// Reads path on a background thread, reports to progress, then calls completed with this
        /// reader as sender.
        /// </summary>
        public void ReadAsync(string path, PhaseProgressNotifier progress, UFReadCompletedEventHandler completed)
        {
            Thread thread = new Thread(() =>
            {
                eUFResult result;
                try
                {
                    result = Read(path, progress);
                }
                catch (Exception ex)
                {
                    Utils.LogException(ex);
                    result = eUFResult.BAD_FORMAT;
                }

                if (completed != null)
                    completed(this, result);
            });
            thread.IsBackground = true;
            thread.Name = "UFReader";
            thread.Start();
        }

        private eUFResult Read(string path, PhaseProgressNotifier progress)
        {
            InputFile = path;
            LoadedFup = new List<FupInfo>();
            SetProgress(progress, 0);
            // The caller also works in the folder it gives (and in its parent), whatever is read.
            Directory.CreateDirectory(m_extractionDir);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return eUFResult.FILE_NOT_FOUND;

            path = Path.GetFullPath(path);
            if (Path.GetExtension(path).Equals(".mup", StringComparison.OrdinalIgnoreCase))
                return ReadMup(path, progress);

            FupInfo info = ReadUp(path);
            if (info.Check == eFupCheck.BAD_FILE)
                return eUFResult.BAD_FORMAT;

            LoadedFup.Add(info);
            SetProgress(progress, 100);
            return eUFResult.NO_ERROR;
        }

        private eUFResult ReadMup(string path, PhaseProgressNotifier progress)
        {
            if (!ZipFile.IsZipFile(path, true))
                return eUFResult.BAD_FORMAT;

            string dir = Path.Combine(m_extractionDir, Path.GetFileNameWithoutExtension(path));
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);

            if (!Utils.ZipExtract(path, dir, ""))
                return eUFResult.EXTRACTION_ERROR;
            SetProgress(progress, 40);

            List<string> ups = Directory.GetFiles(dir)
                .Where(f => Path.GetExtension(f).Equals(".up", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
            for (int i = 0; i < ups.Count; i++)
            {
                LoadedFup.Add(ReadUp(ups[i]));
                SetProgress(progress, (ulong)(40 + 60 * (i + 1) / ups.Count));
            }

            SetProgress(progress, 100);
            return eUFResult.NO_ERROR;
        }

        private static FupInfo ReadUp(string path)
        {
            FupInfo info = new FupInfo();
            info.Pathname = path;

            try
            {
                using (ZipFile zip = ZipFile.Read(path))
                {
                    ZipEntry header = zip.Entries.FirstOrDefault(e => !e.IsDirectory && e.FileName.Equals(HeaderEntry, StringComparison.OrdinalIgnoreCase));
                    if (header == null)
                    {
                        info.Check = eFupCheck.MISSING_HEADER;
                        return info;
                    }

                    using (StreamReader reader = new StreamReader(header.OpenReader()))
                    {
                        info.RawInfo = reader.ReadToEnd().Trim();
                    }

                    info.Check = ParseHeader(info);
                    if (info.Check != eFupCheck.NO_ERROR)
                        return info;

                    string payloadSuffix = "_v" + info.VersionId;
                    if (!zip.Entries.Any(e => !e.IsDirectory && !e.FileName.Contains("/") && e.FileName.EndsWith(payloadSuffix, StringComparison.OrdinalIgnoreCase)))
                        info.Check = eFupCheck.MISSING_PAYLOAD;
                }
            }
            catch (Exception ex)
            {
                Utils.LogV("Upgrade file " + path + " unreadable: " + ex.Message);
                info.Check = eFupCheck.BAD_FILE;
            }
            return info;
        }

        private static eFupCheck ParseHeader(FupInfo info)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in info.RawInfo.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                    continue;

                int eq = line.IndexOf('=');
                if (eq <= 0)
                    return eFupCheck.BAD_HEADER;

                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            string value;
            if (!values.TryGetValue("version", out value) || value.Length == 0)
                return eFupCheck.BAD_HEADER;
            info.VersionId = value;

            if (values.TryGetValue("base", out value))
                info.BaseVersion = value;

            if (values.TryGetValue("date", out value))
                info.VersionDate = value;

            if (values.TryGetValue("floor", out value) && value.Length > 0)
            {
                info.FloorVersion = Utils.ParseBelbedexVersion(value);
                if (info.FloorVersion == new Version())
                    return eFupCheck.BAD_HEADER;
            }

            if (values.TryGetValue("models", out value))
            {
                info.TargetProducts = value.Split(',').Select(m => m.Trim()).Where(m => m.Length > 0).Distinct().ToList();
            }
            if (info.TargetProducts.Count == 0)
                return eFupCheck.NO_TARGET;

            return eFupCheck.NO_ERROR;
        }

        private static void SetProgress(PhaseProgressNotifier progress, ulong value)
        {
            if (progress != null)
                progress.PhaseProgress = value;
        }
    }
}
