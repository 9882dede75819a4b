/*
 * Loads every "*.ServiceImp.dll" in the service folder into the app domain from bytes, and hands
 * the array out through one shared instance. On first use, the static constructor moves files
 * waiting in the update folder into the service folder. It then watches the update folder for
 * changed dlls. When one changes and can be opened exclusively, the watcher copies it over,
 * deletes it, sets IsChange and drops the array. The next read of CurrentAssemblies then loads
 * everything again. The watcher and that getter share ThisLock, so a swap and a read never
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Web;
using VALRELIO.Services.AccessGate.Common;
using System.Runtime.Remoting.Messaging;
namespace VALRELIO.Services.AccessGate.ESB
{
    /// <summary>    
    /// 获得当前加载的所有执行程序集(对象已实例化)  
    /// </summary>  
    public class AssembliesProvider
    {
        private static readonly AssembliesProvider instance = new AssembliesProvider();
        /// <summary>
        /// 检测Dll有变化
        /// </summary>
        public static bool IsChange = false;
        /// <summary>
        /// 更新dll路径
        /// </summary>
        private static readonly string AssemblyUpdataPath = DefineTable.AppStoreUpdata;
        /// <summary>
        /// This is evaluated on every read. When a folder is configured but absent, it is created
        /// first, so GetAssemblies meets an empty folder and throws its own message.
        /// </summary>
        private static string AssemblyPath
        {
            get
            {
                //web.config中配置的功能模块存储路径
                var serviceAppPath = DefineTable.AppStoreInservice;
                //web.config中未配置功能模块路径，则默认当前dll所在目录
                if (string.IsNullOrEmpty(serviceAppPath) || string.IsNullOrWhiteSpace(serviceAppPath))
                {
                    // CodeBase is a file URI, so its local path gives the library's folder on
                    // Windows and Linux alike; the config value is used as-is otherwise.
                    var directory = Assembly.GetExecutingAssembly().CodeBase; //获取当前执行目录
                    return Path.GetDirectoryName(new Uri(directory).LocalPath);
                }
                //web.config配置了功能模块路径,但物理路径不存在
                if (!Directory.Exists(serviceAppPath))
                {
                    Directory.CreateDirectory(serviceAppPath);
                }
                return serviceAppPath;
            }
        }
        /// <summary>
        /// Being held in a static field, the watcher lives as long as the app domain and keeps
        /// raising events after the constructor returns.
        /// </summary>
        private static FileSystemWatcher watch = new FileSystemWatcher();
        private static Assembly[] Assemblies { get; set; }

        private static readonly Object ThisLock = new Object();

        static AssembliesProvider()
        {
            // With no update folder configured, nothing is moved or watched, and only the initial
            // load below runs.
            if (!string.IsNullOrEmpty(AssemblyUpdataPath))
            {
                if (!Directory.Exists(AssemblyUpdataPath))
                {
                    Directory.CreateDirectory(AssemblyUpdataPath);
                }
                DirectoryInfo dir = new DirectoryInfo(AssemblyUpdataPath);

                // Every file is moved, not only dlls. A file that already exists in the service
                // folder is replaced, and its old copy is kept beside it as "<name>.bak".
                foreach (var file in dir.GetFiles())
                {
                    if (File.Exists(Path.Combine(AssemblyPath, file.Name)))
                    {
                        File.Replace(file.FullName, Path.Combine(AssemblyPath, file.Name), Path.Combine(AssemblyPath,file.Name+ ".bak"));
                    }
                    else
                    {
                        File.Move(file.FullName, Path.Combine(AssemblyPath, file.Name));
                    }
                }

                watch.Path = AssemblyUpdataPath;
                watch.Filter = "*.dll";
                // Only Changed events raised by size or attribute changes reach the handler.
                // Created and Renamed events are not subscribed.
                watch.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.Size;
                watch.Changed += new FileSystemEventHandler(watch_Changed);
                watch.EnableRaisingEvents = true;
            }
            Assemblies = GetAssemblies();
        }

        static void watch_Changed(object sender, FileSystemEventArgs e)
        {
            // An event can arrive after an earlier event for the same file already copied and
            // deleted it, so a missing file is ignored.
            if (!File.Exists(e.FullPath))
            {
                return;
            }
            lock (ThisLock)
            {
                try
                {
                    // A file still open for writing can't be opened alone; it is left for a later
                    // Changed event rather than copied half-written.
                    using (new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                }
                catch (IOException)
                {
                    return;
                }
                IsChange = true;
                Console.WriteLine("Dll有更新: " + e.FullPath + " " + e.ChangeType);
                // Assemblies are loaded from bytes, so the service folder's dll files stay
                // unlocked and this overwrite can succeed while they are in use.
                File.Copy(e.FullPath, Path.Combine(AssemblyPath, e.Name), true);
                File.Delete(e.FullPath);
                // Setting the array to null makes the next CurrentAssemblies read reload. Code
                // already holding the old array keeps using it.
                Assemblies = null;
            }
        }

        public static AssembliesProvider Instance
        {
            get
            {
                return instance;
            }
        }

        public Assembly[] CurrentAssemblies
        {
            get
            {
                // An empty array is treated like null and triggers a reload; the watcher's lock
                // keeps it from clearing or swapping the array meanwhile.
                lock (ThisLock)
                {
                    if (null != Assemblies && Assemblies.Length > 0)
                        return Assemblies;
                    Assemblies=GetAssemblies();
                    return Assemblies;
                }
            }
        }

        /// <summary>
        /// Only top-level files named "*.ServiceImp.dll" are considered, and having none is an
        /// error. A file that fails to load is logged and skipped, so the result can be shorter
        /// than the file list, or even empty.
        /// </summary>
        private static Assembly[] GetAssemblies()
        {
            var assemblyPath = AssemblyPath;
            var dir = new DirectoryInfo(assemblyPath);
            var listFiles = dir.GetFiles("*.ServiceImp.dll");
            if (listFiles.Length < 1)
            {
                var message = "未找到任何功能程序集，请检查目录“" + AssemblyPath + "”下的dll文件。";
                Console.Write(message);
                throw new Exception(message);
            }

            //加载DLL到当前应用程序域(AppDomain)中,以文件流处理(移动、删除文件情况)
            var list = new List<Assembly>();
            foreach (var fi in listFiles)
            {
                try
                {
                    // FileShare.Delete lets the file be moved or deleted while it is being read.
                    using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Delete))
                    {
                        var byt = new byte[fs.Length];
                        fs.Read(byt, 0, byt.Length);
                        fs.Dispose();
                       
                        // Each load yields a new Assembly object even for an unchanged file. Every
                        // reload therefore returns a different array reference, which is what
                        // ServiceFactory compares against.
                        list.Add(Assembly.Load(byt));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("将Dll加载到当前应用程序域失败: " + fi.Name + "|失败原因" + ex.Message);
                }
            }
            var res = list.ToArray();
            // Resetting here ends the pending state; each ServiceFactory<T> still clears its cache
            // once, on seeing the new array.
            IsChange = false;
            return res;
        }

    }

}
