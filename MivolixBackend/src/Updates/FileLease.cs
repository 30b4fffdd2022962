/*
 * Takes an exclusive lease by opening a lock file under .updates unshared; it lasts until the
 * caller disposes the returned stream.
 */
using System.IO;
using System.Threading;

namespace AlleRel.Updates {
public static class FileLease {
 public static FileStream Acquire(string root,string name,int timeout){
  string path=LocalFiles.In(root,".updates/"+name+".lock");Directory.CreateDirectory(Path.GetDirectoryName(path));var elapsed=System.Diagnostics.Stopwatch.StartNew();
  // Retries every 100 ms; a zero timeout allows one attempt.
  while(true){try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){if(elapsed.ElapsedMilliseconds>=timeout)throw new IOException("Другой процесс AlleRel занят ("+name+"). Повторите позже.");Thread.Sleep(100);}}
 }
}
}
