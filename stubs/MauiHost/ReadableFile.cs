// Stand-in for the phone's file results: on plain net10.0 FileResult.OpenReadAsync throws (its
// platform part is an internal virtual), so the host makes, once, a FileResult type whose platform
// part opens the file from disk, emitted with the runtime's IgnoresAccessChecksTo to override it.
using System.Reflection;
using System.Reflection.Emit;

namespace MauiHost
{
    public static class ReadableFile
    {
        static readonly Lazy<Type> Made = new(Make);

        /// <summary>A FileResult for <paramref name="path"/> that the app can open and read.</summary>
        public static FileResult For(string path, string contentType) =>
            (FileResult)Activator.CreateInstance(Made.Value, path, contentType)!;

        public static Task<Stream> Open(string path) => Task.FromResult<Stream>(File.OpenRead(path));

        static Type Make()
        {
            var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MauiHost.Files"), AssemblyBuilderAccess.Run);
            asm.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!,
                [typeof(FileBase).Assembly.GetName().Name!]));
            var type = asm.DefineDynamicModule("MauiHost.Files").DefineType("ReadableFileResult", TypeAttributes.Public, typeof(FileResult));

            var args = new[] { typeof(string), typeof(string) };
            var il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, args).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor(args)!);
            il.Emit(OpCodes.Ret);

            var platformOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var open = type.DefineMethod(platformOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                typeof(Task<Stream>), Type.EmptyTypes);
            il = open.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetMethod!);
            il.Emit(OpCodes.Call, typeof(ReadableFile).GetMethod(nameof(Open))!);
            il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(open, platformOpen);
            return type.CreateType();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Read by the runtime (not the compiler): the marked assembly may use the named one's internals.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
    {
        public string AssemblyName => assemblyName;
    }
}
