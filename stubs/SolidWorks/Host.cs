// Stand-in for SolidWorks, to run the add-in here: it loads the add-in assembly named on its
// command line, connects it, keeps its menu items and calls their callbacks by name on its UI
// thread, as SolidWorks does. Commands are typed on standard input:
//   open <path> [charsId]   makes that file the active document
//   <menu item text>        clicks the item, e.g. "Check Out"
//   quit                    disconnects the add-in and exits
// Messages to the user are printed on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace SolidWorksStandIn
{
    public class SldWorks : ISldWorks
    {
        /// <summary>(document type, "Item@Menu", callback method name) of each item the add-in added.</summary>
        public readonly List<Tuple<int, string, string>> MenuItems = new List<Tuple<int, string, string>>();
        private readonly TextWriter _messages;
        private object _callbacks;

        /// <param name="messages">Where the messages to the user are written.</param>
        public SldWorks(TextWriter messages) => _messages = messages;

        public object ActiveDoc { get; private set; }

        [STAThread]
        public static void Main(string[] args)
        {
            var addinType = Assembly.LoadFrom(args[0]).GetTypes().First(t => t.IsClass && typeof(ISwAddin).IsAssignableFrom(t));
            var addin = (ISwAddin)Activator.CreateInstance(addinType);
            var sldWorks = new SldWorks(Console.Out);
            var uiThread = new Control();
            uiThread.CreateControl();
            addin.ConnectToSW(sldWorks, 1);

            Console.WriteLine("Menu items: " + string.Join(", ", sldWorks.MenuItems.Select(item => item.Item2.Split('@')[0]).Distinct()));
            Console.WriteLine("Commands: open <path> [charsId], a menu item's text, quit");
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
                {
                    string command = line;
                    uiThread.Invoke((Action)(() => sldWorks.Type(command)));
                }
                uiThread.Invoke((Action)(() => { addin.DisconnectFromSW(); Application.ExitThread(); }));
            }) { IsBackground = true }.Start();
            Application.Run();
        }

        /// <summary>Does what a typed command says: open a document, or click a menu item.</summary>
        public void Type(string command)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var item = MenuItems.FirstOrDefault(i => i.Item2.Split('@')[0].Equals(command, StringComparison.OrdinalIgnoreCase));
            if (words.Length >= 2 && words[0] == "open")
            {
                ActiveDoc = new ModelDoc(words[1], words.Length > 2 ? words[2] : "");
                Console.WriteLine($"Active document: {words[1]}");
            }
            else if (item != null)
                _callbacks.GetType().GetMethod(item.Item3).Invoke(_callbacks, null);
            else if (words.Length > 0)
                Console.WriteLine($"No such command: {command}");
        }

        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            _callbacks = AddinCallbacks;
            return true;
        }

        public int AddMenuItem4(int DocumentType, int Cookie, string MenuItem, int Position, string MenuCallback, string MenuEnableMethod, string HintString, string BitmapFilePath)
        {
            MenuItems.Add(Tuple.Create(DocumentType, MenuItem, MenuCallback));
            return MenuItems.Count;
        }

        public bool RemoveMenu(int DocType, string MenuItemString, string CallbackFcnAndModule) =>
            MenuItems.RemoveAll(item => item.Item1 == DocType && item.Item2 == MenuItemString) > 0;

        /// <summary>Writes the message out; the add-in offers only an OK button and reads no answer.</summary>
        public int SendMsgToUser2(string Message, int Icon, int Buttons)
        {
            _messages.WriteLine(Message);
            return 0;
        }
    }

    public class ModelDoc : IModelDoc2
    {
        private readonly string _path;
        private readonly string _charsId;

        public ModelDoc(string path, string charsId)
        {
            _path = path;
            _charsId = charsId;
        }

        public string GetPathName() => _path;

        /// <summary>The document's only custom property is charsId; any other is empty, as in SolidWorks.</summary>
        public string GetCustomInfoValue(string Configuration, string FieldName) => FieldName == "charsId" ? _charsId : "";
    }
}
