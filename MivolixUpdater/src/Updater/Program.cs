/*
 * A command-line updater that checks a release feed, caches packages and installs them into the
 * root folder given as the second argument. Main picks a mode from the first argument. The watch,
 * check and download modes go through RunLocked, which holds the "updater" file lease while Check
 * fetches and verifies the manifest, records results in .updates/status.json, may install a newer
 * web interface, and may cache an approved backend package. Apply waits for the launching window,
 * backend and service to stop. It then installs from approved-manifest.json and the cached zip,
 * which only a successful download run writes, and keeps rollback copies of replaced executables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using AlleRel.Updates;

namespace AlleRel.Updater
{
  static class UpdaterProgram
  {
    static int Main(string[] args)
    {
      // Too few arguments, an unknown mode or a wrong argument count all end in exit code 64,
      // while a caught failure gives 1.
      if (args.Length < 2) return 64;
      var mode = args[0];
      var root = LocalFiles.Root(args[1]);
      try {
        // Runs a check, then waits up to 300 one-second ticks (about five minutes) before the next
        // one. It exits within about a second of the owner process ending. A round whose lease is
        // held by a check, download or install is skipped.
        if (mode == "--watch" && args.Length == 3) {
          // The third argument is the owner's process id; a non-numeric value makes int.Parse
          // throw, which the outer catch audits as exit code 1.
          int owner = int.Parse(args[2]);
          do {
            // Only an IOException is swallowed here, so watching continues; any other exception
            // leaves the loop through the outer catch.
            try { RunLocked(root, false); } catch (IOException) { }
            for (int waited = 0; waited < 300; waited++) {
              if (!Alive(owner)) return 0;
              Thread.Sleep(1000);
            }
          } while (Alive(owner));
          return 0;
        }
        if (mode == "--check") return RunLocked(root, false);
        if (mode == "--download-backend" && args.Length == 3) return RunLocked(root, true, args[2]);
        if (mode == "--apply" && args.Length == 3) return Apply(root, int.Parse(args[2]));
      } catch (Exception ex) {
        LocalFiles.Audit(root, "updater", mode, "error", new { error = ex.ToString() });
        return 1;
      }
      return 64;
    }

    static bool Alive(int id)
    {
      // GetProcessById throws ArgumentException when no process has that id, so a missing process
      // and an exited one both count as not alive.
      try { using (var p = Process.GetProcessById(id)) return !p.HasExited; }
      catch (ArgumentException) { return false; }
    }

    static int RunLocked(string root, bool download, string approvedVersion = null)
    {
      // The lease is released when the using block ends, even if Check throws.
      using (FileLease.Acquire(root, "updater", 2000))
        return Check(root, download, approvedVersion);
    }

    static int Check(string root, bool download, string approvedVersion)
    {
      string statusPath = LocalFiles.In(root, ".updates/status.json");
      var status = LocalFiles.Read<UpdateStatus>(statusPath);
      try {
        // Status is written before the network fetch so other readers of status.json see the
        // activity while it runs.
        status.Activity = download ? "Скачивается обновление сервера" : "Проверяются обновления"; LocalFiles.Write(statusPath, status);
        string text = Encoding.UTF8.GetString(UpdatePackages.Fetch(new Uri(ReleaseInfo.Feed), 256 * 1024, 7000));
        var manifest = UpdatePackages.Verify(text);
        // A download is allowed only for the exact backend version the user approved; if the feed
        // now offers another version, the run fails and approval must be repeated.
        if (download && manifest.Backend.Version != approvedVersion) throw new IOException("Доступная версия изменилась. Проверьте обновления и подтвердите новую версию.");
        // Sequence may not go backwards: a lower sequence than the recorded one is rejected, while
        // an equal one passes.
        if (manifest.Sequence < status.Sequence) throw new IOException("Сервер вернул устаревший манифест");
        var installed = LocalFiles.Installed(root);
        status.CheckedAt = DateTimeOffset.Now.ToString("o"); status.Sequence = manifest.Sequence; status.Error = null;
        status.BackendVersion = manifest.Backend.Version;
        status.BackendNotes = manifest.Backend.Notes;
        status.WebVersion = manifest.Web.Version;
        // Available when Compare ranks the feed version above either the installed backend or the
        // installed launcher, so a lagging launcher alone is enough.
        status.BackendAvailable = LocalFiles.Compare(manifest.Backend.Version, installed.Backend) > 0 || LocalFiles.Compare(manifest.Backend.Version, installed.Launcher) > 0;
        LocalFiles.AtomicText(LocalFiles.In(root, ".updates/manifest.json"), text);
        // The web interface installs without approval, but only at API level 1, when newer than
        // the installed web, and when the installed backend is at least MinimumBackend.
        if (manifest.Web.Api == 1 && LocalFiles.Compare(manifest.Web.Version, installed.Web) > 0 && LocalFiles.Compare(installed.Backend, manifest.Web.MinimumBackend) >= 0) {
          status.Activity = "Обновляется веб-интерфейс"; LocalFiles.Write(statusPath, status);
          string cached = UpdatePackages.Download(root, manifest.Web);
          UpdatePackages.InstallWeb(root, manifest.Web, UpdatePackages.ReadZip(cached, manifest.Web, false));
          LocalFiles.Audit(root, "updater", "update.web", "success", new { version = manifest.Web.Version });
        }
        if (download && status.BackendAvailable) {
          string cached = UpdatePackages.Download(root, manifest.Backend);
          // The returned file map is discarded here; the package is read so it fails before being
          // recorded as downloaded, and Apply reads it again.
          UpdatePackages.ReadZip(cached, manifest.Backend, true);
          status.DownloadedBackend = manifest.Backend.Version;
          // Apply installs from this file, so it is written only after the package was downloaded
          // and read successfully.
          LocalFiles.AtomicText(LocalFiles.In(root, ".updates/approved-manifest.json"), text);
          LocalFiles.Audit(root, "updater", "update.backend.download", "success", new { version = manifest.Backend.Version });
        }
        status.Activity = null;
        LocalFiles.Write(statusPath, status);
        LocalFiles.Audit(root, "updater", "update.check", "success", new { backend = status.BackendVersion, web = status.WebVersion, available = status.BackendAvailable });
        return 0;
      } catch (Exception ex) {
        // Activity is always cleared so the status never stays stuck; fields changed earlier in
        // this run, such as Sequence, are saved along with the error.
        status.Activity = null; status.Error = ex.Message; status.CheckedAt = DateTimeOffset.Now.ToString("o"); LocalFiles.Write(statusPath, status);
        LocalFiles.Audit(root, "updater", "update.check", "error", new { error = ex.Message });
        return 1;
      }
    }

    static int Apply(string root, int parent)
    {
      // Polls every 100 ms for up to 30 seconds, because that window's executable is replaced
      // below.
      var sw = Stopwatch.StartNew();
      while (Alive(parent) && sw.ElapsedMilliseconds < 30000) Thread.Sleep(100);
      if (Alive(parent)) throw new IOException("Окно запуска не завершилось. Файлы не изменены.");
      var backendStamp = LocalFiles.Read<ProcessStamp>(LocalFiles.In(root, ".updates/backend-process.json"));
      if (backendStamp.IsRunning()) throw new IOException("Бэкенд ещё работает. Установку нужно запускать через окно AlleRel после завершения операций.");
      // Both the host startup registration and the service process stamp must be inactive before
      // any file changes.
      if (HostStartup.Read(root).Active || LocalFiles.Read<ProcessStamp>(LocalFiles.In(root, ".updates/service-process.json")).IsRunning()) throw new IOException("Фоновая служба ещё работает. Остановите её через GUI перед установкой.");
      // Read outside the lease so the finally block can use it whatever happens inside.
      var restart = LocalFiles.Read<ApplyRestart>(LocalFiles.In(root, ".updates/restart.json"));
      using (FileLease.Acquire(root, "updater", 10000)) {
        try {
          var manifest = UpdatePackages.Verify(File.ReadAllText(LocalFiles.In(root, ".updates/approved-manifest.json")));
          var backend = manifest.Backend;
          // A plan for another version is dropped: clearing ServiceWasRunning keeps the finally
          // block from starting the service.
          if (restart.ServiceWasRunning && restart.Version != backend.Version) { restart.ServiceWasRunning = false; throw new IOException("План перезапуска относится к другой версии обновления"); }
          string cacheFile = LocalFiles.In(root, ".updates/cache/" + backend.Sha256 + ".zip");
          var files = UpdatePackages.ReadZip(cacheFile, backend, true);
          var before = LocalFiles.Installed(root);
          // Refuses only when the version is newer than neither backend nor launcher, the same
          // rule Check uses for BackendAvailable.
          if (LocalFiles.Compare(backend.Version, before.Backend) <= 0 && LocalFiles.Compare(backend.Version, before.Launcher) <= 0) throw new IOException("Эта версия уже установлена");
          // A UTC timestamp plus a GUID keeps two installs within the same second from sharing a
          // folder.
          string rollback = LocalFiles.In(root, ".updates/rollback/" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
          Directory.CreateDirectory(rollback); LocalFiles.Write(Path.Combine(rollback, "installed.json"), before);
          // A missing executable makes File.Copy throw here, before the marker is written or any
          // installed file changes.
          foreach (string file in new[] { "AlleRel.exe", "MivolixUpdater.exe" }) File.Copy(LocalFiles.In(root, file), Path.Combine(rollback, file));
          var changed = new System.Collections.Generic.List<string>();
          LocalFiles.Write(LocalFiles.In(root, ".updates/installing.json"), ProcessStamp.Current());
          try {
            string backendPath = LocalFiles.BackendPath(root, backend.Version);
            // Backend and web files go to version-specific paths, are not added to changed, and so
            // stay in place if the install rolls back.
            Directory.CreateDirectory(Path.GetDirectoryName(backendPath)); File.WriteAllBytes(backendPath, files["MivolixBackend.exe"]);
            string webPath = LocalFiles.WebPath(root, backend.Version);
            Directory.CreateDirectory(Path.GetDirectoryName(webPath)); File.WriteAllBytes(webPath, files["Web.html"]);
            // Each name joins changed only after its replacement succeeds, so rollback restores
            // just the files actually replaced.
            foreach (string file in new[] { "AlleRel.exe", "MivolixUpdater.exe" }) { Replace(LocalFiles.In(root, file), files[file]); changed.Add(file); }
            // The installed web is kept when the package is API 1 and Compare ranks the installed
            // web above this backend version, e.g. web 0.5.13 stays over backend 0.5.12.
            string web = backend.Api == 1 && LocalFiles.Compare(before.Web, backend.Version) > 0 ? before.Web : backend.Version;
            var after = new InstalledState { Backend = backend.Version, Web = web, Launcher = backend.Version, PreviousBackend = before.Backend, PreviousWeb = before.Web };
            LocalFiles.Write(LocalFiles.In(root, "installed.json"), after); LanAccess.RefreshExisting(root);
            var status = LocalFiles.Read<UpdateStatus>(LocalFiles.In(root, ".updates/status.json")); status.BackendAvailable = false; status.DownloadedBackend = null; status.Activity = null; status.Error = null;
            LocalFiles.Write(LocalFiles.In(root, ".updates/status.json"), status);
            LocalFiles.Audit(root, "updater", "update.backend.install", "success", new { version = backend.Version, rollback = Path.GetFileName(rollback) });
          } catch {
            // Restores the previous installed.json and replaced executables from the rollback
            // copies, then rethrows so the outer catch records the error.
            LocalFiles.Write(LocalFiles.In(root, "installed.json"), before);
            foreach (string file in changed) Replace(LocalFiles.In(root, file), File.ReadAllBytes(Path.Combine(rollback, file)));
            throw;
          }
        } catch (Exception ex) {
          var status = LocalFiles.Read<UpdateStatus>(LocalFiles.In(root, ".updates/status.json")); status.Error = "Обновление не установлено: " + ex.Message; status.Activity = null; LocalFiles.Write(LocalFiles.In(root, ".updates/status.json"), status);
          throw;
        } finally {
          string marker = LocalFiles.In(root, ".updates/installing.json");
          if (File.Exists(marker)) File.Delete(marker);
          var restartPlan = LocalFiles.In(root, ".updates/restart.json"); if (File.Exists(restartPlan)) File.Delete(restartPlan);
          // The service restarts whether or not the install succeeded; a failed start is only
          // audited.
          if (restart.ServiceWasRunning) try { HostStartup.Start(root); } catch (Exception ex) { LocalFiles.Audit(root, "updater", "service.restart", "error", new { error = ex.Message }); }
          // The launcher is started last in every outcome, including a failed install.
          Process.Start(new ProcessStartInfo(LocalFiles.In(root, "AlleRel.exe")) { WorkingDirectory = root, UseShellExecute = false });
        }
      }
      return 0;
    }
    /// <summary>
    /// Writes the new bytes beside the target with a .next suffix, then LocalFiles.ReplaceFile
    /// swaps it in.
    /// </summary>
    static void Replace(string target, byte[] bytes) { string temp = target + ".next"; File.WriteAllBytes(temp, bytes); LocalFiles.ReplaceFile(temp, target); }
  }
}
