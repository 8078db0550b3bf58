/*
 * Asks the native GetDiskFreeSpaceEx in coredll for the free and total byte counts of the volume
 * holding a directory, and returns the three counts together in one struct.
 */
using System;
using System.Runtime.InteropServices;

namespace MISANIX
{
    internal class SpaceData
    {
        public struct DiskFreeSpace
        {
            public long TotalFreeBytes;
            public long TotalBytes;
            public long FreeBytesAvailable;
        }

        [DllImport("coredll", EntryPoint = "GetDiskFreeSpaceEx")]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, ref long freeBytesAvailable, ref long
                                                                            totalBytes, ref long totalFreeBytes);

        public static DiskFreeSpace GetDiskFreeSpace(String directoryName)
        {
            DiskFreeSpace diskSpace = new DiskFreeSpace();
            // Each field is passed by reference by name, so the native argument order, not the
            // struct's field order, decides which count fills which field.
            GetDiskFreeSpaceEx(directoryName, ref diskSpace.FreeBytesAvailable, ref diskSpace.TotalBytes, ref
                                                                              diskSpace.TotalFreeBytes);
            return diskSpace;
        }
    }
}
