/// <summary>Stand-in of the engine's C# API: the bridge and interop types the game's entry point calls, and the stand-in-only way to run that entry point.</summary>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Godot.NativeInterop;

namespace Godot.Bridge
{
    public static class ScriptManagerBridge
    {
        private static readonly Dictionary<string, Type> ScriptTypes = new();

        /// <summary>The name of the last assembly whose scripts were recorded (the default project name of user://).</summary>
        internal static string GameAssemblyName { get; private set; }

        /// <summary>Records the assembly's script classes (non-abstract GodotObject subclasses) by full name.</summary>
        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(GodotObject).IsAssignableFrom(type)))
            {
                ScriptTypes[type.FullName!] = type;
            }
            GameAssemblyName = assembly.GetName().Name;
        }

        /// <summary>Stand-in only: creates an instance of a recorded script class, or null when none has that full name.</summary>
        public static GodotObject CreateScript(string typeName) =>
            ScriptTypes.TryGetValue(typeName, out Type type) ? (GodotObject)Activator.CreateInstance(type) : null;
    }

    /// <summary>The engine receives the managed callbacks through this; there is no engine, so there is nothing to hand over.</summary>
    public static class ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks)
        {
        }
    }

    /// <summary>Stand-in only: runs the game assembly's entry point the way the engine does.</summary>
    public static class GameMain
    {
        private static readonly Dictionary<Assembly, bool> Initialized = new();

        /// <summary>
        /// Finds the UnmanagedCallersOnly method "godotsharp_game_main_init" of GodotPlugins.Game.Main in the game assembly and
        /// calls it through its function pointer with null handles, once a process as the engine does (later calls return the
        /// first result); true when it reports success.
        /// </summary>
        public static unsafe bool Initialize(Assembly gameAssembly)
        {
            if (Initialized.TryGetValue(gameAssembly, out bool result))
            {
                return result;
            }
            MethodInfo entry = gameAssembly.GetType("GodotPlugins.Game.Main", throwOnError: true)!
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(method => method.GetCustomAttribute<UnmanagedCallersOnlyAttribute>()?.EntryPoint == "godotsharp_game_main_init");
            var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)entry.MethodHandle.GetFunctionPointer();
            return Initialized[gameAssembly] = init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) == godot_bool.True;
        }
    }
}

namespace Godot.NativeInterop
{
    public enum godot_bool : byte
    {
        False = 0,
        True = 1,
    }

    /// <summary>The engine hands its native function table over through this; the stand-in calls no native code, so there is nothing to bind.</summary>
    public static class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
        }
    }

    /// <summary>Resolves the engine's native library for DllImports; the stand-in has none, so default resolution applies.</summary>
    public sealed class GodotDllImportResolver
    {
        public GodotDllImportResolver(IntPtr internalHandle)
        {
        }

        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => IntPtr.Zero;
    }
}
