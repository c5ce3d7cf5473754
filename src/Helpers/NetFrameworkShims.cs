using System.IO.Compression;
using System.Runtime.CompilerServices;

/// <summary>
/// Members that the code calls and that .NET Framework 4.8 lacks, where no served package has them.
/// Outside any namespace, so that every file sees them as it would see the framework's own.
/// </summary>
public static class NetFrameworkShims
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox textBox)
    {
        /// <summary>Kept for the caller; the .NET Framework text box draws no cue banner.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
            set { Placeholders.Remove(textBox); Placeholders.Add(textBox, value); }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The .NET Framework dialog always shows its description in the body.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(destinationDirectoryName, entry.FullName));
                if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwriteFiles);
            }
        }
    }
}
