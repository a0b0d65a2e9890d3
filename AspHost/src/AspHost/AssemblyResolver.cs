/*
 * Resolves assemblies by simple name for the current application domain, caching every hit in one
 * shared dictionary so a name is loaded at most once through these paths. ResolveAssembly checks
 * that cache, then takes a per-name lock, checks again and probes the private bin folders through
 * FindAssemblyInBinPaths, which loads the first matching file by its assembly identity.
 * RegisterNeutralResources fills the same cache from embedded resource streams, so names it
 * registers are later answered by ResolveAssembly without touching the disk.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using zaltaDor;
using Mono.Unix.Native;

namespace AspHost {
	/// <summary>
	/// 无版本依赖管理类
	/// </summary>
	public static class AssemblyResolver {
		/// <summary>
		/// 正在加载的程序集锁
		/// </summary>
		private static readonly ConcurrentDictionary<string, object> loadingLocks;
		/// <summary>
		/// 程序集匹配的字典（程序集名/程序集）
		/// </summary>
		private static readonly ConcurrentDictionary<string, Assembly> loadedAssemblies;
		/// <summary>
		/// 载入路径
		/// </summary>
		private static string[] probePaths;
		/// <summary>
		/// Probe paths come from this domain's private bin path only, so each hosted site resolves
		/// against its own bin folder. The path is a ';' list, each entry taken relative to the
		/// application base.
		/// </summary>
		static AssemblyResolver() {
			// Both dictionaries compare keys ordinally, so "Foo" and "foo" are separate entries.
			loadingLocks = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
			loadedAssemblies = new ConcurrentDictionary<string, Assembly>(StringComparer.Ordinal);

            string binPath = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
			// A null bin path becomes one empty entry; empty entries stay unchanged and are
			// skipped during probing. Example: "bin;lib" becomes BaseDirectory/bin and
			// BaseDirectory/lib.
			probePaths = (binPath ?? "").Split(';');
			for (int i = 0; i < probePaths.Length; i++)
				if (probePaths[i].Length > 0)
					probePaths[i] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, probePaths[i]);
		}

		/// <summary>  
		/// 第一步: 尝试解析。  
		/// </summary>  
		public static Assembly ResolveAssembly(AssemblyName name) {
			string simpleName = name.Name;

			Assembly assembly;
			if (loadedAssemblies.TryGetValue(simpleName, out assembly)) {
				return assembly;
			}

			// Callers asking for the same name share one lock object, so only one of them probes
			// at a time, while different names never block each other.
			object lockObj = loadingLocks.GetOrAdd(simpleName, new object());
			try {
				lock (lockObj) {
					// Checked again because another thread may have finished loading this name
					// while this one waited for the lock.
					if (loadedAssemblies.TryGetValue(simpleName, out assembly)) {
						return assembly;
					}

					assembly = FindAssemblyInBinPaths(simpleName);
					if (assembly != null) {
						// Only hits are cached; a miss returns null and the next call for that
						// name probes again.
						loadedAssemblies[simpleName] = assembly;
					}

					return assembly;
				}
			} finally {
				// The lock entry is dropped when the call leaves, so the lock dictionary does not
				// keep one entry for every name ever requested.
				loadingLocks.TryRemove(simpleName, out lockObj);
			}
		}

		/// <summary>  
		/// 尝试通过在私有路径载入程序集。  
		/// </summary>  
		public static Assembly FindAssemblyInBinPaths(string simpleName) {
			if (probePaths == null) {
				return null;
			}

			foreach (var path in probePaths) {
				if (string.IsNullOrEmpty(path)) {
					continue;
				}
				// Probe order decides ties: with bin before lib, bin/Foo.dll wins over
				// lib/Foo.dll.
				string dll = Path.Combine(path, simpleName + ".dll");
				if (File.Exists(dll)) {
					return LoadAssemblyFromFile(dll);
				}
			}

			return null;
		}

		/// <summary>  
		/// 按程序集名称载入程序集文件。  
		/// </summary>  
		public static Assembly LoadAssemblyFromFile(string assemblyFile) {
			// The identity is read from the file's metadata, then loaded by name through the
			// domain's normal binding.
			AssemblyName name = AssemblyName.GetAssemblyName(assemblyFile);
			return AppDomain.CurrentDomain.Load(name);
		}

		/// <summary>  
		/// 加载主程序集中静态程序集资源  
		/// </summary>  
		/// <remarks>  
		/// 1、规定资源程序集的资源路径为 AssemblyNeutral/程序集名.dll  
		/// 2、资源程序集要求设置为 EmbeddedResource  
		/// </remarks>  
		public static void RegisterNeutralResources(Assembly targetAssembly) {

			foreach (var name in targetAssembly.GetManifestResourceNames()) {
				if (!string.IsNullOrEmpty(name) &&
					name.StartsWith("AssemblyNeutral/") && name.EndsWith(".dll")) {
					string simpleName = Path.GetFileNameWithoutExtension(name);
					// A resource named "AssemblyNeutral/Foo.dll" gives the key "Foo"; keys already
					// cached are skipped, so repeated calls do not reload them.
					if (!string.IsNullOrEmpty(simpleName) && !loadedAssemblies.ContainsKey(simpleName)) {
						using (Stream stream = targetAssembly.GetManifestResourceStream(name)) {
							Assembly assembly = LoadAssemblyFromStreams(stream, null);
							loadedAssemblies[simpleName] = assembly;
						}
					}
				}
			}
		}

		/// <summary>  
		/// 加载程序集  
		/// </summary>  
		/// <param name="rawAssemblyStream">程序集的原始数据流</param> 
		/// <param name="rawSymbolStore">用于可执行代码的符号存储，如果用来进行调试</param> 
		/// <returns>被加载的程序集实例</returns>  
		public static Assembly LoadAssemblyFromStreams(Stream rawAssemblyStream, Stream rawSymbolStore) {
			var assemblyRawBytes = ReadAllBytes(rawAssemblyStream);
			byte[] symbolRawBytes = null;
			if (rawSymbolStore != null) {
				symbolRawBytes = ReadAllBytes(rawSymbolStore);
			}
			return AppDomain.CurrentDomain.Load(assemblyRawBytes, symbolRawBytes);
		}

		/// <summary>  
		/// stream转换成字节数组  
		/// </summary>  
		private static byte[] ReadAllBytes(Stream stream) {
			// A MemoryStream is copied whole through ToArray, whatever its position; other streams
			// are copied from their current position.
			var s = stream as MemoryStream;
			if (s != null) {
				return s.ToArray();
			}

			using (s = new MemoryStream()) {
				stream.CopyTo(s);
				return s.ToArray();
			}
		}
	}
}
