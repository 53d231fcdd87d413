/*
 * Loads plugin DLLs from a directory, each into its own collectible AssemblyLoadContext. It
 * creates every exported concrete IAIObjectEngine they contain and keeps the engines in one list.
 * Managed dependencies are resolved through each plugin's own dependency data, and native
 * libraries from the plugin's directory. SelectEngine then picks a loaded engine by hardware
 * capability.
 */
namespace brivezo.ai;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using AIAbstractions;
using LibFaceDetection;
using Plugin.OpenVino.Yolo;
using SkiaSharp;

public class PluginObjectManager:IDisposable
{
    /// <summary>
    /// Shared across LoadPlugins calls; each call appends to it and returns this same list.
    /// </summary>
    private readonly List<IAIObjectEngine> _engines = new();
    /// <summary>
    /// Holds every context created, except those removed after a failed load that left no engine.
    /// </summary>
    private readonly List<AssemblyLoadContext> _loadContexts = new();
    public void Dispose()
    {
    }

    public IReadOnlyList<IAIObjectEngine> LoadPlugins(string pluginDirectory)
    {
        // A missing directory yields an empty array and loads nothing.
        if (!Directory.Exists(pluginDirectory))
            return Array.Empty<IAIObjectEngine>();

        foreach (var dll in Directory.GetFiles(pluginDirectory, "*.dll"))
        {
            AssemblyLoadContext? alc = null;
            try
            {
                // 为每个插件 DLL 创建一个隔离的 AssemblyLoadContext，支持卸载和依赖隔离
                alc = new AssemblyLoadContext(Path.GetFileName(dll), isCollectible: true);
                _loadContexts.Add(alc);

                // 可选：设置依赖解析（让插件自己的依赖先从自己的目录加载）
                var resolver = new AssemblyDependencyResolver(dll);
                // Assemblies the context cannot find on its own are looked up through the plugin's
                // dependency resolver; returning null lets the load fail normally.
                alc.Resolving += (context, assemblyName) =>
                {
                    string? assemblyPath = resolver.ResolveAssemblyToPath(assemblyName);
                    return assemblyPath != null ? context.LoadFromAssemblyPath(assemblyPath) : null;
                };

                var assembly = alc.LoadFromAssemblyPath(dll);

                // 注册原生 DLL 解析器，能处理相对路径的非托管 DLL/so 引用
                string pluginDir = Path.GetDirectoryName(dll)!;
                NativeLibrary.SetDllImportResolver(assembly, (libraryName, asm, searchPath) =>
                {
                    // 尝试在插件目录中找同名 .dll / lib.so
                    string fileName = libraryName;
                    // Example: a request for "foo" tries "foo.dll" on Windows and "libfoo.so" on
                    // Linux, and the name unchanged on other systems.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        fileName += ".dll";
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        if (!fileName.StartsWith("lib"))
                            fileName = "lib" + fileName;
                        fileName += ".so";
                    }

                    string fullPath = Path.Combine(pluginDir, fileName);
                    if (File.Exists(fullPath) && NativeLibrary.TryLoad(fullPath, out IntPtr handle))
                        return handle;
                    return IntPtr.Zero; // 继续默认搜索
                });

                foreach (var type in assembly.GetExportedTypes())
                {
                    // Only public, non-abstract classes implementing the interface are created,
                    // each through its parameterless constructor.
                    if (typeof(IAIObjectEngine).IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract)
                    {
                        var engine = (IAIObjectEngine)Activator.CreateInstance(type)!;
                        _engines.Add(engine);
                        Console.WriteLine($"加载插件: {engine.EngineName} from {dll}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载失败 {dll}: {ex.Message}");
                // 加载失败且没有留下引擎的插件，不保留其加载上下文
                if (alc != null && !_engines.Any(e => AssemblyLoadContext.GetLoadContext(e.GetType().Assembly) == alc) && _loadContexts.Remove(alc))
                    alc.Unload();
            }
        }

        return _engines;
    }

    /// <summary>
    /// Returns the first engine, in the order added, whose RequiredCapability equals the request
    /// exactly, or null when none does.
    /// </summary>
    public IAIObjectEngine? SelectEngine(HardwareCapability required)
    {
        // 简化选择：返回第一个匹配需要硬件能力的引擎
        return _engines.FirstOrDefault(e => e.RequiredCapability == required);
    }
}
