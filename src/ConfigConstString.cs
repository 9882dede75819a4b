using System;
using System.IO;

namespace VALRELIO.Services.AccessGate.Common
{
    public class ConfigConstString
    {
        /// <summary>
        /// 是否Web应用程序(配置文件为web.config)
        /// </summary>
        public static bool IsWebApplication
        {
            get
            {
                // Read from the AppDomain's config file name, so it holds on every thread and
                // never touches HttpRuntime, which would empty AppSettings outside a web host.
                var configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                return string.Equals(Path.GetFileName(configFile), "web.config", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 当前程序所在目录
        /// </summary>
        public static string ExecutablePath
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
    }
}
