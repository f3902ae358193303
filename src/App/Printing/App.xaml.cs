/*
 * Resolves assemblies the runtime cannot find. Once registered on the current AppDomain's
 * AssemblyResolve event, each request is first matched against already loaded assemblies by simple
 * name and culture. If that fails, the name is looked up in name-to-resource maps and loaded from
 * this assembly's manifest resources, with symbols when present. Names that fail both steps are
 * remembered, so later requests for them return null at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace App.Printing;

internal static class AssemblyResolver
{
    /// <summary>
    /// Full requested names that already failed to resolve. Access is guarded by resolvingLock
    /// because the event can fire on several threads.
    /// </summary>
    private static readonly Dictionary<string, bool> _resolving = new();
    private static object resolvingLock = new object();
    /// <summary>
    /// Maps a lowercased simple name, prefixed by the culture name when there is one, to a manifest
    /// resource name.
    /// </summary>
    private static Dictionary<string, string> assemblies = new Dictionary<string, string>();
    private static Dictionary<string, string> symbols = new Dictionary<string, string>();
    /// <summary>
    /// Stays 0 until RegisterResolver swaps in 1.
    /// </summary>
    private static int registered;

    private static string CultureName(System.Globalization.CultureInfo culture)
    {
        if (culture == null)
            return "";

        return culture.Name;
    }

    public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        lock (resolvingLock)
        {
            if (_resolving.ContainsKey(args.Name))
                return null;
        }
        AssemblyName name = new AssemblyName(args.Name);
        Assembly assembly = ResolveFromLoadedAssemblies(name);
        if (assembly != null)
            return assembly;
        assembly = ResolveFromEmbeddedResources(assemblies, symbols, name);
        if (assembly == null)
        {
            lock (resolvingLock)
            {
                // Marked before the Assembly.Load below, so a nested AssemblyResolve for the same
                // name hits the early check and returns null instead of recursing.
                _resolving[args.Name] = true;
            }
            if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                assembly = Assembly.Load(name);
        }
        return assembly;
    }

    private static Assembly ResolveFromLoadedAssemblies(AssemblyName assemblyName)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            AssemblyName loadedName = assembly.GetName();
            // Version and public key are ignored. A null culture counts as "", so neutral names
            // match each other.
            if (string.Equals(loadedName.Name, assemblyName.Name, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(CultureName(loadedName.CultureInfo), CultureName(assemblyName.CultureInfo),
                    StringComparison.InvariantCultureIgnoreCase))
                return assembly;
        }
        return null;
    }

    public static void RegisterResolver()
    {
        // Exchange returns the previous value, so only the first caller subscribes the handler.
        if (Interlocked.Exchange(ref registered, 1) == 1)
            return;
        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
    }

    private static void CopyStream(Stream source, Stream destination)
    {
        byte[] buffer = new byte[81920];
        int bytesRead;
        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
        {
            destination.Write(buffer, 0, bytesRead);
        }
    }

    private static Stream GetResourceStream(string resourceName)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Resources ending in ".zip" are inflated fully into memory and rewound to position 0, so
        // callers read from the start. Other resources are returned as the raw manifest stream.
        if (resourceName.EndsWith(".zip"))
        {
            using (Stream zipStream = assembly.GetManifestResourceStream(resourceName))
            using (DeflateStream decompressionStream = new DeflateStream(zipStream, CompressionMode.Decompress))
            {
                MemoryStream decompressedStream = new MemoryStream();
                CopyStream(decompressionStream, decompressedStream);
                decompressedStream.Position = 0L;
                return decompressedStream;
            }
        }
        return assembly.GetManifestResourceStream(resourceName);
    }

    private static Stream ResolveResourceStream (Dictionary<string, string> resourceMap, string assemblyName)
    {
        string fileName = String.Empty;
        // A missing key yields null, which the caller treats as having no embedded copy.
        if (resourceMap.TryGetValue(assemblyName, out fileName))
            return GetResourceStream(fileName);
        return null;
    }

    private static byte[]? ReadAllBytes(Stream stream)
    {
        byte[] buffer = new byte[stream.Length];
        stream.Read(buffer, 0, buffer.Length);
        return buffer;
    }

    private static Assembly ResolveFromEmbeddedResources (Dictionary<string, string> libraries, 
    Dictionary<string, string> symbols, AssemblyName name)
    {
        // For example, "Foo.Bar" with culture "de-DE" gives the key "de-DE.foo.bar". A neutral
        // culture has an empty Name, so the key stays "foo.bar".
        string assemblyName = name.Name.ToLowerInvariant();
        if (name.CultureInfo != null && !String.IsNullOrEmpty(name.CultureInfo.Name))
            assemblyName = name.CultureInfo.Name + "." + assemblyName;
        byte[] assemblyBytes;
        using (Stream libraryStream = ResolveResourceStream(libraries, assemblyName) ?? null)
        {
            if (libraryStream == null) return null;
            assemblyBytes = ReadAllBytes(libraryStream);
        }
        // Symbols are optional. Without a matching entry, the assembly is loaded from its bytes
        // alone.
        using (Stream symbolStream = ResolveResourceStream(symbols, assemblyName))
        {
            if (symbolStream != null)
            {
                byte[] symbolBytes = ReadAllBytes(symbolStream);
                return Assembly.Load(assemblyBytes, symbolBytes);
            }
        }
        return Assembly.Load(assemblyBytes);
    }

}
