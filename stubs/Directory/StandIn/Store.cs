// Directory stand-in: the one directory every process shares. It lives in one file (Settings.StoreFile); each
// operation takes a cross-process lock (a byte-range lock on "<store>.lock"), reloads the file when another
// process changed it, and writes it back when it changed something. A missing file is created from the seed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DirectoryStandIn
{
	/// <summary>The directory's contents in memory.</summary>
	internal sealed class Data
	{
		public readonly List<Entry> Entries = new List<Entry>();
		readonly Dictionary<string, Entry> byDn = new Dictionary<string, Entry>(StringComparer.Ordinal);
		public long Usn;
		public bool Dirty;
		Topology topology;

		public Topology Topology { get { return topology ?? (topology = new Topology(this)); } }

		public Entry Find(string normDn)
		{
			Entry e;
			return normDn != null && byDn.TryGetValue(normDn, out e) ? e : null;
		}

		public void Add(Entry e) { Entries.Add(e); byDn[e.NormDn] = e; Changed(); }

		public void Remove(Entry e) { Entries.Remove(e); byDn.Remove(e.NormDn); Changed(); }

		public void Rename(Entry e, string newDn) { byDn.Remove(e.NormDn); e.Dn = newDn; byDn[e.NormDn] = e; Changed(); }

		public void Changed() { Dirty = true; topology = null; }

		public long NextUsn() { Changed(); return ++Usn; }
	}

	internal static class Store
	{
		static readonly object gate = new object();
		static Data data;
		static string loadedToken, loadedPath;

		/// <summary>Runs f on the current directory under the lock; changes f makes are saved. If f fails after
		/// changing something, the changes are dropped (the file is reread next time).</summary>
		public static T Run<T>(Func<Data, T> f)
		{
			lock (gate)
			{
				string path = Settings.StoreFile;
				using (FileStream lk = Lock(path))
				{
					Load(path);
					try
					{
						T result = f(data);
						if (data.Dirty)
							Save(path);
						return result;
					}
					catch
					{
						if (data.Dirty) { data = null; loadedToken = null; }
						throw;
					}
				}
			}
		}

		static FileStream Lock(string path)
		{
			string dir = Path.GetDirectoryName(Path.GetFullPath(path));
			System.IO.Directory.CreateDirectory(dir);
			var fs = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			DateTime until = DateTime.UtcNow.AddSeconds(60);
			while (true)
			{
				try { fs.Lock(0, 1); return fs; }
				catch (IOException)
				{
					if (DateTime.UtcNow > until) { fs.Dispose(); throw; }
					Thread.Sleep(5);
				}
			}
		}

		static void Load(string path)
		{
			if (!File.Exists(path))
			{
				data = Ldif.Read(Seed());
				data.Usn = Math.Max(data.Usn, data.Entries.Max(e => e.Long("uSNChanged", 0)));
				Save(path);
				return;
			}
			string first;
			using (var r = new StreamReader(path, Encoding.UTF8))
				first = r.ReadLine();
			if (data != null && loadedPath == path && first == loadedToken)
				return;
			data = Ldif.Read(File.ReadAllText(path, Encoding.UTF8));
			loadedToken = first;
			loadedPath = path;
		}

		static void Save(string path)
		{
			string header = "# directory stand-in store " + Guid.NewGuid().ToString("N");
			File.WriteAllText(path, header + "\n" + Ldif.Write(data), new UTF8Encoding(false));
			data.Dirty = false;
			loadedToken = header;
			loadedPath = path;
		}

		static string Seed()
		{
			if (Settings.SeedFile != null)
				return File.ReadAllText(Settings.SeedFile, Encoding.UTF8);
			using (Stream s = typeof(Store).Assembly.GetManifestResourceStream("Directory.StandIn.seed.ldif"))
			using (var r = new StreamReader(s, Encoding.UTF8))
				return r.ReadToEnd();
		}
	}
}
