/*
 * Locates the single package file beside the installer and reads its index. Pack.Open checks a
 * 32-byte header at the given start, inflates the compressed UTF-8 index that the header points
 * to, and turns its tab-separated lines into Block and Blob records. Each file line adds a path to
 * a blob already listed, so Blobs must be filled before any file line names them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace CalteRen
{
    // The package the installer carries beside itself, and how it is read.
    internal sealed class Block
    {
        public int Method;
        /// <summary>
        /// Open adds the package's start to the index value, so this offset counts from the
        /// beginning of the file on disk.
        /// </summary>
        public long Offset;     // in the file
        public long Packed, Raw;
    }

    internal sealed class Blob
    {
        public string Sha;
        public long Size;
        /// <summary>
        /// The position of the block in Pack.Blocks, in the order the index lists its block lines.
        /// </summary>
        public int Block;
        /// <summary>
        /// The index writes "*" for -1.
        /// </summary>
        public long Offset;     // within the block once unpacked, or -1
        public readonly List<string> Paths = new List<string>();   // relative, forward slashes
    }

    internal sealed class Pack
    {
        public const long Link = 1048576;
        public readonly string File;            // the full name on disk
        public long Installed;
        public long Bytes;          // every copy made from the archive, shared ones counted each time
        public int Longest;         // the longest relative path in it
        public int FileCount;
        public string Version = "", Title = "", Code = "", Folders = "";
        public readonly List<Block> Blocks = new List<Block>();
        public readonly List<Blob> Blobs = new List<Blob>();

        Pack(string file) { File = file; }

        // The package belongs to the installer: beside it, and nowhere else.
        public static string Find(string folder)
        {
            // Zero or several packages both throw, so only a folder holding exactly one returns a
            // path.
            var all = Directory.GetFiles(folder, "*.anrpack");
            if (all.Length == 0) throw new FileNotFoundException("The package (a .anrpack file) is missing beside the installer, in " + folder + ". Download LANDALIO Tools again, and keep the files of its folder together.");
            if (all.Length > 1) throw new InvalidOperationException("More than one package is beside the installer: " + string.Join(", ", all.Select(Path.GetFileName)) + ". Keep only one.");
            return all[0];
        }

        public static Pack Open(string file, long start = 0)
        {
            var p = new Pack(file);
            string index;
            using (var whole = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Every offset in the package counts from start, so the package can begin partway
                // into a larger file.
                whole.Position = start;
                var head = new byte[32];
                // After the 8-byte marker, the header holds three 64-bit numbers at bytes 8, 16
                // and 24: where the index begins, its compressed length and its unpacked length.
                if (whole.Read(head, 0, 32) != 32 || Encoding.ASCII.GetString(head, 0, 8) != "ANRPACK1")
                    throw new InvalidDataException(Path.GetFileName(file) + " is not an LANDALIO Tools package.");
                long headed = BitConverter.ToInt64(head, 8), indexed = BitConverter.ToInt64(head, 16), raw = BitConverter.ToInt64(head, 24);
                // For example, with start 0, headed 64 and indexed 100, the file must be at least
                // 164 bytes long.
                if (headed < 64 || indexed <= 0 || start + headed + indexed > whole.Length)
                    throw new InvalidDataException(Path.GetFileName(file) + " is incomplete: download it again.");
                whole.Position = start + headed;
                // The buffer is sized to the unpacked length, and ReadFully fills it from the
                // inflated slice of exactly indexed bytes.
                var bytes = new byte[raw];
                using (var stream = new DeflateStream(new SliceStream(whole, indexed), CompressionMode.Decompress))
                    Unpack.ReadFully(stream, bytes, 0, bytes.Length);
                index = Encoding.UTF8.GetString(bytes);
            }
            // Kinds not named in the switch are skipped, and so are empty lines.
            foreach (var raw in index.Split('\n'))
            {
                if (raw.Length == 0) continue;
                string[] a = raw.Split('\t');
                switch (a[0])
                {
                    case "version": p.Version = a[1]; break;
                    case "installed": p.Installed = long.Parse(a[1]); break;
                    case "longest": p.Longest = int.Parse(a[1]); break;
                    case "title": p.Title = a[1]; break;
                    case "code": p.Code = a[1]; break;
                    case "folders": p.Folders = a[1]; break;
                    case "block":
                        p.Blocks.Add(new Block { Method = int.Parse(a[1]), Offset = start + long.Parse(a[2]), Packed = long.Parse(a[3]), Raw = long.Parse(a[4]) });
                        break;
                    case "blob":
                        p.Blobs.Add(new Blob { Sha = a[1], Size = long.Parse(a[2]), Block = int.Parse(a[3]), Offset = a[4] == "*" ? -1 : long.Parse(a[4]) });
                        break;
                    case "file":
                        // A blob with three paths of 10 bytes adds 30 to Bytes and 3 to FileCount.
                        Blob b = p.Blobs[int.Parse(a[1])];
                        b.Paths.Add(a[2]);
                        p.Bytes += b.Size;
                        p.FileCount++;
                        break;
                }
            }
            // An index that lists no file lines is refused, even if its header and blocks are
            // valid.
            if (p.FileCount == 0) throw new InvalidDataException(Path.GetFileName(file) + " lists no files.");
            return p;
        }
    }
}
