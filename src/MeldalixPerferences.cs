/*
 * Turns command-line arguments of the form -&-key=value into a dictionary. When a files entry is
 * present, it starts one recursive FileSystemWatcher per listed path, and file activity is then
 * reported as lines on standard output. ParseArgs feeds ExtHandler, which splits the files value
 * with SpiltStrings and hands the pieces to startWatch. The watchers' handlers then print one
 * type=...--watch--... line per event. The single shared instance keeps the started watchers, so
 * stopWatch only has something to silence after startWatch has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;


namespace FileEventWatcher
{
    public sealed class MeldalixPerferences
    {
        private static readonly object syncObject = new object();
        private static MeldalixPerferences perInstance;
        public Dictionary<string, object> startArgs;
        private List<FileSystemWatcher> fswArr = new List<FileSystemWatcher>();

        private MeldalixPerferences()
        {
        }

        /// <summary>
        /// Double-checked locking: the second null test inside the lock stops two threads that both
        /// saw null from each creating an instance.
        /// </summary>
        public static MeldalixPerferences GetInstance()
        {
            if (perInstance == null)
            {
                lock (syncObject)
                {
                    if (perInstance == null)
                        perInstance = new MeldalixPerferences();
                }
            }
            return perInstance;
        }

        // 解析参数
        public void ParseArgs(string[] args)
        {
            Dictionary<string, object> argDict = new Dictionary<string, object>();

            if (args == null || args.Length == 0)
            {
                return;
            }
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.IsNullOrEmpty(arg))
                {
                    continue;
                }
                int pos = arg.IndexOf('=');
                // The key must start at index 0 after the -&- prefix, and pos > 3 keeps it at
                // least one character long. For example, -&-files=C:\a gives key files and value
                // C:\a, while -&-=x is dropped. Only the first '=' splits, so a value may contain
                // '='. A repeated key keeps its last value.
                if (arg.IndexOf("-&-") == 0 && pos > 3)
                {
                    string key = arg.Substring(3, pos - 3);
                    argDict[key] = arg.Substring(pos + 1);
                }

            }
            // Exceptions from ExtHandler land here and print as a type=err line. One example is a
            // path that does not exist, which FileSystemWatcher.Path rejects. Watchers already
            // started for earlier paths keep running, and no ready line is printed.
            try
            {
                this.ExtHandler(argDict);
            }
            catch (Exception e)
            {
                Console.WriteLine("type={0}--watch--msg={1}", "err", e.Message);

            }
        }

        public void ExtHandler(object startArgs)
        {
            if (startArgs == null)
            {
                return;
            }
            // The cast throws InvalidCastException for any object that is not this dictionary
            // type.
            Dictionary<string, object> argDict = (Dictionary<string, object>)startArgs;
            if (argDict == null)
            {
                return;
            }
            if (argDict.ContainsKey("action"))
            {
                string action = argDict["action"].ToString();
            }
            // Without a files entry nothing is watched and nothing is printed.
            if (argDict.ContainsKey("files"))
            {
                string files = argDict["files"].ToString();
                if (string.IsNullOrEmpty(files))
                {
                    return;
                }
                string[] fileArr = SpiltStrings(files, "-&-");
                startWatch(fileArr);
                // The ready line with the process id is reached only after startWatch returns
                // without throwing.
                Console.WriteLine("type={0}--watch--pid={1}", "ready", System.Diagnostics.Process.GetCurrentProcess().Id);
                return;
            }
        }

        //文件改变时触发的事件

        private void fileSystemWatcher_EventHandle(object sender, FileSystemEventArgs e)
        {
            string[] pathArr = e.FullPath.Split('\\');
            Console.WriteLine("type={0}--watch--path={1}", e.ChangeType, e.FullPath);
        }
        //重命名时触发的事件

        private void fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            string[] opathArr = e.OldFullPath.Split('\\');
            string[] pathArr = e.Name.Split(Path.DirectorySeparatorChar);
            // The old path is printed in full but the new one only as the last segment of the
            // relative name. For example, a Name of sub\new.txt prints new.txt where the separator
            // is a backslash.
            Console.WriteLine("type={0}--watch--oldpath={1}--watch--path={2}", e.ChangeType, e.OldFullPath, pathArr[pathArr.Length - 1]);
        }

        public void startWatch(string[] fpaths)
        {
            for (int i = 0; i < fpaths.Length; i++)
            {
                if (string.IsNullOrEmpty(fpaths[i]))
                {
                    continue;
                }
                FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
                fileSystemWatcher.Path = fpaths[i];
                fileSystemWatcher.IncludeSubdirectories = true;
                // With these filters, Changed fires on size changes. FileName and DirectoryName
                // drive create, delete and rename events for files and folders.
                fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
                //增加事件处理器  
                fileSystemWatcher.Created += new FileSystemEventHandler(fileSystemWatcher_EventHandle);
                //增加事件处理器  
                fileSystemWatcher.Deleted += new FileSystemEventHandler(fileSystemWatcher_EventHandle);
                //增加事件处理器  
                fileSystemWatcher.Changed += new FileSystemEventHandler(fileSystemWatcher_EventHandle);
                //增加事件处理器  
                fileSystemWatcher.Renamed += fileSystemWatcher_Renamed;
                // No events are raised until this is set.
                fileSystemWatcher.EnableRaisingEvents = true;
                // Keeping the watcher in fswArr lets stopWatch reach it later.
                fswArr.Add(fileSystemWatcher);
                
            }
        }
        

        /// <summary>
        /// A missing trailing separator is added so the last piece is also collected, even from an
        /// input shorter than splitStr, such as ".". Example: "a-&amp;-b"
        /// becomes "a-&amp;-b-&amp;-" and yields ["a", "b"]. A leading or doubled separator yields
        /// empty pieces, which startWatch skips.
        /// </summary>
        public string[] SpiltStrings(string str, string splitStr)
        {
            List<string> alStrs = new List<string>();
            int start = 0;
            int length = splitStr.Length;
            // Math.Max keeps the start index at zero when str is shorter than the separator.
            string endStr = str.Substring(Math.Max(0, str.Length - length));
            if (!String.Equals(endStr, splitStr))
            {
                str = str + splitStr;
            }
            for (int i = 0; i < str.Length; i++)
            {
                string jstr = string.Empty;
                // The window holds up to length characters from i. Near the end of the string it
                // is shorter, so it cannot equal the separator.
                for (int n = 0; n < length; n++)
                {
                    if (i + n >= str.Length)
                    {
                        break;
                    }
                    jstr = jstr + str[i + n];
                }
                if (String.Equals(jstr, splitStr))
                {
                    alStrs.Add(str.Substring(start, i - start));
                    // The separator is removed next, so i then points at the first character of
                    // the following piece. This lets Substring(start, i - start) measure the next
                    // piece in the shortened string.
                    start = i;
                    str = str.Remove(i, splitStr.Length);//去掉读取过的字符串,
                    i--; // look at index i again, so that a separator which follows at once is found
                }
            }

            return alStrs.ToArray();
        }

        public void stopWatch()
        {
            // Only event raising is turned off: the watchers stay in fswArr, and a later
            // startWatch adds new ones beside them.
            foreach (FileSystemWatcher fsw in fswArr)
            {
                fsw.EnableRaisingEvents = false;     
            }
        }

    }
   
}
