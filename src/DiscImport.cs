/*
 * Copies the files of a disc image into a new folder, but only after checking that the image holds
 * one specific executable. Extract tries a fixed list of partition starts and reads a header
 * sector 0x10000 bytes into each one. When that header carries the magic string, ScanDirectory
 * walks the directory tables and collects each file's relative path, absolute offset and length.
 * MatchesExecutable then compares default.xex with a fixed SHA-256. WriteFiles streams every file
 * into a hidden staging folder, which is moved to the destination only after all writes succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DefJamIconLauncher
{
    internal sealed class DiscImport
    {
        /// <summary>
        /// Uppercase hex without separators, matched by exact string equality in MatchesExecutable.
        /// </summary>
        internal const string SupportedExecutable = "EE5DFF0206136687A9F0C7100397524C31E1501AAC2AA45A0ED727CE20ED682E";
        /// <summary>
        /// Sector numbers are multiplied by this, so sector 10 lands 20480 bytes past the partition
        /// start.
        /// </summary>
        private const int SectorSize = 2048;
        private const string Magic = "MICROSOFT*XBOX*MEDIA";
        /// <summary>
        /// Every read sets Position before reading, so no call depends on where an earlier read
        /// stopped.
        /// </summary>
        private readonly FileStream image;
        /// <summary>
        /// Offset adds this to every sector, and CheckRange rejects anything before it.
        /// </summary>
        private readonly long partition;
        /// <summary>
        /// Reused copy buffer, so large files are streamed in 1 MiB chunks instead of being loaded
        /// whole.
        /// </summary>
        private readonly byte[] buffer = new byte[1024 * 1024];
        /// <summary>
        /// Table offsets already scanned; seeing one again is treated as a cycle and rejected.
        /// </summary>
        private readonly HashSet<long> directories = new HashSet<long>();

        private DiscImport(FileStream image, long partition)
        {
            this.image = image;
            this.partition = partition;
        }

        /// <summary>
        /// Refuses an existing destination, so nothing already there is overwritten or merged.
        /// </summary>
        internal static void Extract(string iso, string destination, Action<int> reportProgress)
        {
            if (Directory.Exists(destination))
                throw new IOException("The destination already exists. Choose a fresh folder.");
            string parent = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(parent);
            // The staging folder sits beside the destination, so Directory.Move stays on the same
            // volume.
            string staging = Path.Combine(parent, ".icon-import-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (FileStream image = File.OpenRead(iso))
                {
                    // The first start whose header has the magic string is used, and later starts
                    // are never examined.
                    long[] starts = { 0, 0xfd90000, 0x2080000, 0x18300000 };
                    foreach (long start in starts)
                    {
                        long volume = start + 0x10000;
                        // Skips starts whose header sector would lie past the end of a smaller
                        // image.
                        if (volume + SectorSize > image.Length)
                            continue;
                        DiscImport disc = new DiscImport(image, start);
                        byte[] header = disc.Read(volume, SectorSize);
                        if (Encoding.ASCII.GetString(header, 0, Magic.Length) != Magic)
                            continue;
                        // Bytes 20–23 give the sector of the root directory table and bytes 24–27
                        // give its size.
                        uint sector = BitConverter.ToUInt32(header, 20);
                        uint length = BitConverter.ToUInt32(header, 24);
                        List<DiscFile> files = new List<DiscFile>();
                        disc.ScanDirectory(sector, length, "", 0, files);
                        // Only a root-level file matches, because nested names carry their
                        // directory prefix.
                        DiscFile executable = files.Find(delegate(DiscFile file) { return file.Name.Equals("default.xex", StringComparison.OrdinalIgnoreCase); });
                        // A partition that fails verification throws rather than moving on to the
                        // next start.
                        if (executable == null || !disc.MatchesExecutable(executable))
                            throw new InvalidDataException("This disc does not match the supported USA Xbox 360 release of Def Jam: Icon.");
                        disc.WriteFiles(files, staging, reportProgress);
                        // After a successful move the finally finds no staging folder; after any
                        // failure it deletes the partial tree.
                        Directory.Move(staging, destination);
                        return;
                    }
                }
                throw new InvalidDataException("No Xbox 360 game partition was found in this ISO.");
            }
            finally
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, true);
            }
        }

        /// <summary>
        /// Casting before multiplying keeps large sector numbers from wrapping around 32 bits.
        /// </summary>
        private long Offset(uint sector)
        {
            return partition + ((long)sector * SectorSize);
        }

        private void CheckRange(long offset, long length)
        {
            // Length is compared with the bytes remaining, so no offset-plus-length sum can
            // overflow.
            if (offset < partition || offset > image.Length || length > image.Length - offset)
                throw new InvalidDataException("The disc contains a file outside the image.");
        }

        private byte[] Read(long offset, int length)
        {
            CheckRange(offset, length);
            byte[] bytes = new byte[length];
            image.Position = offset;
            ReadExactly(bytes, length);
            return bytes;
        }

        /// <summary>
        /// FileStream.Read may return fewer bytes than requested, so it loops; a zero return means
        /// the image ended early.
        /// </summary>
        private void ReadExactly(byte[] bytes, int length)
        {
            int total = 0;
            while (total < length)
            {
                int read = image.Read(bytes, total, length - total);
                if (read == 0)
                    throw new EndOfStreamException("Unexpected end of disc image.");
                total += read;
            }
        }

        /// <summary>
        /// Each table is a binary tree of entries whose child links are counted in 4-byte units
        /// from the table start; depth is limited to 64 and table size to 16 MiB.
        /// </summary>
        private void ScanDirectory(uint sector, uint length, string prefix, int depth, List<DiscFile> files)
        {
            if (length == 0)
                return;
            long offset = Offset(sector);
            if (depth > 64 || length > 16 * 1024 * 1024 || !directories.Add(offset))
                throw new InvalidDataException("The disc directory structure is invalid.");
            byte[] table = Read(offset, (int)length);
            // An explicit stack walks the tree, and visited rejects an entry that is reached
            // twice.
            Stack<int> entries = new Stack<int>();
            HashSet<int> visited = new HashSet<int>();
            entries.Push(0);
            while (entries.Count > 0)
            {
                int entry = entries.Pop();
                // 14 is the fixed entry header: two links, sector, size, an attribute byte and a
                // name-length byte.
                if (entry > table.Length - 14 || !visited.Add(entry))
                    throw new InvalidDataException("Invalid disc directory entry.");
                // A stored value of 3 points to byte 12 of the table.
                int left = BitConverter.ToUInt16(table, entry) * 4;
                int right = BitConverter.ToUInt16(table, entry + 2) * 4;
                uint fileSector = BitConverter.ToUInt32(table, entry + 4);
                uint fileSize = BitConverter.ToUInt32(table, entry + 8);
                int nameLength = table[entry + 13];
                if (nameLength == 0 || nameLength > table.Length - entry - 14)
                    throw new InvalidDataException("Invalid filename in disc image.");
                string name = Encoding.ASCII.GetString(table, entry + 14, nameLength);
                // Rejects names that could leave the staging folder or be altered by Windows path
                // rules.
                if (name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".") || name.EndsWith(" "))
                    throw new InvalidDataException("Unsafe filename in disc image.");
                string path = Path.Combine(prefix, name);
                if (((FileAttributes)table[entry + 12] & FileAttributes.Directory) != 0)
                {
                    // $SystemUpdate is skipped only at the root, not in nested folders.
                    if (depth > 0 || !name.Equals("$SystemUpdate", StringComparison.OrdinalIgnoreCase))
                        ScanDirectory(fileSector, fileSize, path, depth + 1, files);
                }
                else
                {
                    long fileOffset = Offset(fileSector);
                    CheckRange(fileOffset, fileSize);
                    files.Add(new DiscFile { Name = path, Offset = fileOffset, Length = fileSize });
                }
                // Zero means there is no child; offset 0 is the root, so it can never be a child.
                if (left != 0)
                    entries.Push(left);
                if (right != 0)
                    entries.Push(right);
            }
        }

        private bool MatchesExecutable(DiscFile file)
        {
            // Checking the size first avoids hashing a wrong file, since the whole file is read
            // into memory.
            if (file.Length != 8105984)
                return false;
            using (SHA256 sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Read(file.Offset, (int)file.Length))).Replace("-", "");
                return hash == SupportedExecutable;
            }
        }

        private void WriteFiles(List<DiscFile> files, string destination, Action<int> reportProgress)
        {
            long total = 0;
            foreach (DiscFile file in files)
                total += file.Length;
            // Only file bytes are counted, so a full disk fails before anything is written.
            if (new DriveInfo(Path.GetPathRoot(destination)).AvailableFreeSpace < total)
                throw new IOException("There is not enough disk space to extract the game.");
            long written = 0;
            int lastProgress = -1;
            foreach (DiscFile file in files)
            {
                string path = Path.Combine(destination, file.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                image.Position = file.Offset;
                // CreateNew throws if the path already exists, which stops two entries from
                // writing to the same file.
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    long remaining = file.Length;
                    while (remaining > 0)
                    {
                        int take = (int)Math.Min(remaining, buffer.Length);
                        ReadExactly(buffer, take);
                        output.Write(buffer, 0, take);
                        remaining -= take;
                        written += take;
                        // For example, 50 MiB written out of 200 MiB reports 25; a value is
                        // reported only when it changes.
                        int progress = (int)(written * 100 / total);
                        if (progress != lastProgress)
                            reportProgress(progress);
                        lastProgress = progress;
                    }
                }
            }
        }

        /// <summary>
        /// Name is relative to the destination, Offset is absolute within the image, and Length is
        /// in bytes.
        /// </summary>
        private sealed class DiscFile
        {
            public string Name;
            public long Offset;
            public uint Length;
        }
    }
}
