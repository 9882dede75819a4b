/*
 * Turns the AppStore_Inservice and AppStore_Updata app settings into absolute folder paths. A web
 * application resolves them against the site root after stripping leading "~" and "/", so
 * "~/App/Svc" becomes "<root>App/Svc". Other hosts resolve them against the executable's folder. A
 * missing setting stays null, which AssembliesProvider treats as no folder configured.
 */
using VALRELIO.Services.AccessGate.Common;
using System.Configuration;
using System.IO;
using System.Web;

namespace VALRELIO.Services.AccessGate.ESB
{
    public class DefineTable
    {
        /// <summary>
        /// app库根目录
        /// </summary>
        public static string AppStoreInservice
        {
            get
            {
                var path = ConfigurationManager.AppSettings["AppStore_Inservice"];
                if (ConfigConstString.IsWebApplication)
                {
                    // Resolved against the web root, which needs no live request, so this also
                    // works on the update watcher's thread.
                    if (path != null)
                        path = Path.Combine(HttpRuntime.AppDomainAppPath, path.TrimStart('~', '/'));
                }
                else
                {
                    // Path.Combine returns the setting unchanged when it is already an absolute
                    // path.
                    if (path != null)
                        path = Path.Combine(ConfigConstString.ExecutablePath, path);
                }
                return path;
            }
        }

        /// <summary>
        /// 等待升级的dll
        /// </summary>
        public static string AppStoreUpdata
        {
            // This follows the same resolution rules as AppStoreInservice, using the
            // AppStore_Updata key.
            get
            {
                var path = ConfigurationManager.AppSettings["AppStore_Updata"];
                if (ConfigConstString.IsWebApplication)
                {
                    if (path != null)
                        path = Path.Combine(HttpRuntime.AppDomainAppPath, path.TrimStart('~', '/'));
                }
                else
                {
                    if (path != null)
                        path = Path.Combine(ConfigConstString.ExecutablePath, path);
                }
                return path;
            }
        }
    }
}
