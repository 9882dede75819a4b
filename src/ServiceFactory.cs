/*
 * Resolves interface T to its implementing class in the loaded service libraries by naming
 * convention, and caches one object per class name. "ServiceInterface" becomes "ServiceImp" in
 * both T's namespace and its assembly name. T's name loses its first character, so
 * Acme.ServiceInterface.IOrder maps to Acme.ServiceImp.Order. Each closed ServiceFactory<T> type
 * has its own static cache and lock, so the cache for one interface is cleared independently of
 * the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VALRELIO.Services.AccessGate.ESB
{
    /// <summary>
    /// 服务上下文
    /// </summary>
    /// <typeparam name="T">接口类型</typeparam>
    public class ServiceFactory<T>  where T : class
    {
        static Dictionary<string, Object> dictionaryCache=new Dictionary<string,object>();
        /// <summary>
        /// The libraries the cache was filled from; each reload gives a new array.
        /// </summary>
        static Assembly[] cacheAssemblies;
        private static readonly Object ThisLock = new Object();
        /// <summary>  
        /// 由接口名称得到实现名称  
        /// </summary>  
        /// <param name="ns">接口命名空间/程序集名称</param>  
        /// <returns></returns>  
        static string GetServiceImpName(string ns)
        { 
          // Every occurrence of the substring is replaced, not only a trailing one.
          return ns.Replace("ServiceInterface","ServiceImp");
        }
        /// <summary>
        /// 创建对象
        /// </summary>
        /// <returns></returns>
        public static T CreateInstance()
        {
            Object instance=null;
            var interfaceType = typeof(T);
            //1.命名空间
            var serviceNameSpace = GetServiceImpName(interfaceType.Namespace);
            //2.程序集名称，
            var serviceAssemblyName = GetServiceImpName(interfaceType.Assembly.GetName().Name);
            if (serviceNameSpace != null && serviceAssemblyName != null)
            {
                //3.接口名称
                var interfacename = interfaceType.Name.Remove(0, 1);
                //4.实例对象
                instance=null;
                //5.实例类型
                var type = string.Format("{0}.{1}", serviceNameSpace, interfacename);
                // Clears while the reload is still pending, or once it gave this factory other
                // libraries than its cache was filled from, so instances from replaced libraries
                // are not reused.
                var assemblies = AssembliesProvider.Instance.CurrentAssemblies;
                lock (ThisLock)
                {
                    // Comparing by reference is enough here, because every reload produces a new
                    // array.
                    if (AssembliesProvider.IsChange || assemblies != cacheAssemblies)
                    {
                        dictionaryCache.Clear();
                        cacheAssemblies = assemblies;
                    }
                    // Creation below runs outside the lock, so concurrent first callers may each
                    // build an object. Only the first one added is cached.
                    dictionaryCache.TryGetValue(type, out instance);
                }
                if (instance != null)
                    return instance as T; 
                
                try
                {
                    // The assembly is matched by simple name only. No match, or no class of that
                    // full name, leads to the exception below.
                    var serviceAssembly = assemblies.FirstOrDefault(s => s.GetName().Name == serviceAssemblyName);
                    var loadType = serviceAssembly == null ? null : serviceAssembly.GetType(type);
                    if (loadType != null)
                    {
                        //从属性获取系统实例对象，如果没有则new一个；
                        const System.Reflection.BindingFlags bindingFlags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty;
                        try
                        {
                            // A public static Instance property lets an implementation supply its
                            // own shared object. Without one, the MissingMethodException falls
                            // back to the public parameterless constructor.
                            instance = loadType.InvokeMember("Instance", bindingFlags, null, null, null);
                        }
                        catch (MissingMethodException)
                        {
                            instance = Activator.CreateInstance(loadType);
                        }
                        lock (ThisLock)
                        {
                            if (!dictionaryCache.ContainsKey(type))
                                dictionaryCache.Add(type, instance);
                        }

                    }
                    else
                    {
                        throw new Exception(string.Format("未找到该接口实现的程序集,Namespace:{0},Type:{1}",serviceAssemblyName,type));
                    }
                   
                }
                catch (MissingMethodException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
               
              
            }
            // The as cast gives null, rather than throwing, when the found class does not
            // implement T.
            return instance as T;
        }
    }
}
