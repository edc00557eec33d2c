/*
 * Native entry point the engine calls to start managed game code: it routes the Godot assembly's
 * DllImports through the engine's library handle, exchanges callback tables, registers this
 * assembly's scripts, and returns success as a godot_bool.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game;

internal static class Main
{
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]

    private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks,
        IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
    {
        try
        {
            // Set first, so later imports from the Godot assembly resolve through the handle the
            // engine supplied.
            DllImportResolver resolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(global::Godot.GodotObject).Assembly, resolver);

            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

            ManagedCallbacks.Create(outManagedCallbacks);

            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

            return godot_bool.True;
        }
        catch (Exception e)
        {
            // Failures are printed to stderr and returned as False instead of being thrown across
            // the unmanaged boundary.
            Console.Error.WriteLine(e);
            return godot_bool.False;
        }
    }
}
