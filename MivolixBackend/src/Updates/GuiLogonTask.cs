/*
 * Builds and checks a per-user Windows Task Scheduler logon task that starts the installed
 * executable with --tray in the interactive user's session. Definition writes the task XML;
 * Mismatch parses XML read back from the scheduler and lists every field affecting tray startup
 * that differs from what Definition would produce. Ensure connects to the scheduler over COM and
 * looks up the task by Name. It returns early when nothing needs changing, and otherwise deletes
 * the task or registers it and verifies the stored copy with Mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace AlleRel.Updates {
public static class GuiLogonTask {
 const string Schema="http://schemas.microsoft.com/windows/2004/02/mit/task";
 public static string CurrentSid(){using(var current=WindowsIdentity.GetCurrent())return current.User.Value;}
 /// <summary>
 /// The name is HostStartup.Name(root) plus "-tray-" plus the first 12 characters of
 /// LocalFiles.Hash over the SID's UTF-8 bytes, so each user gets a separate task name per
 /// installation root.
 /// </summary>
 public static string Name(string root,string sid){return HostStartup.Name(root)+"-tray-"+LocalFiles.Hash(Encoding.UTF8.GetBytes(sid)).Substring(0,12);}
 public static string Definition(string root,string sid){
  // Constructing and discarding a SecurityIdentifier rejects a malformed SID with an exception
  // before any XML is written.
  new SecurityIdentifier(sid);var output=new StringBuilder();using(var xml=System.Xml.XmlWriter.Create(output,new System.Xml.XmlWriterSettings{Indent=true})){
   xml.WriteStartElement("Task",Schema);xml.WriteAttributeString("version","1.2");
   xml.WriteStartElement("RegistrationInfo");xml.WriteElementString("Description",
    "AlleRel: GUI in the interactive user's tray; backend runs as a separate Windows service.");
   xml.WriteEndElement();xml.WriteStartElement("Triggers");xml.WriteStartElement("LogonTrigger");xml.WriteElementString("Enabled","true");xml.WriteElementString("Delay","PT5S");xml.WriteElementString("UserId",sid);xml.WriteEndElement();xml.WriteEndElement();
   xml.WriteStartElement("Principals");xml.WriteStartElement("Principal");xml.WriteAttributeString("id","User");xml.WriteElementString("UserId",sid);xml.WriteElementString("LogonType","InteractiveToken");xml.WriteElementString("RunLevel","HighestAvailable");xml.WriteEndElement();xml.WriteEndElement();
   xml.WriteStartElement("Settings");xml.WriteElementString("MultipleInstancesPolicy","IgnoreNew");xml.WriteElementString("DisallowStartIfOnBatteries","false");xml.WriteElementString("StopIfGoingOnBatteries","false");xml.WriteElementString("AllowHardTerminate","false");xml.WriteElementString("StartWhenAvailable","true");xml.WriteElementString("RunOnlyIfNetworkAvailable","false");xml.WriteElementString("Enabled","true");xml.WriteElementString("ExecutionTimeLimit","PT0S");xml.WriteEndElement();
   xml.WriteStartElement("Actions");xml.WriteAttributeString("Context","User");xml.WriteStartElement("Exec");xml.WriteElementString("Command",LocalFiles.In(root,"AlleRel.exe"));xml.WriteElementString("Arguments","--tray");xml.WriteElementString("WorkingDirectory",LocalFiles.Root(root));xml.WriteEndElement();xml.WriteEndElement();
   xml.WriteEndElement();
  }
  return output.ToString();
 }
 public static bool Matches(string xml,string root,string sid){return Mismatch(xml,root,sid)==null;}
 /// <summary>Compares the fields that affect tray startup and reports every difference.</summary>
 public static string Mismatch(string xml,string root,string sid){
  try{
   // Null, empty or oversized input returns a message rather than null, so Matches reports false
   // instead of throwing.
   if(String.IsNullOrEmpty(xml)||xml.Length>262144)return "XML задания отсутствует или превышает допустимый размер";
   // DTDs are prohibited and no resolver is set, so the document cannot pull in external content.
   // Malformed XML raises XmlException, which the outer catch turns into mismatch text.
   var document=new System.Xml.XmlDocument{XmlResolver=null};using(var reader=System.Xml.XmlReader.Create(new StringReader(xml),new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);
   var ns=new System.Xml.XmlNamespaceManager(document.NameTable);ns.AddNamespace("t",Schema);
   // Returns the trimmed inner text of the first element at the path under the task namespace, or
   // null when it is absent. The comparisons below are exact and case-sensitive, except Command
   // and WorkingDirectory.
   Func<string,string> node=path=>{var item=document.SelectSingleNode("/t:Task/"+path,ns);return item==null?null:item.InnerText.Trim();};
   // Every failed check is collected instead of stopping at the first, so the result names all
   // differences joined by "; ".
   var differences=new List<string>();Action<bool,string> require=(valid,field)=>{if(!valid)differences.Add(field);};
   // These count any child elements, so an extra principal, action or trigger is a mismatch even
   // when the expected one is correct.
   require(document.SelectNodes("/t:Task/t:Principals/*",ns).Count==1,"Principals: нужен один пользователь");
   require(document.SelectNodes("/t:Task/t:Actions/*",ns).Count==1,"Actions: нужно одно действие");
   require(document.SelectNodes("/t:Task/t:Triggers/*",ns).Count==1,"Triggers: нужен один триггер");
   var principal=node("t:Principals/t:Principal/t:UserId");var trigger=node("t:Triggers/t:LogonTrigger/t:UserId");
   require(SameUser(principal,sid),"Principal.UserId: "+(principal??"не задан"));
   require(SameUser(trigger,sid),"LogonTrigger.UserId: "+(trigger??"не задан"));
   require(node("t:Principals/t:Principal/t:LogonType")=="InteractiveToken","LogonType: нужен InteractiveToken");
   require(node("t:Principals/t:Principal/t:RunLevel")=="HighestAvailable","RunLevel: нужен HighestAvailable");
   // Omission follows the registration XML's explicit/documented-default rule, while malformed booleans remain mismatches.
   require(ParseBoolean(node("t:Triggers/t:LogonTrigger/t:Enabled"),true)==true,"LogonTrigger.Enabled: триггер отключён");
   require(ParseBoolean(node("t:Settings/t:Enabled"),true)==true,"Settings.Enabled: задание отключено");
   require(String.Equals(node("t:Actions/t:Exec/t:Command"),LocalFiles.In(root,"AlleRel.exe"),StringComparison.OrdinalIgnoreCase),"Exec.Command: путь не совпадает с установкой");
   require(node("t:Actions/t:Exec/t:Arguments")=="--tray","Exec.Arguments: нужен --tray");
   require(String.Equals(node("t:Actions/t:Exec/t:WorkingDirectory"),LocalFiles.Root(root),StringComparison.OrdinalIgnoreCase),"Exec.WorkingDirectory: папка не совпадает с установкой");
   require(node("t:Settings/t:ExecutionTimeLimit")=="PT0S","ExecutionTimeLimit: нужен неограниченный запуск");
   // The default of true makes an omitted battery setting a mismatch, because only an explicit
   // false passes. For example, a missing DisallowStartIfOnBatteries parses to true, which is not
   // false.
   require(ParseBoolean(node("t:Settings/t:DisallowStartIfOnBatteries"),true)==false,"DisallowStartIfOnBatteries: запуск запрещён на батарее");
   require(ParseBoolean(node("t:Settings/t:StopIfGoingOnBatteries"),true)==false,"StopIfGoingOnBatteries: включено завершение на батарее");
   return differences.Count==0?null:String.Join("; ",differences);
  }catch(System.Xml.XmlException exception){return "Некорректный XML задания: "+exception.Message;}
 }
 /// <summary>
 /// Returns null for text XmlConvert cannot read, such as "yes". A null never equals true or false,
 /// so malformed values always fail their check.
 /// </summary>
 static bool? ParseBoolean(string value,bool defaultValue){if(value==null)return defaultValue;try{return System.Xml.XmlConvert.ToBoolean(value);}catch(FormatException){return null;}}
 /// <summary>
 /// An empty or whitespace value is never the same user, which also covers the null that node
 /// returns for a missing element.
 /// </summary>
 static bool SameUser(string actual,string sid){if(String.IsNullOrWhiteSpace(actual))return false;try{
  // Values starting with "S-1-" are parsed as SIDs and anything else is translated as an account
  // name, so the same user matches in either form. Unmapped names or invalid SIDs return false.
  SecurityIdentifier actualSid=actual.StartsWith("S-1-",StringComparison.OrdinalIgnoreCase)?new SecurityIdentifier(actual):(SecurityIdentifier)new NTAccount(actual).Translate(typeof(SecurityIdentifier));return actualSid.Equals(new SecurityIdentifier(sid));
 }catch(System.Security.Principal.IdentityNotMappedException){return false;}catch(ArgumentException){return false;}}
 public static void Ensure(string root, bool enabled){
  string sid=CurrentSid(); string name=Name(root,sid); object service=null,folder=null,task=null;
  try{
   var scheduler=Type.GetTypeFromProgID("Schedule.Service"); if(scheduler==null) throw new IOException("Планировщик заданий Windows недоступен");
   service=Activator.CreateInstance(scheduler); dynamic serviceDynamic=service; serviceDynamic.Connect(); folder=serviceDynamic.GetFolder("\\");
   // A lookup failure whose error code has 2 or 3 in the low 16 bits is swallowed like the
   // not-found exceptions, leaving task null. Any other COM error propagates.
   try{ task=((dynamic)folder).GetTask(name); }catch(FileNotFoundException){} catch(DirectoryNotFoundException){} catch(COMException ex){ if((ex.ErrorCode&0xFFFF)!=2&&(ex.ErrorCode&0xFFFF)!=3) throw;}
   if(!enabled && task==null) return;
   dynamic existing=task;
   // Both no-op checks run before RequireAdministrator, so the administrator requirement applies
   // only when the task must actually change.
   if(enabled && task!=null && (bool)existing.Enabled && Matches((string)existing.Xml,root,sid))
    return;
   HostStartup.RequireAdministrator();
   // The task is bound to the current identity's SID and runs with an interactive token, so
   // running as SYSTEM is refused.
   using(var current=WindowsIdentity.GetCurrent()){if(current.IsSystem) throw new IOException("GUI в трее настраивается из пользовательского сеанса Windows");}
   if(!enabled) ((dynamic)folder).DeleteTask(name,0);
   else {
    dynamic registered=null;
    try {
     // Registration passes the same SID that Definition embeds, so the stored principal should
     // match what Mismatch later expects.
     registered=((dynamic)folder).RegisterTask(name,Definition(root,sid),6,sid,null,3,null);
     // The verification reads back the scheduler's stored copy rather than the XML that was sent,
     // so changes the scheduler makes on registration are still checked.
     string mismatch = (bool)registered.Enabled ? Mismatch((string)registered.Xml,root,sid) : "RegisteredTask.Enabled: задание отключено";
     // The failed check is audited before throwing. The outer catch then wraps this IOException
     // again, so the caller sees both message prefixes.
     if(mismatch!=null){LocalFiles.Audit(root,"launcher","startup.tray.verify","error",new{task=name,differences=mismatch});throw new IOException("Планировщик Windows не подтвердил запуск GUI в трей: "+mismatch);}
    } finally {
     Release(registered);
    }
   }
   LocalFiles.Audit(root,"launcher","startup.tray.configure","success",new{enabled=enabled,task=name,userSid=sid});
  }catch(Exception ex){throw new IOException("Не удалось настроить GUI в трее при входе Windows: "+ex.Message,ex);}
  finally{Release(task); Release(folder); Release(service);}
 }
 /// <summary>
 /// Values that are not COM objects, and null, are ignored, so this is called unconditionally on
 /// every COM reference.
 /// </summary>
 static void Release(object value){ if(value!=null&&System.Runtime.InteropServices.Marshal.IsComObject(value)) System.Runtime.InteropServices.Marshal.ReleaseComObject(value); }
}
}
