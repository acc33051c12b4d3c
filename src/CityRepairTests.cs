/*
 * Builds a throwaway city installation from a generated ZIP package and runs repair scenarios
 * against it. Create writes the package files to a staging folder, hashes them into a
 * compatibility list and a package inventory, packs everything into a ZIP and derives the catalog
 * size and hash from that ZIP. It then lays the same files out in the installation, adds a player
 * save and keeps a copy of the ZIP in Downloads. Run hands each scenario to the caller's test
 * callback, and rejects wraps calls that are expected to throw. Check then requires every managed
 * file to equal its fixture text and the save to be untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

public static class CityRepairTests {
	/// <summary>
	/// Writes UTF-8 without a byte order mark, matching Add, so a file on disk and its ZIP entry
	/// hold the same bytes and hash alike.
	/// </summary>
	static void Write(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, text, new UTF8Encoding(false)); }
	static void Add(ZipArchive zip, string name, string text) { using(Stream s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open()) using(StreamWriter w = new StreamWriter(s, new UTF8Encoding(false))) w.Write(text); }
	/// <summary>
	/// The library folder holds everything for one fixture, root is the installation folder, and
	/// files maps each package entry name to its expected text.
	/// </summary>
	public sealed class Fixture { public string library, root, zip, save; public CityCatalog catalog; public Dictionary<string,string> files; }
	public static Fixture Create(string root) {
		// The GUID gives each fixture its own library folder, so scenarios never see each other's
		// files.
		Fixture f = new Fixture { library = Path.Combine(root, "full-repair-" + Guid.NewGuid().ToString("N")) };
		Directory.CreateDirectory(f.library);
		f.files = new Dictionary<string,string> {
			{ "Launcher/connection.json", PackageInstaller.Json.Serialize(new { server_id = "745214d08c9d4807a45527e7841cac5f", url = "https://203.0.113.10" }) },
			{ "Launcher/BayviewRP.exe", "fixture launcher" }, { "Atualizacao-do-jogo/speed2.exe", "fixture game" },
			{ "Atualizacao-do-jogo/scripts/01_NFSU2Account.asi", "fixture account" }, { "Atualizacao-do-jogo/scripts/00_NFSUnderground2.WidescreenFix.asi", "fixture screen" },
			{ "Atualizacao-do-jogo/dinput8.dll", "fixture loader" }, { "Atualizacao-do-jogo/scripts/character/body.bin", new string('x', 1700) }
		};
		// Staging copy used only to hash contents before they are zipped.
		string work = Path.Combine(f.library, "fixture");
		foreach(KeyValuePair<string,string> x in f.files) Write(PackageInstaller.SafePath(work, x.Key), x.Value);
		// Lists only game files, with the 20-character prefix "Atualizacao-do-jogo/" cut off, so
		// "Atualizacao-do-jogo/speed2.exe" becomes "speed2.exe". ToArray runs before the new key
		// is stored, so the list never includes itself.
		f.files["Launcher/compatibility.json"] = PackageInstaller.Json.Serialize(new Compat { files = f.files.Where(x => x.Key.StartsWith("Atualizacao-do-jogo/")).Select(x => new FileHash { path = x.Key.Substring(20), sha256 = PackageInstaller.Hash(PackageInstaller.SafePath(work, x.Key)) }).ToArray() });
		// The file must be on disk before the next step, which hashes every entry including this
		// one.
		Write(PackageInstaller.SafePath(work, "Launcher/compatibility.json"), f.files["Launcher/compatibility.json"]);
		// The inventory covers every entry but itself, because it is only added to the map
		// afterwards.
		FileHash[] hashes = f.files.Select(x => new FileHash { path = x.Key, sha256 = PackageInstaller.Hash(PackageInstaller.SafePath(work, x.Key)) }).ToArray();
		f.files["arquivos-pacote.json"] = PackageInstaller.Json.Serialize(hashes);
		f.zip = Path.Combine(f.library, "fixture.zip");
		using(ZipArchive z = ZipFile.Open(f.zip, ZipArchiveMode.Create)) foreach(KeyValuePair<string,string> x in f.files) Add(z, x.Key, x.Value);
		// The catalog records the size and hash of the finished ZIP, so any scenario that edits
		// the ZIP must recompute both.
		f.catalog = new CityCatalog { city="turbocity", server_id="745214d08c9d4807a45527e7841cac5f", version="v146", min_launcher=148, bytes=new FileInfo(f.zip).Length, sha256=PackageInstaller.Hash(f.zip), package_url="https://203.0.113.10/packages/repair-test.zip" };
		f.root = PackageInstaller.InstallationPath(CityDirectory.TurboCity, f.catalog, f.library);
		// Installs a healthy copy of every entry at its repair target, so a fresh fixture needs no
		// repair.
		foreach(KeyValuePair<string,string> x in f.files) Write(PackageInstaller.SafePath(f.root, CityRepair.Target(x.Key)), x.Value);
		// The save is not part of the package, and Check demands it survive every repair.
		f.save = Path.Combine(f.root, "Jogo", "memcard", "my-save.bin"); Write(f.save, "player-owned save");
		// Named by the package hash. The receipt scenario deletes this copy to run a second check
		// without it.
		Directory.CreateDirectory(Path.Combine(f.library, "Downloads")); File.Copy(f.zip, Path.Combine(f.library, "Downloads", f.catalog.sha256 + ".zip"));
		return f;
	}
	static string PathOf(Fixture f, string p) { return PackageInstaller.SafePath(f.root, p); }
	/// <summary>
	/// Returns the number of files repaired, which the scenarios compare against expected counts.
	/// Progress reports are ignored.
	/// </summary>
	static int Repair(Fixture f) { return CityRepair.VerifyAndRepair(CityDirectory.TurboCity, f.catalog, "", f.library, f.root, CancellationToken.None, delegate {}); }
	static void Check(Fixture f) {
		foreach(KeyValuePair<string,string> x in f.files) if(File.ReadAllText(PathOf(f, CityRepair.Target(x.Key))) != x.Value) throw new Exception("Managed content differs: " + x.Key);
		if(File.ReadAllText(f.save) != "player-owned save") throw new Exception("Save changed");
	}
	/// <summary>
	/// test receives a scenario name and body. rejects receives a body that must fail.
	/// </summary>
	public static void Run(string root, Action<string,Action> test, Action<Action> rejects) {
		test("Full repair restores missing ASI and corrupted loader; saves and healthy files preserved", delegate {
			// The game's write time is kept to prove that a healthy file is left alone.
			Fixture f = Create(root); string game = PathOf(f, "Jogo/speed2.exe"); DateTime before = File.GetLastWriteTimeUtc(game);
			File.Delete(PathOf(f, "Jogo/scripts/01_NFSU2Account.asi")); File.WriteAllText(PathOf(f, "Jogo/dinput8.dll"), "damaged");
			// Two repairs are expected, one for the deleted ASI and one for the damaged loader.
			if(Repair(f) != 2) throw new Exception("Wrong repair count"); Check(f); if(File.GetLastWriteTimeUtc(game) != before) throw new Exception("Healthy file rewritten");
			// Exactly one backup of the loader may exist anywhere under RepairBackups, and it must
			// hold the damaged text.
			string[] backups = Directory.GetFiles(PathOf(f, "RepairBackups"), "dinput8.dll", SearchOption.AllDirectories);
			if(backups.Length != 1 || File.ReadAllText(backups[0]) != "damaged") throw new Exception("Missing original backup");
		});
		test("Missing city launcher, inventory, connection and compatibility metadata repaired from authenticated ZIP", delegate {
			Fixture f = Create(root);
			foreach(string p in new[] { "Launcher/BayviewRP.exe", "Launcher/connection.json", "Launcher/compatibility.json", "arquivos-pacote.json" }) File.Delete(PathOf(f, p));
			// Four deleted files give a count of four.
			if(Repair(f) != 4) throw new Exception("Not all metadata repaired"); Check(f);
		});
		test("Local hostile inventory cannot select repair targets", delegate {
			// The local inventory names a path above the installation. Repair must restore from
			// the package and write nothing outside it.
			Fixture f = Create(root); Write(PathOf(f, "arquivos-pacote.json"), "[{\"path\":\"../outside.txt\",\"sha256\":\"x\"}]");
			Repair(f); Check(f); if(File.Exists(Path.Combine(f.library,"Cities","outside.txt"))) throw new Exception("Path escaped");
		});
		// The first run leaves a receipt, so a second run with the ZIP deleted must find nothing
		// to replace.
		test("Verified receipt allows healthy checks without ZIP or network", delegate { Fixture f = Create(root); Repair(f); File.Delete(Path.Combine(f.library,"Downloads",f.catalog.sha256 + ".zip")); if(Repair(f) != 0) throw new Exception("Healthy files replaced"); Check(f); });
		// The receipt lives in RepairMetadata under the package hash and is overwritten with junk
		// here.
		test("Corrupted protected receipt is rebuilt from verified package", delegate { Fixture f = Create(root); Repair(f); File.WriteAllText(Path.Combine(f.library,"RepairMetadata",f.catalog.sha256+".dat"),"broken"); Repair(f); Check(f); });
		// A read-only flag on a damaged file must not stop its backup and restore.
		test("Read-only damaged component is backed up and restored", delegate { Fixture f = Create(root); string g = PathOf(f, "Jogo/dinput8.dll"); Write(g, "read-only change"); File.SetAttributes(g, FileAttributes.ReadOnly); Repair(f); Check(f); });
		// Replacing the catalog hash makes it disagree with the ZIP, so RepairArchive must throw
		// before touching the loader.
		test("Package hash mismatch causes no writes to installation", delegate { Fixture f = Create(root); Write(PathOf(f,"Jogo/dinput8.dll"), "keep"); f.catalog.sha256 = new string('0', 64); rejects(delegate { CityRepair.RepairArchive(f.root, f.zip, f.catalog, CancellationToken.None, delegate {}); }); if(File.ReadAllText(PathOf(f,"Jogo/dinput8.dll"))!="keep") throw new Exception("Untrusted repair"); });
		test("Corrupt payload in otherwise matching ZIP cannot partially repair", delegate {
			Fixture f = Create(root); string a=PathOf(f,"Jogo/scripts/01_NFSU2Account.asi"), b=PathOf(f,"Jogo/dinput8.dll"); Write(a,"keep account"); Write(b,"keep loader");
			// Swaps in a bad loader payload, then recomputes the outer hash so that only the
			// inventory entry disagrees. Neither file may change.
			using(ZipArchive z=ZipFile.Open(f.zip,ZipArchiveMode.Update)){ z.GetEntry("Atualizacao-do-jogo/dinput8.dll").Delete(); Add(z,"Atualizacao-do-jogo/dinput8.dll","bad payload"); }
			f.catalog.sha256=PackageInstaller.Hash(f.zip); f.catalog.bytes=new FileInfo(f.zip).Length;
			rejects(delegate { CityRepair.RepairArchive(f.root, f.zip, f.catalog, CancellationToken.None, delegate {}); });
			if(File.ReadAllText(a)!="keep account" || File.ReadAllText(b)!="keep loader") throw new Exception("Partial repair committed");
		});
		test("Package with a backslash folder entry repairs", delegate {
			// A zip made on Windows may mark an empty folder with \.
			Fixture f = Create(root); Write(PathOf(f, "Jogo/dinput8.dll"), "damaged");
			// An empty folder entry named with backslashes. The only repair counted is the damaged
			// loader.
			using(ZipArchive z=ZipFile.Open(f.zip,ZipArchiveMode.Update)) z.CreateEntry("Atualizacao-do-jogo\\vazio\\");
			f.catalog.sha256=PackageInstaller.Hash(f.zip); f.catalog.bytes=new FileInfo(f.zip).Length;
			if(CityRepair.RepairArchive(f.root, f.zip, f.catalog, CancellationToken.None, delegate {}) != 1) throw new Exception("Wrong repair count"); Check(f);
		});
		test("Cancellation during commit rolls back all applied files", delegate {
			Fixture f=Create(root); string a=PathOf(f,"Jogo/scripts/01_NFSU2Account.asi"), b=PathOf(f,"Jogo/dinput8.dll"); Write(a,"old account"); File.Delete(b); CancellationTokenSource c=new CancellationTokenSource();
			// Cancels at the first progress message beginning with "Reparando". After rollback, a
			// keeps its old text and the deleted b stays absent.
			rejects(delegate { CityRepair.RepairArchive(f.root, f.zip, f.catalog, c.Token, delegate(int n,string s){ if(s.StartsWith("Reparando")) c.Cancel(); }); });
			if(File.ReadAllText(a)!="old account" || File.Exists(b)) throw new Exception("Cancelled changes remained");
		});
		test("Locked later component rolls back earlier replacement", delegate {
			Fixture f=Create(root); string a=PathOf(f,"Jogo/scripts/01_NFSU2Account.asi"), b=PathOf(f,"Jogo/dinput8.dll"); Write(a,"old account"); Write(b,"old loader");
			// Holding the loader open with only read sharing makes its replacement fail, and the
			// earlier account replacement must be undone.
			using(FileStream locked=new FileStream(b,FileMode.Open,FileAccess.Read,FileShare.Read)) rejects(delegate { CityRepair.RepairArchive(f.root, f.zip, f.catalog, CancellationToken.None, delegate {}); });
			if(File.ReadAllText(a)!="old account" || File.ReadAllText(b)!="old loader") throw new Exception("Rollback incomplete");
		});
		// An installation path other than the one the catalog expects must be refused.
		test("Repair validates exact city directory", delegate { Fixture f=Create(root); rejects(delegate { CityRepair.VerifyAndRepair(CityDirectory.TurboCity, f.catalog, "", f.library, Path.Combine(f.library,"wrong"), CancellationToken.None, delegate {}); }); Check(f); });
		test("Repair rejects save paths, traversal, duplicate targets in package", delegate {
			// Traversal from the top, traversal through the game folder, a save path, and a
			// case-only duplicate of dinput8.dll.
			string[] extra={"../outside","Atualizacao-do-jogo/../outside","save/player.dat","Atualizacao-do-jogo/DINPUT8.DLL"};
			foreach(string p in extra) {
				Fixture f=Create(root);
				// Each case uses a fresh fixture whose inventory gains the extra path and whose
				// ZIP gains a matching entry. The catalog hash is then recomputed so that only the
				// bad path can cause rejection.
				using(ZipArchive z=ZipFile.Open(f.zip,ZipArchiveMode.Update)) { z.GetEntry("arquivos-pacote.json").Delete(); FileHash[] h=PackageInstaller.Json.Deserialize<FileHash[]>(f.files["arquivos-pacote.json"]).Concat(new [] { new FileHash { path=p,sha256=new string('a',64)} }).ToArray(); Add(z,"arquivos-pacote.json",PackageInstaller.Json.Serialize(h)); Add(z,p,"x"); }
				f.catalog.sha256=PackageInstaller.Hash(f.zip); f.catalog.bytes=new FileInfo(f.zip).Length;
				rejects(delegate { CityRepair.RepairArchive(f.root, f.zip, f.catalog, CancellationToken.None, delegate {}); }); Check(f);
			}
		});
		test("Startup check requires actual account, screen and city modules", delegate {
			// With only the on-foot module loaded, the account and screen modules are reported,
			// two in all.
			if(CityStartupWatch.Missing(new[] { "NFSU2OnFoot.asi" }).Length != 2) throw new Exception("Missing modules ignored");
			// Names differing only in letter case still count as loaded.
			if(CityStartupWatch.Missing(new[] { "01_nfsu2account.ASI", "00_nfsunderground2.widescreenfix.ASI", "nfsu2onfoot.ASI" }).Length != 0) throw new Exception("Loaded modules rejected");
		});
	}
}
