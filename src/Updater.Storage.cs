/*
 * Keeps two records of installed files: the per-install index of path, hash and size, and an
 * optional shared models folder that several installs and computers fill with model packs.
 * UseModelsFolder must run first; it sets the static shared state that SharedPath, SharedServes,
 * PlaceShared and CheckRoom read. PlaceShared holds a cross-computer lock file while it reads the
 * shared list strictly, copies each staged blob by hash unless the folder already serves it, and
 * rewrites the list. Only after that does it move those files from Write to Adopt. Room and
 * CheckRoom estimate the space needed in staging and in the shared folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalteRen {
	static partial class Updater {
		/// <summary>
		/// Names under the install folder: the index, the models-folder pointer and the work folder
		/// whose staging subfolder holds blobs named by hash. The shared list and lock file live in
		/// the shared folder.
		/// </summary>
		public const string Index = "LANDALIO Tools.files.txt";
		public const string ServerFile = "update-server.txt";
		public const string Work = ".landalio-update";
		public const string SelfPath = "tools/LANDALIO Update.exe";
		public const string OrphanPrefix = "orphan:";
		public const string ModelsPointer = "models-folder.txt";
		public const string SharedList = "LANDALIO Models.files.txt";
		public const string SharedLockName = ".landalio-models.lock";
		/// <summary>
		/// Pack prefixes are sorted longest first, so the first prefix that SharedPath matches is
		/// the most specific one. Hidden units and non-model units are never redirected.
		/// </summary>
		public static void UseModelsFolder(string target, Catalog c) {
			sharedTarget = target.TrimEnd('\\');
			sharedFolder = ModelsFolder(target);
			sharedRelease = c.Version;
			sharedPacks = c.Units.Where(u => u.Kind == "models" && !u.Hidden).SelectMany(u => u.Paths.Select(p => new KeyValuePair<string, string>(p.TrimEnd('/'), u.Key))).OrderByDescending(e => e.Key.Length).ToList();
		}
		/// <summary>
		/// Returns null unless the target matches the configured one, ignoring case and trailing
		/// backslashes. Example: with prefix "tools/models/forest" owned by unit key K, "/models/"
		/// sits at index 5 of "tools/models/forest/", so rel "tools/models/forest/a/b.obj" keeps
		/// Substring(13) and maps to sharedFolder\K\forest\a\b.obj. A matching prefix without
		/// "/models/" yields null.
		/// </summary>
		public static string SharedPath(string target, string rel) {
			if (sharedFolder == null || sharedPacks == null || target == null || !string.Equals(target.TrimEnd('\\'), sharedTarget, StringComparison.OrdinalIgnoreCase))
				return null;
			foreach (KeyValuePair<string, string> p in sharedPacks) {
				if (!rel.StartsWith(p.Key + "/", StringComparison.OrdinalIgnoreCase))
					continue;
				int i = (p.Key + "/").IndexOf("/models/", StringComparison.OrdinalIgnoreCase);
				return i < 0 ? null : Path.Combine(sharedFolder, p.Value, rel.Substring(i + 8).Replace('/', '\\'));
			}
			return null;
		}
		/// <summary>
		/// Expects a path under sharedFolder and gives the forward-slash key used in the shared
		/// list, for example "K/forest/a/b.obj".
		/// </summary>
		static string SharedKey(string full) {
			return full.Substring(sharedFolder.Length).TrimStart('\\').Replace('\\', '/');
		}
		/// <summary>
		/// Each line holds hash, size, key and an optional release, separated by tabs. Lines with
		/// fewer than three fields or a bad size are skipped, and a later duplicate key wins. In
		/// non-strict mode a read error returns whatever was parsed so far.
		/// </summary>
		static Dictionary<string, SharedEntry> ReadSharedList(bool strict = false) {
			Dictionary<string, SharedEntry> d = new Dictionary<string, SharedEntry>(StringComparer.OrdinalIgnoreCase);
			try {
				string p = Path.Combine(sharedFolder, SharedList);
				if (File.Exists(p)) foreach (string x in File.ReadAllLines(p, Encoding.UTF8)) {
					string[] f = x.Split('\t');
					long z;
					if (f.Length >= 3 && long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)) d[f[2]] = new SharedEntry { Sha = f[0], Size = z, Release = f.Length > 3 ? f[3] : "" };
				}
			} catch (Exception) {
				// Placement rewrites the whole list from what is read here, so there a failed read
				// must stop it instead of erasing the other packs' records.
				if (strict) throw;
			}
			return d;
		}
		/// <summary>
		/// Counts files per visible model pack in a candidate folder. With a shared list present, a
		/// pack counts only if every listed file of it exists at its listed size; one miss removes
		/// the pack entirely. Any exception returns the counts gathered so far.
		/// </summary>
		public static Dictionary<string, int> ScanModelsFolder(string folder, Catalog c) {
			Dictionary<string, int> found = new Dictionary<string, int>(StringComparer.Ordinal);
			try {
				folder = (folder ?? "").Trim().TrimEnd('\\', '/');
				if (folder.Length == 0 || !Path.IsPathRooted(folder) || !Directory.Exists(folder))
					return found;
				HashSet<string> keys = new HashSet<string>(c.Units.Where(u => u.Kind == "models" && !u.Hidden).Select(u => u.Key), StringComparer.Ordinal);
				string list = Path.Combine(folder, SharedList);
				if (File.Exists(list)) {
					HashSet<string> claimed = new HashSet<string>(StringComparer.Ordinal);
					foreach (string x in File.ReadAllLines(list, Encoding.UTF8)) {
						string[] f = x.Split('\t');
						long size;
						if (f.Length < 3 || !long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
							continue;
						// The first path segment is the unit key, because SharedPath places the
						// unit key directly under the shared folder.
						string key = f[2].Split('/')[0];
						if (!keys.Contains(key))
							continue;
						string path = Path.Combine(folder, f[2].Replace('/', '\\'));
						if (File.Exists(path) && new FileInfo(path).Length == size)
							found[key] = (found.ContainsKey(key) ? found[key] : 0) + 1;
						else
							claimed.Add(key);
					}
					foreach (string key in claimed)
						found.Remove(key);
				}
				foreach (string key in keys.Where(k => !found.ContainsKey(k))) {
					string dir = Path.Combine(folder, key);
					// Directory counting is a fallback only for folders without a list, and stops
					// at 1000 files.
					if (!Directory.Exists(dir) || File.Exists(list))
						continue;
					int n = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Take(1000).Count();
					if (n > 0)
						found[key] = n;
				}
			} catch (Exception) { }
			return found;
		}
		/// <summary>
		/// Entries are sorted by key and written as hash, size, key and release. The temporary name
		/// carries the machine name, so computers writing at the same time do not share one
		/// temporary file.
		/// </summary>
		static void WriteSharedList(Dictionary<string, SharedEntry> list) {
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, SharedEntry> e in list.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
				sb.Append(e.Value.Sha).Append('\t').Append(e.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Key)
					.Append('\t').Append(e.Value.Release).Append("\r\n");
			string path = Path.Combine(sharedFolder, SharedList);
			string tmp = path + ".tmp-" + Environment.MachineName;
			File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
			if (File.Exists(path))
				File.Delete(path);
			File.Move(tmp, path);
		}
		/// <summary>
		/// A listed file with the same hash is accepted if its size matches. A listed file with a
		/// different hash is kept only if its recorded release is newer than this install's
		/// release, so an older install does not replace it. An unlisted file must match both size
		/// and hash. Any error counts as not served.
		/// </summary>
		static bool SharedServes(string full, RemoteFile f, Dictionary<string, SharedEntry> list) {
			try {
				if (!File.Exists(full))
					return false;
				SharedEntry e;
				if (list.TryGetValue(SharedKey(full), out e))
					return e.Sha == f.Sha ? new FileInfo(full).Length == f.Size :
						e.Release.Length > 0 && sharedRelease != null && Newer(e.Release, sharedRelease);
				return new FileInfo(full).Length == f.Size && Hash(full) == f.Sha;
			} catch (Exception) {
				return false;
			}
		}
		public static bool SharedHas(string target, RemoteFile f) {
			string full = SharedPath(target, f.Path);
			return full != null && SharedServes(full, f, ReadSharedList());
		}
		/// <summary>
		/// FileShare.None makes the open exclusive, and DeleteOnClose removes the lock file when
		/// the caller disposes the stream. The open is retried once a second, with cancellation
		/// checked each time, and gives up after 600 failures, about ten minutes.
		/// </summary>
		static FileStream SharedLock(Job job) {
			Directory.CreateDirectory(sharedFolder);
			string path = Path.Combine(sharedFolder, SharedLockName);
			for (int wait = 0; ; wait++) {
				try {
					return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
				} catch (IOException) {
					if (job.Cancel)
						throw new OperationCanceledException();
					if (wait >= 600)
						throw new IOException("Another computer has been adding models to the shared models folder for ten minutes. Try again later");
					job.Current = "Waiting: another computer is adding models to the shared models folder";
					Thread.Sleep(1000);
				}
			}
		}
		/// <summary>
		/// Needs every blob already staged under its hash in Work\staging. Files that share a
		/// destination are grouped, and only the first file of each group is copied.
		/// </summary>
		static void PlaceShared(string target, Changes w, Job job) {
			// Distinct shared-folder destinations; the first file of each decides.
			List<RemoteFile> masked = w.Write.Where(f => SharedPath(target, f.Path) != null).ToList();
			if (masked.Count == 0)
				return;
			string stage = Path.Combine(target, Work, "staging");
			using (SharedLock(job)) {
				// The read is strict and done under the lock, because the whole list is rewritten
				// below; this keeps records written by other computers.
				Dictionary<string, SharedEntry> list = ReadSharedList(true);
				foreach (IGrouping<string, RemoteFile> copies in masked.GroupBy(f => SharedPath(target, f.Path), StringComparer.OrdinalIgnoreCase)) {
					if (job.Cancel)
						throw new OperationCanceledException();
					RemoteFile f = copies.First();
					string full = copies.Key;
					string key = SharedKey(full);
					job.Current = "Models folder: " + key;
					if (SharedServes(full, f, list))
						continue;
					Directory.CreateDirectory(Path.GetDirectoryName(full));
					// The copy goes to a per-machine .part file first, so the final name is only
					// replaced once the copy is complete.
					string part = full + ".part-" + Environment.MachineName;
					File.Copy(Path.Combine(stage, f.Sha), part, true);
					if (File.Exists(full)) {
						try {
							File.Delete(full);
						} catch (IOException) {
							TryDelete(part);
							throw new IOException(key + " in the shared models folder is in use on another computer: close Nuke there and try again");
						} catch (UnauthorizedAccessException) {
							TryDelete(part);
							throw new IOException("The shared models folder cannot be written here (" + key + ")");
						}
					}
					File.Move(part, full);
					list[key] = new SharedEntry { Sha = f.Sha, Size = f.Size, Release = sharedRelease ?? "" };
				}
				WriteSharedList(list);
			}
			// Runs after the lock is released; the placed files are then adopted rather than
			// written into the install.
			foreach (RemoteFile f in masked) {
				w.Write.Remove(f);
				w.Adopt.Add(f);
			}
		}
		static string sharedTarget, sharedFolder, sharedRelease;
		static List<KeyValuePair<string, string>> sharedPacks;
		const string ShareSuffix = ".landalio-share";
		const int MoveReplaceExisting = 1;
		static FileStream lockFile;
		/// <summary>
		/// Walks up to the nearest existing ancestor, since the target may not exist yet. Returns
		/// -1 if no ancestor exists or the query fails.
		/// </summary>
		public static long FreeBytes(string folder) {
			try {
				UInt64 avail, total, free;
				string path = Path.GetFullPath(folder);
				while (path != null && !Directory.Exists(path))
					path = Path.GetDirectoryName(path);
				return path != null && GetDiskFreeSpaceEx(path, out avail, out total, out free) ? unchecked((long)avail) : -1;
			} catch (Exception) {
				return -1;
			}
		}
		// Bytes needed in staging on the install drive and in the shared models folder.
		public static long[] Room(IEnumerable<RemoteFile> write, IDictionary<string, List<long[]>> parts, System.Func<string, string> dest, bool links, ICollection<string> same = null) {
			// Grouped by hash, because staging keeps one blob per hash.
			List<RemoteFile> w = write.ToList();
			long staging = 0, models = 0;
			foreach (IGrouping<string, RemoteFile> g in w.GroupBy(f => f.Sha)) {
				long size = g.First().Size;
				// Same holds hashes that are copied from files already on disk, so nothing is
				// staged for them.
				if (same != null && same.Contains(g.Key)) {
					// Copied locally: a block per file.
					staging += (long)g.Count() * 4096;
					continue;
				}
				List<long[]> p = null;
				if (parts != null && parts.TryGetValue(g.Key, out p))
					staging += p.Sum(b => b[2]) + 4096L * p.Count;
				staging += size + 4096;
				// Installed copies are the paths that stay under the install folder, not those
				// sent to the shared folder.
				int installed = g.Count(f => dest(f.Path) == null);
				// Renamed paths share one allocation with links; a copying volume holds each extra.
				long saved = links && size >= Pack.Link ? Math.Min(Math.Max(installed - 1, 0), 1023) : 0;
				// Example: a 10 MB hash at three installed paths, with links and a size of at
				// least Pack.Link, saves 2 copies, adding 0 bytes plus 3 blocks. Without links it
				// adds 20 MB plus 3 blocks. Savings are capped at 1023.
				staging += Math.Max(installed - 1 - saved, 0) * size + installed * 4096L;
			}
			// The shared folder needs one copy per distinct destination, whatever the number of
			// paths that map to it.
			foreach (IGrouping<string, RemoteFile> g in w.Where(f => dest(f.Path) != null).GroupBy(f => dest(f.Path), StringComparer.OrdinalIgnoreCase))
				models += g.First().Size + 4096;
			return new long[] { staging, models };
		}
		// Upper bound with a five percent margin.
		public static long RoomBound(IEnumerable<Unit> units) {
			// Each file is allowed three 4096-byte blocks, and multiplying by 21/20 adds the five
			// percent.
			return units.Sum(u => u.Bytes + u.Packed + 12288L * u.Files) * 21 / 20;
		}
		/// <summary>
		/// Compares path roots ignoring case; for a UNC path the root is the server and share.
		/// </summary>
		static bool SameDrive(string a, string b) {
			try {
				return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
			} catch (Exception) {
				return false;
			}
		}
		static void CheckRoom(string target, Changes w) {
			long[] need = Room(w.Write, w.Parts, rel => SharedPath(target, rel), Unpack.SupportsLinks(target), w.Same.Keys);
			// Both needs get the same five percent margin as RoomBound.
			long originNeed = need[0] * 21 / 20, sharedNeed = need[1] * 21 / 20;
			// When nothing goes to the shared folder, control takes the else branch and only the
			// install drive is checked.
			if (sharedNeed > 0 && SameDrive(target, sharedFolder))
				CheckSpace(target, originNeed + sharedNeed);
			else {
				// The shared folder is on another drive: each side is checked alone.
				CheckSpace(target, originNeed);
				if (sharedNeed > 0)
					CheckSpace(sharedFolder, sharedNeed);
			}
		}
		/// <summary>
		/// An empty folder removes the pointer file, so the install stops using a shared folder.
		/// Otherwise the folder is validated first and any error reaches the caller.
		/// </summary>
		public static void SetModelsFolder(string target, string folder) {
			string p = Path.Combine(target, ModelsPointer);
			folder = CheckModelsFolder(folder, target);
			if (folder.Length == 0) {
				if (File.Exists(p))
					File.Delete(p);
				return;
			}
			File.WriteAllText(p, folder + "\r\n", new UTF8Encoding(false));
		}
		public static string CheckModelsFolder(string folder, string target) {
			folder = (folder ?? "").Trim().TrimEnd('\\', '/');
			if (folder.Length == 0)
				return "";
			// A UNC path needs at least a server and a share, so "\\server" alone, which splits
			// into one segment, is rejected.
			if (!Path.IsPathRooted(folder) || (folder.StartsWith(@"\\") && folder.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length < 2))
				throw new IOException("Choose a full models folder path, for example D:\\LANDALIO Models or \\\\server\\share\\LANDALIO Models.");
			if (!string.IsNullOrEmpty(target) && string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), Path.GetFullPath(target).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
				throw new IOException("Choose a models folder other than the install folder itself.");
			try {
				// Creates the folder and writes and deletes a test file, so an unwritable location
				// fails here rather than during placement.
				Directory.CreateDirectory(folder);
				string test = Path.Combine(folder, ".landalio-write-test-" + Environment.MachineName);
				File.WriteAllText(test, "LANDALIO Tools");
				File.Delete(test);
			} catch (Exception ex) {
				throw new IOException("The models folder cannot be written there: " + ex.Message.TrimEnd('.') + ".");
			}
			return folder;
		}
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool GetDiskFreeSpaceEx(string directory, out UInt64 available, out UInt64 total, out UInt64 totalFree);
		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		static extern int RmStartSession(out uint session, int flags, StringBuilder key);
		[DllImport("rstrtmgr.dll")]
		static extern int RmEndSession(uint session);
		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		static extern int RmRegisterResources(uint session, uint files, string[] names, uint applications, [In] RM_UNIQUE_PROCESS[] processes, uint services, string[] serviceNames);
		[DllImport("rstrtmgr.dll")]
		static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RM_PROCESS_INFO[] info, ref uint reasons);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool MoveFileEx(string existing, string replacement, int flags);
		/// <summary>
		/// Keys ignore case. Only lines with exactly three fields are used, and unlike the shared
		/// list, a bad size throws from long.Parse.
		/// </summary>
		public static Dictionary<string, KeyValuePair<string, long>> ReadIndex(string target) {
			Dictionary<string, KeyValuePair<string, long>> index = new Dictionary<string, KeyValuePair<string, long>>(StringComparer.OrdinalIgnoreCase);
			string p = Path.Combine(target, Index);
			if (File.Exists(p))
				foreach (string line in File.ReadAllLines(p, Encoding.UTF8)) {
					string[] f = line.Split('\t');
					if (f.Length == 3)
						index[f[2]] = new KeyValuePair<string, long>(f[0], long.Parse(f[1], CultureInfo.InvariantCulture));
				}
			return index;
		}
		static byte[] IndexBytes(Dictionary<string, KeyValuePair<string, long>> index) {
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, KeyValuePair<string, long>> e in index.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
				sb.Append(e.Value.Key).Append('\t').Append(e.Value.Value.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Key).Append("\r\n");
			return new UTF8Encoding(false).GetBytes(sb.ToString());
		}
		public static void WriteIndex(string target, Dictionary<string, KeyValuePair<string, long>> index) {
			WriteIndexBytes(target, IndexBytes(index));
		}
		/// <summary>
		/// The new bytes go to a .tmp file first. File.Replace swaps it in, or delete and move are
		/// used where Replace is unsupported.
		/// </summary>
		static void WriteIndexBytes(string target, byte[] bytes) {
			string p = Path.Combine(target, Index), tmp = p + ".tmp";
			File.WriteAllBytes(tmp, bytes);
			if (!File.Exists(p)) {
				File.Move(tmp, p);
				return;
			}
			try {
				File.Replace(tmp, p, null);
			} catch (PlatformNotSupportedException) {
				File.Delete(p);
				File.Move(tmp, p);
			}
		}
		/// <summary>
		/// Paths are stored with forward slashes; the package's paths overwrite existing entries
		/// and all other entries are kept.
		/// </summary>
		public static void RecordPackage(string target, Pack pack) {
			Dictionary<string, KeyValuePair<string, long>> index = ReadIndex(target);
			foreach (Blob b in pack.Blobs)
				foreach (string p in b.Paths)
					index[p.Replace('\\', '/')] = new KeyValuePair<string, long>(b.Sha, b.Size);
			WriteIndex(target, index);
		}
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileInformation info);
		/// <summary>
		/// A path mapped to the shared folder takes precedence over the install folder.
		/// </summary>
		public static string Full(string target, string rel) {
			return SharedPath(target, rel) ?? Path.Combine(target, rel.Replace('/', '\\'));
		}
		/// <summary>
		/// Returns null if the pointer file is missing, empty, not rooted or unreadable.
		/// </summary>
		public static string ModelsFolder(string target) {
			try {
				string p = Path.Combine(target, ModelsPointer);
				if (!File.Exists(p))
					return null;
				string folder = File.ReadAllText(p, Encoding.UTF8).Trim().TrimEnd('\\', '/');
				return folder.Length > 0 && Path.IsPathRooted(folder) ? folder : null;
			} catch (Exception) {
				return null;
			}
		}
	}
}
