/*
 * Builds, checks and registers a Windows Task Scheduler task that starts AlleRel.exe --tray at the
 * current user's logon. Definition writes the task XML for a SID. Mismatch parses XML read back
 * from the scheduler and lists which of its checked fields differ from the expected setup. Ensure
 * connects to the scheduler over COM, looks the per-user task up by Name and leaves it alone when
 * it already matches. Otherwise it requires administrator rights, deletes or re-registers the
 * task, verifies the stored copy with Mismatch and audits the outcome.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace AlleRel.Updates {
    public static class GuiLogonTask {
        /// <summary>
        /// Definition writes elements in this namespace and Mismatch binds it to prefix t, so both
        /// depend on this one value.
        /// </summary>
        const string Schema="http://schemas.microsoft.com/windows/2004/02/mit/task";

        /// <summary>
        /// Returns the SID of the user the current process token belongs to.
        /// </summary>
        public static string CurrentSid() {
            using(var identity=WindowsIdentity.GetCurrent())
                return identity.User.Value;
        }

        /// <summary>
        /// Appends the first 12 characters of LocalFiles.Hash over the SID's UTF-8 bytes to the
        /// install's startup name, so each user of an install gets a separate task.
        /// </summary>
        public static string Name(string root,string sid) {
            return HostStartup.Name(root)+"-tray-"+LocalFiles.Hash(Encoding.UTF8.GetBytes(sid)).Substring(0,12);
        }

        public static string Definition(string root,string sid) {
            // Constructing a SecurityIdentifier validates the SID string and throws
            // ArgumentException on a malformed one before any XML is built.
            new SecurityIdentifier(sid);
            var builder=new StringBuilder();
            using(var xml=XmlWriter.Create(builder,new XmlWriterSettings{Indent=true})){
                xml.WriteStartElement("Task",Schema);
                xml.WriteAttributeString("version","1.2");
                xml.WriteStartElement("RegistrationInfo");
                xml.WriteElementString("Description","AlleRel: GUI in the interactive user's tray; backend runs as a separate Windows service.");
                xml.WriteEndElement();
                xml.WriteStartElement("Triggers");
                xml.WriteStartElement("LogonTrigger");
                xml.WriteElementString("Enabled","true");
                // PT5S is an ISO 8601 duration, so the tray starts five seconds after logon.
                xml.WriteElementString("Delay","PT5S");
                xml.WriteElementString("UserId",sid);
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteStartElement("Principals");
                xml.WriteStartElement("Principal");
                xml.WriteAttributeString("id","User");
                xml.WriteElementString("UserId",sid);
                xml.WriteElementString("LogonType","InteractiveToken");
                xml.WriteElementString("RunLevel","HighestAvailable");
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteStartElement("Settings");
                xml.WriteElementString("MultipleInstancesPolicy","IgnoreNew");
                xml.WriteElementString("DisallowStartIfOnBatteries","false");
                xml.WriteElementString("StopIfGoingOnBatteries","false");
                xml.WriteElementString("AllowHardTerminate","false");
                xml.WriteElementString("StartWhenAvailable","true");
                xml.WriteElementString("RunOnlyIfNetworkAvailable","false");
                xml.WriteElementString("Enabled","true");
                // PT0S removes the execution time limit, so the scheduler does not stop the
                // long-running tray process.
                xml.WriteElementString("ExecutionTimeLimit","PT0S");
                xml.WriteEndElement();
                xml.WriteStartElement("Actions");
                xml.WriteAttributeString("Context","User");
                xml.WriteStartElement("Exec");
                xml.WriteElementString("Command",LocalFiles.In(root,"AlleRel.exe"));
                xml.WriteElementString("Arguments","--tray");
                xml.WriteElementString("WorkingDirectory",LocalFiles.Root(root));
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            return builder.ToString();
        }

        public static bool Matches(string xml,string root,string sid)=>Mismatch(xml,root,sid)==null;

        /// <summary>
        /// Returns null when every check passes, otherwise a semicolon-joined list of failing
        /// fields. Malformed XML comes back as text rather than an exception. Delay,
        /// MultipleInstancesPolicy and AllowHardTerminate are written by Definition but not checked
        /// here.
        /// </summary>
        public static string Mismatch(string xml,string root,string sid) {
            try {
                if(string.IsNullOrEmpty(xml)||xml.Length>262144)return "XML задания отсутствует или превышает допустимый размер";
                var document=new XmlDocument{XmlResolver=null};
                // DTDs are prohibited and no resolver is set, so loading fetches no external
                // entities.
                using(var reader=XmlReader.Create(new StringReader(xml),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);
                var namespaces=new XmlNamespaceManager(document.NameTable);
                namespaces.AddNamespace("t",Schema);
                // Yields the trimmed inner text of the first matching node, or null when the
                // element is absent.
                Func<string,string> read=path=>{var node=document.SelectSingleNode("/t:Task/"+path,namespaces);return node==null?null:node.InnerText.Trim();};
                var differences=new System.Collections.Generic.List<string>();
                Action<bool,string> require=(valid,field)=>{if(!valid)differences.Add(field);};
                // These counts accept any child element. A task with one trigger of another kind
                // passes here but then fails the LogonTrigger UserId check, because read returns
                // null.
                require(document.SelectNodes("/t:Task/t:Principals/*",namespaces).Count==1,"Principals: нужен один пользователь");
                require(document.SelectNodes("/t:Task/t:Actions/*",namespaces).Count==1,"Actions: нужно одно действие");
                require(document.SelectNodes("/t:Task/t:Triggers/*",namespaces).Count==1,"Triggers: нужен один триггер");
                var principal=read("t:Principals/t:Principal/t:UserId");var trigger=read("t:Triggers/t:LogonTrigger/t:UserId");
                require(SameUser(principal,sid),"Principal.UserId: "+(principal??"не задан"));require(SameUser(trigger,sid),"LogonTrigger.UserId: "+(trigger??"не задан"));
                require(read("t:Principals/t:Principal/t:LogonType")=="InteractiveToken","LogonType: нужен InteractiveToken");require(read("t:Principals/t:Principal/t:RunLevel")=="HighestAvailable","RunLevel: нужен HighestAvailable");
                require(ParseBoolean(read("t:Triggers/t:LogonTrigger/t:Enabled"),true)==true,"LogonTrigger.Enabled: триггер отключён");require(ParseBoolean(read("t:Settings/t:Enabled"),true)==true,"Settings.Enabled: задание отключено");
                // Paths compare case-insensitively, while Arguments, LogonType and RunLevel must
                // match exactly after trimming.
                require(string.Equals(read("t:Actions/t:Exec/t:Command"),LocalFiles.In(root,"AlleRel.exe"),StringComparison.OrdinalIgnoreCase),"Exec.Command: путь не совпадает с установкой");
                require(read("t:Actions/t:Exec/t:Arguments")=="--tray","Exec.Arguments: нужен --tray");
                require(string.Equals(read("t:Actions/t:Exec/t:WorkingDirectory"),LocalFiles.Root(root),StringComparison.OrdinalIgnoreCase),"Exec.WorkingDirectory: папка не совпадает с установкой");
                require(read("t:Settings/t:ExecutionTimeLimit")=="PT0S","ExecutionTimeLimit: нужен неограниченный запуск");
                // The default of true means a missing DisallowStartIfOnBatteries or
                // StopIfGoingOnBatteries fails, so both must be present and false. Text such as
                // "maybe" parses to null and fails either comparison, whereas a missing Enabled
                // element becomes true and passes.
                require(ParseBoolean(read("t:Settings/t:DisallowStartIfOnBatteries"),true)==false,"DisallowStartIfOnBatteries: запуск запрещён на батарее");
                require(ParseBoolean(read("t:Settings/t:StopIfGoingOnBatteries"),true)==false,"StopIfGoingOnBatteries: включено завершение на батарее");
                return differences.Count==0?null:string.Join("; ",differences);
            } catch(XmlException error) {
                return "Некорректный XML задания: "+error.Message;
            }
        }

        /// <summary>
        /// XmlConvert.ToBoolean accepts true, false, 1 and 0. A missing value takes the default,
        /// and any other text becomes null.
        /// </summary>
        static bool? ParseBoolean(string value,bool defaultValue){if(value==null)return defaultValue;try{return XmlConvert.ToBoolean(value);}catch(FormatException){return null;}}

        /// <summary>
        /// Accepts either a SID string or an account name, translating the name to a SID. Blank
        /// values, unmappable names and malformed SIDs all count as a different user.
        /// </summary>
        static bool SameUser(string actual,string sid) {
            if(string.IsNullOrWhiteSpace(actual))return false;
            try {
                SecurityIdentifier actualSid;
                if(actual.StartsWith("S-1-",StringComparison.OrdinalIgnoreCase))actualSid=new SecurityIdentifier(actual);
                else actualSid=(SecurityIdentifier)new NTAccount(actual).Translate(typeof(SecurityIdentifier));
                return actualSid.Equals(new SecurityIdentifier(sid));
            } catch(IdentityNotMappedException){return false;} catch(ArgumentException){return false;}
        }

        /// <summary>
        /// Creates or updates the tray task when enabled is true and deletes it when false,
        /// returning early when the scheduler already holds that state.
        /// </summary>
        public static void Ensure(string root,bool enabled) {
            var sid=CurrentSid();var name=Name(root,sid);object service=null,folder=null,existing=null;
            // Every exception raised inside, including the IOExceptions thrown here, is rewrapped
            // as an IOException with a common prefix.
            try {
                var type=Type.GetTypeFromProgID("Schedule.Service");
                if(type==null)throw new IOException("Планировщик заданий Windows недоступен");
                service=Activator.CreateInstance(type);dynamic scheduler=service;scheduler.Connect();folder=scheduler.GetFolder("\\");
                // A missing task shows up as FileNotFound, DirectoryNotFound, or a COMException
                // whose low 16 bits are Win32 error 2 or 3. These leave existing null, while other
                // COM errors propagate.
                try{existing=((dynamic)folder).GetTask(name);}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}catch(COMException error){if((error.ErrorCode&0xffff)!=2&&(error.ErrorCode&0xffff)!=3)throw;}
                if(!enabled && existing==null)return;
                // A disabled or mismatching existing task falls through and is re-registered.
                if(enabled&&existing!=null && (bool)((dynamic)existing).Enabled){
                    var existingXml=(string)((dynamic)existing).Xml;
                    if(Matches(existingXml,root,sid))return;
                }
                // Administrator rights are demanded only once a change is needed, so a state that
                // is already correct requires no elevation.
                HostStartup.RequireAdministrator();
                // Under LocalSystem, CurrentSid would be the system account rather than an
                // interactive user.
                using(var current=WindowsIdentity.GetCurrent())if(current.IsSystem)throw new IOException("GUI в трее настраивается из пользовательского сеанса Windows");
                if(!enabled){((dynamic)folder).DeleteTask(name,0);}
                else{
                    object registered=null;
                    try{
                        // Flags 6 is TASK_CREATE_OR_UPDATE and logon type 3 is
                        // TASK_LOGON_INTERACTIVE_TOKEN, with no password supplied.
                        registered=((dynamic)folder).RegisterTask(name,Definition(root,sid),6,sid,null,3,null);
                        // The scheduler's stored XML is read back and checked instead of the
                        // submitted definition, and a disabled task counts as a mismatch.
                        string mismatch=((bool)((dynamic)registered).Enabled)?Mismatch((string)((dynamic)registered).Xml,root,sid):"RegisteredTask.Enabled: задание отключено";
                        if(mismatch!=null){LocalFiles.Audit(root,"launcher","startup.tray.verify","error",new{task=name,differences=mismatch});throw new IOException("Планировщик Windows не подтвердил запуск GUI в трей: "+mismatch);}
                    }
                    finally{Release(registered);}
                }
                // Reached only after a delete or a verified registration; the early returns above
                // write no audit entry.
                LocalFiles.Audit(root,"launcher","startup.tray.configure","success",new{enabled,task=name,userSid=sid});
            }catch(Exception error){throw new IOException("Не удалось настроить GUI в трее при входе Windows: "+error.Message,error);}
            finally{Release(existing);Release(folder);Release(service);}
        }

        /// <summary>
        /// Only COM objects are released; null and non-COM values are ignored.
        /// </summary>
        static void Release(object value){if(value!=null&&Marshal.IsComObject(value))Marshal.ReleaseComObject(value);}
    }
}
