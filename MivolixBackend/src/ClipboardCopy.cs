using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlleRel {
    internal static class ClipboardCopy {
        // COM-объект буфера обмена может пережить возврат функции. Сборщик
        // мусора не должен начать освобождать managed-оболочку раньше времени.
        private static IDataObject retained;
        internal static bool TryCopy(string text, out string error) {
            bool copied=TryCopy(text, (data, persist, retries, delay) => Clipboard.SetDataObject(data, persist, retries, delay), out error);
            // Keeps the last DataObject reachable until the write call has returned.
            GC.KeepAlive(retained);
            return copied;
        }

        /// <summary>
        /// The write delegate is a parameter so the clipboard call can be replaced. Each attempt
        /// retries 8 times, 75 ms apart.
        /// </summary>
        internal static bool TryCopy(string text, Action<IDataObject, bool, int, int> write, out string error) {
            // retained is set before writing, so the object stays referenced even if the write
            // throws.
            var data=new DataObject(); data.SetText(text, TextDataFormat.UnicodeText); retained=data;
            try { write(data, true, 8, 75); error=null; return true; }
            catch(ExternalException) {
                // Некоторые серверные и удалённые сессии отказывают в постоянной
                // регистрации из-за политики облачного буфера Windows. Временное
                // копирование заменит адрес предыдущим значением при закрытии окна.
                try { write(data, false, 8, 75); error=null; return true; }
                catch(ExternalException retry) { error=retry.Message; return false; }
            }
        }
    }
}
