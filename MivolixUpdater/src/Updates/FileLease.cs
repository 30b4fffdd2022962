/*
 * Takes an exclusive lock file named after the lease under .updates in the install root. It
 * retries every 100 ms until the timeout, and the caller holds the lease while keeping the
 * returned stream open.
 */
using System.IO;
using System.Threading;

namespace AlleRel.Updates {
    public static class FileLease {
        public static FileStream Acquire(string root,string name,int timeout) {
            var path=LocalFiles.In(root,".updates/"+name+".lock");Directory.CreateDirectory(Path.GetDirectoryName(path));var clock=System.Diagnostics.Stopwatch.StartNew();
            while(true){
                // FileShare.None makes any other open fail with IOException while this handle
                // lives.
                try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
                catch(IOException){if(clock.ElapsedMilliseconds>=timeout)throw new IOException("Другой процесс AlleRel занят ("+name+"). Повторите позже.");}
                Thread.Sleep(100);
            }
        }
    }
}
