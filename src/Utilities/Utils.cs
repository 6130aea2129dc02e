using System;
using System.IO;

using Melsatia.Settings;

namespace Melsatia.Utilities
{
    public class Utils
    {
        public const int MB = 1024 * 1024;

        /// <summary>
        /// True when the drive (the mount on Unix) that holds the path has more than the given
        /// number of bytes free. A null or empty path means the settings' data path.
        /// </summary>
        public static bool CheckFreeStorageOnMelsatiaDataDrive(long bytes, string path)
        {
            if (path == null || path.Length == 0)
            {
                path = MelsatiaAppSettings.Instance.AbsDataPath;
            }
            string fullPath = Path.GetFullPath(path);

            // The drive is the one with the longest root that the path starts with.
            DriveInfo drive = null;
            foreach (DriveInfo candidate in DriveInfo.GetDrives())
            {
                string root = candidate.RootDirectory.FullName;
                string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
                if ((fullPath == root || fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    && (drive == null || root.Length > drive.RootDirectory.FullName.Length))
                {
                    drive = candidate;
                }
            }
            return drive != null && drive.AvailableFreeSpace > bytes;
        }
    }
}
