/*
 * Copies Unicode text to the clipboard through a write callback, which the public overload binds
 * to Clipboard.SetDataObject; the data object stays in a static field so it remains reachable
 * after the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlleRel
{
    internal static class ClipboardCopy
    {
        private static IDataObject retained;
        internal static bool TryCopy(string text, out string error)
        {
            bool copied=TryCopy(text,delegate(IDataObject data,bool persist,int retries,int delay){ Clipboard.SetDataObject(data,persist,retries,delay); },out error);
            GC.KeepAlive(retained);
            return copied;
        }
        internal static bool TryCopy(string text, Action<IDataObject,bool,int,int> write, out string error)
        {
            var data=new DataObject();
            data.SetText(text,TextDataFormat.UnicodeText);
            retained=data;
            try {
                // Each attempt allows 8 retries 75 ms apart; if the persisting write fails, a
                // non-persisting write follows, and its failure message becomes the error.
                write(data,true,8,75);
                error=null;return true;
            } catch(ExternalException) {
                try {
                    write(data,false,8,75);
                    error=null;return true;
                } catch(ExternalException second) { error=second.Message; return false; }
            }
        }
    }
}
