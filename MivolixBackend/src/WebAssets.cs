/*
 * Supplies the web interface page and a status object for the server. The page comes from the
 * installed web version under root. If root is null, or that file is missing or over 2 MiB, it
 * comes from the embedded Web.html instead. The version token is then replaced. Status merges
 * stored update status and host settings, each falling back to defaults.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using AlleRel.Updates;

namespace AlleRel {
    internal static class WebAssets {
        /// <summary>
        /// A null root, or a missing or invalid installed version, falls back to the program
        /// version, so WebPath never receives bad input.
        /// </summary>
        internal static string Version(string root) { if(root==null) return Program.Version; string version=LocalFiles.Installed(root).Web; try { LocalFiles.RequireVersion(version); return version; } catch { return Program.Version; } }
        internal static string Read(string root) {
            string version=Version(root); string text=null;
            if(root!=null) { string path=LocalFiles.WebPath(root, version); if(File.Exists(path) && new FileInfo(path).Length<=2097152) text=File.ReadAllText(path, System.Text.Encoding.UTF8); }
            // Резервная копия служит первоначальной установке и повреждению файла
            // не позволяет отключить интерфейс совсем.
            if(text==null) using(var reader=new StreamReader(typeof(WebAssets).Assembly.GetManifestResourceStream("Web.html"))) text=reader.ReadToEnd();
            // With version "1.4.0", every occurrence of the token becomes "1.4.0".
            return text.Replace("__MIVOLIX_WEB_VERSION__", version);
        }
        internal static object Status(string root) {
            var update=root==null ? new UpdateStatus() : LocalFiles.Read<UpdateStatus>(LocalFiles.In(root, ".updates/status.json"));
            var settings=root==null ? new HostSettings() : LocalFiles.Read<HostSettings>(LocalFiles.In(root, "host-settings.json"));
            return new { hostName=settings.DisplayName(), machineName=Environment.MachineName, backend=Program.Version, web=Version(root), backendAvailable=update.BackendAvailable, latestBackend=update.BackendVersion, notes=update.BackendNotes, checkedAt=update.CheckedAt, error=update.Error };
        }
    }
}
