/*
 * Picks the game assembly path: an existing given location wins, then Assembly-CSharp.dll in the
 * managed folder, else null.
 */
using System.IO;

namespace SorterReverser.Core;

internal static class AssemblyPaths {
    internal const string GameAssemblyName = "Assembly-CSharp.dll";

    internal static string Choose(string location, string managedFolder) {
        if (!string.IsNullOrEmpty(location) && File.Exists(location)) return location;
        if (string.IsNullOrEmpty(managedFolder)) return null;
        string game = Path.Combine(managedFolder, GameAssemblyName);
        return File.Exists(game) ? game : null;
    }
}
